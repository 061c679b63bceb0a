/*
 * Reads grayscale or RGB image stacks from the binary format whose header sits at fixed byte
 * offsets. The constructor reads the width, height, image count, mode and extended-header size,
 * and maps the mode to a WPF pixel format. GetImageStripes then seeks to one image in the stack
 * and yields it as horizontal stripes, and each stripe is vertically flipped into a reused
 * ImageBuffer. A Progress value and its change event follow the enumeration. Stripes share one
 * byte buffer and one ImageBuffer, so each part must be consumed before the enumeration moves on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Maps.Common.Properties;
using Maps.Common.Types;

namespace Maps.Common.Utils
{
    public class MrcFileHelper : IDisposable
    {
        /// <summary>
        /// Only the header fields this reader uses; the other header bytes are not read.
        /// </summary>
        struct MrcHeader {
            public int Width;
            public int Height;
            public int Nz;
            public int Mode;
            public int ExtendedHeaderBlockSize;
        };

        const int FloatingPointComparaisonTolerance = 2;

        public const int HeaderNxOffset = 0; //nx (size of each image)
        public const int HeaderNyOffset = 4; //ny = same as nx
        public const int HeaderNzOffset = 8; //nz (number of images in the file)
        public const int HeaderModeOffset = 12; // Mode
        public const int HeaderNextOffset = 92; //NextExt

        /// <summary>
        /// Image data starts after the 1024-byte main header plus the extended header block.
        /// </summary>
        public const int ExtendedHeaderBlockOffset = 1024; // EXTRA

        public const int ExtendedHeaderSize = 128;

        MrcHeader header;
        readonly string filePath;
        PixelFormat? pixelFormat;
        byte[] buffer;
        ImageBuffer imageBuffer;
        double progress;

        public MrcFileHelper(string filePath)
        {
            this.filePath = filePath;
            ReadHeaders();
        }

        /// <summary>
        /// Opens the current image and returns its data splitted in stripes of the given height
        /// </summary>
        /// <param name="imageIndex">The index of the image to be returned. This current implementation will firstly advance to this index, then access the image and read its data.</param>
        /// <param name="stripeHeight">The maximum stripe height. The last stripe may have a lower height if the Height is not a multiple of the stripeHeight</param>
        public IEnumerable<ImageFileHelper.ImagePart> GetImageStripes(int imageIndex, int stripeHeight)
        {
            ThrowIfNotsupportedEncoding();
            ThrowIfInvalidDimensions();
            FileStream fs = null;
            BinaryReader reader = null;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fs);

                int bytesPerPixel = pixelFormat.Value.BitsPerPixel / 8;
                int strideY = checked(header.Width * bytesPerPixel);
                // Images are stored back to back. Example: width 512 in Gray16 gives a stride of
                // 1024 bytes, and with height 512, image index 2 starts at 1024 + extended size +
                // 2 * 524288 bytes.
                long offset = checked(ExtendedHeaderBlockOffset + (long)header.ExtendedHeaderBlockSize + imageIndex * ((long)strideY * header.Height));
                fs.Position = offset;

                // The buffer holds the larger of one stripe and the whole image, so any stripe
                // fits.
                int bufferSize = checked(Math.Max(stripeHeight, header.Height) * strideY);
                byte[] readBuffer = GetOrCreateBuffer(bufferSize);

                int readStripesHeight = 0;
                int stripeToRead = Math.Min(header.Height - readStripesHeight, stripeHeight);
                while (stripeToRead > 0)
                {
                    reader.Read(buffer, 0, stripeToRead * strideY);
                    readStripesHeight += stripeToRead;
                    // Stripes are placed from the bottom of the image upward. Example: height 100
                    // and stripe height 40 give stripes of 40 rows at y = 60, 40 rows at y = 20,
                    // and 20 rows at y = 0.
                    yield return CreateImagePart(readBuffer, 0, header.Height - readStripesHeight, header.Width, stripeToRead, strideY);
                    // Set after the yield, so a stripe's progress is reported only when the
                    // consumer asks for the next part.
                    this.Progress = ((double)readStripesHeight) / header.Height;

                    stripeToRead = Math.Min(header.Height - readStripesHeight, stripeHeight);
                }

                this.Progress = 1.0;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads each field with an explicit seek, so the order of the reads does not matter. An
        /// unknown mode leaves pixelFormat null instead of throwing here.
        /// </summary>
        void ReadHeaders()
        {
            FileStream fs = null;
            BinaryReader reader = null;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fs);
                header = new MrcHeader();

                fs.Seek(HeaderNxOffset, SeekOrigin.Begin);
                header.Width = reader.ReadInt32();

                fs.Seek(HeaderNyOffset, SeekOrigin.Begin);
                header.Height = reader.ReadInt32();

                fs.Seek(HeaderModeOffset, SeekOrigin.Begin);
                header.Mode = reader.ReadInt32();

                fs.Seek(HeaderNzOffset, SeekOrigin.Begin);
                header.Nz = reader.ReadInt32();

                fs.Seek(HeaderNextOffset, SeekOrigin.Begin);
                header.ExtendedHeaderBlockSize = reader.ReadInt32();

                pixelFormat = MrcModeToPixelFormat(header.Mode);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        private void ThrowIfNotsupportedEncoding()
        {
            if (pixelFormat == null)
            {
                throw new Exception(string.Format("Mrc image mode {0} is not supported.", header.Mode));
            }
        }

        /// <summary>
        /// Only negative values are rejected; a zero width or height is accepted and yields no
        /// stripes.
        /// </summary>
        private void ThrowIfInvalidDimensions()
        {
            if (header.Width < 0 || header.Height < 0 || header.ExtendedHeaderBlockSize < 0)
            {
                throw new Exception(string.Format("Mrc image header is invalid (width {0}, height {1}, extended header size {2}).", header.Width, header.Height, header.ExtendedHeaderBlockSize));
            }
        }

        /// <summary>
        /// Keeps the largest buffer requested so far and allocates only when a larger size is
        /// needed. On OutOfMemoryException it collects garbage and retries once.
        /// </summary>
        private byte[] GetOrCreateBuffer(int bufferSize)
        {
            if (buffer != null && buffer.Length >= bufferSize)
            {
                return buffer;
            }

            try
            {
                buffer = new byte[bufferSize];
            }
            catch (OutOfMemoryException ex)
            {
                Log.Error("OutOfMemoryException while trying to create a new buffer.", ex);
                GC.Collect();
                buffer = new byte[bufferSize];
            }

            return buffer;
        }

        /// <summary>
        /// Reuses the buffer when it is at least as large and has the same format, so a shorter
        /// final stripe writes into the larger buffer used for the earlier stripes.
        /// </summary>
        private ImageBuffer GetOrCreateWriteableBitmap(int width, int height, PixelFormat format)
        {
            if (imageBuffer != null && imageBuffer.Width >= width && imageBuffer.Height >= height && imageBuffer.Format == format)
            {
                return imageBuffer;
            }

            try
            {
                imageBuffer = new ImageBuffer(height, width, format);
            }
            catch (OutOfMemoryException ex)
            {
                Log.Error("OutOfMemoryException while trying to create a new ImageBuffer.", ex);
                GC.Collect();
                imageBuffer = new ImageBuffer(height, width, format);
            }

            return imageBuffer;
        }

        /// <summary>
        /// Modes 1 and 6 both map to Gray16; any mode not listed gives null, which makes reading
        /// throw.
        /// </summary>
        PixelFormat? MrcModeToPixelFormat(int mrcMode)
        {
            switch (mrcMode)
            {
                case 0:
                    return PixelFormats.Gray8;
                case 1:
                    return PixelFormats.Gray16;
                case 2:
                    return PixelFormats.Gray32Float;
                case 6:
                    return PixelFormats.Gray16;// Unsigned16 (Grey-level)
                case 16:
                    return PixelFormats.Rgb24;

                default:
                    return null;
            }
        }


        ImageFileHelper.ImagePart CreateImagePart(byte[] buffer, int x, int y, int width, int height, int stride)
        {
            ThrowIfNotsupportedEncoding();

            ImageBuffer imageBuffer = GetOrCreateWriteableBitmap(width, height, pixelFormat.Value);

            IntPtr bitmapPointer = imageBuffer.Buffer;
            // Rows are copied in reverse, so the last row read becomes the first row of the
            // buffer, which flips each stripe vertically.
            for (int i = height - 1; i >= 0; i--)
            {
                Marshal.Copy(buffer, i * stride, bitmapPointer, stride);
                bitmapPointer += stride;
            }

            return new ImageFileHelper.ImagePart(new System.Drawing.Rectangle(x, y, width, height), imageBuffer);
        }

        public int PixelWidth { get { return header.Width; } }

        public int PixelHeight { get { return header.Height; } }

        /// <summary>
        /// Throws InvalidOperationException for an unsupported mode, because the nullable has no
        /// value.
        /// </summary>
        public PixelFormat PixelFormat { get { return pixelFormat.Value; } }

        /// <summary>
        /// Gets the progress of the current stripes enumeration.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            private set
            {
                // The event fires only when the new value differs from the old one by more than
                // FloatingPointComparaisonTolerance allows under DoubleEqualsWithPrecision.
                if (!Types.Decimal.DoubleEqualsWithPrecision(progress, value, FloatingPointComparaisonTolerance))
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the ImageBuffer is released; the byte buffer is left to the garbage collector.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    (imageBuffer as IDisposable)?.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
