/*
 * Builds a 256 x 192 eight-bit gradient in a RawImage, copies it in 64-pixel squares into a new
 * LargeStreamImage at the given path, and closes that image. It then opens the same path with
 * CreateFrom and reads a 4 x 2 region and a 64-pixel preview through the new object. Finally it
 * prints the size, bit depth, region values and preview size, returning 2 for a wrong argument
 * count and 0 otherwise.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Maps.Common.LargeImage;
using Maps.Common.Utils;
using Rendario.Imaging;

namespace Maps.Common.Example
{
    /// <summary>
    /// Writes a gradient into a file-backed large image tile by tile, reopens the file and reads a
    /// region and a preview back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Maps.Common.Example.exe <file to write>");
                return 2;
            }

            const int width = 256, height = 192, tile = 64;
            var gradient = new RawImage(width, height, RawImage.Encoding.UInteger, 8, RawImage.Access.ReadWrite);
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                // i % width is the column and i / width the row, so each pixel holds (x + y) / 2;
                // the largest, at (255, 191), is 446 / 2 = 223 and fits a byte.
                pixels[i] = (byte)((i % width + i / width) / 2);
            }
            Marshal.Copy(pixels, 0, gradient.GetWriteAccess<byte>().Ptr(), pixels.Length);

            var image = LargeStreamImage.CreateNew(args[0], width, height, RawImage.Encoding.UInteger, 8);
            // Both sizes are multiples of 64, so the loops visit 4 columns by 3 rows, twelve
            // squares, each wholly inside the gradient.
            for (int y = 0; y < height; y += tile)
            {
                for (int x = 0; x < width; x += tile)
                {
                    using (var part = ImageUtilities.CopySubImage(gradient, new Rectangle(x, y, tile, tile)))
                    {
                        image.SetImageData(x, y, part);
                    }
                }
            }
            image.Close();

            var reopened = LargeStreamImage.CreateFrom(args[0]);
            using (var region = reopened.GetImageData(100, 50, 4, 2))
            using (var preview = reopened.GetPreview(64))
            {
                var values = new byte[8];
                Marshal.Copy(region.GetReadAccess<byte>().Ptr(), values, 0, values.Length);
                Console.WriteLine("image {0}x{1}, {2} bits", reopened.Width, reopened.Height, reopened.BitDepth);
                // The gradient holds 75 75 76 76 at x 100 to 103 of row 50 and 75 76 76 77 on row
                // 51.
                Console.WriteLine("region at (100, 50): {0}", string.Join(" ", values));
                Console.WriteLine("preview {0}x{1}", preview.Descriptor.Width, preview.Descriptor.Height);
            }
            reopened.Close();
            return 0;
        }
    }
}
