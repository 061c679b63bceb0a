/*
 * Creates in-memory large images: CreateNewImage allocates a new image of the requested size and
 * format, while CreateFrom wraps an existing RawImage, which the wrapper does not dispose.
 */
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;

namespace Maps.Common.LargeImage
{
    public class LargeRawImageFactory : LargeImageFactory
    {
        #region Public Interface
        protected override ILargeImage CreateNewImage(System.Drawing.Size imageSize, Encoding encoding, int bitDepth)
        {
            return new LargeRawImage(imageSize.Width, imageSize.Height, encoding, bitDepth);
        }

        public ILargeImage CreateFrom(RawImage underlyingImage)
        {
            return new LargeRawImage(underlyingImage);
        }
        #endregion //Public Interface
    }
}
