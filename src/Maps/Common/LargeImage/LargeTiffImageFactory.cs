/*
 * Supplies LargeTiffImage instances to the LargeImageFactory base, passing encoding and bit depth
 * through ToPixelFormat, so an unsupported pair throws NotSupportedException.
 */
using System.Drawing;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using Maps.Common.Utils;

namespace Maps.Common.LargeImage
{
    public class LargeTiffImageFactory : LargeImageFactory
    {
        protected override ILargeImage CreateNewImage(Size imageSize, Encoding encoding, int bitDepth)
        {
            return new LargeTiffImage(imageSize.Width, imageSize.Height, encoding, bitDepth);
        }
    }
}
