/*
 * Renders an image through ChannelColorMapEffect off-screen and captures the result as a bitmap.
 * The constructor builds an Image inside a Viewbox with the effect attached. Run sizes and lays
 * out that tree by hand, copies the colour, range and solid settings into the effect, and renders
 * the Viewbox into a RenderTargetBitmap stored in Output. Source must be set before Run, since Run
 * reads its size.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace Maps.Common.Shaders
{
    public class ChannelColorMapShader
    {
        #region Fields

        private const double WPF_DPI_X = 96.0;
        private const double WPF_DPI_Y = 96.0;
        private readonly Image img;
        private readonly Viewbox viewbox;
        private readonly ChannelColorMapEffect effect;
        private ImageSource source;
        private Color color = Colors.White;
        private bool isSolid;
        private BitmapSource output;

        #endregion

        #region Constructor

        public ChannelColorMapShader()
        {
            img = new Image();
            // Stretch.None on both elements keeps the image at its own size, so the rendered
            // pixels line up with the source.
            img.Stretch = Stretch.None;
            viewbox = new Viewbox();
            viewbox.Stretch = Stretch.None;
            viewbox.Child = img;
            effect = new ChannelColorMapEffect();
            img.Effect = effect;
        }

        #endregion

        #region Public Methods

        public void Run()
        {
            img.BeginInit();
            img.Width = Source.Width;
            img.Height = Source.Height;
            img.Source = Source;
            img.EndInit();

            // The elements are never placed in a window, so no layout pass runs on its own.
            // Measure, Arrange and UpdateLayout give the Viewbox a size to render at.
            viewbox.Measure(new System.Windows.Size(img.Width, img.Height));
            viewbox.Arrange(new Rect(0, 0, img.Width, img.Height));
            viewbox.UpdateLayout();

            effect.Color = color;
            effect.PixelMin = PixelMin;
            effect.PixelMax = PixelMax;
            effect.IsSolid = IsSolid == true ? 1 : 0;
            // The pixel size is the DIP size scaled by DPI over 96. For a 512-wide source at DpiX
            // 192, the bitmap is (int)(512*192/96) = 1024 pixels wide, and the cast truncates any
            // fraction.
            var outputBitmap = new RenderTargetBitmap((int)(img.Width * DpiX / WPF_DPI_X), (int)(img.Height * DpiY / WPF_DPI_Y), DpiX, DpiY, PixelFormats.Pbgra32);
            outputBitmap.Render(viewbox);
            Output = outputBitmap;
            // Output keeps the rendered bitmap, while the effect's input, its shader and the
            // image's source are dropped.
            effect.Cleanup();
            this.img.Source = null;
            outputBitmap = null;
        }

        #endregion

        #region Properties

        public ImageSource Source
        {
            get
            {
                return this.source;
            }
            set
            {
                if (this.source != value)
                {
                    this.source = value;
                }
            }
        }

        public System.Windows.Media.Color Color
        {
            get
            {
                return this.color;
            }
            set
            {
                if (this.color != value)
                {
                    this.color = value;
                }
            }
        }

        public double PixelMin { get; set; }

        public double PixelMax { get; set; } = 1.0;

        public bool IsSolid
        {
            get
            {
                return this.isSolid;
            }
            set
            {
                if (this.isSolid != value)
                {
                    this.isSolid = value;
                }
            }
        }

        public BitmapSource Output
        {
            get
            {
                return this.output;
            }
            private set
            {
                if (this.output != value)
                {
                    this.output = value;
                }
            }
        }

        public double DpiX { get; set; } = WPF_DPI_X;

        public double DpiY { get; set; } = WPF_DPI_Y;

        #endregion
    }
}
