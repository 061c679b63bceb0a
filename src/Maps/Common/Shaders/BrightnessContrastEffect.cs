/*
 * Applies brightness, contrast, gamma, range, channel and saturation-warning settings to an image
 * through a compiled pixel shader loaded from the assembly's resources. Each numeric or colour
 * property is a dependency property whose metadata copies every change into a fixed shader
 * constant register, and Input feeds sampler register 0. The constructor pushes every register's
 * current value once, because the change callbacks fire only on later changes. The boolean
 * saturation flag has no register of its own, so OnPropertyChanged mirrors it into a private
 * double property that feeds register 12.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Maps.Common.Shaders
{
    public class BrightnessContrastEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(BrightnessContrastEffect), 0);
        /// <summary>
        /// The number passed to PixelShaderConstantCallback is the constant register that receives
        /// the value. Registers 0 to 13 must match what the compiled shader reads, so renumbering
        /// one without changing the shader hands it the wrong value.
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register("Brightness", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty ContrastProperty = DependencyProperty.Register("Contrast", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register("Gamma", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register("Min", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));
        /// <summary>
        /// Max and PixelRangeMax default to 65535 and PixelDepth to 16. Whatever the caller sets
        /// reaches registers 4, 10 and 9 unchanged, with no range check here.
        /// </summary>
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(65535.0, PixelShaderConstantCallback(4)));
        /// <summary>
        /// Red, Green, Blue and Alpha all start at -1.0 and pass to registers 5 to 8 as they are.
        /// </summary>
        public static readonly DependencyProperty RedProperty = DependencyProperty.Register("Red", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty GreenProperty = DependencyProperty.Register("Green", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(6)));
        public static readonly DependencyProperty BlueProperty = DependencyProperty.Register("Blue", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(7)));
        public static readonly DependencyProperty AlphaProperty = DependencyProperty.Register("Alpha", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(8)));
        public static readonly DependencyProperty PixelDepthProperty = DependencyProperty.Register("PixelDepth", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(16.0, PixelShaderConstantCallback(9)));
        public static readonly DependencyProperty PixelRangeMaxProperty = DependencyProperty.Register("PixelRangeMax", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(65535.0, PixelShaderConstantCallback(10)));
        /// <summary>
        /// WPF converts a Color constant into one four-component float register.
        /// </summary>
        public static readonly DependencyProperty SaturationColorProperty = DependencyProperty.Register("SaturationColor", typeof(Color), typeof(BrightnessContrastEffect), new UIPropertyMetadata(Colors.Red, PixelShaderConstantCallback(11)));
        /// <summary>
        /// This property has no shader callback because a bool is not among the types a shader
        /// constant accepts. It only triggers OnPropertyChanged, which writes the float twin below.
        /// </summary>
        public static readonly DependencyProperty SaturationWarningEnabledProperty = DependencyProperty.Register("SaturationWarningEnabled", typeof(bool), typeof(BrightnessContrastEffect), new UIPropertyMetadata(false));
        /// <summary>
        /// Within this class it only ever holds 0.0 or 1.0, as derived from
        /// SaturationWarningEnabled.
        /// </summary>
        static readonly DependencyProperty SaturationWarningEnabledFloatProperty = DependencyProperty.Register("SaturationWarningEnabledFloat", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(12)));
        public static readonly DependencyProperty MainColorProperty = DependencyProperty.Register("MainColor", typeof(Color), typeof(BrightnessContrastEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(13)));

        /// <summary>
        /// Static, so every instance shares one PixelShader object.
        /// </summary>
        static PixelShader m_shader = new PixelShader() { UriSource = new Uri("pack://application:,,,/Maps.Common;component/Shaders/bricon.ps") };

        public BrightnessContrastEffect()
        {
            PixelShader = m_shader;
            // Each UpdateShaderValue re-runs the property's callback with its current value.
            // Without these calls a register would not receive its default, for example Gamma's
            // 1.0, until the property first changed.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(GammaProperty);
            UpdateShaderValue(MinProperty);
            UpdateShaderValue(MaxProperty);
            UpdateShaderValue(RedProperty);
            UpdateShaderValue(GreenProperty);
            UpdateShaderValue(BlueProperty);
            UpdateShaderValue(AlphaProperty);
            UpdateShaderValue(PixelDepthProperty);
            UpdateShaderValue(PixelRangeMaxProperty);
            UpdateShaderValue(SaturationColorProperty);
            // The float twin is pushed rather than SaturationWarningEnabled, because only the twin
            // has a register.
            UpdateShaderValue(SaturationWarningEnabledFloatProperty);
            UpdateShaderValue(MainColorProperty);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Setting the flag true writes 1.0 to register 12, and setting it false writes 0.0.
            if (e.Property == SaturationWarningEnabledProperty)
            {
                //Convert (on/off) -> (1.0, 0.0) for use in the shader.
                SaturationWarningEnabledFloat = SaturationWarningEnabled ? 1.0 : 0.0;
            }
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public double Brightness
        {
            get { return (double)GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }

        public double Contrast
        {
            get { return (double)GetValue(ContrastProperty); }
            set { SetValue(ContrastProperty, value); }
        }

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        public double Min
        {
            get { return (double)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public double Max
        {
            get { return (double)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        /// <summary>
        /// Red and Green are exposed as float but stored as double. The getter unboxes to double
        /// first, because casting the boxed double straight to float throws InvalidCastException.
        /// </summary>
        public float Red
        {
            get { return (float)(double)GetValue(RedProperty); }
            // The setter widens the value to double because SetValue rejects a boxed float for a
            // property registered as double.
            set { SetValue(RedProperty, (double)value); }
        }

        public float Green
        {
            get { return (float)(double)GetValue(GreenProperty); }
            set { SetValue(GreenProperty, (double)value); }
        }

        public double Blue
        {
            get { return (double)GetValue(BlueProperty); }
            set { SetValue(BlueProperty, value); }
        }

        public double Alpha
        {
            get { return (double)GetValue(AlphaProperty); }
            set { SetValue(AlphaProperty, value); }
        }

        public double PixelDepth
        {
            get { return (double)GetValue(PixelDepthProperty); }
            set { SetValue(PixelDepthProperty, value); }
        }

        public double PixelRangeMax
        {
            get { return (double)GetValue(PixelRangeMaxProperty); }
            set { SetValue(PixelRangeMaxProperty, value); }
        }

        public Color SaturationColor
        {
            get { return (Color)GetValue(SaturationColorProperty); }
            set { SetValue(SaturationColorProperty, value); }
        }

        public bool SaturationWarningEnabled
        {
            get { return (bool)GetValue(SaturationWarningEnabledProperty); }
            set { SetValue(SaturationWarningEnabledProperty, value); }
        }

        double SaturationWarningEnabledFloat
        {
            get { return (double)GetValue(SaturationWarningEnabledFloatProperty); }
            set { SetValue(SaturationWarningEnabledFloatProperty, value); }
        }

        public Color MainColor
        {
            get { return (Color)GetValue(MainColorProperty); }
            set { SetValue(MainColorProperty, value); }
        }
    }
}
