/*
 * Loads a TIFF file into an ImagePyramid and picks a reading strategy from the pixel count. Images
 * at or under MaxImageSize pixels are decoded whole through WPF. Larger tiled images are read tile
 * by tile through LibTiff, and larger multi-strip images are read in groups of strips. A larger
 * single-strip image is decoded through WPF and cropped into horizontal bands. Each piece is drawn
 * at its offset from the destination origin. The Tiff handle opened in DrawImage is shared by the
 * LibTiff paths and disposed when DrawImage returns, so those helpers must finish before it
 * closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Maps.Common.Pyramid;
using BitMiracle.LibTiff.Classic;
using System.Diagnostics;

namespace Maps.Common.Utils
{
    public static class ImagePyramidExtensions
    {
        /// <summary>
        /// Compared against width*height in pixels in DrawImage and DrawImageInStripes, but against
        /// strip sizes in bytes in DrawStrippedImage.
        /// </summary>
        private const int MaxImageSize = 8388608;

        /// <summary>
        /// Draws the image at the given path into the ImagePyramid. Assumes that the dest rectangle is the whole image
        /// </summary>
        /// <param name="imagePyramid"></param>
        /// <param name="filename"></param>
        public static void DrawImage(this ImagePyramid imagePyramid, string filename)
        {
            // Rectangle.Empty tells the overload below to use the image's own size at origin
            // (0,0).
            imagePyramid.DrawImage(filename, Rectangle.Empty);
        }

        /// <summary>
        /// Draws the image at the given path into the ImagePyramid, also overrides the rectangle if provided.
        /// </summary>
        /// <param name="imagePyramid"></param>
        /// <param name="filename"></param>
        /// <param name="destRect"></param>
        public static void DrawImage(this ImagePyramid imagePyramid, string filename, Rectangle destRect)
        {
            var extension = Path.GetExtension(filename);
            // The check is case-sensitive and accepts both ".tif" and ".tiff"; an upper-case
            // ".TIF" file is rejected here.
            if (extension == null || !extension.StartsWith(".tif"))
            {
                throw new NotSupportedException("Only TIFF images are supported right now.");
            }

            using (Tiff tiff = Tiff.Open(filename, "r"))
            {
                // LibTiff reports an open failure by returning null, so the exception is raised
                // here rather than later.
                if (tiff == null)
                {
                    throw new FileLoadException("Image file " + filename + " not found.");
                }

                if (destRect.IsEmpty)
                {
                    // Only the whole-image path uses the rectangle's size; the tiled, stripped and
                    // banded paths take just its X and Y and size pieces from the file.
                    destRect = new Rectangle(0, 0, tiff.Width(), tiff.Height());
                }

                // The long cast keeps the product from overflowing int on very large images before
                // the comparison.
                if ((long)tiff.Height() * tiff.Width() <= MaxImageSize)
                {
                    DrawWholeImage(filename, imagePyramid, destRect);
                }
                else
                {
                    if (tiff.IsTiled())
                    {
                        DrawTiledTiff(tiff, imagePyramid, destRect);
                    }
                    else if (tiff.NumberOfStrips() > 1)
                    {
                        DrawStrippedImage(tiff, imagePyramid, destRect);
                    }
                    else
                    {
                        DrawImageInStripes(filename, imagePyramid, destRect);
                    }
                }
            }
        }

        /// <summary>
        /// This method will be called when the tiff image is over the MAX_SIZE and it's neither tiled or stripped.
        /// This is a very rare case and it's ok to be slow.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="imagePyramid"></param>
        /// <param name="wholeDestRect"></param>
        private static void DrawImageInStripes(string filename, ImagePyramid imagePyramid, Rectangle wholeDestRect)
        {
            using (Stream imageStreamSource = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                BitmapSource imageSource = decoder.Frames[0];

                // Band height is the largest multiple of 1024 whose band stays under MaxImageSize,
                // but never less than 1024, even for an image wide enough that one 1024-row band
                // already exceeds the limit.
                int height = 1024;
                while ((height + 1024) * imageSource.PixelWidth < MaxImageSize)
                {
                    height += 1024;
                }
                Rectangle rect = new Rectangle { Height = height, Width = imageSource.PixelWidth, X = wholeDestRect.X };

                // Ceiling division includes a final partial band; for example, a PixelHeight of
                // 5000 with a band height of 2048 gives 3 bands.
                int heightTimes = (int)(Math.Ceiling((double)imageSource.PixelHeight / height));

                for (int i = 0; i < heightTimes; i++)
                {
                    rect.Y = wholeDestRect.Y + (i * height);
                    Int32Rect roi = new Int32Rect(0, i * height, imageSource.PixelWidth, height);
                    // Continuing the example, the third band starts at row 4096, so both the crop
                    // and the destination are cut to 904 rows.
                    if (roi.Y + roi.Height > imageSource.PixelHeight)
                    {
                        roi.Height = imageSource.PixelHeight - roi.Y;
                        rect.Height = imageSource.PixelHeight - roi.Y;
                    }
                    var croppedImage = new CroppedBitmap(imageSource, roi);
                    imagePyramid.DrawImage(croppedImage, rect);
                }
            }
        }

        private static void DrawWholeImage(string filename, ImagePyramid imagePyramid, Rectangle destRect)
        {
            using (Stream imageStreamSource = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default);
                BitmapSource imageSource = decoder.Frames[0];

                imagePyramid.DrawImage(imageSource, destRect);
            }
        }

        private static void DrawStrippedImage(Tiff tiff, ImagePyramid imagePyramid, Rectangle wholeDestRect)
        {
            int imageWidth = tiff.Width();
            int imageHeight = tiff.Height();
            int stripCount = tiff.NumberOfStrips();
            int rowsPerStrip = tiff.RowsPerStrip();

            //Try to use the max posible size
            int stripsPerStripe = 1;
            // Groups strips so one read stays under MaxImageSize bytes, capped at the file's strip
            // count; the StripSize value used is the size of one full strip.
            while ((stripsPerStripe + 1) * tiff.StripSize() < MaxImageSize && stripsPerStripe < stripCount)
            {
                ++stripsPerStripe;
            }

            int rowsPerStripe = stripsPerStripe * rowsPerStrip;
            // Worked case: 16 rows per strip, a height of 1000 (63 strips) and 10 strips per
            // stripe give 160 rows per stripe, 7 steps and a last stripe of 160 - (1120 - 1000) =
            // 40 rows.
            int steps = (imageHeight + rowsPerStripe - 1) / rowsPerStripe;
            int lastStripeSize = rowsPerStripe - ((steps * rowsPerStripe) - imageHeight);

            Debug.WriteLine("NumberOfStrips: {0}", stripCount);
            Debug.WriteLine("RowsPerStrip: {0}", rowsPerStrip);
            Debug.WriteLine("StripsPerStripe: {0}", stripsPerStripe);
            Debug.WriteLine("RowsPerStripe: {0}", rowsPerStripe);
            Debug.WriteLine("LastStripeSize: {0}", lastStripeSize);
            Debug.WriteLine("RowsPerStrip: {0} Last: {1}", rowsPerStrip, (stripCount - 1) * tiff.RowsPerStrip());

            // One bitmap sized to a full stripe is refilled on every loop step; only the last,
            // shorter stripe gets its own bitmap.
            var bitmap = new WriteableBitmap(imageWidth, rowsPerStripe, 96, 96,
                tiff.PixelFormat(), null);
            Int32Rect destRect = new Int32Rect(0, 0, imageWidth, rowsPerStripe);
            Rectangle rect = new Rectangle { Height = rowsPerStripe, Width = tiff.Width(), X = wholeDestRect.X };
            // The buffer is sized for a full stripe and reused for the last one, which never holds
            // more strips.
            byte[] stripsData = new byte[stripsPerStripe * tiff.StripSize()];

            // Pinning keeps the buffer's address fixed, because the channel swap and WritePixels
            // work through the raw pointer rather than the array.
            GCHandle arrayHandle = GCHandle.Alloc(stripsData, GCHandleType.Pinned);
            try
            {
                IntPtr ptrToByteArray = arrayHandle.AddrOfPinnedObject();

                // All steps except the last have exactly rowsPerStripe rows; in the example, steps
                // 0 to 5 cover rows 0 to 959.
                for (int i = 0; i < steps - 1; i++)
                {
                    ReadStripe(tiff, stripsPerStripe, stripsData, bitmap, destRect, ptrToByteArray, i * stripsPerStripe);

                    rect.Y = wholeDestRect.Y + (i * rowsPerStripe);
                    imagePyramid.DrawImage(bitmap, rect);
                }

                //Last Step, we take the rest of the image that might not be the same height as the others
                bitmap = new WriteableBitmap(imageWidth, lastStripeSize, 96, 96, tiff.PixelFormat(), null);
                destRect = new Int32Rect(0, 0, imageWidth, lastStripeSize);

                // In the example this starts at strip 60 and reads the remaining 3 strips, whose
                // last strip holds only 8 rows, giving the 40 rows of the final bitmap.
                int startStripIndex = (steps - 1) * stripsPerStripe;
                int stripsCount = stripCount - startStripIndex;

                ReadStripe(tiff, stripsCount, stripsData, bitmap, destRect, ptrToByteArray, startStripIndex);

                // startStripIndex * rowsPerStrip equals (steps - 1) * rowsPerStripe, the first row
                // not yet drawn.
                rect.Y = wholeDestRect.Y + (startStripIndex * rowsPerStrip);
                rect.Height = lastStripeSize;
                imagePyramid.DrawImage(bitmap, rect);
            }
            finally
            {
                arrayHandle.Free();
            }

        }

        private static void ReadStripe(Tiff tiff, int stripsPerStripe, byte[] stripsData, WriteableBitmap bitmap, Int32Rect destRect, IntPtr pointer, int startStripIndex)
        {
            int totalBytes = 0;
            for (int j = 0; j < stripsPerStripe; j++)
            {
                // Each strip is appended right after the bytes already read, so the count returned
                // by ReadStrip sets where the next strip lands and how many bytes WritePixels
                // copies.
                int bytesRead = tiff.ReadStrip(startStripIndex + j, stripsData, totalBytes);
                totalBytes += bytesRead;
            }

            // For Bgra32 the raw bytes are reordered in place before copying; other formats are
            // copied as read.
            if (bitmap.Format == PixelFormats.Bgra32)
            {
                SwapBlueRedChannels(pointer, totalBytes);
            }

            bitmap.Lock();
            // Rows are copied with the TIFF row stride, so the buffer layout must match the
            // bitmap's pixel format.
            bitmap.WritePixels(destRect, pointer, totalBytes, tiff.Stride());
            bitmap.AddDirtyRect(destRect);
            bitmap.Unlock();
        }

        private static unsafe void SwapBlueRedChannels(IntPtr pointer, int totalBytes)
        {
            byte* p = (byte*)pointer.ToPointer();
            int i = 0;
            // Swaps bytes 0 and 2 of each 4-byte pixel in place and leaves any trailing group of
            // fewer than 4 bytes untouched.
            while (totalBytes - i >= 4)
            {
                byte red = *(p + 2);
                byte blue = *p;
                *(p + 2) = blue;
                *p = red;
                i += 4;
                p += 4;
            }
        }


        private static void DrawTiledTiff(Tiff tiff, ImagePyramid imagePyramid, Rectangle wholeDestRect)
        {
            int imageWidth = tiff.Width();
            int imageHeight = tiff.Height();
            int tileWidth = tiff.TileWidth();
            int tileHeight = tiff.TileHeight();
            var format = tiff.PixelFormat();

            // One tile-sized bitmap is reused across tiles and is replaced only when an edge tile
            // needs a smaller size.
            var bitmap = new WriteableBitmap(tileWidth, tileHeight, 90, 90, format, null);
            Rectangle rect = new Rectangle { Height = tileHeight, Width = tileWidth };
            int tileSize = tiff.TileSize();
            byte[] buff = new byte[tileSize];
            GCHandle arrayHandle = GCHandle.Alloc(buff, GCHandleType.Pinned);
            try
            {
                IntPtr ptrToByteArray = arrayHandle.AddrOfPinnedObject();

                int columns = tiff.TileColumns();
                int rows = tiff.TileRows();
                Int32Rect destRect = new Int32Rect(0, 0, tileWidth, tileHeight);
                // Each tile is read into the full tile buffer, and WritePixels uses this stride to
                // pull out only the visible part of edge tiles.
                var tileRowSize = tiff.TileRowSize();

                for (int j = 0; j < rows; j++)
                {
                    // Resets the width narrowed by the previous row's right-edge tile, and the
                    // branch below rebuilds the bitmap at full width for the same reason.
                    destRect.Width = tileWidth;
                    int y = j * tileHeight;
                    // The bottom tile row may extend past the image: with a height of 1000 and a
                    // tile height of 256, the fourth row starts at y=768 and keeps 232 rows.
                    if (y + tileHeight > imageHeight)
                    {
                        int newTileHeight = imageHeight - y;
                        destRect.Height = newTileHeight;
                        bitmap = new WriteableBitmap(destRect.Width, destRect.Height, 90, 90, format, null);
                    }
                    else if (bitmap.PixelWidth < tileWidth)
                    {
                        bitmap = new WriteableBitmap(destRect.Width, destRect.Height, 90, 90, format, null);
                    }

                    for (int i = 0; i < columns; i++)
                    {
                        var x = i * tileWidth;

                        // The tile is addressed by its pixel coordinates, and -1 signals a read
                        // error; the message gives row then column.
                        if (tiff.ReadTile(buff, 0, x, y, 0, 0) == -1)
                        {
                            throw new IOException(String.Format("Error reading tile {0},{1}", j, i));
                        }

                        if (bitmap.Format == PixelFormats.Bgra32)
                        {
                            // The whole tile buffer is swapped, including padding past the image
                            // edge, which is never copied out.
                            SwapBlueRedChannels(ptrToByteArray, tileSize);
                        }

                        // A right-edge tile narrows the copy region and bitmap to the columns left
                        // in the image, and this holds until the next row resets them.
                        if (x + tileWidth > imageWidth)
                        {
                            int newTileWidth = imageWidth - x;
                            destRect.Width = newTileWidth;
                            bitmap = new WriteableBitmap(destRect.Width, destRect.Height, 90, 90, format, null);
                        }

                        bitmap.Lock();
                        // Update the specified region of the bitmap.        
                        bitmap.WritePixels(destRect, ptrToByteArray, tileSize, tileRowSize);
                        bitmap.AddDirtyRect(destRect);
                        bitmap.Unlock();

                        // Each tile is placed at its pixel offset from the destination origin,
                        // with the possibly trimmed size.
                        rect.X = wholeDestRect.X + x;
                        rect.Y = wholeDestRect.Y + y;
                        rect.Width = destRect.Width;
                        rect.Height = destRect.Height;

                        imagePyramid.DrawImage(bitmap, rect);
                    }
                }
            }
            finally
            {
                arrayHandle.Free();
            }
        }
    }
}
