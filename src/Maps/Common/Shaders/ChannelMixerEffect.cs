/*
 * Wraps one of two compiled pixel shaders as a WPF effect that combines up to three image inputs.
 * The constructor picks the standard or the true-additive shader variant, and each variant is
 * loaded once per thread and shared by every effect created on that thread. Inputs are bound to
 * sampler registers 0 to 2, while per-input additive flags, per-input opacities and a few global
 * settings go to constant registers through PixelShaderConstantCallback, so these register numbers
 * must match the shader's layout. Flags and counts travel as doubles because shader constants are
 * floating point. A caller sets the properties, calls UpdateShaderValues, renders, and then calls
 * Cleanup.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading;

namespace Maps.Common.Shaders
{
    internal class ChannelMixerEffect : ShaderEffect
    {
        /// <summary>
        /// The flag only selects which shader file is used; both variants take the same inputs and
        /// constants from this class.
        /// </summary>
        public ChannelMixerEffect(bool useTrueAdditiveOpaqueBlending = false)
        {
            PixelShader = useTrueAdditiveOpaqueBlending ? m_shaderTrueAdditive.Value : m_shaderStandard.Value;
        }

        /// <summary>
        /// Releases all three input brushes and the shared shader reference so the discarded effect
        /// holds none of them.
        /// </summary>
        public void Cleanup()
        {
            Input = null;
            Input2 = null;
            Input3 = null;
            PixelShader = null;
        }

        /// <summary>
        /// Pushes every sampler and constant into the shader registers, including values still at
        /// their registered defaults that never raised a change callback.
        /// </summary>
        public void UpdateShaderValues()
        {
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(Input2Property);
            UpdateShaderValue(Input3Property);
            UpdateShaderValue(NumInputsProperty);
            UpdateShaderValue(Additive1Property);
            UpdateShaderValue(Additive2Property);
            UpdateShaderValue(Additive3Property);
            UpdateShaderValue(Opacity1Property);
            UpdateShaderValue(Opacity2Property);
            UpdateShaderValue(Opacity3Property);
            UpdateShaderValue(AdditiveOpacityProperty);
            UpdateShaderValue(FirstIsOutputProperty);
        }

        /// <summary>
        /// The three image inputs use samplers 0, 1 and 2; each is a Brush, so any brush-based
        /// image source can feed the shader.
        /// </summary>
        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public Brush Input2
        {
            get { return (Brush)GetValue(Input2Property); }
            set { SetValue(Input2Property, value); }
        }

        public Brush Input3
        {
            get { return (Brush)GetValue(Input3Property); }
            set { SetValue(Input3Property, value); }
        }

        /// <summary>
        /// Number of inputs to combine, carried as a double in register 0.
        /// </summary>
        public double NumInputs
        {
            get { return (double)GetValue(NumInputsProperty); }
            set { SetValue(NumInputsProperty, value); }
        }

        /// <summary>
        /// Additive1 to Additive3 use registers 1 to 3 and default to 0; each is a per-input flag
        /// carried as a double.
        /// </summary>
        public double Additive1
        {
            get { return (double)GetValue(Additive1Property); }
            set { SetValue(Additive1Property, value); }
        }

        public double Additive2
        {
            get { return (double)GetValue(Additive2Property); }
            set { SetValue(Additive2Property, value); }
        }

        public double Additive3
        {
            get { return (double)GetValue(Additive3Property); }
            set { SetValue(Additive3Property, value); }
        }

        /// <summary>
        /// Opacity1 to Opacity3 use registers 5 to 7 and default to 1.
        /// </summary>
        public double Opacity1
        {
            get { return (double)GetValue(Opacity1Property); }
            set { SetValue(Opacity1Property, value); }
        }

        public double Opacity2
        {
            get { return (double)GetValue(Opacity2Property); }
            set { SetValue(Opacity2Property, value); }
        }

        public double Opacity3
        {
            get { return (double)GetValue(Opacity3Property); }
            set { SetValue(Opacity3Property, value); }
        }

        /// <summary>
        /// Register 8, with a default of -1, unlike the other values here, which default to 0 or 1.
        /// </summary>
        public double AdditiveOpacity
        {
            get { return (double)GetValue(AdditiveOpacityProperty); }
            set { SetValue(AdditiveOpacityProperty, value); }
        }

        /// <summary>
        /// Register 9, default 0, carried as a double flag.
        /// </summary>
        public double FirstIsOutput
        {
            get { return (double)GetValue(FirstIsOutputProperty); }
            set { SetValue(FirstIsOutputProperty, value); }
        }

        /// <summary>
        /// Sampler indices 0, 1 and 2 must line up with the sampler slots declared by both shader
        /// variants.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ChannelMixerEffect), 0);

        public static readonly DependencyProperty Input2Property =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input2", typeof(ChannelMixerEffect), 1);

        public static readonly DependencyProperty Input3Property =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input3", typeof(ChannelMixerEffect), 2);

        /// <summary>
        /// Constant registers in use: 0 for the input count, 1 to 3 for the additive flags, 5 to 7
        /// for the opacities, 8 for AdditiveOpacity and 9 for FirstIsOutput.
        /// </summary>
        public static readonly DependencyProperty NumInputsProperty =
            DependencyProperty.Register("NumInputs", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty Additive1Property =
            DependencyProperty.Register("Additive1", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty Additive2Property =
            DependencyProperty.Register("Additive2", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        public static readonly DependencyProperty Additive3Property =
            DependencyProperty.Register("Additive3", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));

        public static readonly DependencyProperty Opacity1Property =
            DependencyProperty.Register("Opacity1", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(5)));

        public static readonly DependencyProperty Opacity2Property =
            DependencyProperty.Register("Opacity2", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(6)));

        public static readonly DependencyProperty Opacity3Property =
            DependencyProperty.Register("Opacity3", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(7)));

        public static readonly DependencyProperty AdditiveOpacityProperty =
            DependencyProperty.Register("AdditiveOpacity", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(8)));

        public static readonly DependencyProperty FirstIsOutputProperty =
            DependencyProperty.Register("FirstIsOutput", typeof(double), typeof(ChannelMixerEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(9)));

        /// <summary>
        /// Each variant keeps its own per-thread instance because WPF objects of this kind are
        /// bound to the thread that creates them; a thread that only uses one variant never loads
        /// the other.
        /// </summary>
        private static ThreadLocal<PixelShader> m_shaderStandard = new ThreadLocal<PixelShader>(() =>
                                                                                                {
                                                                                                    PixelShader pixelShader = new PixelShader();
                                                                                                    pixelShader.UriSource = new Uri(@"pack://application:,,,/Maps.Common;component/Shaders/ChannelMixer.ps");
                                                                                                    return pixelShader;
                                                                                                });
        private static ThreadLocal<PixelShader> m_shaderTrueAdditive = new ThreadLocal<PixelShader>(() =>
                                                                                                {
                                                                                                    PixelShader pixelShader = new PixelShader();
                                                                                                    pixelShader.UriSource = new Uri(@"pack://application:,,,/Maps.Common;component/Shaders/ChannelMixerTrueAdditive.ps");
                                                                                                    return pixelShader;
                                                                                                });

    }
}
