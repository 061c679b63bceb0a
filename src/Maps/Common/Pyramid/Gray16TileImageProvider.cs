/*
 * Serves pyramid tiles as 16-bit grayscale images, with both the in-memory format and the on-disk
 * format fixed to Gray16. Each of the three conversion hooks inherited from the base provider
 * returns an image unchanged when it already matches, and throws otherwise. No pixel conversion
 * ever happens here, so any tile that is drawn, loaded or saved must already be Gray16.
 */
using System;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Maps.Common.Utils;
using Maps.Common.Various;

namespace Maps.Common.Pyramid
{
    public class Gray16TileImageProvider : PerseusTileImageProvider
    {
        #region Construction
        public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
        { }

        public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
        { }

        public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
        { }
        #endregion

        #region Methods
        public override PixelFormat Format
        {
            get { return PixelFormats.Gray16; }
        }

        public override PixelFormat DiskPixelFormat
        {
            get { return PixelFormats.Gray16; }
        }

        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            // No conversion is tried; a Bgra32 or Gray8 drawing raises an ArgumentException that
            // names the offending format instead of being reduced to Gray16.
            if (sourceImage.Format != this.Format)
            {
                throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), "sourceImage");
            }
            return sourceImage;
        }

        protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != this.Format)
            {
                throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), "sourceImage");
            }
            return sourceImage;
        }

        protected override BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
            // Compares against DiskPixelFormat rather than Format, but both return Gray16, so this
            // accepts exactly the images the other two hooks accept.
            if (sourceImage.Format != this.DiskPixelFormat)
            {
                throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), "sourceImage");
            }
            return sourceImage;
        }
        #endregion
    }
}
