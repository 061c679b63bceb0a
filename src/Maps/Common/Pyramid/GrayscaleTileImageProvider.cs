/*
 * Serves pyramid tiles as 8-bit grayscale: in memory they are Gray8, drawn or loaded Bgra32 images
 * are reduced to Gray8, Gray8 and Indexed8 pass through, and other formats throw. The disk format
 * is fixed lazily by the first saved image while DiskPixelFormat is still undefined, and later
 * saves are adapted to it. GDI+ bitmaps made here are 8bpp indexed and share one static 256-entry
 * gray palette that is built on first use. Two CopyImageTo8bpp overloads handle GDI+ and WPF
 * images separately.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.Utils;
using Maps.Common.Various;

namespace Maps.Common.Pyramid
{
    public class GrayscaleTileImageProvider : PerseusTileImageProvider
    {
        #region Private Fields
        /// <summary>
        /// Shared by every instance and built once by CreateGrayscalePalette; the same palette
        /// object is assigned to each bitmap created here.
        /// </summary>
        private static ColorPalette palette;
        #endregion

        #region Construction
        public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
        { }

        public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
        { }

        public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
        { }
        #endregion

        #region Methods
        /// <summary>
        /// Only forwards to the base implementation; nothing is added before or after the save.
        /// </summary>
        public override void SaveImage(Bitmap image, int level, int column, int row)
        {
            base.SaveImage(image, level, column, row);
        }

        public override System.Windows.Media.PixelFormat Format
        {
            get { return PixelFormats.Gray8; }
        }

        public override Bitmap CreateImage(Size size)
        {
            // The GDI+ pixel format comes from ConvertPixelFormat applied to Format, and the
            // shared palette is attached, whose entry i is the opaque color (i, i, i).
            return new Bitmap(size.Width, size.Height, ImageUtilities.ConvertPixelFormat(Format)) { Palette = CreateGrayscalePalette() };
        }

        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            // Bgra32 is reduced through WPF's Gray8 conversion; Gray8 and Indexed8 are returned as
            // the same object, so an Indexed8 image keeps its own palette rather than being
            // remapped to gray.
            if (sourceImage.Format == PixelFormats.Bgra32)
            {
                return this.CopyImageTo8bpp(sourceImage);
            }
            else if (sourceImage.Format == PixelFormats.Gray8)
            {
                return sourceImage;
            }
            else if (sourceImage.Format == PixelFormats.Indexed8)
            {
                return sourceImage;
            }
            throw new ArgumentException("Unsupported pixel format.", "sourceImage");
        }

        protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            // Tiles read from disk follow the same three-way rule as drawn images.
            if (sourceImage.Format == PixelFormats.Bgra32)
            {
                return this.CopyImageTo8bpp(sourceImage);
            }
            else if (sourceImage.Format == PixelFormats.Gray8)
            {
                return sourceImage;
            }
            else if (sourceImage.Format == PixelFormats.Indexed8)
            {
                return sourceImage;
            }
            throw new ArgumentException("Unsupported pixel format.", "sourceImage");
        }

        protected override BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
            // The first save fixes the disk format: while it is undefined the incoming image's
            // format is adopted, so a first Gray8 save makes every later save target Gray8.
            if (this.DiskPixelFormat == ImageUtilities.UndefinedPixelFormat)
            {
                this.DiskPixelFormat = sourceImage.Format;
            }
            if (this.DiskPixelFormat == PixelFormats.Gray8)
            {
                return sourceImage;
            }
            else if (this.DiskPixelFormat == PixelFormats.Bgra32)
            {
                // With a Bgra32 disk format, an image saved here is widened to Bgra32 before it is
                // written.
                return this.ConvertImageTo32bpp(sourceImage);
            }
            else if (this.DiskPixelFormat == PixelFormats.Indexed8)
            {
                return sourceImage;
            }
            // Reached for any other disk format, including one adopted from a first saved image
            // whose format is not handled.
            throw new ArgumentException("Unsupported pixel format.", "sourceImage");
        }

        public virtual ColorPalette CreateGrayscalePalette()
        {
            // A ColorPalette cannot be constructed directly, so a throwaway 1x1 8bpp indexed
            // bitmap is made just to obtain one; the palette is built only while the static field
            // is still null.
            if (palette == null)
            {
                using (var tempImage = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    palette = tempImage.Palette;
                }

                // Fills all 256 entries with an opaque gray ramp: entry 0 is black, entry 128 is
                // (128, 128, 128), and entry 255 is white.
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
                }
            }
            return palette;
        }

        /// <summary>
        /// Returns the Gray8 result of the WPF CopyImageTo8bpp overload; no Indexed8 image is
        /// produced.
        /// </summary>
        public virtual BitmapSource CopyImageToIndexed8(BitmapSource bitmapSource)
        {
            return CopyImageTo8bpp(bitmapSource);
        }

        public virtual unsafe Bitmap CopyImageTo8bpp(Bitmap srcBitmap)
        {
            // Locking on the source bitmap keeps two calls of this method from running LockBits on
            // the same bitmap at the same time.
            lock (srcBitmap)
            {
                // Only 32bpp ARGB input is accepted because the loop below reads 4 bytes per
                // pixel.
                if (srcBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                    throw new ArgumentException("Source bitmap must be Format32bppArgb");

                Bitmap destintationBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

                // Lock existing bitmap which will be our source
                var sourceData = srcBitmap.LockBits(new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height), ImageLockMode.ReadOnly, srcBitmap.PixelFormat);

                // Lock new bitmap which will be our destination.
                var destData = destintationBitmap.LockBits(new Rectangle(0, 0, destintationBitmap.Width, destintationBitmap.Height), ImageLockMode.WriteOnly, destintationBitmap.PixelFormat);

                byte* src = (byte*)sourceData.Scan0.ToPointer();
                byte* dest = (byte*)destData.Scan0.ToPointer();

                for (int y = 0; y < srcBitmap.Height; y++)
                {
                    for (int x = 0; x < srcBitmap.Width; x++)
                    {
                        // Row starts use Stride because rows may be padded; for example, with a
                        // stride of 400, pixel (x 3, y 2) starts at byte 812. Format32bppArgb
                        // stores B, G, R, A in memory, so only the blue byte becomes the palette
                        // index, which matches the gray level when all color channels are equal.
                        byte* srcPix = src + (y * sourceData.Stride) + (x * 4);
                        dest[(y * destData.Stride) + x] = *srcPix;
                    }
                }
                // Both bitmaps are unlocked before the palette is set, and the destination gets
                // the shared gray palette so that each index shows as the matching gray level.
                srcBitmap.UnlockBits(sourceData);
                destintationBitmap.UnlockBits(destData);
                destintationBitmap.Palette = CreateGrayscalePalette();

                return destintationBitmap;
            }
        }


        public virtual BitmapSource CopyImageTo8bpp(BitmapSource bitmapSource)
        { 
            // WPF converts the source to Gray8 at 1 byte per pixel, so the stride equals the
            // width; a 256 by 256 tile gives a stride of 256 and a 65,536-byte buffer.
            var formatConvertedBitmap = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
            int stride = formatConvertedBitmap.PixelWidth * (formatConvertedBitmap.Format.BitsPerPixel / 8);
            var copiedPixels = new byte[stride * formatConvertedBitmap.PixelHeight];
            formatConvertedBitmap.CopyPixels(copiedPixels, stride, 0);
            // The pixels are written into a new WriteableBitmap that keeps the source's size and
            // DPI, so the result holds its own pixel copy.
            var bitmap = new System.Windows.Media.Imaging.WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX,
                                                                           bitmapSource.DpiY, PixelFormats.Gray8, null);
            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), copiedPixels, stride, 0);
            return bitmap;
        }

        public virtual BitmapSource ConvertImageTo32bpp(BitmapSource bitmapSource)
        {
            FormatConvertedBitmap newFormatedBitmapSource = new FormatConvertedBitmap();
            newFormatedBitmapSource.BeginInit();                    // BitmapSource objects like FormatConvertedBitmap can only have their properties changed within a BeginInit/EndInit block.
            newFormatedBitmapSource.Source = bitmapSource;          // Use the BitmapSource object defined above as the source for this new BitmapSource (chain BitmapSource objects together).
            newFormatedBitmapSource.DestinationFormat = PixelFormats.Bgra32;  // Change the format of the source to Bgra32.
            newFormatedBitmapSource.EndInit();                      // Tell the object initialization is complete.

            // The returned FormatConvertedBitmap still has bitmapSource as its Source; the
            // conversion is carried out by WPF when the pixels are read.
            return newFormatedBitmapSource;
        }
        #endregion
    }
}
