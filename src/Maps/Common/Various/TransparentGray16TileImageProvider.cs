using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Size = System.Drawing.Size;

namespace Maps.Common.Various
{
    /// <summary>
    /// A TileImageProvider that loads tiles (.zoom and .tile) as Gray16 with 0,0,0,0 as transparent.  Draw
    /// images must be of PixelFormat.Gray16.
    /// </summary>
    public class TransparentGray16TileImageProvider : Gray16TileImageProvider
    {
        /// <summary>
        /// Tile constructor.
        /// </summary>
        /// <param name="fileSystemLocation">Top level directory containing tile .zoom and tile files.</param>
        /// <param name="tileSize">Pixel dimensions of each tile (e.g. 512 x 512).</param>
        /// <param name="filePathTemplate">
        /// Template string for formulating the complete file system path for a file (used when passed to File.Open).  Optionally
        /// may be used to introduce comment lines and other value prefixes for indexes (such as "col_", "row_", and "zoom_").  Comment
        /// values or zoom width are not currently processed by this implementation.
        /// </param>
        /// <param name="keepTopmost">If this image provider should persist in cache in a hierarchy of provider.</param>
        public TransparentGray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
          : base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
        {
        }

        /// <summary>
        /// Tile constructor
        /// </summary>
        /// <param name="fileSystemLocation">Top level directory containing tile .zoom and tile files.</param>
        /// <param name="tileSize">Pixel dimensions of each tile (e.g. 512 x 512).</param>
        /// <param name="filePathTemplate">
        /// Template string for formulating the complete file system path for a file (used when passed to File.Open).  Optionally
        /// may be used to introduce comment lines and other value prefixes for indexes (such as "col_", "row_", and "zoom_").  Comment
        /// values or zoom width are not currently processed by this implementation.
        /// </param>
        /// <param name="cacheSize">Size in megabytes to use as maximum bitmap cache size for this instance.  Use 0 for default size.</param>
        /// <param name="keepTopmost">If this image provider should persist in cache in a hierarchy of provider.</param>
        public TransparentGray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
          : base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
        {
        }

        /// <summary>
        /// Tile constructor.
        /// </summary>
        /// <param name="fileSystemLocation">Top level directory containing tile .zoom and tile files.</param>
        /// <param name="tileSize">Pixel dimensions of each tile (e.g. 512 x 512).</param>
        /// <param name="filePathTemplate">
        /// Template string for formulating the complete file system path for a file (used when passed to File.Open).  Optionally
        /// may be used to introduce comment lines and other value prefixes for indexes (such as "col_", "row_", and "zoom_").  Comment
        /// values or zoom width are not currently processed by this implementation.
        /// </param>
        /// <param name="cache">Cache object to use as a second level synchronous cache for this instance.</param>
        /// <param name="keepTopmost">If this image provider should persist in cache in a hierarchy of provider.</param>
        public TransparentGray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
          : base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
        {
        }

        /// <summary>
        /// Only images already in this provider's Format are accepted, with no conversion.
        /// </summary>
        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Format)
            {
                throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, nameof(sourceImage));
            }

            return CopyToTransparent(sourceImage);
        }

        protected BitmapSource CopyToTransparent(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Format)
            {
                throw new ArgumentException("Source bitmap must be " + Format);
            }

            // Each Gray16 pixel is 2 bytes, so the stride divided by 2 gives the number of ushort
            // elements per row. For example, a 512-pixel row is 1024 bytes, which is 512 ushorts.
            int stride = ImageUtilities.GetStride(sourceImage.PixelWidth, sourceImage.Format);
            // This assumes the stride from GetStride is even, so that rows line up on ushort
            // boundaries in the buffer.
            int pixelStridee = stride / 2;
            ushort[] data = new ushort[pixelStridee * sourceImage.PixelHeight];
            sourceImage.CopyPixels(data, stride, 0);
            // Every value is shifted up by 1 and capped at 65535, so that 0 stays free for
            // transparency. For example, 0 becomes 1, 1000 becomes 1001, and 65535 stays 65535.
            for (int i = 0; i < pixelStridee * sourceImage.PixelHeight; i++)
            {
                // The addition is done in int, so 1 + 65535 does not wrap around to 0 before
                // Math.Min caps it.
                data[i] = (ushort)Math.Min(1 + data[i], ushort.MaxValue);
            }

            // We could reuse the data buffer.  The WritableBitmap will make its own copy.
            WriteableBitmap bmp = new WriteableBitmap(sourceImage.PixelWidth, sourceImage.PixelHeight,
                sourceImage.DpiX, sourceImage.DpiY, PixelFormats.Gray16, null);

            bmp.WritePixels(new Int32Rect(0, 0, sourceImage.PixelWidth, sourceImage.PixelHeight), data, stride, 0);
            return bmp;
        }
    }
}
