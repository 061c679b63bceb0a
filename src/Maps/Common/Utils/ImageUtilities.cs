using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Imaging;
using Rectangle = System.Drawing.Rectangle;
using WpfPixelFormat = System.Windows.Media.PixelFormat;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Pixel helpers shared by the image classes.
    /// </summary>
    public static class ImageUtilities
    {
        /// <summary>
        /// Returns a new image holding the area of the source; it has the source's encoding and
        /// depth.
        /// </summary>
        public static RawImage CopySubImage(RawImage source, Rectangle area)
        {
            var result = new RawImage(area.Size, source.Descriptor.Encoding, source.Descriptor.Bits, RawImage.Access.ReadWrite);
            CopySubImage(source, area, result);
            return result;
        }

        /// <summary>
        /// Copies the area of the source to the top-left corner of the destination, which must be
        /// at least as large as the area and have the same pixel size.
        /// </summary>
        public static void CopySubImage(RawImage source, Rectangle area, RawImage destination)
        {
            var src = source.Descriptor;
            var dst = destination.Descriptor;
            var reader = source.GetReadAccess<byte>();
            var writer = destination.GetWriteAccess<byte>();
            var row = new byte[area.Width * src.StrideX];
            for (int y = 0; y < area.Height; ++y)
            {
                Marshal.Copy(reader.Ptr(src.Offset + (area.Y + y) * src.StrideY + area.X * src.StrideX), row, 0, row.Length);
                Marshal.Copy(row, 0, writer.Ptr(dst.Offset + y * dst.StrideY), row.Length);
            }
        }

        /// <summary>
        /// Copies the area of the source to the top-left corner of the buffer, row by row; the
        /// buffer's rows must hold the area's pixels in the source's pixel size.
        /// </summary>
        public static void CopySubImage(RawImage source, Rectangle area, ImageBuffer destination)
        {
            var src = source.Descriptor;
            int rowLength = area.Width * src.StrideX;
            var reader = source.GetReadAccess<byte>();
            var row = new byte[rowLength];
            for (int y = 0; y < area.Height; ++y)
            {
                Marshal.Copy(reader.Ptr(src.Offset + (area.Y + y) * src.StrideY + area.X * src.StrideX), row, 0, rowLength);
                Marshal.Copy(row, 0, destination.Buffer + y * destination.Stride, rowLength);
            }
        }

        // The WPF values are properties, not fields, so the class loads where PresentationCore
        // does not exist and its raw-image members still run.

        /// <summary>
        /// The pixel format that stands for "not known yet".
        /// </summary>
        public static WpfPixelFormat UndefinedPixelFormat => PixelFormats.Default;

        /// <summary>
        /// The format that images in any other format are converted to when read.
        /// </summary>
        public static WpfPixelFormat FallbackPixelFormat => PixelFormats.Bgra32;

        /// <summary>
        /// The formats that images are read in as they are.
        /// </summary>
        public static ICollection<WpfPixelFormat> SupportedPixelFormats => new[]
        {
            PixelFormats.Gray8, PixelFormats.Gray16, PixelFormats.Bgr24, PixelFormats.Bgr32, PixelFormats.Bgra32
        };

        /// <summary>
        /// Bytes per row, padded to a multiple of four as GDI+ rows are.
        /// </summary>
        public static int GetStride(int width, WpfPixelFormat format)
        {
            return (width * format.BitsPerPixel + 31) / 32 * 4;
        }

        public static int GetStride(int width, int bytesPerPixel)
        {
            return (width * bytesPerPixel + 3) / 4 * 4;
        }

        /// <summary>
        /// The GDI+ format with the same memory layout; formats without one throw.
        /// </summary>
        public static System.Drawing.Imaging.PixelFormat ConvertPixelFormat(WpfPixelFormat format)
        {
            if (format == PixelFormats.Gray8 || format == PixelFormats.Indexed8) return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            if (format == PixelFormats.Gray16) return System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
            if (format == PixelFormats.Bgr24) return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            if (format == PixelFormats.Bgr32) return System.Drawing.Imaging.PixelFormat.Format32bppRgb;
            if (format == PixelFormats.Bgra32) return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            if (format == PixelFormats.Pbgra32) return System.Drawing.Imaging.PixelFormat.Format32bppPArgb;
            throw new NotSupportedException("No GDI+ pixel format for " + format);
        }

        /// <summary>
        /// The WPF format of a raw image's pixels; encodings without one throw.
        /// </summary>
        public static WpfPixelFormat ConvertPixelFormat(RawImage.DescriptorData descriptor)
        {
            switch (descriptor.Encoding)
            {
                case RawImage.Encoding.UInteger when descriptor.Bits == 8: return PixelFormats.Gray8;
                case RawImage.Encoding.UInteger when descriptor.Bits == 16: return PixelFormats.Gray16;
                case RawImage.Encoding.Float when descriptor.Bits == 32: return PixelFormats.Gray32Float;
                case RawImage.Encoding.BGR when descriptor.Bits == 24: return PixelFormats.Bgr24;
                case RawImage.Encoding.BGR when descriptor.Bits == 32: return PixelFormats.Bgr32;
                case RawImage.Encoding.RGB when descriptor.Bits == 24: return PixelFormats.Rgb24;
                case RawImage.Encoding.BGRX when descriptor.Bits == 32: return PixelFormats.Bgra32;
                default: throw new NotSupportedException("No WPF pixel format for " + descriptor.Encoding + " " + descriptor.Bits);
            }
        }

        /// <summary>
        /// Reads the size and pixel format of an image file without decoding its pixels; false
        /// when the file can't be read as an image.
        /// </summary>
        public static bool GetImageParameters(string path, out int width, out int height, out WpfPixelFormat format)
        {
            width = height = 0;
            format = UndefinedPixelFormat;
            try
            {
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                    format = frame.Format;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The same, with the GDI+ format of the file's pixels; false also when there is none.
        /// </summary>
        public static bool GetImageParameters(string path, out int width, out int height, out System.Drawing.Imaging.PixelFormat format)
        {
            format = System.Drawing.Imaging.PixelFormat.Undefined;
            if (!GetImageParameters(path, out width, out height, out WpfPixelFormat wpfFormat))
            {
                return false;
            }
            try
            {
                format = ConvertPixelFormat(wpfFormat);
                return true;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// A GDI+ bitmap with the source's pixels, in the matching format.
        /// </summary>
        public static Bitmap GetBitmap(BitmapSource source)
        {
            var bitmap = new Bitmap(source.PixelWidth, source.PixelHeight, ConvertPixelFormat(source.Format));
            if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                // Gray8 has no palette of its own: its values index a grey ramp.
                var palette = bitmap.Palette;
                for (int i = 0; i < palette.Entries.Length; i++)
                {
                    var color = source.Palette != null && i < source.Palette.Colors.Count ? source.Palette.Colors[i] : System.Windows.Media.Color.FromRgb((byte)i, (byte)i, (byte)i);
                    palette.Entries[i] = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
                }
                bitmap.Palette = palette;
            }
            CopyToBitmap(source, bitmap);
            return bitmap;
        }

        /// <summary>
        /// A frozen WPF image with the bitmap's pixels, in the matching format.
        /// </summary>
        public static BitmapSource GetBitmapSource(Bitmap image)
        {
            var format = ConvertPixelFormat(image.PixelFormat);
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            try
            {
                var result = BitmapSource.Create(image.Width, image.Height, 96, 96, format, null, data.Scan0, data.Stride * image.Height, data.Stride);
                result.Freeze();
                return result;
            }
            finally
            {
                image.UnlockBits(data);
            }
        }

        public static BitmapSource GetBitmapSource(ImageBuffer buffer)
        {
            var result = BitmapSource.Create(buffer.Width, buffer.Height, 96, 96, buffer.Format, null, buffer.Buffer, buffer.Size, buffer.Stride);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Copies the source's pixels into a bitmap of the same size and memory layout.
        /// </summary>
        public static void CopyToBitmap(BitmapSource source, Bitmap bitmap)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Copies pixels laid out row after row without padding into the bitmap.
        /// </summary>
        public static void CopyToBitmap(byte[] pixels, Bitmap bitmap)
        {
            int rowLength = bitmap.Width * System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                for (int y = 0; y < bitmap.Height; ++y)
                {
                    Marshal.Copy(pixels, y * rowLength, data.Scan0 + y * data.Stride, rowLength);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Copies the bitmap's pixels into a writeable image of the same size and memory layout.
        /// </summary>
        public static void CopyToBitmapSource(Bitmap bitmap, WriteableBitmap target)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                target.WritePixels(new Int32Rect(0, 0, bitmap.Width, bitmap.Height), data.Scan0, data.Stride * data.Height, data.Stride);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// The WPF palette with the same colours; null for no palette.
        /// </summary>
        public static BitmapPalette ConvertPalette(ColorPalette palette)
        {
            if (palette == null || palette.Entries.Length == 0)
            {
                return null;
            }
            var colors = new List<System.Windows.Media.Color>();
            foreach (var entry in palette.Entries)
            {
                colors.Add(System.Windows.Media.Color.FromArgb(entry.A, entry.R, entry.G, entry.B));
            }
            return new BitmapPalette(colors);
        }

        /// <summary>
        /// A Gray8 image as Indexed8 with a grey ramp palette, the format of the grayscale tiles;
        /// the pixel bytes are kept as they are.
        /// </summary>
        public static BitmapSource ConvertToGrayscale(BitmapSource source)
        {
            int stride = GetStride(source.PixelWidth, source.Format);
            var pixels = new byte[stride * source.PixelHeight];
            source.CopyPixels(pixels, stride, 0);
            var result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Indexed8, BitmapPalettes.Gray256, pixels, stride);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// The source's pixels as Bgra32, four bytes a pixel without row padding.
        /// </summary>
        public static byte[] GetBgraPixels(BitmapSource source)
        {
            var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
            return pixels;
        }

        /// <summary>
        /// A Bgra32 image of the pixels that the channel mixers give, four bytes a pixel.
        /// </summary>
        public static BitmapSource GetBitmapFromRgbaPixels(byte[] pixels, int width, int height)
        {
            var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Writes the 32-bit BGRA source into the raster as red, green, blue bytes, three a pixel.
        /// </summary>
        public static void Convert32BGRATo24RGBRaster(BitmapSource source, byte[] raster)
        {
            var pixels = GetBgraPixels(source);
            for (int i = 0, j = 0; i + 3 < pixels.Length && j + 2 < raster.Length; i += 4, j += 3)
            {
                raster[j] = pixels[i + 2];
                raster[j + 1] = pixels[i + 1];
                raster[j + 2] = pixels[i];
            }
        }

        private static WpfPixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat format)
        {
            switch (format)
            {
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed: return PixelFormats.Gray8;
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale: return PixelFormats.Gray16;
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb: return PixelFormats.Bgr24;
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb: return PixelFormats.Bgr32;
                case System.Drawing.Imaging.PixelFormat.Format32bppPArgb: return PixelFormats.Pbgra32;
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb: return PixelFormats.Bgra32;
                default: throw new NotSupportedException("No WPF pixel format for " + format);
            }
        }
    }
}
