using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Size = System.Drawing.Size;

namespace Maps.Common.Various
{
    /// <summary>
    /// A TileImageProvider that loads tiles (.zoom and .tile) as grayscale with 0,0,0,0 as transparent.  Draw
    /// images must be of PixelFormat.Gray8.
    /// </summary>
    public class TransparentGrayscaleTileImageProvider : GrayscaleTileImageProvider
    {
        /// <summary>
        /// Built once on first call to CreateGrayscalePalette and then shared by every instance of
        /// this provider, so all of them return the same ColorPalette object.
        /// </summary>
        private static ColorPalette palette;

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
        public TransparentGrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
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
        public TransparentGrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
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
        public TransparentGrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
          : base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
        {
        }

        private void CorrectPalette(Bitmap image)
        {
            // Bitmap.Palette hands back a copy, so changing its entries has no effect until the
            // palette is assigned back to the image.
            ColorPalette p = image.Palette;
            // Index 0 becomes fully transparent black, so pixels with value 0 are not drawn over
            // lower layers.
            p.Entries[0] = Color.FromArgb(0, 0, 0, 0);
            image.Palette = p;
        }

        protected override void ClearImage(Bitmap image)
        {
            // The fast clear leaves the image palette as it was, so entry 0 has to be made
            // transparent again afterwards.
            FastImageIO.ClearImage(image);
            CorrectPalette(image);
        }

        protected override Bitmap CopyImage(Bitmap srcImage)
        {
            // The copy brings over the source palette, which may still have an opaque entry 0.
            var destImage = FastImageIO.CopyImage(srcImage);
            CorrectPalette(destImage);
            return destImage;
        }

        protected override Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
        {
            // The palette is corrected on the image that is returned, which may differ from the
            // destImage passed in.
            var newDestImage = FastImageIO.CopyImage(srcImage, destImage);
            CorrectPalette(newDestImage);
            return newDestImage;
        }

        /// <summary>
        /// Creates a 256 color palette for this image.
        /// </summary>
        public override ColorPalette CreateGrayscalePalette()
        {
            // The palette is created lazily, and there is no lock, so two threads calling at the
            // same time can each build one.
            if (palette == null)
            {
                // The ColorPalette constructor is not public, so a 1x1 indexed bitmap serves only
                // to get a 256-entry palette object.
                using (Bitmap image = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
                {
                    palette = image.Palette;
                }

                // Entry 0 is transparent and entries 1 to 255 are opaque grays of equal value. For
                // example, entry 128 is ARGB(255,128,128,128).
                palette.Entries[0] = Color.FromArgb(0, 0, 0, 0);
                for (int i = 1; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(0xFF, i, i, i);
                }
            }
            return palette;
        }

        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            // Drawn images are turned into Gray8 with no zeros, so that drawn black shows up as
            // near-black instead of becoming transparent.
            if (sourceImage.Format == PixelFormats.Bgra32)
            {
                return CopyImageToTransparent8bpp(sourceImage);
            }
            else if (sourceImage.Format == PixelFormats.Gray8)
            {
                return CopyImageToTransparent(sourceImage);
            }
            else if (sourceImage.Format == PixelFormats.Indexed8)
            {
                return CopyImageToTransparent(sourceImage);
            }
            else
            {
                // Any format other than Bgra32, Gray8 or Indexed8 is rejected.
                throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, nameof(sourceImage));
            }
        }

        protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            return base.ConvertLoadedImageToOwnFormat(sourceImage);
        }

        public virtual BitmapSource CopyImageToTransparent(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Gray8 && bitmapSource.Format != PixelFormats.Indexed8)
            {
                throw new ArgumentException("Source bitmap must be Gray8");
            }

            // Stride is computed with no row padding. For example, a Gray8 width of 512 gives 512
            // * (8 / 8) = 512 bytes per row.
            int stride = bitmapSource.PixelWidth * ((int)bitmapSource.Format.BitsPerPixel / 8);
            byte[] data = new byte[stride * bitmapSource.PixelHeight];
            bitmapSource.CopyPixels(data, stride, 0);
            for (int i = 0; i < stride * bitmapSource.PixelHeight; i++)
            {
                // 0 is kept for transparency, so drawn pixels of value 0 are moved up to 1 to stay
                // visible.
                if (data[i] == 0)
                {
                    data[i] = 0x01;
                }
            }

            // We could reuse the data buffer.  The WritableBitmap will make its own copy.
            WriteableBitmap bmp = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight,
                bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);

            // The bytes are written as Gray8 even when the source was Indexed8, so each index
            // value is read as a gray level.
            bmp.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), data, stride, 0);
            return bmp;
        }

        public BitmapSource CopyImageToTransparent8bpp(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32)
            {
                throw new ArgumentException("Source bitmap must be Bgra32");
            }

            // Color and alpha are reduced to 8-bit gray first, and alpha is dropped, so fully
            // transparent Bgra32 pixels of any color become gray values that are then kept opaque.
            FormatConvertedBitmap fcb = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 1);

            int stride = fcb.PixelWidth * ((int)fcb.Format.BitsPerPixel / 8);
            byte[] data = new byte[stride * fcb.PixelHeight];
            fcb.CopyPixels(data, stride, 0);
            // Same rule as CopyImageToTransparent: a gray value of 0 is raised to 1 so it is not
            // taken as transparent.
            for (int i = 0; i < stride * fcb.PixelHeight; i++)
            {
                if (data[i] == 0)
                {
                    data[i] = 0x01;
                }
            }

            // We could reuse the data buffer.  The WritableBitmap will make its own copy.
            WriteableBitmap bmp = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight,
                bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);

            bmp.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), data, stride, 0);
            return bmp;
        }
    }
}
