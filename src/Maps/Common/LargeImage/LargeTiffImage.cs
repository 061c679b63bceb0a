/*
 * Stores a potentially huge image in a DEFLATE-compressed TIFF file through LibTiff.Net and lets
 * callers read and write rectangular regions of it as RawImage objects. The size-based
 * constructors create and zero a temporary file laid out as strips, or as tiles above int.MaxValue
 * bytes. The Tiff-based constructor wraps an existing file instead. GetImageData and SetImageData
 * both walk the chunks yielded by GetEnumerator, intersect each chunk's ImageArea with the
 * requested rectangle, and copy row by row with memcpy between a reused chunk buffer and the
 * RawImage. SetImage caches width, height and pixel format, so it must rerun whenever the Tiff
 * object is replaced.
 */
using System;
using System.Drawing;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Maps.Common.LargeImage.LargeTiffImageUtil;
using Maps.Common.Utils;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace Maps.Common.LargeImage
{
    public class LargeTiffImage : ILargeImage
    {
        #region Members

        /// <summary>
        /// SaveToFile replaces this object, so a reference handed out by GetUnderlyingObject can
        /// end up pointing at a closed Tiff.
        /// </summary>
        private Tiff underlyingImage;
        /// <summary>
        /// Images larger than this many bytes, about 2 GiB, are laid out as tiles instead of
        /// strips.
        /// </summary>
        private static readonly ulong MaxUntiledSizeBytes = int.MaxValue;
        /// <summary>
        /// Caps each tile dimension; an image narrower or shorter than this uses its own size in
        /// that dimension.
        /// </summary>
        private static readonly ushort DefaultTileWidth = 10240;
        private static readonly ushort DefaultTileHeight = 10240;
        /// <summary>
        /// Applies only to strip layouts: once the image exceeds this size, it determines how many
        /// rows go into each strip.
        /// </summary>
        private static readonly ulong MaxChunkSizeBytes = 100*1024*1024; // 100MB chunks of STRIPs

        /// <summary>
        /// Rebuilt by SetImage so bounds checks always use the current Width and Height.
        /// </summary>
        private LargeImageRangeChecker rangeChecker;

        //Caching
        private System.Windows.Media.PixelFormat cachePixelFormat;
        /// <summary>
        /// Set by the creating constructor, or read back from the file when wrapping a Tiff.
        /// </summary>
        private readonly bool isTiled;

        /// <summary>
        /// For IDisposable implementation
        /// </summary>
        private bool disposed;

        #endregion Members

        #region Public API

        /// <summary>
        /// Wrap a LargeImage around a Tiff file if the Tiff file is of RawImage Compatible type.
        /// Otherwise Throw ArgumentException
        /// </summary>
        /// <param name="underlyingImage"></param>
        /// <exception cref="ArgumentException"></exception>
        public LargeTiffImage(Tiff underlyingImage)
        {
            if (underlyingImage == null)
                throw new ArgumentNullException("underlyingImage");

            // Selects directory 0 and caches size and format before anything else reads them.
            SetImage(underlyingImage);
            // Read from the file rather than computed, so the enumerator matches whatever layout
            // the wrapped file already has.
            isTiled = underlyingImage.IsTiled();
            // Marks the file as owned by the caller. Dispose then only writes the directory and
            // neither closes nor deletes the file.
            IsWrapper = true;
        }

        /// <summary>
        /// Create a new Tiff based LargeImage
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="encoding"></param>
        /// <param name="bitDepth"></param>
        public LargeTiffImage(int width, int height, Encoding encoding, int bitDepth)
            : this(width, height, ToPixelFormat(encoding, bitDepth))
        {
        }

        /// <summary>
        /// Create a new Tiff based LargeImage
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="pixelFormat"></param>
        public LargeTiffImage(int width, int height, System.Windows.Media.PixelFormat pixelFormat)
        {
            // Rejects non-positive sizes before any file is created.
            ThorwIfSizeIsBad(width, height, pixelFormat);

            var totalSizeInBytes = TotalImageSizeInBytes(width, height, pixelFormat);
            string openMode = "w";
            // Classic TIFF uses 32-bit offsets, so anything over 4 GiB is opened in LibTiff's "w8"
            // mode, which writes BigTIFF. For example, a 70000 x 70000 Gray8 image is
            // 4,900,000,000 bytes, which is above uint.MaxValue, so it becomes BigTIFF.
            if (totalSizeInBytes > uint.MaxValue)
                openMode = "w8"; // BigTiff support
            // Backed by a temporary file despite the variable name; for a non-wrapper, Dispose
            // deletes this file.
            Tiff inMemoryTiff = Tiff.Open(Path.GetTempFileName(), openMode);
            inMemoryTiff.SetDirectory((short)0);
            inMemoryTiff.SetWidth(width);
            inMemoryTiff.SetHeight(height);
            inMemoryTiff.SetPixelFormat(pixelFormat);
            inMemoryTiff.SetCompression(Compression.DEFLATE);
            // Contiguous planar configuration keeps each pixel's samples together, which the
            // row-wise memcpy in GetImageData and SetImageData relies on.
            inMemoryTiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

            // For example, a 50000 x 50000 Bgra32 image is 10,000,000,000 bytes, more than
            // int.MaxValue, so it is tiled with 10240 x 10240 tiles.
            isTiled = totalSizeInBytes > MaxUntiledSizeBytes;
            if (isTiled)
            {
                inMemoryTiff.SetTileWidth(width > DefaultTileWidth ? (int)DefaultTileWidth : width);
                inMemoryTiff.SetTileHeight(height > DefaultTileHeight ? (int)DefaultTileHeight : height);
            }
            else
            {
                // max number of pixels in one chunk, will be at most this large
                int maxRowsPerStrip = Convert.ToInt32(MaxChunkSizeBytes / (ulong)(width * pixelFormat.BitsPerPixel));

                // An image of up to 100 MiB gets a single strip holding every row. Above that, the
                // chunk size is divided by width times bits per pixel. For example, 8000 x 8000
                // Gray16 is 128,000,000 bytes and gives 104857600 / (8000 * 16) = 819 rows per
                // strip.
                inMemoryTiff.SetRowsPerStrip(totalSizeInBytes > MaxChunkSizeBytes ? maxRowsPerStrip : height);
                inMemoryTiff.SetupStrips();
            }
            // Writes the directory with the layout tags now, so the chunk enumerators below see
            // the final strip or tile geometry.
            inMemoryTiff.CheckpointDirectory();

            // Re-reads width, height and format from the tags just written and builds the range
            // checker.
            SetImage(inMemoryTiff);
            IsWrapper = false;

            // make sure the entire image is zeroed out.
            ITiffChunkEnumerator enumerator = GetEnumerator();
            // A single chunk-sized buffer of zeros is written to every chunk, so each strip or
            // tile exists in the file and regions that are never set read back as zero.
            byte[] zeroedOutPixels = new byte[enumerator.SizeInBytes];
            foreach (ITiffChunk tile in enumerator)
            {
                tile.WritePixels(zeroedOutPixels, 0, zeroedOutPixels.Length);
            }
        }

        private void ThorwIfSizeIsBad(int width, int height, PixelFormat pixelFormat)
        {
            if ((width <= 0) || (height <= 0))
                throw new ArgumentOutOfRangeException(string.Format("Requested size [{0},{1}] is less than or equal to 0.", width, height));
            ulong totalMaxSizeInBytes = ulong.MaxValue;
            if (TotalImageSizeInBytes(width, height, pixelFormat) > totalMaxSizeInBytes)
                throw new ArgumentOutOfRangeException(string.Format("Requested size [{0},{1}] and PixelFormat [{2}] is too big for RawImage, max size is {3} bytes.",
                        width, height, pixelFormat, totalMaxSizeInBytes));
        }

        /// <summary>
        /// Computed in ulong so large images do not overflow int: 50000 x 50000 x 4 bytes is
        /// 10,000,000,000. BitsPerPixel is divided by 8 with integer division, so 24-bit formats
        /// count as 3 bytes.
        /// </summary>
        private ulong TotalImageSizeInBytes(int width, int height, System.Windows.Media.PixelFormat pixelFormat)
        {
            ulong w = Convert.ToUInt64(width);
            ulong h = Convert.ToUInt64(height);
            ulong bytesPerPixel = Convert.ToUInt64(pixelFormat.BitsPerPixel / 8);
            return w * h * bytesPerPixel;
        }

        /// <summary>
        /// Must run whenever underlyingImage is replaced, because Width, Height, cachePixelFormat
        /// and rangeChecker are all derived from it.
        /// </summary>
        private void SetImage(Tiff underlyingImage)
        {
            this.underlyingImage = underlyingImage;
            // Only directory 0 is used; this also moves a wrapped file back to it if it was
            // positioned on another directory.
            underlyingImage.SetDirectory((short)0);

            this.Width = underlyingImage.Width();
            this.Height = underlyingImage.Height();
            cachePixelFormat = underlyingImage.PixelFormat();
            rangeChecker = new LargeImageRangeChecker(this);
        }

        /// <summary>
        /// Builds a new enumerator on each call, and it reads strides and chunk size from the
        /// file's current tags.
        /// </summary>
        private ITiffChunkEnumerator GetEnumerator()
        {
            if (isTiled)
                return new TiffTileEnumerator(underlyingImage);
            else
                return new TiffStripEnumerator(underlyingImage);
        }

        public bool IsWrapper { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Gives bits for the whole pixel from the cached format, not bits per sample. Unlike
        /// Encoding, it does not check for disposal.
        /// </summary>
        public int BitDepth
        {
            get
            {
                return cachePixelFormat.BitsPerPixel;
            }
        }

        public Encoding Encoding
        {
            get
            {
                ThrowIfDisposed();
                // Throws NotSupportedException for any format that ToRawImageEncoding does not
                // map.
                return ToRawImageEncoding(cachePixelFormat);
            }
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Checks bounds here and again in the Rectangle overload it forwards to.
        /// </summary>
        public RawImage GetImageData(int x, int y, int width, int height)
        {
            ThrowIfDisposed();
            rangeChecker.ThrowIfExceedingImageBounds(new Rectangle(x, y, width, height), "x-y-width-height");
            return GetImageData(new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// GetImageData does not return the image as the user may see it in MAPS. It returns the actual data
        /// that is in the underlying image file. Users may see a differently colored, differently contrasted, resized,
        /// flipped, rotated, upside down, backwards, and in general mangled version.
        /// If this is confusing then the UI should apply proper transforms to undo the problem, for example a flip
        /// transform to right the image as well as provide clarity to the user as to what it data is being displayed?
        /// </summary>
        /// <param name="area"></param>
        /// <returns></returns>
        public unsafe RawImage GetImageData(Rectangle area)
        {
            ThrowIfDisposed();
            rangeChecker.ThrowIfExceedingImageBounds(area, "area");
            int x = area.X;
            int y = area.Y;

            // The result has the requested size and the same encoding and bit depth as the file,
            // so rows can be copied byte for byte without conversion.
            RawImage dest = new RawImage(area.Size, ToRawImageEncoding(cachePixelFormat), cachePixelFormat.BitsPerPixel, RawImage.Access.READ);
            int destStrideY = dest.Descriptor.StrideY;
            int destStrideX = dest.Descriptor.StrideX;

            // these are really the bounds of the entire source image, but we are being smart and going from dest
            int destW = dest.Descriptor.Width;
            int destH = dest.Descriptor.Height;

            Rectangle destRect = new Rectangle(x, y, destW, destH);

            RawImage.WriteAccessor<Color> destWriteAccessorColor = null;
            RawImage.WriteAccessor<ushort> destWriteAccessorUShort = null;
            RawImage.WriteAccessor<byte> destWriteAccessorByte = null;
            try
            {
                // Exactly one accessor is opened, chosen by encoding and bits. Any other
                // combination throws before any file data is read.
                if (dest.Descriptor.Encoding == Encoding.UNSIGNED_RGBA && dest.Descriptor.Bits == 32
                    || dest.Descriptor.Encoding == Encoding.UNSIGNED_RGB && dest.Descriptor.Bits == 24)
                {
                    destWriteAccessorColor = dest.GetWriteAccess<Color>();
                }
                else if (dest.Descriptor.Encoding == Encoding.UNSIGNED_INTEGER && dest.Descriptor.Bits == 8)
                {
                    destWriteAccessorByte = dest.GetWriteAccess<byte>();
                }
                else if (dest.Descriptor.Encoding == Encoding.UNSIGNED_INTEGER && dest.Descriptor.Bits == 16)
                {
                    destWriteAccessorUShort = dest.GetWriteAccess<ushort>();
                }
                else
                    throw new ArgumentException(
                        string.Format("Unsupported pixel format: {0},{1}", dest.Descriptor.Encoding, dest.Descriptor.Bits), "destImage");

                ITiffChunkEnumerator enumerator = GetEnumerator();
                // A single buffer the size of a whole strip or tile is reused for every chunk.
                byte[] pixels = new byte[enumerator.SizeInBytes];

                // Pinned so the raw pointer stays valid across all the memcpy calls.
                fixed (byte* pixelsPointer = pixels)
                {
                    foreach (var tile in enumerator)
                    {
                        Rectangle tileImageArea = tile.ImageArea;
                        Rectangle intersectRect = tileImageArea;
                        // what is the intersection of the chunk rect and the desired image rect.
                        intersectRect.Intersect(destRect);

                        // Chunks outside the requested area are skipped without being decoded.
                        if (intersectRect.IsEmpty) continue;

                        /* all these values are expressed in pixels */

                        // tile area intersection to copy to destination image
                        Rectangle utilizedTileIntersectRect = intersectRect;
                        // Worked example: area (10000,100,500,50) against the tile at (10240,0)
                        // intersects to (10240,100,260,50). This shift places it at (240,0) in the
                        // result, and the next shift places it at (0,100) inside the tile.
                        utilizedTileIntersectRect.Offset(-x, -y); // make everything start at 0,0

                        // tile area intersection to copy from
                        Rectangle utilizedTileRect = intersectRect;
                        utilizedTileRect.Offset(-tileImageArea.X, -tileImageArea.Y); // make everything start at 0,0

                        // Cleared first so any bytes the read does not fill are zero rather than
                        // left over from the previous chunk.
                        Array.Clear(pixels, 0, pixels.Length);
                        tile.ReadPixels(pixels, 0, pixels.Length);
                        byte* destPointer;
                        // Address of the intersection's top-left pixel in the result; the three
                        // branches differ only in accessor type.
                        if (destWriteAccessorColor != null)
                            destPointer = (byte*)destWriteAccessorColor.Ptr(dest.Descriptor.Offset +
                                                utilizedTileIntersectRect.X * destStrideX + utilizedTileIntersectRect.Y * destStrideY).ToPointer();
                        else if (destWriteAccessorByte != null)
                            destPointer = (byte*)destWriteAccessorByte.Ptr(dest.Descriptor.Offset +
                                                utilizedTileIntersectRect.X * destStrideX + utilizedTileIntersectRect.Y * destStrideY).ToPointer();
                        else if (destWriteAccessorUShort != null)
                            destPointer = (byte*)destWriteAccessorUShort.Ptr(dest.Descriptor.Offset +
                                                utilizedTileIntersectRect.X * destStrideX + utilizedTileIntersectRect.Y * destStrideY).ToPointer();
                        else
                            throw new ArgumentException(
                                string.Format("Unsupported pixel format: {0},{1}", dest.Descriptor.Encoding, dest.Descriptor.Bits), "destImage");

                        int intputStrideY = enumerator.StrideY;
                        int intputStrideX = enumerator.StrideX;
                        // Rows in the chunk buffer use the chunk's own StrideY, which is based on
                        // the tile width for tiles and the image width for strips.
                        byte* sourcePointer = pixelsPointer + intputStrideY * utilizedTileRect.Y + intputStrideX * utilizedTileRect.X;

                        // copy a rectangle of data from the tile buffer to the destination buffer we're using.
                        for (int row = 0; row < utilizedTileIntersectRect.Height; row++)
                        {
                            // copy to one row of pixels
                            memcpy((IntPtr)destPointer, (IntPtr)(sourcePointer), ((UIntPtr)(uint)(utilizedTileIntersectRect.Width * destStrideX)));
                            // Each side advances by its own row stride because chunk rows and
                            // result rows have different lengths. Each row copy is Width *
                            // destStrideX bytes.
                            sourcePointer += intputStrideY;
                            destPointer += destStrideY;
                        }
                    }
                }
            }
            finally
            {
                // The accessors are released even when a copy throws.
                if (destWriteAccessorColor != null)
                    destWriteAccessorColor.Dispose();
                if (destWriteAccessorUShort != null)
                    destWriteAccessorUShort.Dispose();
                if (destWriteAccessorByte != null)
                    destWriteAccessorByte.Dispose();
            }
            return dest;
        }

        public RawImage GetPreview(int width)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the live Tiff shared with this object rather than a separate one.
        /// </summary>
        public object GetUnderlyingObject()
        {
            ThrowIfDisposed();
            return underlyingImage;
        }

        /// <summary>
        /// Copy image data into the LargeImage
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="srcImage"></param>
        public unsafe void SetImageData(int x, int y, RawImage srcImage)
        {
            ThrowIfDisposed();
            // Encoding and bit depth must match the file exactly, because no conversion is done.
            ThrowIfInvalidFormat(srcImage);
            // The whole source image must fit inside the large image when placed at (x,y).
            rangeChecker.ThrowIfExceedingImageBounds(x, y, srcImage.Descriptor.Width, srcImage.Descriptor.Height, "imageData at (x,y)");

            int srcStrideY = srcImage.Descriptor.StrideY;
            int srcStrideX = srcImage.Descriptor.StrideX;

            // these are really the bounds of the entire source image, but we are being smart and going from dest
            int srcW = srcImage.Descriptor.Width;
            int srcH = srcImage.Descriptor.Height;

            Rectangle srcRect = new Rectangle(x, y, srcW, srcH);

            RawImage.ReadAccessor<Color> srcReadAccessorColor = null;
            RawImage.ReadAccessor<ushort> srcReadAccessorUShort = null;
            RawImage.ReadAccessor<byte> srcReadAccessorByte = null;
            try
            {
                if (srcImage.Descriptor.Encoding == Encoding.UNSIGNED_RGBA && srcImage.Descriptor.Bits == 32
                    || srcImage.Descriptor.Encoding == Encoding.UNSIGNED_RGB && srcImage.Descriptor.Bits == 24)
                {
                    srcReadAccessorColor = srcImage.GetReadAccess<Color>();
                }
                else if (srcImage.Descriptor.Encoding == Encoding.UNSIGNED_INTEGER && srcImage.Descriptor.Bits == 8)
                {
                    srcReadAccessorByte = srcImage.GetReadAccess<byte>();
                }
                else if (srcImage.Descriptor.Encoding == Encoding.UNSIGNED_INTEGER && srcImage.Descriptor.Bits == 16)
                {
                    srcReadAccessorUShort = srcImage.GetReadAccess<ushort>();
                }
                else
                    throw new ArgumentException(
                        string.Format("Unsupported pixel format: {0},{1}", srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits), "srcImage");

                ITiffChunkEnumerator enumerator = GetEnumerator();
                byte[] pixels = new byte[enumerator.SizeInBytes];

                fixed (byte* pixelsPointer = pixels)
                {
                    foreach (var tile in enumerator)
                    {
                        Rectangle tileImageArea = tile.ImageArea;
                        Rectangle intersectRect = tileImageArea;
                        // what is the intersection of the chunk rect and the desired image rect.
                        intersectRect.Intersect(srcRect);

                        if (intersectRect.IsEmpty) continue;

                        /* all these values are expressed in pixels */

                        // tile area intersection to copy from source image
                        Rectangle utilizedSrcIntersectRect = intersectRect;
                        // Position of the intersection within srcImage.
                        utilizedSrcIntersectRect.Offset(-x, -y); // make everything start at 0,0

                        // tile area intersection to copy to destination tile
                        Rectangle utilizedTileRect = intersectRect;
                        // Position of the intersection within the chunk buffer.
                        utilizedTileRect.Offset(-tileImageArea.X, -tileImageArea.Y); // make everything start at 0,0

                        byte* srcPointer;
                        if (srcReadAccessorColor != null)
                            srcPointer = (byte*)srcReadAccessorColor.Ptr(srcImage.Descriptor.Offset +
                                                utilizedSrcIntersectRect.X * srcStrideX + utilizedSrcIntersectRect.Y * srcStrideY).ToPointer();
                        else if (srcReadAccessorByte != null)
                            srcPointer = (byte*)srcReadAccessorByte.Ptr(srcImage.Descriptor.Offset +
                                                utilizedSrcIntersectRect.X * srcStrideX + utilizedSrcIntersectRect.Y * srcStrideY).ToPointer();
                        else if (srcReadAccessorUShort != null)
                            srcPointer = (byte*)srcReadAccessorUShort.Ptr(srcImage.Descriptor.Offset +
                                                utilizedSrcIntersectRect.X * srcStrideX + utilizedSrcIntersectRect.Y * srcStrideY).ToPointer();
                        else
                            throw new ArgumentException(
                                string.Format("Unsupported pixel format: {0},{1}", srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits), "srcImage");

                        int intputStrideY = enumerator.StrideY;
                        int intputStrideX = enumerator.StrideX;

                        // read the existing tile contents so that pixels outside the copied area are preserved
                        Array.Clear(pixels, 0, pixels.Length);
                        tile.ReadPixels(pixels, 0, pixels.Length);

                        // Start of the intersection inside the chunk buffer, using the chunk's own
                        // row stride.
                        byte* destPointer = pixelsPointer + intputStrideY * utilizedTileRect.Y + intputStrideX * utilizedTileRect.X;

                        // copy a rectangle of data from the source image into the tile buffer.
                        for (int row = 0; row < utilizedTileRect.Height; row++)
                        {
                            // copy to one row of pixels
                            memcpy((IntPtr)destPointer, (IntPtr)(srcPointer), (UIntPtr)(uint)(utilizedTileRect.Width * srcStrideX));
                            srcPointer += srcStrideY;
                            // Source rows advance by the RawImage stride and buffer rows by the
                            // chunk stride.
                            destPointer += intputStrideY;
                        }

                        // The whole chunk is re-encoded and written back even when only part of it
                        // changed.
                        tile.WritePixels(pixels, 0, pixels.Length);
                        // Checkpointing after each chunk keeps the directory in the file
                        // consistent with the newly written chunk.
                        underlyingImage.CheckpointDirectory();
                    }
                }
            }
            finally
            {
                if (srcReadAccessorColor != null)
                    srcReadAccessorColor.Dispose();
                if (srcReadAccessorUShort != null)
                    srcReadAccessorUShort.Dispose();
                if (srcReadAccessorByte != null)
                    srcReadAccessorByte.Dispose();
            }

            return;
        }

        /// <summary>
        /// Native memcpy from msvcrt, used for row copies between pinned buffers. The count is in
        /// bytes, and the import ties this class to Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msvcrt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, UIntPtr count);

        #region IDisposable

        private void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException("LargeRawImage");
        }

        private void ThrowIfInvalidFormat(RawImage image)
        {
            // Reads the format from the Tiff on each call instead of using the cached value.
            if (!AreEqualEncoding(underlyingImage, image))
                throw new ArgumentException("Supplied image data has different formatting then large image");
        }

        #region Provide Encoding Management

        /// <summary>
        /// Throws rather than returning false when the Tiff's format has no RawImage encoding.
        /// </summary>
        public static bool AreEqualEncoding(Tiff reference, RawImage imageToCheck)
        {
            var pixelFormat = reference.PixelFormat();
            return (ToRawImageEncoding(pixelFormat) == imageToCheck.Descriptor.Encoding)
                   && (pixelFormat.BitsPerPixel == imageToCheck.Descriptor.Bits);
        }

        /// <summary>
        /// Bgr32 and Bgra32 both map to UNSIGNED_RGBA, while Bgr24 has no mapping and throws.
        /// </summary>
        public static Encoding ToRawImageEncoding(System.Windows.Media.PixelFormat pixelFormat)
        {
            if ((pixelFormat == System.Windows.Media.PixelFormats.Gray8) || (pixelFormat == System.Windows.Media.PixelFormats.Gray16))
                return Encoding.UNSIGNED_INTEGER;
            if ((pixelFormat == System.Windows.Media.PixelFormats.Bgra32) || (pixelFormat == System.Windows.Media.PixelFormats.Bgr32))
                return Encoding.UNSIGNED_RGBA;
            if (pixelFormat == System.Windows.Media.PixelFormats.Rgb24)
                return Encoding.UNSIGNED_RGB;
            throw new NotSupportedException(string.Format("Tiff PixelFormat[{0}] does not map to RawImage.Encoding", pixelFormat));
        }

        /// <summary>
        /// Reverses ToRawImageEncoding for the supported pairs. UNSIGNED_RGBA always becomes
        /// Bgra32, so a Bgr32 file round-trips as Bgra32.
        /// </summary>
        public static System.Windows.Media.PixelFormat ToPixelFormat(Encoding encoding, int bits)
        {
            if (encoding == Encoding.UNSIGNED_INTEGER && bits == 8)
                return System.Windows.Media.PixelFormats.Gray8;
            if (encoding == Encoding.UNSIGNED_INTEGER && bits == 16)
                return System.Windows.Media.PixelFormats.Gray16;
            if (encoding == Encoding.UNSIGNED_RGBA && bits == 32)
                return System.Windows.Media.PixelFormats.Bgra32;
            if (encoding == Encoding.UNSIGNED_RGB && bits == 24)
                return System.Windows.Media.PixelFormats.Rgb24;
            throw new NotSupportedException(string.Format("RawImage.Encoding[{0},{1}] does not map to PixelFormat", encoding, bits));
        }

        #endregion Provide Encoding Management

        /// <summary>
        /// Closing the Tiff flushes pending data to disk before the copy. The working file is then
        /// reopened in append mode and SetImage runs again, so later changes go to the working file
        /// and not to targetFilename.
        /// </summary>
        public void SaveToFile(string targetFilename)
        {
            string filename = underlyingImage.FileName();
            underlyingImage.Close();
            File.Copy(filename, targetFilename, true);

            Tiff tiff = Tiff.Open(filename, "a");
            SetImage(tiff);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call does nothing because disposed is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // dispose managed resources 
                    underlyingImage.WriteDirectory();
                    // A wrapped file stays open once the directory is written. Only the temporary
                    // file made by a creating constructor is flushed, disposed and deleted.
                    if (!IsWrapper)
                    {
                        string filename = underlyingImage.FileName();
                        underlyingImage.Flush();
                        underlyingImage.Dispose();
                        if (File.Exists(filename))
                            File.Delete(filename);
                    }
                }
                this.disposed = true;
            }
        }

        #endregion IDisposable

        #endregion Public API
    }
}
