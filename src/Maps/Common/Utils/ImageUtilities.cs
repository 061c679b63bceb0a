using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rendario.Imaging;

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
            if (src.StrideX != dst.StrideX)
            {
                throw new ArgumentException("Source and destination have different pixel sizes.");
            }
            if (area.X < 0 || area.Y < 0 || area.Right > src.Width || area.Bottom > src.Height
                || area.Width > dst.Width || area.Height > dst.Height)
            {
                throw new ArgumentOutOfRangeException(nameof(area));
            }

            var reader = source.GetReadAccess<byte>();
            var writer = destination.GetWriteAccess<byte>();
            var row = new byte[area.Width * src.StrideX];
            for (int y = 0; y < area.Height; ++y)
            {
                Marshal.Copy(reader.Ptr(src.Offset + (area.Y + y) * src.StrideY + area.X * src.StrideX), row, 0, row.Length);
                Marshal.Copy(row, 0, writer.Ptr(dst.Offset + y * dst.StrideY), row.Length);
            }
        }
    }
}
