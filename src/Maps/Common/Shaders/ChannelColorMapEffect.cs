/*
 * Wraps a second compiled pixel shader as a WPF effect that takes an input image plus a colour, a
 * pixel range and a solid flag, forwarded to shader constant registers 0 to 3. The constructor
 * loads the shader and pushes every current value once, and Cleanup drops the input brush and
 * shader references when the owner has finished a render.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Maps.Common.Shaders
{
    class ChannelColorMapEffect : ShaderEffect
    {
        #region Dependency Properties

        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(ChannelColorMapEffect), 0);
        /// <summary>
        /// Samplers and constants are numbered separately, so Input on sampler 0 and Color on
        /// constant 0 do not clash.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(ChannelColorMapEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty PixelMinProperty = DependencyProperty.Register("PixelMin", typeof(double), typeof(ChannelColorMapEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty PixelMaxProperty = DependencyProperty.Register("PixelMax", typeof(double), typeof(ChannelColorMapEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));
        /// <summary>
        /// Typed as double rather than bool because shader constants take numeric values. Callers
        /// pass 1 for on and 0 for off.
        /// </summary>
        public static readonly DependencyProperty IsSolidProperty = DependencyProperty.Register("IsSolid", typeof(double), typeof(ChannelColorMapEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));

        #endregion

        #region Constructor

        public ChannelColorMapEffect()
        {
            // GetPixelShader creates a new PixelShader object, so each instance has its own rather
            // than a shared one.
            PixelShader = GetPixelShader();
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(ColorProperty);
            UpdateShaderValue(PixelMinProperty);
            UpdateShaderValue(PixelMaxProperty);
            // Without these pushes the registers would not get the defaults, such as PixelMax 1.0,
            // until each property changed.
            UpdateShaderValue(IsSolidProperty);
        }

        #endregion

        #region Public Methods

        public void Cleanup()
        {
            // Clearing Input releases the brush, and the image it wraps, that the effect was
            // holding.
            this.Input = null;
            this.PixelShader = null;
        }

        #endregion

        #region Public Properties

        public System.Windows.Media.Brush Input
        {
            get { return (System.Windows.Media.Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public System.Windows.Media.Color Color
        {
            get { return (System.Windows.Media.Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public double PixelMin
        {
            get { return (double)GetValue(PixelMinProperty); }
            set { SetValue(PixelMinProperty, value); }
        }

        public double PixelMax
        {
            get { return (double)GetValue(PixelMaxProperty); }
            set { SetValue(PixelMaxProperty, value); }
        }

        public double IsSolid
        {
            get { return (double)GetValue(IsSolidProperty); }
            set { SetValue(IsSolidProperty, value); }
        }

        #endregion

        #region Private methods

        PixelShader GetPixelShader()
        {
            return new PixelShader() { UriSource = new Uri("pack://application:,,,/Maps.Common;component/Shaders/ChannelColorMap.ps") };
        }

        #endregion

    }
}
