/*
 * Wraps a compiled pixel shader as a WPF effect so a single-channel image can be colored,
 * range-stretched and gamma-adjusted on the GPU. Each dependency property is tied to a fixed
 * shader constant register through PixelShaderConstantCallback, and Input is bound to sampler
 * register 0, so the register numbers here must match the layout the shader expects. Flags such as
 * IsInverted travel as doubles (0 or 1) because shader constants are floating point. The
 * PixelShader object is loaded once per thread and shared by every effect created on that thread.
 * A caller sets the properties, calls UpdateShaderValues, attaches the effect, renders, and then
 * calls Cleanup.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Threading;
using System;

namespace Maps.Common.Shaders
{
    /// <summary>
    /// Instances are short-lived: ChannelCorrelationShader.Run creates one per render, fills it,
    /// and discards it after Cleanup.
    /// </summary>
    internal class ChannelCorrelationEffect : ShaderEffect
    {
        /// <summary>
        /// Assigns the calling thread's cached shader, so building another effect on the same
        /// thread does not load the shader again.
        /// </summary>
        public ChannelCorrelationEffect()
        {
            PixelShader = GetPixelShader();
        }

        /// <summary>
        /// Drops the references to the input brush and to the shared per-thread shader so the
        /// discarded effect keeps neither alive; the effect is not meant to be rendered again
        /// afterwards.
        /// </summary>
        public void Cleanup()
        {
            Input = null;
            PixelShader = null;
        }

        /// <summary>
        /// Forces every sampler and constant value into the shader registers, including ones still
        /// at their registered defaults that never raised a change callback. Without this, slots
        /// such as ColorMap3Color that the caller never assigns would not reach the GPU with their
        /// default values.
        /// </summary>
        public void UpdateShaderValues()
        {
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(MainColorProperty);
            UpdateShaderValue(PixelMinProperty);
            UpdateShaderValue(PixelMaxProperty);
            UpdateShaderValue(GammaProperty);
            UpdateShaderValue(IsInvertedProperty);
            UpdateShaderValue(PixelDepthProperty);
            UpdateShaderValue(ZeroIsTransparentProperty);
            UpdateShaderValue(NumColorMapsProperty);
            UpdateShaderValue(ColorMap1ColorProperty);
            UpdateShaderValue(ColorMap1ParamsProperty);
            UpdateShaderValue(ColorMap2ColorProperty);
            UpdateShaderValue(ColorMap2ParamsProperty);
            UpdateShaderValue(ColorMap3ColorProperty);
            UpdateShaderValue(ColorMap3ParamsProperty);
            UpdateShaderValue(ColorMap4ColorProperty);
            UpdateShaderValue(ColorMap4ParamsProperty);
            UpdateShaderValue(IsAdditiveProperty);
            UpdateShaderValue(SaturationWarningEnabledProperty);
            UpdateShaderValue(SaturationColorProperty);
        }

        /// <summary>
        /// Sent to register 18 as 0 or 1; the shader receives it as a float rather than a bool.
        /// </summary>
        public double SaturationWarningEnabled
        {
            get { return (double)GetValue(SaturationWarningEnabledProperty); }
            set { SetValue(SaturationWarningEnabledProperty, value); }
        }

        public Color SaturationColor
        {
            get { return (Color)GetValue(SaturationColorProperty); }
            set { SetValue(SaturationColorProperty, value); }
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public Color MainColor
        {
            get { return (Color)GetValue(MainColorProperty); }
            set { SetValue(MainColorProperty, value); }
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

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        /// <summary>
        /// Same 0/1 convention as the other flag properties ZeroIsTransparent, IsAdditive and
        /// SaturationWarningEnabled.
        /// </summary>
        public double IsInverted
        {
            get { return (double)GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }

        /// <summary>
        /// Bit depth of the source samples; ChannelCorrelationShader sets 8 or 16 here, and the
        /// registered default is 8.
        /// </summary>
        public double PixelDepth
        {
            get { return (double)GetValue(PixelDepthProperty); }
            set { SetValue(PixelDepthProperty, value); }
        }

        public double ZeroIsTransparent
        {
            get { return (double)GetValue(ZeroIsTransparentProperty); }
            set { SetValue(ZeroIsTransparentProperty, value); }
        }

        public double IsAdditive
        {
            get { return (double)GetValue(IsAdditiveProperty); }
            set { SetValue(IsAdditiveProperty, value); }
        }

        /// <summary>
        /// Count of color map slots, stored as a double; ChannelCorrelationShader never sets more
        /// than 2.
        /// </summary>
        public double NumColorMaps
        {
            get { return (double)GetValue(NumColorMapsProperty); }
            set { SetValue(NumColorMapsProperty, value); }
        }

        public Color ColorMap1Color
        {
            get { return (Color)GetValue(ColorMap1ColorProperty); }
            set { SetValue(ColorMap1ColorProperty, value); }
        }

        /// <summary>
        /// Carries a map's normalized lower bound, normalized upper bound and solid flag in X, Y
        /// and Z; ChannelCorrelationShader fills unused slots with (-1, -1, 0).
        /// </summary>
        public Vector3D ColorMap1Params
        {
            get { return (Vector3D)GetValue(ColorMap1ParamsProperty); }
            set { SetValue(ColorMap1ParamsProperty, value); }
        }

        public Color ColorMap2Color
        {
            get { return (Color)GetValue(ColorMap2ColorProperty); }
            set { SetValue(ColorMap2ColorProperty, value); }
        }

        public Vector3D ColorMap2Params
        {
            get { return (Vector3D)GetValue(ColorMap2ParamsProperty); }
            set { SetValue(ColorMap2ParamsProperty, value); }
        }

        public Color ColorMap3Color
        {
            get { return (Color)GetValue(ColorMap3ColorProperty); }
            set { SetValue(ColorMap3ColorProperty, value); }
        }

        public Vector3D ColorMap3Params
        {
            get { return (Vector3D)GetValue(ColorMap3ParamsProperty); }
            set { SetValue(ColorMap3ParamsProperty, value); }
        }

        public Color ColorMap4Color
        {
            get { return (Color)GetValue(ColorMap4ColorProperty); }
            set { SetValue(ColorMap4ColorProperty, value); }
        }

        public Vector3D ColorMap4Params
        {
            get { return (Vector3D)GetValue(ColorMap4ParamsProperty); }
            set { SetValue(ColorMap4ParamsProperty, value); }
        }

        /// <summary>
        /// Returns the instance belonging to the calling thread, creating it on that thread's first
        /// use.
        /// </summary>
        private PixelShader GetPixelShader()
        {
            return m_shader.Value;
        }

        /// <summary>
        /// Register 18. Registers 0 to 15 hold the main settings and the four color map slots; 16
        /// to 18 hold the additive flag, the saturation color and the saturation flag.
        /// </summary>
        private static readonly DependencyProperty SaturationWarningEnabledProperty =
            DependencyProperty.Register("SaturationWarningEnabled", typeof(double), typeof(ChannelCorrelationEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(18)));

        public static readonly DependencyProperty SaturationColorProperty =
            DependencyProperty.Register("SaturationColor", typeof(Color), typeof(ChannelCorrelationEffect),
            new UIPropertyMetadata(System.Windows.Media.Colors.Yellow, PixelShaderConstantCallback(17)));

        /// <summary>
        /// Sampler register 0. ChannelCorrelationShader never assigns Input and relies on the image
        /// the effect is attached to for the pixels.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ChannelCorrelationEffect), 0);

        /// <summary>
        /// Register 0, default white.
        /// </summary>
        public static readonly DependencyProperty MainColorProperty =
                                      DependencyProperty.Register("MainColor", typeof(Color), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(System.Windows.Media.Colors.White, PixelShaderConstantCallback(0)));

        /// <summary>
        /// PixelMin and PixelMax use registers 1 and 2 and default to 0 and 1, the full normalized
        /// range.
        /// </summary>
        public static readonly DependencyProperty PixelMinProperty =
            DependencyProperty.Register("PixelMin", typeof(double), typeof(ChannelCorrelationEffect),
                                                                                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty PixelMaxProperty =
            DependencyProperty.Register("PixelMax", typeof(double), typeof(ChannelCorrelationEffect),
                                                                                    new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));

        /// <summary>
        /// Register 3, default 1.
        /// </summary>
        public static readonly DependencyProperty GammaProperty =
            DependencyProperty.Register("Gamma", typeof(double), typeof(ChannelCorrelationEffect),
                                                                     new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));

        public static readonly DependencyProperty IsInvertedProperty =
            DependencyProperty.Register("IsInverted", typeof(double), typeof(ChannelCorrelationEffect),
                                                                     new UIPropertyMetadata(0.0, PixelShaderConstantCallback(4)));

        /// <summary>
        /// Register 5, default 8.
        /// </summary>
        public static readonly DependencyProperty PixelDepthProperty =
            DependencyProperty.Register("PixelDepth", typeof(double), typeof(ChannelCorrelationEffect),
                                                                     new UIPropertyMetadata(8.0, PixelShaderConstantCallback(5)));

        public static readonly DependencyProperty ZeroIsTransparentProperty =
            DependencyProperty.Register("ZeroIsTransparent", typeof(double), typeof(ChannelCorrelationEffect),
                                                                     new UIPropertyMetadata(0.0, PixelShaderConstantCallback(6)));

        /// <summary>
        /// Register 16, placed after the color map block rather than next to the other flags in
        /// registers 4 and 6.
        /// </summary>
        public static readonly DependencyProperty IsAdditiveProperty =
            DependencyProperty.Register("IsAdditive", typeof(double), typeof(ChannelCorrelationEffect),
                                                                     new UIPropertyMetadata(0.0, PixelShaderConstantCallback(16)));

        /// <summary>
        /// Register 7, default 0.
        /// </summary>
        public static readonly DependencyProperty NumColorMapsProperty =
            DependencyProperty.Register("NumColorMaps", typeof(double), typeof(ChannelCorrelationEffect),
                                                                     new UIPropertyMetadata(0.0, PixelShaderConstantCallback(7)));

        /// <summary>
        /// Each color map slot takes two consecutive registers, color then params: slot 1 uses 8
        /// and 9, slot 2 uses 10 and 11, slot 3 uses 12 and 13, and slot 4 uses 14 and 15.
        /// </summary>
        public static readonly DependencyProperty ColorMap1ColorProperty =
                                      DependencyProperty.Register("ColorMap1Color", typeof(Color), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(System.Windows.Media.Colors.White, PixelShaderConstantCallback(8)));

        /// <summary>
        /// Default zero vector; ChannelCorrelationShader overwrites all four params slots before
        /// each render.
        /// </summary>
        public static readonly DependencyProperty ColorMap1ParamsProperty =
                                      DependencyProperty.Register("ColorMap1Params", typeof(Vector3D), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(9)));

        public static readonly DependencyProperty ColorMap2ColorProperty =
                                      DependencyProperty.Register("ColorMap2Color", typeof(Color), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(System.Windows.Media.Colors.White, PixelShaderConstantCallback(10)));

        public static readonly DependencyProperty ColorMap2ParamsProperty =
                                      DependencyProperty.Register("ColorMap2Params", typeof(Vector3D), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(11)));

        public static readonly DependencyProperty ColorMap3ColorProperty =
                                      DependencyProperty.Register("ColorMap3Color", typeof(Color), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(System.Windows.Media.Colors.White, PixelShaderConstantCallback(12)));

        public static readonly DependencyProperty ColorMap3ParamsProperty =
                                      DependencyProperty.Register("ColorMap3Params", typeof(Vector3D), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(13)));

        public static readonly DependencyProperty ColorMap4ColorProperty =
                                      DependencyProperty.Register("ColorMap4Color", typeof(Color), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(System.Windows.Media.Colors.White, PixelShaderConstantCallback(14)));

        public static readonly DependencyProperty ColorMap4ParamsProperty =
                                      DependencyProperty.Register("ColorMap4Params", typeof(Vector3D), typeof(ChannelCorrelationEffect),
                                                                                                   new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(15)));


        /// <summary>
        /// One PixelShader per thread, because WPF objects of this kind are bound to the thread
        /// that creates them and cannot be shared across dispatcher threads. The pack URI loads
        /// ChannelCorrelation.ps from the Maps.Common assembly's resources.
        /// </summary>
        private static readonly ThreadLocal<PixelShader> m_shader = new ThreadLocal<PixelShader>(() =>
                                                                                                {
                                                                                                    PixelShader pixelShader = new PixelShader();
                                                                                                    pixelShader.UriSource = new Uri(@"pack://application:,,,/Maps.Common;component/Shaders/ChannelCorrelation.ps");
                                                                                                    return pixelShader;
                                                                                                });

    }
}
