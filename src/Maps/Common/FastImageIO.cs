/*
 * Moves pixel data between GDI+ bitmaps and WPF imaging. Loading decodes the first frame of a file
 * with a WPF decoder, builds a GDI+ Bitmap whose format is picked from the frame's bits per pixel,
 * and copies the pixels (or a cut rectangle of them) straight into the locked bitmap memory.
 * Saving goes the other way: the locked bitmap is wrapped in a BitmapSource of the matching WPF
 * format and written by an encoder chosen from the file extension. Copying and clearing work on
 * the locked pixel buffers through kernel32 block move and fill. Only 8, 16, 24 and 32 bits per
 * pixel are handled; any other format throws ArgumentException.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using PixelFormat = System.Windows.Media.PixelFormat;

using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.Common
{
    /// <summary>
    /// The methods keep no state between calls; they only touch the bitmaps and files passed to
    /// them.
    /// </summary>
    public static class FastImageIO
    {
        //Statics
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
        private static extern void FillMemory(IntPtr destination, uint length, byte fill);

        /// <summary>
        /// Both imports take a raw address and a byte count; callers pass Scan0 and Stride * Height
        /// so the whole locked buffer, row padding included, is covered.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr destination, IntPtr source, int length);

        /// <summary>
        /// Loads the Image but does not lock the file
        /// </summary>
        /// <param name="path">Path to bitmap file.</param>
        public static Bitmap LoadImage(string path)
        {
            // Rectangle.Empty is the value LoadPartialImage treats as "no cut", so the whole first
            // frame is loaded.
            return LoadPartialImage(path, Rectangle.Empty);
        }

        /// <summary>
        /// Loads the Image but does not lock the file
        /// </summary>
        /// <param name="path">Path to bitmap file.</param>
        /// <param name="rectCut">Section in image.</param>
        public static Bitmap LoadPartialImage(string path, Rectangle rectCut)
        {
            // FileShare.Read lets other readers open the file meanwhile, and the stream is closed
            // when this block ends, after the pixels have been copied into the new Bitmap.
            using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // PreservePixelFormat keeps the file's own format so its bits per pixel can drive
                // CreateTargetBitmap; frames after the first are ignored.
                var source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];

                int xSize, ySize;
                // Rectangle.IsEmpty is true only when X, Y, Width and Height are all zero, so only
                // Rectangle.Empty selects the whole image.
                if (rectCut.IsEmpty)
                {
                    xSize = source.PixelWidth;
                    ySize = source.PixelHeight;
                }
                else
                {
                    xSize = rectCut.Width;
                    ySize = rectCut.Height;
                }

                Bitmap image = CreateTargetBitmap(xSize, ySize, source.Format);

                // GDI+ rounds each row up to a multiple of four bytes; for a 10 x 5 image at 24
                // bits a row holds 30 bytes, the stride is 32 and the buffer handed to CopyPixels
                // is 32 * 5 = 160 bytes, so WPF writes each row at the padded offset.
                var bitmapData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, image.PixelFormat);
                int stride = bitmapData.Stride;
                if (rectCut.IsEmpty)
                {
                    // Int32Rect.Empty makes CopyPixels take the whole source frame.
                    source.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, stride * ySize, stride);
                }
                else
                {
                    // X and Y are an offset into the source frame, and the copied region has the
                    // cut's width and height, matching the target bitmap's size.
                    source.CopyPixels(new Int32Rect(rectCut.X, rectCut.Y, xSize, ySize), bitmapData.Scan0, stride * ySize, stride);
                }
                image.UnlockBits(bitmapData);

                return image;
            }
        }

        /// <summary>
        /// Saves a bitmap in different formats.
        /// </summary>
        /// <param name="image">Bitmap.</param>
        /// <param name="path">Path to bitmap file.</param>
        public static void SaveImage(Bitmap image, string path)
        {
            // The format is converted first, so an unsupported bitmap throws before its pixels are
            // locked.
            PixelFormat pixelFormat = ConvertPixelFormat(image.PixelFormat);
            var bitmapData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            int stride = bitmapData.Stride;
            // Resolution is fixed at 96 DPI and no palette is given, so an 8-bit indexed image is
            // written as Gray8 and each index becomes that gray level: index 200 is saved as gray
            // 200 whatever colour its palette entry holds.
            var source = BitmapSource.Create(image.Width, image.Height, 96, 96, pixelFormat, null, bitmapData.Scan0,
                                             stride * image.Height, stride);
            image.UnlockBits(bitmapData);

            // The extension match is case-sensitive, so "map.JPG" yields ".JPG" and throws
            // ArgumentException; the encoder is chosen before the file is opened, so an
            // unsupported extension leaves any existing file untouched.
            BitmapEncoder encoder = GetBitmapEncoder(Path.GetExtension(path));
            encoder.Frames.Add(BitmapFrame.Create(source));
            // FileMode.Create replaces an existing file of the same name.
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Copys a bitmap.
        /// </summary>
        /// <param name="srcBitmap">Source bitmap.</param>
        public static Bitmap CopyImage(Bitmap srcBitmap)
        {
            // Locking on the source bitmap serializes copies with any other code that locks the
            // same object.
            lock (srcBitmap)
            {
                Bitmap destBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, srcBitmap.PixelFormat);
                Rectangle rect = new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height);

                BitmapData srcBitmapData = srcBitmap.LockBits(rect, ImageLockMode.ReadOnly, srcBitmap.PixelFormat);
                BitmapData destBitmapData = destBitmap.LockBits(rect, ImageLockMode.WriteOnly, destBitmap.PixelFormat);

                // Both bitmaps have the same width, height and pixel format, so their strides
                // match and one block copy of Stride * Height bytes moves every row.
                CopyMemory(destBitmapData.Scan0, srcBitmapData.Scan0, srcBitmapData.Stride * srcBitmapData.Height);

                srcBitmap.UnlockBits(srcBitmapData);
                destBitmap.UnlockBits(destBitmapData);

                // Only indexed formats carry palette entries; for them the pixel bytes are indices
                // and mean nothing without the source palette.
                if (srcBitmap.Palette.Entries.Length > 0)
                {
                    destBitmap.Palette = srcBitmap.Palette;
                }

                return destBitmap;
            }
        }

        /// <summary>
        /// Copys a bitmap.
        /// </summary>
        /// <param name="srcBitmap">Source bitmap.</param>
        /// <param name="destBitmap">Destination bitmap.</param>
        public static Bitmap CopyImage(Bitmap srcBitmap, Bitmap destBitmap)
        {
            // A destination of matching size and format is reused and overwritten; otherwise a new
            // bitmap is made, so callers must keep the returned bitmap rather than the one they
            // passed in.
            lock (srcBitmap)
            {
                // make sure that we internal copy bitmap object is valid
                if(destBitmap == null || destBitmap.Width != srcBitmap.Width || destBitmap.Height != srcBitmap.Height || destBitmap.PixelFormat != srcBitmap.PixelFormat)
                    destBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, srcBitmap.PixelFormat);

                Rectangle rect = new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height);

                BitmapData srcBitmapData = srcBitmap.LockBits(rect, ImageLockMode.ReadOnly, srcBitmap.PixelFormat);
                BitmapData destBitmapData = destBitmap.LockBits(rect, ImageLockMode.WriteOnly, destBitmap.PixelFormat);

                CopyMemory(destBitmapData.Scan0, srcBitmapData.Scan0, srcBitmapData.Stride * srcBitmapData.Height);

                srcBitmap.UnlockBits(srcBitmapData);
                destBitmap.UnlockBits(destBitmapData);

                // copy palette if any
                if (srcBitmap.Palette.Entries.Length > 0)
                    destBitmap.Palette = srcBitmap.Palette;

                return destBitmap;
            }
        }

        /// <summary>
        /// Sets a bitmap to black.
        /// </summary>
        /// <param name="destBitmap">Destination bitmap.</param>
        public static void ClearImage(Bitmap destBitmap)
        {
            // A null bitmap throws ArgumentException without a parameter name.
            if (destBitmap == null)
            {
                throw new ArgumentException();
            }

            Rectangle rect = new Rectangle(0, 0, destBitmap.Width, destBitmap.Height);
            BitmapData destBitmapData = destBitmap.LockBits(rect, ImageLockMode.WriteOnly, destBitmap.PixelFormat);
            // Every byte becomes zero: in 24-bit RGB that is black, in 8-bit indexed it is palette
            // index 0 (black in the gray ramp from CreateTargetBitmap), and in 32-bit ARGB the
            // alpha is zero too, so pixels are transparent black.
            FillMemory(destBitmapData.Scan0, (uint)(destBitmapData.Stride * destBitmapData.Height), 0);
            destBitmap.UnlockBits(destBitmapData);
        }

        /// <summary>
        /// Generates a bitmap.
        /// </summary>
        /// <param name="width">Width of bitmap.</param>
        /// <param name="height">Height of bitmap.</param>
        /// <param name="pixelFormat">PixelFormat.</param>
        /// <returns>Intialized Bitmap.</returns>
        private static Bitmap CreateTargetBitmap(int width, int height, PixelFormat pixelFormat)
        {
            Bitmap image;

            // Only bits per pixel decide the target, so any 32-bit WPF format becomes
            // Format32bppArgb and any 24-bit one becomes Format24bppRgb.
            switch (pixelFormat.BitsPerPixel)
            {
                case 8:
                    image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    // set palette to grayscale
                    ColorPalette palette = image.Palette;
                    System.Drawing.Color[] entries = palette.Entries;
                    // An 8-bit indexed GDI+ bitmap has a 256-entry palette; setting entry n to
                    // gray n makes each byte read as its own gray level.
                    for (int index = 0; index < 256; index++)
                    {
                        entries[index] = System.Drawing.Color.FromArgb(index, index, index);
                    }
                    image.Palette = palette;
                    break;
                case 16:
                    image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);
                    break;
                case 24:
                    image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    break;
                case 32:
                    image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    break;
                default:
                    throw new ArgumentException("Pixel format not supported.");
            }

            return image;
        }

        /// <summary>
        /// Converts the given Bitmap PixelFormat to BitmapSource PixelFormat.
        /// </summary>
        /// <returns>PixelFormat</returns>
        private static PixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            PixelFormat pf;

            switch (pixelFormat)
            {
                // Indexed 8-bit pixels are handed to WPF as plain gray levels, matching the gray
                // palette CreateTargetBitmap builds on load.
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    pf = PixelFormats.Gray8;
                    break;
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                    pf = PixelFormats.Gray16;
                    break;
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    // GDI+ stores 24 bit pixels as blue, green, red, as Bgr24 reads them.
                    pf = PixelFormats.Bgr24;
                    break;
                // GDI+ 32-bit ARGB pixels lie in memory as blue, green, red, alpha, the byte order
                // Bgra32 reads.
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    pf = PixelFormats.Bgra32;
                    break;
                default:
                    throw new ArgumentException("Pixel format not supported.");
            }

            return pf;
        }

        /// <summary>
        /// Gets a matching BitmapEncoder for a given image format extension.
        /// </summary>
        /// <param name="extension">Image format extension.</param>
        /// <returns>Fitting BitmapEncoder.</returns>
        private static BitmapEncoder GetBitmapEncoder(string extension)
        {
            BitmapEncoder encoder;

            // Applying GetExtension to an extension like ".png" returns it unchanged, so both a
            // bare extension and a full path work here.
            switch (Path.GetExtension(extension))
            {
                case ".gif":
                    encoder = new GifBitmapEncoder();
                    break;
                case ".png":
                    encoder = new PngBitmapEncoder();
                    break;
                case ".tif":
                    // TIFF is written without compression.
                    encoder = new TiffBitmapEncoder { Compression = TiffCompressOption.None };
                    break;
                case ".jpg":
                case ".jpeg":
                    // QualityLevel runs from 1 to 100; 100 asks for the least lossy JPEG output.
                    encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case ".wdp":
                    encoder = new WmpBitmapEncoder();
                    break;
                default:
                    throw new ArgumentException("Image format not supported.");
            }

            return encoder;
        }
    }
}
