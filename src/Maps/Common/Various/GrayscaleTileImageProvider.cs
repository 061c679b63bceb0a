/*
 * Tile image provider that holds tiles as 8-bit grayscale (Gray8). Drawn and loaded Bgra32 images
 * are reduced to Gray8, while Gray8 and Indexed8 images pass through unchanged. When saving, the
 * disk format is adopted from the first saved image if it is still undefined; a Bgra32 disk format
 * causes images to be expanded again. A single static 256-entry gray palette is attached to the
 * GDI+ 8bpp bitmaps made here, so their index values display as gray levels.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

using Maps.Common.Utils;


namespace Maps.Common.Various
{
	public class GrayscaleTileImageProvider : PerseusTileImageProvider
	{
		/// <summary>
		/// Shared by all instances and built lazily by CreateGrayscalePalette.
		/// </summary>
		private static System.Drawing.Imaging.ColorPalette palette;

		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}

        public override void SaveImage(Bitmap image, int level, int column, int row)
        {
            base.SaveImage(image, level, column, row);
        }

        public override PixelFormat Format
        {
			get { return PixelFormats.Gray8; }
        }

        public override Bitmap CreateImage(Size size)
        {
            // The bitmap gets the pixel format that ImageUtilities maps from Gray8, plus the gray
            // palette, so any palette indices written by drawing code display as matching gray
            // levels.
            Bitmap drawTarget = new Bitmap(size.Width, size.Height, ImageUtilities.ConvertPixelFormat(this.Format));
            drawTarget.Palette = CreateGrayscalePalette();
            return drawTarget;
        }

        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
			// Only Bgra32 is converted; any format other than Bgra32, Gray8 or Indexed8 is
			// rejected.
			if (sourceImage.Format == PixelFormats.Bgra32)
				return CopyImageTo8bpp(sourceImage);

			if (sourceImage.Format == PixelFormats.Gray8)
				return sourceImage;

			if (sourceImage.Format == PixelFormats.Indexed8)
				return sourceImage;

			throw new ArgumentException("Unsupported pixel format.", "sourceImage");
        }

        protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
			if (sourceImage.Format == PixelFormats.Bgra32)
				return CopyImageTo8bpp(sourceImage);

			if (sourceImage.Format == PixelFormats.Gray8)
				return sourceImage;

			if (sourceImage.Format == PixelFormats.Indexed8)
				return sourceImage;

			throw new ArgumentException("Unsupported pixel format.", "sourceImage");
        }

        protected override BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
			// The first image saved while DiskFormat is undefined fixes the disk format for all
			// later saves by this instance.
			if (this.DiskFormat == ImageUtilities.UndefinedPixelFormat)
				this.DiskFormat = sourceImage.Format;

            if (this.DiskFormat == PixelFormats.Gray8)
				return sourceImage;

            // Gray8 and Indexed8 images are written as they are; only a Bgra32 disk format needs
            // conversion.
            if (this.DiskFormat == PixelFormats.Bgra32)
				return ConvertImageTo32bpp(sourceImage);

			if (this.DiskFormat == PixelFormats.Indexed8)
				return sourceImage;

			throw new ArgumentException("Unsupported pixel format.", "sourceImage");
        }

		public virtual System.Drawing.Imaging.ColorPalette CreateGrayscalePalette()
		{
			if (palette == null)
			{
				// A throwaway 8bpp indexed bitmap supplies a ColorPalette instance. GDI+ Palette
				// returns a copy, so editing the entries and assigning the palette back to a
				// bitmap, as CreateImage does, is what takes effect.
				using (Bitmap bitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
				{
					palette = bitmap.Palette;
				}
				for (int i = 0; i < 256; i++)
				{
					// Entry i becomes the opaque gray (i, i, i), so index 0 is black and 255 is
					// white.
					palette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
				}
			}

			return palette;
		}

		public virtual BitmapSource CopyImageToIndexed8(BitmapSource bitmapSource)
		{
			// Returns the Gray8 image built by CopyImageTo8bpp(BitmapSource); no palette is
			// created here.
			return this.CopyImageTo8bpp(bitmapSource);
		}

		public virtual unsafe Bitmap CopyImageTo8bpp(Bitmap srcBitmap)
		{
			// Locking the source bitmap serialises this with other code that locks the same
			// Bitmap, since LockBits cannot be held twice.
			lock (srcBitmap)
			{
				if (srcBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
					throw new ArgumentException("Source bitmap must be Format32bppArgb");

				Bitmap dstBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

				System.Drawing.Imaging.BitmapData srcBitmapData = srcBitmap.LockBits(
					new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height),
					System.Drawing.Imaging.ImageLockMode.ReadOnly,
					srcBitmap.PixelFormat);
				System.Drawing.Imaging.BitmapData dstBitmapData = dstBitmap.LockBits(
					new Rectangle(0, 0, dstBitmap.Width, dstBitmap.Height),
					System.Drawing.Imaging.ImageLockMode.WriteOnly,
					dstBitmap.PixelFormat);

				byte* srcPtr = (byte*) srcBitmapData.Scan0.ToPointer();
				byte* dstPtr = (byte*) dstBitmapData.Scan0.ToPointer();
				for (int row = 0; row < srcBitmap.Height; row++)
				{
					for (int col = 0; col < srcBitmap.Width; col++)
					{
						// Stride is used for row offsets because rows may be padded. The source
						// advances 4 bytes per pixel and the first byte is kept; in GDI+
						// Format32bppArgb memory order that byte is blue, which equals the gray
						// level when B, G and R are equal.
						byte* srcPixelPtr = srcPtr + row * (int) srcBitmapData.Stride + col * 4;
						byte* dstPixelPtr = dstPtr + row * (int) dstBitmapData.Stride + col;
						*dstPixelPtr = *srcPixelPtr;
                    }
				}

				srcBitmap.UnlockBits(srcBitmapData);
				dstBitmap.UnlockBits(dstBitmapData);

				// The palette is applied after the bits are unlocked; without it the 8bpp indices
				// would not display as gray.
				dstBitmap.Palette = CreateGrayscalePalette();
				
				return dstBitmap;
			}
		}

		public virtual BitmapSource CopyImageTo8bpp(BitmapSource bitmapSource)
		{
			FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);

			// Gray8 has 8 bits per pixel, so the stride is simply the width: a 256×256 tile gives
			// a stride of 256 and a buffer of 65536 bytes.
			int stride = convertedBitmap.PixelWidth * (convertedBitmap.Format.BitsPerPixel / 8);
			byte[] pixels = new byte[stride * convertedBitmap.PixelHeight];
			convertedBitmap.CopyPixels(pixels, stride, 0);

			// The pixels are copied into a new WriteableBitmap with the source DPI, so the result
			// no longer depends on the lazy converter or its source.
			WriteableBitmap writeableBitmap = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);
			writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), pixels, stride, 0);
			return writeableBitmap;
		}

		public virtual BitmapSource ConvertImageTo32bpp(BitmapSource bitmapSource)
		{
			// Unlike the Gray8 copy, this returns the converter itself; Source and
			// DestinationFormat must be set between BeginInit and EndInit.
			FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap();
			convertedBitmap.BeginInit();
			convertedBitmap.Source = bitmapSource;
			convertedBitmap.DestinationFormat = PixelFormats.Bgra32;
			convertedBitmap.EndInit();
			return convertedBitmap;
		}
	}
}
