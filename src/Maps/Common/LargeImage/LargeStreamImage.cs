/*
 * Keeps an uncompressed raster image in a seekable stream. Pixel rows lie one after another from
 * offset 0, and an optional BinaryFormatter-serialized LargeImageDescriptor follows the last pixel
 * as a trailer. CreateNew zero-fills the pixel area and appends that trailer. CreateFrom reads the
 * trailer back from the stream's end, takes the layout from the caller, or infers it from a
 * name_WIDTHxHEIGHT.raw file name. Rectangles are copied row by row between the stream and
 * RawImage objects through typed accessor pointers, and previews are built on those copies by
 * point sampling or by tile-wise RIPL scaling.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using RawImage = Rendario.Imaging.RawImage;
using RIPL = Rendario.Imaging.RIPL;
using static Maps.Common.LargeImage.LargeStreamImage;

namespace Maps.Common.LargeImage
{
    /// <summary>
    /// Each instance keeps the stream it was built on for its whole life and closes it in Close or
    /// Dispose. The descriptor is set only in the constructor, so width, height, bit depth and
    /// encoding never change afterwards.
    /// </summary>
    public class LargeStreamImage : ILargeImage, IDisposable
    {
        #region Members

        /// <summary>
        /// Every read and write below seeks to an absolute position first, so the position left
        /// behind by an earlier call does not matter.
        /// </summary>
        private Stream stream;

        #endregion

        #region Properties

        private LargeImageDescriptor Descriptor { get; set; }

        /// <summary>
        /// Added to every computed pixel position. It stays 0 even when a descriptor is stored,
        /// because that trailer sits after the pixels rather than before them.
        /// </summary>
        private int ImageDataOffset { get; set; }

        /// <summary>
        /// GetImageData and SetImageData call this to reject rectangles outside the image before
        /// any seek or copy happens.
        /// </summary>
        private LargeImageRangeChecker RangeChecker { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// With a trailer, the stream length must equal trailer bytes plus pixel bytes exactly.
        /// Without one, the stream only has to hold the pixel bytes, so raw files with extra
        /// trailing data are accepted; for example, 100x50 at 24 bits needs at least 15000 bytes.
        /// </summary>
        private LargeStreamImage(Stream stream, LargeImageDescriptor descriptor, bool containsDescriptor)
        {
            // Whole-byte pixels are required because all offset arithmetic below counts in bytes.
            // CreateNew allocates the stream before this check runs.
            if ((descriptor.BitDepth % 8) != 0)
            {
                throw new System.NotSupportedException("Number of bits should be multiple of 8");
            }

            this.Descriptor = descriptor;
            this.stream = stream;
            this.ImageDataOffset = 0; // image data always starts at the beginning of the stream
            this.PreviewMode = ScalingMode.NearestNeighbor;

            if (containsDescriptor)
            {
                // GetValidStreamSize serializes the descriptor again to measure the trailer, so
                // that size must match the one actually written.
                if (stream.Length != GetValidStreamSize(descriptor))
                {
                    throw new System.ArgumentException("The stream has wrong size");
                }
            }
            else if (stream.Length < GetImageSize(descriptor))
            {
                throw new System.ArgumentException("The stream has wrong size");
            }
            

            this.RangeChecker = new LargeImageRangeChecker(this);
        }

        #endregion

        #region Factory Functions
        public static LargeStreamImage CreateNew(string fileName, int width, int height, RawImage.Encoding encoding, int bits)
        {
            return CreateNew(fileName, width, height, encoding, bits, true);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. If building the image throws, the file is
        /// closed and deleted before the exception is rethrown, so no partial file remains.
        /// </summary>
        public static LargeStreamImage CreateNew(string fileName, int width, int height, RawImage.Encoding encoding, int bits, bool descriptor)
        {
            var stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);

            try
            {
                return CreateNew(stream, width, height, encoding, bits, descriptor);
            }
            catch
            {
                stream.Close();
                System.IO.File.Delete(fileName);
                throw;
            }
        }

        public static LargeStreamImage CreateNew(Stream emptyStream, int width, int height, RawImage.Encoding encoding, int bits)
        {
            return CreateNew(emptyStream, width, height, encoding, bits, true);
        }

        /// <summary>
        /// Writes width*height*bytes-per-pixel zeros from offset 0, then, when descriptor is true,
        /// the trailer right after them. This relies on AllocateStream leaving the position at the
        /// end of the pixel data. Nothing truncates the stream, so a stream already longer than
        /// pixels plus trailer fails the constructor's exact-length check.
        /// </summary>
        public static LargeStreamImage CreateNew(Stream emptyStream, int width, int height, RawImage.Encoding encoding, int bits, bool descriptor)
        {
            var imageDescriptor = new LargeImageDescriptor(width, height, bits, encoding);

            // overwrite existing content with zeros
            emptyStream.Seek(0, System.IO.SeekOrigin.Begin);
            AllocateStream(emptyStream, imageDescriptor);
            if (descriptor)
            {
                WriteHeader(emptyStream, imageDescriptor);
            }

            return new LargeStreamImage(emptyStream, imageDescriptor, descriptor);
        }

        /// <summary>
        /// Reads the trailer from the last GetHeaderSize bytes. That size is measured from a
        /// default descriptor, so this depends on the serialized size not varying with field
        /// values. Any failure is rethrown as an IOException carrying the cause, including a
        /// too-short stream or a type rejected by DescriptorBinder.
        /// </summary>
        public static LargeStreamImage CreateFrom(Stream stream)
        {
            try
            {
                int headerSize = GetHeaderSize(default(LargeImageDescriptor));
                long headerStartPos = stream.Length - headerSize;
                if (headerStartPos < 0)
                {
                    throw new IOException("Image header not found.");
                }

                stream.Seek(headerStartPos, SeekOrigin.Begin);
                LargeImageDescriptor descriptor = ReadHeader(stream);

                return new LargeStreamImage(stream, descriptor, true);
            }
            catch (Exception ex)
            {
                throw new IOException("Stream data is not compatible with large images", ex);
            }
        }

        /// <summary>
        /// The caller's layout is used and the stream is treated as bare pixels with no trailer; it
        /// only has to be at least as long as the pixel data.
        /// </summary>
        public static LargeStreamImage CreateFrom(Stream stream, int width, int height, RawImage.Encoding encoding, int bits)
        {
            var descriptor = new LargeImageDescriptor(width, height, bits, encoding);
            return new LargeStreamImage(stream, descriptor, false);
        }

        /// <summary>
        /// Opens read/write with FileShare.ReadWrite. CreateFrom(Stream) turns every trailer
        /// failure into an IOException, and this catches it and reuses the same open stream as
        /// headerless raw data, with a layout AssumeDescriptor guesses from the name and length.
        /// </summary>
        public static LargeStreamImage CreateFrom(string fileName)
        {
            var stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); 

            try
            {
                return CreateFrom(stream);
            }
            catch (IOException)
            {
                // Header not found - make assumptions on dimensions and bit depth of raw data.
                FileInfo fi = new FileInfo(fileName);
                LargeImageDescriptor descriptor = AssumeDescriptor(fileName, fi.Length);
                return new LargeStreamImage(stream, descriptor, false);
            }
        }

        /// <summary>
        /// The name must end in digits, "x", digits and ".raw". Encoding follows from bytes per
        /// pixel: 1 or 2 gives UInteger, 3 gives RGB, 4 gives RGBA, and anything else throws
        /// FormatException.
        /// </summary>
        public static LargeImageDescriptor AssumeDescriptor(string fileName, long size)
        {
            Match reMatch = Regex.Match(fileName, @"\d+x\d+\.raw$"); // Should work for Unices as well.
            if (!reMatch.Success)
            {
                throw new System.Exception("Make sure to include image width and height at the end of the file name. " +
                                            "The required file name pattern is: <name>_<width>x<height>.raw\n" +
                                            "For example: \"Image1_1600x1200.raw\"");
            }

            // For "Image1_1600x1200.raw" the suffix match is "1600x1200.raw". The leading digits
            // give width 1600, and "x1200" without its first character gives height 1200.
            Match widthMatch = Regex.Match(reMatch.Value, @"^\d+");
            Match heightMatch = Regex.Match(reMatch.Value, @"x\d+");
            int width = int.Parse(widthMatch.Value);
            int height = int.Parse(heightMatch.Value.Substring(1));

            RawImage.Encoding encoding;
            // Integer division. For 1600x1200 and 5,760,000 bytes: 5,760,000 / 1,920,000 = 3, so
            // 24 bits. A remainder is dropped, so 1,920,001 bytes yields 8 bits, and a zero width
            // or height throws DivideByZeroException.
            long bitDepth = (size / ((long)width * height)) * 8;
            if (bitDepth == 8 || bitDepth == 16)
            {
                encoding = RawImage.Encoding.UInteger;
            }
            else if (bitDepth == 24)
            {
                encoding = RawImage.Encoding.RGB;
            }
            else if (bitDepth == 32)
            {
                encoding = RawImage.Encoding.RGBA;
            }
            else
            {
                throw new FormatException("Unknown pixel depth/encoding.");
            }

            return new LargeImageDescriptor(width, height, (int) bitDepth, encoding);
        }

        /// <summary>
        /// The caller's layout is used and the file needs no trailer; unlike CreateFrom(string),
        /// there is no file-name fallback.
        /// </summary>
        public static LargeStreamImage CreateFrom(string fileName, int width, int height, RawImage.Encoding encoding, int bits)
        {
            return CreateFrom(new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite), width, height, encoding, bits);
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Size of each zero-filled chunk AllocateStream writes; the bytes written add up to the
        /// same total for any positive value.
        /// </summary>
        public static int BufferSize = 1024;
        /// <summary>
        /// Edge length, in source pixels, of the square tiles GetScaledPreview reads, scales and
        /// pastes one at a time.
        /// </summary>
        public static int PreviewUnit = 1024;

        /// <summary>
        /// Serializes at the stream's current position, which is why CreateNew calls it only after
        /// AllocateStream has written the pixel area.
        /// </summary>
        private static void WriteHeader(Stream stream, LargeImageDescriptor descriptor)
        {
            new BinaryFormatter().Serialize(stream, descriptor);
        }

        /// <summary>
        /// Measures the trailer by serializing into a throwaway memory stream and taking the
        /// position reached.
        /// </summary>
        private static int GetHeaderSize(LargeImageDescriptor descriptor)
        {
            var memoryStream = new MemoryStream();
            WriteHeader(memoryStream, descriptor);
            int size = (int)memoryStream.Position;
            memoryStream.Dispose();
            return size;
        }

        private static LargeImageDescriptor ReadHeader(Stream stream)
        {
            return (LargeImageDescriptor) new BinaryFormatter { Binder = new DescriptorBinder() }.Deserialize(stream);
        }

        /// <summary>
        /// Lets the header name only the descriptor and its encoding, so no other type in a file
        /// is ever created.
        /// </summary>
        private sealed class DescriptorBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Compares only the full type name and ignores assemblyName, so the header binds
            /// whatever assembly it records; any other type name throws SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (var type in new[] { typeof(LargeImageDescriptor), typeof(RawImage.Encoding) })
                {
                    if (type.FullName == typeName)
                    {
                        return type;
                    }
                }

                throw new System.Runtime.Serialization.SerializationException("Unexpected type in image header: " + typeName);
            }
        }

        /// <summary>
        /// Example: with BufferSize 1024, 2500 bytes are written as two full chunks plus one
        /// 452-byte chunk. If the position did not advance by exactly size bytes, IOException is
        /// thrown.
        /// </summary>
        private static void AllocateStream(Stream stream, LargeImageDescriptor descriptor)
        {
            int pixelWordLength = GetWordLength(descriptor);
            long size = (long)descriptor.Width * descriptor.Height * pixelWordLength;

            var initPos = stream.Position;

            var buffer = new byte[BufferSize];

            for (int i = 0; i < (size / buffer.Length); ++i)
            {
                stream.Write(buffer, 0, buffer.Length);
            }

            long restBytes = (size % buffer.Length);
            if (restBytes > 0)
            {
                stream.Write(buffer, 0, (int)restBytes);
            }

            if (stream.Position - initPos != size)
            {
                throw new IOException("Number of written bytes does not match expected length");
            }
        }

        /// <summary>
        /// Rounds up to whole bytes (12 bits would give 2), although the constructor admits only
        /// multiples of 8.
        /// </summary>
        private static int GetWordLength(LargeImageDescriptor descriptor)
        {
            return ((int)Math.Ceiling((double)(descriptor.BitDepth / 8.0d)));
        }

        /// <summary>
        /// Exact length required of a stream that carries a trailer.
        /// </summary>
        private static long GetValidStreamSize(LargeImageDescriptor descriptor)
        {
            return GetHeaderSize(descriptor) + GetImageSize(descriptor);
        }

        /// <summary>
        /// Computed in long so that, for example, 50,000 x 50,000 x 4 = 10,000,000,000 bytes does
        /// not overflow int.
        /// </summary>
        private static long GetImageSize(LargeImageDescriptor descriptor)
        {
            int pixelWordLength = GetWordLength(descriptor);

            return ((long)descriptor.Width * descriptor.Height * pixelWordLength);
        }

        #endregion

        #region Public Members

        public int Width
        {
            get
            {
                return this.Descriptor.Width;
            }
        }

        public int Height
        {
            get
            {
                return this.Descriptor.Height;
            }
        }

        public int BitDepth
        {
            get
            {
                return this.Descriptor.BitDepth;
            }
        }

        public RawImage.Encoding Encoding
        {
            get
            {
                return this.Descriptor.Encoding;
            }
        }

        /// <summary>
        /// Returns the same stream object that the Stream property exposes.
        /// </summary>
        public Object GetUnderlyingObject()
        {
            return this.stream;
        }

        /// <summary>
        /// Returns a new RawImage owned by the caller. Source row r starts at pos + r * Width *
        /// pixel bytes: with x=10, y=5, 3-byte pixels and Width 1000, pos = 30 + 15000 = 15030 and
        /// row 2 starts at 21030. Each row is copied into the image at r * StrideY.
        /// </summary>
        public RawImage GetImageData(int x, int y, int width, int height)
        {
            this.RangeChecker.ThrowIfExceedingImageBounds(x, y, width, height, "xyWidthHeight");

            // Create return image.
            var img = new RawImage(width, height, this.Encoding, this.BitDepth, RawImage.Access.write);

            // Setup accessors.
            Type dataType;
            var imgWriteAccessor = GetWriteAccessor(img, out dataType);

            int pixelByteLength = img.Descriptor.StrideX;   // Size of pixel in bytes.
            int lineByteLength = img.Descriptor.StrideY;    // Size of line in bytes.

            // The stored pixel size is taken from the RawImage's StrideX, so that value must equal
            // the image's bytes per pixel for stream offsets to line up.
            int imagePixelLength = pixelByteLength;         // Size of large image pixel in bytes.
            int imageLineLength = imagePixelLength * this.Width;

            var buffer = new byte[width * pixelByteLength];

            long pos = ((long)x * imagePixelLength + (long)y * imageLineLength) + this.ImageDataOffset;
            for (int row = 0; row < height; ++row)
            {
                this.stream.Seek(pos + (long)row * imageLineLength, SeekOrigin.Begin);
                this.stream.Read(buffer, 0, width * imagePixelLength);

                var ptrLine = GetWriteAccessorPtr(imgWriteAccessor, dataType, row * lineByteLength);
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, ptrLine, width * pixelByteLength);
            }

            // The accessor is released only after every row has been copied through its pointers.
            var disposable = imgWriteAccessor as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }

            return img;
        }

        public RawImage GetImageData(Rectangle area)
        {
            return GetImageData(area.X, area.Y, area.Width, area.Height);
        }

        /// <summary>
        /// Mirror of GetImageData: each row of imageData is taken from offset r * StrideY into a
        /// buffer and written to the stream position GetImageData would read it from. Both checks
        /// run before anything is written.
        /// </summary>
        public void SetImageData(int x, int y, RawImage imageData)
        {
            this.RangeChecker.ThrowIfExceedingImageBounds(x, y, imageData.Descriptor.Width, imageData.Descriptor.Height, "imageData at (x,y)");
            ThrowIfInvalidEncoding(imageData);

            // Setup accessors.
            Type dataType;
            var imgReadAccessor = GetReadAccessor(imageData, out dataType);

            // Image information.
            int width = imageData.Descriptor.Width;
            int height = imageData.Descriptor.Height;
            int pixelByteLength = imageData.Descriptor.StrideX;   // Size of pixel in bytes.
            int lineByteLength = imageData.Descriptor.StrideY;    // Size of line in bytes.

            int imagePixelLength = pixelByteLength;         // Size of large image pixel in bytes.
            int imageLineLength = imagePixelLength * this.Width;

            var buffer = new byte[width * pixelByteLength];

            long pos = ((long)x * imagePixelLength + (long)y * imageLineLength) + this.ImageDataOffset;
            for (int row = 0; row < height; ++row)
            {
                var ptrLine = GetReadAccessorPtr(imgReadAccessor, dataType, row * lineByteLength);
                System.Runtime.InteropServices.Marshal.Copy(ptrLine, buffer, 0, width * pixelByteLength);

                this.stream.Seek(pos + (long)row * imageLineLength, SeekOrigin.Begin);
                this.stream.Write(buffer, 0, width * imagePixelLength);
            }

            var disposable = imgReadAccessor as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// The format comparison itself is delegated to LargeImageTypeConversion.AreEqualEncoding.
        /// </summary>
        private void ThrowIfInvalidEncoding(RawImage imageData)
        {
            if (!LargeImageTypeConversion.AreEqualEncoding(this.Encoding, this.BitDepth, imageData))
            {
                throw new System.ArgumentException("Supplied image data has different formatting then large image");
            }
        }

        /// <summary>
        /// A preview as wide as the image is just a full read. Otherwise PreviewMode chooses the
        /// sampler, and the preview height follows the image's aspect ratio.
        /// </summary>
        public RawImage GetPreview(int width)
        {
            if (width == this.Width)
                return GetImageData(0, 0, this.Width, this.Height);

            switch (PreviewMode)
            {
                case ScalingMode.NearestNeighbor:
                    return GetFastPreview(width);

                case ScalingMode.Rescale:
                    return GetScaledPreview(width);

                default:
                    throw new NotSupportedException("Unsupported scaling mode");
            }
        }

        private RawImage GetFastPreview(int previewWidth)
        {
            RawImage preview = null;
            if (previewWidth >= this.Width)
            {
                preview = GetScaledPreview(previewWidth);
            }
            else
            {
                double fraction = (double)this.Height / (double)this.Width;
                // Truncating cast: 400 * 0.75 gives 300, and 401 * 0.75 = 300.75 also gives 300.
                int previewHeight = (int)(previewWidth * fraction);
                preview = new RawImage(previewWidth, previewHeight, this.Encoding, this.BitDepth, RawImage.Access.write);

                // Expand the image in X.
                int pixelByteLength = preview.Descriptor.StrideX;   // Size of pixel in bytes.
                int lineByteLength = preview.Descriptor.StrideY;    // Size of line in bytes.

                int imagePixelLength = pixelByteLength;         // Size of large image pixel in bytes.
                int imageLineLength = imagePixelLength * this.Width;

                // Setup accessors.
                Type dataType;
                var imgWriteAccessor = GetWriteAccessor(preview, out dataType);

                var lineBuffer = new byte[previewWidth * pixelByteLength];

                double xFraction = 1.0d * this.Width / previewWidth;
                // Using the same step in both directions keeps the aspect ratio.
                double yStep = xFraction;

                for (int iLine = 0; iLine < previewHeight; ++iLine)
                {
                    long largeImLine = (long)(iLine * yStep);
                    long ImOffset = this.ImageDataOffset + largeImLine * imageLineLength;
                    // Holds one complete source line, because sampled pixels are spread across its
                    // whole width.
                    var imBuffer = new byte[imageLineLength];
                    this.stream.Seek(ImOffset, SeekOrigin.Begin);
                    this.stream.Read(imBuffer, 0, imageLineLength);

                    // Calc. pixel values
                    for (int iPixel = 0; iPixel < previewWidth; ++iPixel)
                    {
                        long li = (long)(iPixel * xFraction);
                        Array.Copy(imBuffer, li * pixelByteLength, lineBuffer, iPixel * pixelByteLength, pixelByteLength);
                    }

                    var ptrLine = GetWriteAccessorPtr(imgWriteAccessor, dataType, iLine * lineByteLength);
                    System.Runtime.InteropServices.Marshal.Copy(lineBuffer, 0, ptrLine, previewWidth * pixelByteLength);
                }

                var disposable = imgWriteAccessor as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            return preview;
        }

        /// <summary>
        /// Downscaling works tile by tile so the full image is never loaded at once. Wider targets
        /// take the else branch, which holds the whole image in memory.
        /// </summary>
        private RawImage GetScaledPreview(int width)
        {
            RawImage result = null;
            using (var ripl = new RIPL())
            {
                // Example: 3000x2000 scaled to width 1000 gives fraction 0.666..., and the
                // truncating cast gives height 666.
                var fraction = (double)Height / Width;
                var height = (int)(width * fraction);
                if (width < Width)
                {
                    result = new RawImage(width, height, Encoding, BitDepth, RawImage.Access.write);

                    // work area by work area
                    var xyFraction = (double)width / (double)Width;
                    var unit = PreviewUnit;
                    for (int j = 0; j < (int)Math.Ceiling((double)Height / (double)unit); ++j)
                    {
                        for (int i = 0; i < (int)Math.Ceiling((double)Width / (double)unit); ++i)
                        {
                            // Edge tiles are clipped to the image. With Width 3000 and unit 1024,
                            // the third column starts at 2048 and shrinks from 1024 to 952 pixels
                            // wide.
                            var area = new Rectangle(i * unit, j * unit, unit, unit);
                            if (area.Right > Width)
                            {
                                area.Width = Width - area.X;
                            }
                            if (area.Bottom > Height)
                            {
                                area.Height = Height - area.Y;
                            }

                            // The target starts at the ceiling of the tile's scaled origin and is
                            // clipped to the preview. At factor 1/3 that third tile maps to x =
                            // ceil(682.67) = 683 and width ceil(317.33) = 318; since 683 + 318 >
                            // 1000, the width shrinks to 317.
                            var targetArea = new Rectangle((int)Math.Ceiling(i * unit * xyFraction), (int)Math.Ceiling(j * unit * xyFraction)
                                , (int)Math.Ceiling(area.Width * xyFraction), (int)Math.Ceiling(area.Height * xyFraction));
                            if (targetArea.Right > width)
                            {
                                targetArea.Width = width - targetArea.X;
                            }
                            if (targetArea.Bottom > height)
                            {
                                targetArea.Height = height - targetArea.Y;
                            }

                            // Each tile and its scaled copy are disposed before the next tile, so
                            // only one tile pair exists at a time besides the result.
                            var part = GetImageData(area.X, area.Y, area.Width, area.Height);
                            var scaledPart = ripl.Geometric.Scale(part, targetArea.Size);
                            ripl.Conversions.Paste(result, scaledPart, targetArea.Location);
                            part.Dispose();
                            scaledPart.Dispose();
                        }
                    }
                }
                else
                {
                    // Because GetPreview returns early when the width equals the image width, this
                    // branch is reached only for widths larger than the image.
                    var raw = GetImageData(0, 0, Width, Height);
                    result = ripl.Geometric.Scale(raw, new Size(width, height));
                    raw.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the owned stream without setting the disposed flag, so later reads and writes go
        /// to a closed stream.
        /// </summary>
        public void Close()
        {
            this.stream.Close();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// This is the same stream the image reads and writes; closing it from outside leaves the
        /// image unusable.
        /// </summary>
        public Stream Stream
        {
            get
            {
                return this.stream;
            }
        }

        /// <summary>
        /// Chooses the GetPreview sampler; the constructor sets NearestNeighbor.
        /// </summary>
        public ScalingMode PreviewMode { get; set; }

        /// <summary>
        /// Returns the generic read accessor matching the image's encoding and bit depth as an
        /// untyped object, and reports its element type through dataType so GetReadAccessorPtr can
        /// cast it back. All colour encodings map to Color. Combinations not listed, such as 16-bit
        /// Float, throw ArgumentException.
        /// </summary>
        private static Object GetReadAccessor(RawImage image, out Type dataType)
        {
            Object accessor = null;

            if (image.Descriptor.Encoding == RawImage.Encoding.SInteger && image.Descriptor.Bits == 8)
            {
                accessor = image.GetReadAccess<char>();
                dataType = typeof(char);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.SInteger && image.Descriptor.Bits == 16)
            {
                accessor = image.GetReadAccess<Int16>();
                dataType = typeof(Int16);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.SInteger && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<Int32>();
                dataType = typeof(Int32);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.UInteger && image.Descriptor.Bits == 8)
            {
                accessor = image.GetReadAccess<byte>();
                dataType = typeof(byte);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.UInteger && image.Descriptor.Bits == 16)
            {
                accessor = image.GetReadAccess<UInt16>();
                dataType = typeof(UInt16);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.UInteger && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<UInt32>();
                dataType = typeof(UInt32);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.Float && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<Single>();
                dataType = typeof(Single);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.Float && image.Descriptor.Bits == 64)
            {
                accessor = image.GetReadAccess<Double>();
                dataType = typeof(Double);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.BGR && image.Descriptor.Bits == 24)
            {
                accessor = image.GetReadAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.BGR && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGB && image.Descriptor.Bits == 24)
            {
                accessor = image.GetReadAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGB && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGBAPre && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGBA && image.Descriptor.Bits == 32)
            {
                accessor = image.GetReadAccess<Color>();
                dataType = typeof(Color);
            }
            else
            {
                throw new ArgumentException("Encoding and bit depth not supported.");
            }

            return accessor;
        }

        /// <summary>
        /// Write-side counterpart of GetReadAccessor with the same encoding table; its result and
        /// dataType feed GetWriteAccessorPtr.
        /// </summary>
        private static Object GetWriteAccessor(RawImage image, out Type dataType)
        {
            Object accessor = null;

            if (image.Descriptor.Encoding == RawImage.Encoding.SInteger && image.Descriptor.Bits == 8)
            {
                accessor = image.GetWriteAccess<char>();
                dataType = typeof(char);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.SInteger && image.Descriptor.Bits == 16)
            {
                accessor = image.GetWriteAccess<Int16>();
                dataType = typeof(Int16);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.SInteger && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<Int32>();
                dataType = typeof(Int32);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.UInteger && image.Descriptor.Bits == 8)
            {
                accessor = image.GetWriteAccess<byte>();
                dataType = typeof(byte);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.UInteger && image.Descriptor.Bits == 16)
            {
                accessor = image.GetWriteAccess<UInt16>();
                dataType = typeof(UInt16);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.UInteger && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<UInt32>();
                dataType = typeof(UInt32);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.Float && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<Single>();
                dataType = typeof(Single);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.Float && image.Descriptor.Bits == 64)
            {
                accessor = image.GetWriteAccess<Double>();
                dataType = typeof(Double);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.BGR && image.Descriptor.Bits == 24)
            {
                accessor = image.GetWriteAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.BGR && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGB && image.Descriptor.Bits == 24)
            {
                accessor = image.GetWriteAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGB && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGBAPre && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<Color>();
                dataType = typeof(Color);
            }
            else if (image.Descriptor.Encoding == RawImage.Encoding.RGBA && image.Descriptor.Bits == 32)
            {
                accessor = image.GetWriteAccess<Color>();
                dataType = typeof(Color);
            }
            else
            {
                throw new ArgumentException("Encoding and bit depth not supported.");
            }

            return accessor;
        }

        /// <summary>
        /// Casts the accessor back using dataType and returns its pointer at offset. Both arguments
        /// must come from the same GetReadAccessor call, or the cast throws InvalidCastException.
        /// </summary>
        private static IntPtr GetReadAccessorPtr(Object accessor, Type dataType, int offset)
        {
            IntPtr ptr;

            if (dataType == typeof(char))
            {
                ptr = ((RawImage.ReadAccessor<char>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Int16))
            {
                ptr = ((RawImage.ReadAccessor<Int16>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Int32))
            {
                ptr = ((RawImage.ReadAccessor<Int32>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(byte))
            {
                ptr = ((RawImage.ReadAccessor<byte>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(UInt16))
            {
                ptr = ((RawImage.ReadAccessor<UInt16>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(UInt32))
            {
                ptr = ((RawImage.ReadAccessor<UInt32>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Single))
            {
                ptr = ((RawImage.ReadAccessor<Single>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Double))
            {
                ptr = ((RawImage.ReadAccessor<Double>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Color))
            {
                ptr = ((RawImage.ReadAccessor<Color>)accessor).Ptr(offset);
            }
            else
            {
                throw new ArgumentException("Unsupported data type.");
            }

            return ptr;
        }

        /// <summary>
        /// Same as GetReadAccessorPtr for write accessors; the pair must come from one
        /// GetWriteAccessor call.
        /// </summary>
        private static IntPtr GetWriteAccessorPtr(Object accessor, Type dataType, int offset)
        {
            IntPtr ptr;

            if (dataType == typeof(char))
            {
                ptr = ((RawImage.WriteAccessor<char>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Int16))
            {
                ptr = ((RawImage.WriteAccessor<Int16>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Int32))
            {
                ptr = ((RawImage.WriteAccessor<Int32>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(byte))
            {
                ptr = ((RawImage.WriteAccessor<byte>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(UInt16))
            {
                ptr = ((RawImage.WriteAccessor<UInt16>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(UInt32))
            {
                ptr = ((RawImage.WriteAccessor<UInt32>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Single))
            {
                ptr = ((RawImage.WriteAccessor<Single>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Double))
            {
                ptr = ((RawImage.WriteAccessor<Double>)accessor).Ptr(offset);
            }
            else if (dataType == typeof(Color))
            {
                ptr = ((RawImage.WriteAccessor<Color>)accessor).Ptr(offset);
            }
            else
            {
                throw new ArgumentException("Unsupported data type.");
            }

            return ptr;
        }
        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Set by Dispose(bool) so repeated Dispose calls close the stream only once; Close does
        /// not set it.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The only resource released is the stream, and only when disposing is true; an override
        /// should call this base method so the stream still gets closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
                this.stream.Close();

            disposed = true;
        }

        /// <summary>
        /// WriteHeader serializes this struct as-is, so its fields define the trailer. Adding,
        /// removing or retyping a field changes the trailer's size and content, and existing files
        /// would then fail the exact-length check or deserialization. DescriptorBinder admits only
        /// this type and RawImage.Encoding.
        /// </summary>
        [System.Serializable]
        public struct LargeImageDescriptor
        {
            public int Width;
            public int Height;
            public int BitDepth;
            public RawImage.Encoding Encoding;

            public LargeImageDescriptor(int width, int height, int bits, RawImage.Encoding encoding)
            {
                this.Width = width;
                this.Height = height;
                this.BitDepth = bits;
                this.Encoding = encoding;
            }
        }

        /// <summary>
        /// NearestNeighbor selects GetFastPreview; Rescale selects GetScaledPreview.
        /// </summary>
        public enum ScalingMode
        {
            NearestNeighbor,
            Rescale
        }
    }

    /// <summary>
    /// Creates every image on the single stream passed in, always with a trailer and starting at
    /// offset 0, so each new image overwrites what the previous one wrote. The LargeStreamImage
    /// that receives the stream closes it on Close or Dispose.
    /// </summary>
    public class LargeStreamImageFactory : LargeImageFactory
    {
        readonly Stream stream;
        public LargeStreamImageFactory(Stream emptyStream)
        {
            this.stream = emptyStream;
        }

        /// <summary>
        /// imageSize supplies the width and height; the trailer is always written through the
        /// five-argument CreateNew.
        /// </summary>
        protected override ILargeImage CreateNewImage(Size imageSize, RawImage.Encoding encoding, int bitDepth)
        {
            return LargeStreamImage.CreateNew(this.stream, imageSize.Width, imageSize.Height,
                encoding, bitDepth);
        }
    }
}
