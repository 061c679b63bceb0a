/*
 * Tile image provider that keeps tiles as 16-bit grayscale both in memory and on disk. Every
 * conversion hook is a pass-through that returns the image unchanged if it is already Gray16 and
 * otherwise throws ArgumentException. Nothing is converted, so callers must supply Gray16 images.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

using Maps.Common.Utils;


namespace Maps.Common.Various
{
	public class Gray16TileImageProvider : PerseusTileImageProvider
	{
		/// <summary>
		/// The constructors only forward to the base provider; they differ in whether a cache size,
		/// an existing cache or neither is supplied.
		/// </summary>
		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}

        public override PixelFormat Format
        {
			get { return PixelFormats.Gray16; }
        }

		/// <summary>
		/// Identical to Format, so saving needs no change of pixel layout.
		/// </summary>
		public override PixelFormat DiskFormat
        {
			get { return PixelFormats.Gray16; }
        }

        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Format)
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, nameof(sourceImage));

			return sourceImage;
        }

        protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
			if (sourceImage.Format != Format)
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, nameof(sourceImage));

			return sourceImage;
        }

        /// <summary>
        /// Checked against DiskFormat rather than Format; the two are equal here, so the result is
        /// the same as for the other hooks.
        /// </summary>
        protected override BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
			if (sourceImage.Format != DiskFormat)
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, nameof(sourceImage));

			return sourceImage;
        }
    }
}
