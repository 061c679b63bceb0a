// Stand-in for the maker's Rendario.Imaging assembly: RIPL, the raw-image processing library;
// pastes one image into another and scales by nearest neighbour.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
{
    public class RIPL : IDisposable
    {
        public class ConversionOperations
        {
            /// <summary>Copies src into dst with its top-left at location, clipped to dst.</summary>
            public void Paste(RawImage dst, RawImage src, Point location)
            {
                var d = dst.Descriptor;
                var s = src.Descriptor;
                if (d.StrideX != s.StrideX)
                {
                    throw new ArgumentException("Source and destination have different pixel sizes.");
                }
                int left = Math.Max(0, location.X), right = Math.Min(d.Width, location.X + s.Width);
                int top = Math.Max(0, location.Y), bottom = Math.Min(d.Height, location.Y + s.Height);
                if (right <= left)
                {
                    return;
                }
                var row = new byte[(right - left) * s.StrideX];
                for (int y = top; y < bottom; y++)
                {
                    Marshal.Copy(src.Address(s.Offset + (y - location.Y) * s.StrideY + (left - location.X) * s.StrideX), row, 0, row.Length);
                    Marshal.Copy(row, 0, dst.Address(d.Offset + y * d.StrideY + left * d.StrideX), row.Length);
                }
            }
        }

        public class GeometricOperations
        {
            /// <summary>A new image of the given size, each pixel taken from the nearest source pixel.</summary>
            public RawImage Scale(RawImage image, Size size)
            {
                var s = image.Descriptor;
                var result = new RawImage(size, s.Encoding, s.Bits, RawImage.Access.ReadWrite);
                var d = result.Descriptor;
                var srcRow = new byte[s.StrideY];
                var dstRow = new byte[d.StrideY];
                for (int y = 0; y < size.Height; y++)
                {
                    int sy = (int)((long)y * s.Height / size.Height);
                    Marshal.Copy(image.Address(s.Offset + sy * s.StrideY), srcRow, 0, srcRow.Length);
                    for (int x = 0; x < size.Width; x++)
                    {
                        int sx = (int)((long)x * s.Width / size.Width);
                        Array.Copy(srcRow, sx * s.StrideX, dstRow, x * d.StrideX, d.StrideX);
                    }
                    Marshal.Copy(dstRow, 0, result.Address(d.Offset + y * d.StrideY), dstRow.Length);
                }
                return result;
            }
        }

        public ConversionOperations Conversions { get; } = new ConversionOperations();

        public GeometricOperations Geometric { get; } = new GeometricOperations();

        public void Dispose()
        {
        }
    }
}
