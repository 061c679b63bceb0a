// Stand-in for the maker's Rendario.Imaging assembly: RawImage, a pixel container over unmanaged
// memory with packed rows (StrideY = Width * StrideX, Offset 0). Its encodings carry the names
// of several versions; names for the same memory layout share one value.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
{
    public class RawImage : IDisposable
    {
        public enum Encoding
        {
            /// <summary>Unsigned grey values.</summary>
            UInteger,
            E_PACKED = UInteger,
            Unsigned = UInteger,
            UNSIGNED_INTEGER = UInteger,
            Raw = UInteger,

            /// <summary>Signed grey values.</summary>
            SInteger,

            /// <summary>Floating-point grey values.</summary>
            Float,
            E_FLOAT = Float,

            /// <summary>Bytes red, green, blue (and an unused fourth at 32 bits).</summary>
            RGB,
            UNSIGNED_RGB = RGB,
            E_TRUECOLOUR = RGB,

            /// <summary>Bytes blue, green, red (and an unused fourth at 32 bits).</summary>
            BGR,
            Bgr = BGR,
            E_FALSECOLOUR = BGR,

            /// <summary>Bytes blue, green, red, alpha or unused.</summary>
            BGRX,
            Bgra = BGRX,
            E_RGBx = BGRX,

            /// <summary>Bytes red, green, blue, alpha or unused.</summary>
            RGBX,
            RGBA = RGBX,
            UNSIGNED_RGBA = RGBX,
            Ptg = RGBX,

            /// <summary>Bytes red, green, blue, alpha with premultiplied colour.</summary>
            RGBAPre
        }

        public enum Access
        {
            READ,
            Write,
            write = Write,
            WriteOnly = Write,
            ReadWrite
        }

        public class DescriptorData
        {
            public int Width { get; internal set; }
            public int Height { get; internal set; }
            public int Bits { get; internal set; }
            public Encoding Encoding { get; internal set; }
            /// <summary>Bytes from one pixel to the next.</summary>
            public int StrideX { get; internal set; }
            /// <summary>Bytes from one row to the next.</summary>
            public int StrideY { get; internal set; }
            /// <summary>Bytes from the start of the memory to the first pixel.</summary>
            public int Offset { get; internal set; }
        }

        public class ReadAccessor<T> : IDisposable
        {
            private readonly RawImage image;

            internal ReadAccessor(RawImage image)
            {
                this.image = image;
            }

            /// <summary>The start of the pixel memory.</summary>
            public IntPtr Ptr() => Ptr(0);

            /// <summary>The pixel memory, offset bytes on.</summary>
            public IntPtr Ptr(int offset) => image.Address(offset);

            public void Dispose()
            {
            }
        }

        public class WriteAccessor<T> : ReadAccessor<T>
        {
            internal WriteAccessor(RawImage image) : base(image)
            {
            }
        }

        private IntPtr memory;
        private readonly long length;

        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
        {
            if (width <= 0 || height <= 0 || bits <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "An image needs a positive size and depth.");
            }
            int strideX = (bits + 7) / 8;
            Descriptor = new DescriptorData
            {
                Width = width,
                Height = height,
                Bits = bits,
                Encoding = encoding,
                StrideX = strideX,
                StrideY = width * strideX,
                Offset = 0
            };
            length = (long)Descriptor.StrideY * height;
            memory = Marshal.AllocHGlobal(new IntPtr(length));
            var zeros = new byte[Descriptor.StrideY];
            for (int row = 0; row < height; row++)
            {
                Marshal.Copy(zeros, 0, Address(row * Descriptor.StrideY), zeros.Length);
            }
        }

        public RawImage(Size size, Encoding encoding, int bits, Access access)
            : this(size.Width, size.Height, encoding, bits, access)
        {
        }

        /// <summary>A copy of the bitmap's pixels; formats without an encoding are taken as 32-bit BGRA.</summary>
        public RawImage(Bitmap bitmap)
            : this(bitmap.Width, bitmap.Height, EncodingOf(bitmap.PixelFormat, out int bits), bits, Access.ReadWrite)
        {
            var format = KeepsFormat(bitmap.PixelFormat) ? bitmap.PixelFormat : PixelFormat.Format32bppArgb;
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, format);
            try
            {
                var row = new byte[Descriptor.StrideY];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, Address(y * Descriptor.StrideY), row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        public DescriptorData Descriptor { get; }

        public ReadAccessor<T> GetReadAccess<T>() => new ReadAccessor<T>(this);

        public WriteAccessor<T> GetWriteAccess<T>() => new WriteAccessor<T>(this);

        public RawImage Clone(Access access)
        {
            var copy = new RawImage(Descriptor.Width, Descriptor.Height, Descriptor.Encoding, Descriptor.Bits, access);
            var buffer = new byte[Descriptor.StrideY];
            for (int y = 0; y < Descriptor.Height; y++)
            {
                Marshal.Copy(Address(y * Descriptor.StrideY), buffer, 0, buffer.Length);
                Marshal.Copy(buffer, 0, copy.Address(y * Descriptor.StrideY), buffer.Length);
            }
            return copy;
        }

        internal IntPtr Address(long offset)
        {
            if (memory == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(RawImage));
            }
            if (offset < 0 || offset > length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            return new IntPtr(memory.ToInt64() + offset);
        }

        private static bool KeepsFormat(PixelFormat format)
        {
            return format == PixelFormat.Format8bppIndexed || format == PixelFormat.Format16bppGrayScale
                || format == PixelFormat.Format24bppRgb || format == PixelFormat.Format32bppRgb || format == PixelFormat.Format32bppArgb;
        }

        private static Encoding EncodingOf(PixelFormat format, out int bits)
        {
            switch (format)
            {
                case PixelFormat.Format8bppIndexed: bits = 8; return Encoding.UInteger;
                case PixelFormat.Format16bppGrayScale: bits = 16; return Encoding.UInteger;
                case PixelFormat.Format24bppRgb: bits = 24; return Encoding.BGR;
                case PixelFormat.Format32bppRgb: bits = 32; return Encoding.BGR;
                default: bits = 32; return Encoding.Bgra;
            }
        }

        public void Dispose()
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~RawImage()
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }
}
