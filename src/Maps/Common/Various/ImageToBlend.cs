/*
 * Holds one channel image for blending, together with the pixel depth it had originally and the
 * ChannelParameters that control how it is drawn; all three are set once in the constructor and
 * cannot be changed from outside the class.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using Maps.Common.Shaders;
using Maps.Common.Pyramid;
using Maps.Common.Properties;
using Maps.Common.Utils;
using FileAccess = System.IO.FileAccess;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using RectD = System.Windows.Rect;
using PointD = System.Windows.Point;

namespace Maps.Common.Various
{
    public class ImageToBlend
    {
        public Bitmap Image { get; private set; }

        /// <summary>
        /// The correlator picks the copy format from this value: 16 gives Gray16, 32 gives Pbgra32,
        /// and any other value gives Gray8.
        /// </summary>
        public int OriginalPixelDepth { get; private set; }

        public ChannelParameters BlendParameters { get; private set; }

        public ImageToBlend(Bitmap image, int originalPixelDepth, ChannelParameters blendParameters)
        {
            this.Image = image;
            this.BlendParameters = blendParameters;
            this.OriginalPixelDepth = originalPixelDepth;
        }
    }
}
