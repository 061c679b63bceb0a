/*
 * Renders a bitmap offscreen through ChannelCorrelationEffect and returns the colored result as a
 * bitmap. The constructor builds a fixed-size Image inside a Viewbox and a matching
 * RenderTargetBitmap once; each call to Run attaches a fresh effect configured from this object's
 * properties, renders into the same output bitmap, and then detaches and discards the effect.
 * Source must be set before Run, and its pixel format decides how color map bounds are normalized.
 * Because Output is the same bitmap every time, a later Run overwrites what an earlier one
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using Maps.Common.Various;

namespace Maps.Common.Shaders
{
    public class ChannelCorrelationShader
    {
        /// <summary>
        /// WPF lays out in device-independent units of 1/96 inch, so these convert layout sizes
        /// into pixel counts.
        /// </summary>
        private const double WPF_DPI_X = 96;
        private const double WPF_DPI_Y = 96;

        /// <summary>
        /// img, viewbox and outputBitmap live as long as this object and are reused on every Run;
        /// only the effect is recreated.
        /// </summary>
        private readonly Image img;
        private readonly Viewbox viewbox;
        private ChannelCorrelationEffect effect;
        private readonly RenderTargetBitmap outputBitmap;

        private BitmapSource source;

        private Color mainColor = System.Windows.Media.Colors.White;
        private bool isInverted;
        private bool zeroIsTransparent;

        public Color SaturationColor { get; set; } = System.Windows.Media.Colors.Yellow;

        public BitmapSource Source
        {
            get { return source; }
            set
            {
                if (source != value)
                {
                    source = value;
                }
            }
        }

        public Color MainColor
        {
            get { return mainColor; }
            set
            {
                if (mainColor != value)
                {
                    mainColor = value;
                }
            }
        }

        public double PixelMin { get; set; }
        public double PixelMax { get; set; } = 1;
        public double Gamma { get; set; } = 1;
        public bool IsInverted
        {
            get { return isInverted; }
            set
            {
                if (isInverted != value)
                {
                    isInverted = value;
                }
            }
        }
        public bool ZeroIsTransparent
        {
            get { return zeroIsTransparent; }
            set
            {
                if (zeroIsTransparent != value)
                {
                    zeroIsTransparent = value;
                }
            }
        }
        public bool SaturationWarningEnabled { get; set; }
        public bool IsAdditive { get; set; }

        /// <summary>
        /// Only the first two entries are sent to the shader; Run ignores any later entries.
        /// </summary>
        public IList<ColorMap> ColorMaps { get; } = new List<ColorMap>();

        /// <summary>
        /// Returns the same RenderTargetBitmap every time, overwritten by each Run.
        /// </summary>
        public BitmapSource Output
        {
            get { return outputBitmap; }
        }

        /// <summary>
        /// width and height are in layout units; the output pixel size scales them by dpi over 96,
        /// so 512 wide at 144 dpi gives 768 pixels, and the int cast drops any fraction.
        /// </summary>
        public ChannelCorrelationShader(int width, int height, double dpiX, double dpiY)
        {
            IsAdditive = false;
            img = new Image();
            img.Width = width;
            img.Height = height;
            img.Stretch = System.Windows.Media.Stretch.None;

            // Need a Viewbox to force the image to be rendered once it has an effect.

            viewbox = new Viewbox();
            viewbox.Stretch = System.Windows.Media.Stretch.None;

            viewbox.Child = img;

            // Force the view box to measure and arrange for the image it contains.

            viewbox.Measure(new System.Windows.Size(img.Width, img.Height));
            viewbox.Arrange(new System.Windows.Rect(0, 0, img.Width, img.Height));

            // Pbgra32 is the premultiplied format RenderTargetBitmap renders into.
            outputBitmap = new RenderTargetBitmap(
                (int)(img.Width * dpiX / WPF_DPI_X),
                (int)(img.Height * dpiY / WPF_DPI_Y),
                dpiX,
                dpiY,
                PixelFormats.Pbgra32);
        }

        /// <summary>
        /// Requires Source to be set: a null Source fails at the Format lookup, and an unsupported
        /// bit depth throws NotSupportedException, in both cases after the image's Source has
        /// already been assigned.
        /// </summary>
        public void Run()
        {
            img.Source = Source;

            effect = new ChannelCorrelationEffect();

            effect.MainColor = mainColor;
            effect.PixelMin = PixelMin;
            effect.PixelMax = PixelMax;
            effect.Gamma = Gamma;
            effect.SaturationColor = SaturationColor;
            effect.SaturationWarningEnabled = SaturationWarningEnabled ? 1 : 0;
            effect.IsInverted = IsInverted ? 1 : 0;
            effect.ZeroIsTransparent = ZeroIsTransparent ? 1 : 0;
            effect.IsAdditive = IsAdditive ? 1 : 0;

            // fullScale is the largest sample value for the depth, used to map color map bounds
            // into the 0 to 1 range the shader works in.
            double fullScale;
            switch (Source.Format.BitsPerPixel)
            {
                case 8:
                    fullScale = 255;
                    effect.PixelDepth = 8;
                    break;
                case 16:
                    fullScale = 65535;
                    effect.PixelDepth = 16;
                    break;
                // 32-bit sources are treated like 16-bit ones, with the same full scale of 65535
                // and PixelDepth 16.
                case 32:
                    fullScale = 65535;
                    effect.PixelDepth = 16;
                    break;
                default:
                    throw new NotSupportedException(string.Format("BitDepth {0} is not supported.", Source.Format.BitsPerPixel));
            }

            // At most two color maps reach the shader, even though the effect has four slots.
            int num = ColorMaps.Count;
            if (num > 2)
            {
                num = 2;
            }
            effect.NumColorMaps = num;

            // Marks every slot as unused first, so slots past the map count carry (-1, -1, 0)
            // rather than the zero-vector defaults.
            effect.ColorMap1Params = new System.Windows.Media.Media3D.Vector3D(-1, -1, 0);
            effect.ColorMap2Params = new System.Windows.Media.Media3D.Vector3D(-1, -1, 0);
            effect.ColorMap3Params = new System.Windows.Media.Media3D.Vector3D(-1, -1, 0);
            effect.ColorMap4Params = new System.Windows.Media.Media3D.Vector3D(-1, -1, 0);

            for (int i = 0; i < num; ++i)
            {
                ColorMap cm = ColorMaps[i];
                // Bounds are divided by the full scale: on a 16-bit source, UserMinPixelIntensity
                // 1000 and UserMaxPixelIntensity 2000 become about 0.0153 and 0.0305; Z is 1 for a
                // solid map and 0 otherwise.
                var p = new System.Windows.Media.Media3D.Vector3D(cm.UserMinPixelIntensity / fullScale, cm.UserMaxPixelIntensity / fullScale, cm.IsSolid ? 1 : 0);

                switch (i)
                {
                    case 0:
                        effect.ColorMap1Color = cm.Color;
                        effect.ColorMap1Params = p;
                        break;
                    case 1:
                        effect.ColorMap2Color = cm.Color;
                        effect.ColorMap2Params = p;
                        break;
                    case 2:
                        effect.ColorMap3Color = cm.Color;
                        effect.ColorMap3Params = p;
                        break;
                    case 3:
                        effect.ColorMap4Color = cm.Color;
                        effect.ColorMap4Params = p;
                        break;
                }
            }

            // Pushes all values, including untouched defaults, before the effect is attached and
            // rendered.
            effect.UpdateShaderValues();

            img.Effect = effect;

            // Runs layout so the new source and effect are picked up before rendering.
            viewbox.UpdateLayout();

            // Clear discards the previous run's pixels, since Render draws on top of existing
            // content.
            outputBitmap.Clear();
            outputBitmap.Render(viewbox);

            // Detaching and cleaning up after rendering keeps the image and effect from holding
            // the source or shader between runs; the rendered pixels stay in outputBitmap.
            img.Effect = null;
            effect.Cleanup();
            effect = null;

            img.Source = null;
        }
    }
}
