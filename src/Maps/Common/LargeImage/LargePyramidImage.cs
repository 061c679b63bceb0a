using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Maps.Common.Utils;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Maps.Common.LargeImage
{
    /// <summary>
    /// A <see cref="ILargeImage"/> implemented as a pyramid of smaller tiles.
    /// </summary>
    /// <remarks>This class makes use of the <see cref="LargeImageRangeChecker"/> to add additional veiling to reads and writes to
    /// the underlying stream data.</remarks>
    public class LargePyramidImage : ILargeImage
    {
        private string fileSystemLocation;
        private readonly ImagePyramid pyramid;
        private Encoding encoding;
        private int bits;

        private LargeImageRangeChecker RangeChecker { get; set; }

        /// <summary>
        /// Returns <see cref="LargePyramidImage"/>
        /// </summary>
        /// <param name="imageSize">The size of the image.</param>
        /// <param name="fileSystemLocation">The file system location of the new image.</param>
        /// <param name="tileSize">The size of the tiles that make up the pyramid.</param>
        /// <param name="pyramidPixelFormat">A <see cref="PixelFormat"/>.  Only supports common indexed formats for black and white, and no alpha argb.</param>
        /// <param name="cacheSize">The size of the RAM cache in bytes.</param>
        private LargePyramidImage(Size imageSize, string fileSystemLocation, Size tileSize, PixelFormat pyramidPixelFormat, long cacheSize)
        {
            this.fileSystemLocation = fileSystemLocation;
            // The pixel format selects the tile provider and sets encoding and bits to match.
            // Tiles are always stored under the "data" subfolder of fileSystemLocation.
            switch (pyramidPixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    {
                        ITileImageProvider tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
                        pyramid = new ImagePyramid(tileSize, Point.Empty, imageSize, tileImageProvider);
                        this.encoding = Encoding.Unsigned;
                        bits = 8;
                        break;
                    }
                case PixelFormat.Format16bppGrayScale:
                    {
                        ITileImageProvider tileImageProvider = new Gray16TileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
                        pyramid = new ImagePyramid(tileSize, Point.Empty, imageSize, tileImageProvider);
                        this.encoding = Encoding.Unsigned;
                        bits = 16;
                        break;
                    }
                case PixelFormat.Format32bppArgb:
                    {
                        ITileImageProvider tileImageProvider = new PerseusTileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
                        pyramid = new ImagePyramid(tileSize, Point.Empty, imageSize, tileImageProvider);
                        this.encoding = Encoding.Bgra;
                        bits = 32;
                        break;
                    }
                default:
                    throw new ArgumentException("Unsupported pixel format", nameof(pyramidPixelFormat));
            }

            RangeChecker = new LargeImageRangeChecker(this);
        }
        
        /// <summary>
        /// Returns <see cref="LargePyramidImage"/>
        /// </summary>
        /// <param name="imageSize">The size of the image.</param>
        /// <param name="fileSystemLocation">The file system location of the new image.</param>
        /// <param name="tileSize">The size of the tiles that make up the pyramid.</param>
        /// <param name="tileImageProvider">A <see cref="ITileImageProvider"/>.  Only supports common indexed formats for black and white, and no alpha argb.</param>
        private LargePyramidImage(Size imageSize, string fileSystemLocation, Size tileSize, ITileImageProvider tileImageProvider)
        {
            this.fileSystemLocation = fileSystemLocation;
            pyramid = new ImagePyramid(tileSize, Point.Empty, imageSize, tileImageProvider);

            // Encoding and bits are derived from the WPF format the provider reports. Only Bgra32,
            // Gray8 and Gray16 are accepted.
            if (tileImageProvider.Format == System.Windows.Media.PixelFormats.Bgra32)
            {
                this.encoding = Encoding.Bgra;
                bits = 32;
            }
            else if (tileImageProvider.Format == System.Windows.Media.PixelFormats.Gray8)
            {
                this.encoding = Encoding.Unsigned;
                bits = 8;
            }
            else if (tileImageProvider.Format == System.Windows.Media.PixelFormats.Gray16)
            {
                this.encoding = Encoding.Unsigned;
                bits = 16;
            }
            else
            {
                throw new ArgumentException("Unsupported pixel format", "pyramidPixelFormat");
            }

            RangeChecker = new LargeImageRangeChecker(this);
        }

        /// <summary>
        /// This wraps a pyramid the caller supplies. fileSystemLocation stays null, so Delete does
        /// nothing, and encoding and bits keep their defaults.
        /// </summary>
        private LargePyramidImage(ImagePyramid existingImage)
        {
            this.pyramid = existingImage;
            RangeChecker = new LargeImageRangeChecker(this);
        }

        /// <summary>
        /// Creates a new image with a custom specified location and pixel format
        /// </summary>
        /// <param name="imageSize"></param>
        /// <param name="fileSystemLocation"></param>
        /// <param name="pyramidPixelFormat"></param>
        /// <param name="cacheSize"></param>
        /// <returns>A new <see cref="LargePyramidImage"/></returns>
        /// <remarks>Defaults to tile sizes of 1024.</remarks>
        public static LargePyramidImage Create(Size imageSize, string fileSystemLocation, PixelFormat pyramidPixelFormat, long cacheSize)
        {
            // Default to pyramid tile chunks of 1024.
            LargePyramidImage image = new LargePyramidImage(imageSize, fileSystemLocation, new Size(1024, 1024), pyramidPixelFormat, cacheSize);
            // The definition files are written after construction, so that Load can later rebuild
            // the size and tile size from them.
            image.pyramid.WriteDefinitionFiles(fileSystemLocation);
            return image;
        }

        /// <summary>
        /// Creates a new image with a custom specified location and pixel format
        /// </summary>
        /// <param name="imageSize"></param>
        /// <param name="fileSystemLocation"></param>
        /// <param name="largeImageEncoding"></param>
        /// <param name="bitDepth"></param>
        /// <param name="pyramidPixelFormat"></param>
        /// <param name="cacheSize"></param>
        /// <returns>A new <see cref="LargePyramidImage"/></returns>
        /// <seealso cref="Create(System.Drawing.Size,string,System.Drawing.Imaging.PixelFormat,long)"/>
        public static LargePyramidImage Create(Size imageSize, string fileSystemLocation, Encoding largeImageEncoding, int bitDepth, PixelFormat pyramidPixelFormat, long cacheSize)
        {
            LargePyramidImage image = Create(imageSize, fileSystemLocation, pyramidPixelFormat, cacheSize);
            // These override the values derived from the pixel format. The caller must keep them
            // consistent with the tile format.
            image.encoding = largeImageEncoding;
            image.bits = bitDepth;
            return image;
        }

        /// <summary>
        /// Creates a new <see cref="LargePyramidImage"/> backed by the supplied <see cref="ITileImageProvider"/>.
        /// </summary>
        /// <param name="fileSystemLocation">The file system location of the existing (or new) images.</param>
        /// <param name="tileImageProvider">A <see cref="ITileImageProvider"/>.  Supported formats are Gray8, Gray16, and Bgra32.</param>
        /// <param name="tileSize">The size of the tiles that make up the pyramid.</param>
        /// <returns></returns>
        public static LargePyramidImage Create(Size imageSize, string fileSystemLocation, ITileImageProvider tileImageProvider, Size tileSize)
        {
            var image = new LargePyramidImage(imageSize, fileSystemLocation, tileSize, tileImageProvider);
            image.pyramid.WriteDefinitionFiles(fileSystemLocation);
            return image;
        }

        /// <summary>
        /// Creates a new large image that uses the supplied <see cref="ImagePyramid"/>.  Use <see cref="Create(System.Drawing.Size,string,Rendario.Imaging.RawImage.Encoding,int,System.Drawing.Imaging.PixelFormat,long)"/>
        /// if passing only image size and file location information.
        /// </summary>
        /// <param name="existingImage">A <see cref="ImagePyramid"/> supplied by the user.</param>
        /// <returns>A <see cref="ILargeImage"/> that represents <paramref name="existingImage"/>.</returns>
        public static ILargeImage FromPyramid(ImagePyramid existingImage)
        {
            return new LargePyramidImage(existingImage);
        }

        /// <summary>
        /// Loads an existing Pyramid with no performance hints.  NOTE, the FileSystemLocation must be the
        /// location we use to store our files.  Therefore, do NOT read from a location CONTAINED in this
        /// FileSystemLocation.
        /// </summary>
        /// <param name="fileSystemLocation">The file system location of the new image.</param>
        /// <param name="cacheSize">The size of the RAM cache in bytes.</param>
        /// <returns></returns>
        public static LargePyramidImage Load(string fileSystemLocation, long cacheSize)            
        {
            ImagePyramid.PyramidParameters p = ImagePyramid.ReadDefinitionFile(fileSystemLocation);
            
            // This overload always reopens the pyramid as 32bpp ARGB, whatever format it was
            // created with.
            return new LargePyramidImage(p.ImageSize, fileSystemLocation, p.TileSize, PixelFormat.Format32bppArgb, cacheSize);
        }

        /// <summary>
        /// Loads an existing Pyramid with no performance hints.  NOTE, the FileSystemLocation must be the
        /// location we use to store our files.  Therefore, do NOT read from a location CONTAINED in this
        /// FileSystemLocation.
        /// </summary>
        /// <param name="fileSystemLocation">The file system location of the new image.</param>
        /// <param name="largeImageEncoding"></param>
        /// <param name="bitDepth"></param>
        /// <param name="pyramidPixelFormat"></param>
        /// <param name="cacheSize"></param>
        /// <returns></returns>
        public static LargePyramidImage Load(string fileSystemLocation, Encoding largeImageEncoding, int bitDepth, PixelFormat pyramidPixelFormat, long cacheSize)            
        {
            LargePyramidImage image = null;
            ImagePyramid.PyramidParameters p = ImagePyramid.ReadDefinitionFile(fileSystemLocation);

            // If no definition file is read, this returns null instead of throwing.
            if (p != null)
            {
                image = new LargePyramidImage(p.ImageSize, fileSystemLocation, p.TileSize, pyramidPixelFormat, cacheSize);
                image.bits = bitDepth;
                image.encoding = largeImageEncoding;
            }

            return image;
        }

        public void Delete()
        {
            if (!string.IsNullOrEmpty(fileSystemLocation))
            {
                // This deletes the whole directory recursively, including the definition files and
                // all tile data.
                Directory.Delete(fileSystemLocation, true);
            }
        }

        /// <summary>
        /// Converts this <see cref="LargePyramidImage"/> to a <see cref="LargeStreamImage"/>.
        /// </summary>
        /// <param name="fileName">The file to which the <see cref="LargeStreamImage"/> is to be written.</param>
        /// <param name="descriptor"><c>True</c> if descriptor information is to be included.</param>
        /// <returns>A <see cref="LargeStreamImage"/> at the local path indicated by <paramref name="fileName"/>.</returns>
        public LargeStreamImage ToLargeStreamImage(string fileName, bool descriptor)
        {
            // The stream image takes this pyramid's size, encoding and bit depth. Tiles are copied
            // in row-major order, one pyramid tile at a time, so that only one tile is held in
            // memory.
            var largeStreamImage = LargeStreamImage.CreateNew(fileName, Width, Height, Encoding, BitDepth, descriptor);

            var tileSize = pyramid.TileSize;
            // The column count rounds up to include a partial last tile. For example, Width 2500
            // with 1024 tiles gives 3 columns, and the last one is 452 wide.
            int cols = (int)Math.Ceiling((double)Width / (double)tileSize.Width);
            int rows = (int)Math.Ceiling((double)Height / (double)tileSize.Height);

            for (int i = 0; i < rows; ++i)
            {
                int subHeight = tileSize.Height;

                // Potential edge case where remaining height is smaller than a full tile.
                if (i == rows - 1 && Height % tileSize.Height > 0)
                {
                    subHeight = Height % tileSize.Height;
                }

                for (int j = 0; j < cols; ++j)
                {
                    int subWidth = tileSize.Width;

                    // Potential edge case where remaining width is smaller than a full tile.
                    if (j == cols - 1 && Width % tileSize.Width > 0)
                    {
                        subWidth = Width % tileSize.Width;
                    }

                    var startX = j * tileSize.Width;
                    var startY = i * tileSize.Height;

                    var area = new Rectangle(startX, startY, subWidth, subHeight);
                    // This goes through the bounds-checked public read, so every area stays inside
                    // the image.
                    var subImage = GetImageData(area);

                    largeStreamImage.SetImageData(startX, startY, subImage);
                    subImage.Dispose();
                }
            }

            return largeStreamImage;
        }

        #region Member Functions

        /// <summary>
        /// Gets the width of the image.
        /// </summary>
        /// <value>The width of the image.</value>
        public int Width
        {
            get { ThrowIfDisposed(); return pyramid.ImageSize.Width; }
        }

        /// <summary>
        /// Gets the height of the image.
        /// </summary>
        /// <value>The height of the image.</value>
        public int Height
        {
            get { ThrowIfDisposed(); return pyramid.ImageSize.Height; }
        }

        /// <summary>
        /// Gets the bit-depth of the underlying image.
        /// </summary>
        /// <value>The bit-depth of the underlying image.</value>
        public int BitDepth
        {
            get { ThrowIfDisposed(); return bits; }
        }

        /// <summary>
        /// Gets the encoding of the underlying image.
        /// </summary>
        /// <value>The encoding of the underlying image.</value>
        public Encoding Encoding
        {
            get { ThrowIfDisposed(); return encoding; }
        }

        /// <summary>
        /// Gives a pointer to the underlying image.  This is fed to the LargeImageDataProvider.
        /// </summary>
        /// <returns></returns>
        public object GetUnderlyingObject()
        {
            ThrowIfDisposed();
            return pyramid;
        }
        
        /// <summary>
        /// Retrieves a sub-portion of the underlying image without loading the full image.
        /// </summary>
        /// <param name="x">The X-location of the sub-portion.</param>
        /// <param name="y">The Y-location of the sub-portion.</param>
        /// <param name="width">The width of the sub-portion of the image.</param>
        /// <param name="height">The height of the sub-portion of the image.</param>
        /// <returns>A <see cref="RawImage" /> of sized width and height with encoding.</returns>
        public RawImage GetImageData(int x, int y, int width, int height)
        {
            ThrowIfDisposed();
            // The empty parameter name means a failure here reports no argument name.
            RangeChecker.ThrowIfExceedingImageBounds(x, y, width, height, "");
            // The pyramid bitmap is copied into a ReadWrite RawImage, and both intermediates are
            // disposed. The returned image does not depend on the bitmap.
            var bmp = (Bitmap)pyramid.ReadImage(new Rectangle(x, y, width, height));
            var ri1 = new RawImage(bmp);
            var ri2 = ri1.Clone(RawImage.Access.ReadWrite);
            ri1.Dispose();
            bmp.Dispose();
            return ri2;
        }

        /// <summary>
        /// Retrieves a sub-portion of the underlying image without loading the full image.
        /// </summary>
        /// <param name="area">A rectangular region representing the sub-portion of the image
        /// to be returned</param>
        /// <returns>A <see cref="RawImage" /> of sized width and height with encoding.</returns>
        public RawImage GetImageData(Rectangle area)
        {
            ThrowIfDisposed();
            // The bounds are checked twice, here and again in the overload it calls.
            RangeChecker.ThrowIfExceedingImageBounds(area, "area");
            return GetImageData(area.X, area.Y, area.Width, area.Height);
        }

        /// <summary>
        /// Set a subportion of the underlying image data.
        /// </summary>
        /// <param name="x">The upper left x value of the target subportion.</param>
        /// <param name="y">The upper left y value of the target subportion.</param>
        /// <param name="subImage">The data to be written.</param>
        /// <exception cref="ArgumentException"><paramref name="subImage"/> does not have the same formatting as underlying image.</exception>
        /// <exception cref="IndexOutOfRangeException"><paramref name="subImage"/> would exceed the bounds of the underlying image.</exception>
        public void SetImageData(int x, int y, RawImage subImage)
        {
            ThrowIfDisposed();
            RangeChecker.ThrowIfExceedingImageBounds(x,y, subImage.Descriptor.Width, subImage.Descriptor.Height, "subImage at (x,y)");

            // Large writes are split into blocks no bigger than 2048 on a side, so no single
            // bitmap handed to the pyramid gets too large. Below 4096 on both sides the whole
            // sub-image goes in one draw.
            if (subImage.Descriptor.Width >= 4096 || subImage.Descriptor.Height >= 4096)
            {
                int maxSubSize = 2048;
                int maxSubWidth = subImage.Descriptor.Width;
                int maxSubHeight = subImage.Descriptor.Height;

                // Halving can leave a block whose width does not divide the sub-image width. For
                // example, 5000 halves to 2500 and then 1250, giving 4 columns and a remainder of
                // 0; 4100 gives 1025, 4 columns and a remainder of 0. Odd widths leave a remainder
                // strip, which is handled below.
                while (maxSubWidth > maxSubSize)
                {
                    maxSubWidth /= 2;
                }

                while (maxSubHeight > maxSubSize)
                {
                    maxSubHeight /= 2;
                }

                // This is always at least 1, because maxSubWidth is never larger than the
                // sub-image width.
                int numCols = subImage.Descriptor.Width / maxSubWidth;
                int numRows = subImage.Descriptor.Height / maxSubHeight;

                int widthRemainder = subImage.Descriptor.Width - (numCols * maxSubWidth);
                int heightRemainder = subImage.Descriptor.Height - (numRows * maxSubHeight);

                // One scratch block is reused for every full tile. CopySubImage overwrites the
                // whole block each time, so no stale pixels are carried over.
                using (var subSubImage = new RawImage(maxSubWidth, maxSubHeight, subImage.Descriptor.Encoding, subImage.Descriptor.Bits,
                                                      RawImage.Access.Write))
                {
                    for (int i = 0; i < numRows; ++i)
                    {
                        for (int j = 0; j < numCols; ++j)
                        {
                            var subX = x + (j*maxSubWidth);
                            var subY = y + (i*maxSubHeight);

                            // The source rectangle is relative to subImage, so the destination
                            // offset (x, y) is taken back out.
                            ImageUtilities.CopySubImage(subImage, new Rectangle(subX-x, subY-y, maxSubWidth, maxSubHeight), subSubImage);
                            DrawSubImageToPyramid(subSubImage, subX, subY);
                        }
                    }
                }

                // The right-hand strip covers the full height, including the bottom-right corner.
                // That is why the bottom strip below stops at slimWidth: the corner is drawn only
                // once.
                if (widthRemainder > 0)
                {
                    using (var widthSubImage = new RawImage(
                        widthRemainder,
                        subImage.Descriptor.Height,
                        subImage.Descriptor.Encoding,
                        subImage.Descriptor.Bits,
                        RawImage.Access.Write))
                    {
                        int widthX = x + subImage.Descriptor.Width - widthRemainder;
                        int widthY = y;
                        ImageUtilities.CopySubImage(
                            subImage,
                            new Rectangle(widthX - x, widthY - y, widthRemainder, subImage.Descriptor.Height),
                            widthSubImage);
                        DrawSubImageToPyramid(widthSubImage, widthX, widthY);
                    }
                }

                if (heightRemainder > 0)
                {
                    // This is the width already covered by the full-tile grid, which leaves out
                    // the right strip.
                    var slimWidth = (subImage.Descriptor.Width - widthRemainder);
                    using (var heightSubImage = new RawImage(
                        slimWidth,
                        heightRemainder,
                        subImage.Descriptor.Encoding,
                        subImage.Descriptor.Bits,
                        RawImage.Access.Write))
                    {

                        int heightX = x;
                        int heightY = y + subImage.Descriptor.Height - heightRemainder;
                        ImageUtilities.CopySubImage(
                            subImage,
                            new Rectangle(heightX - x, heightY - y, slimWidth, heightRemainder),
                            heightSubImage);
                        DrawSubImageToPyramid(heightSubImage, heightX, heightY);
                    }
                }
            }
            else
            {
                DrawSubImageToPyramid(subImage, x, y);
            }
        }

        /// <summary>
        /// This converts a RawImage into a WPF BitmapSource in a matching pixel format and draws it
        /// into the pyramid at (x, y). Only Bgra32, Bgr24, Gray8 and Gray16 are accepted; anything
        /// else throws.
        /// </summary>
        private void DrawSubImageToPyramid(RawImage subImage, int x, int y)
        {
            BitmapSource bmp;
            if (subImage.Descriptor.Encoding == Encoding.Bgra
                && subImage.Descriptor.Bits == 32)
            {
                using (var readAccessor = subImage.GetReadAccess<Color>())
                {
                    // BitmapSource.Create copies the pixel buffer, so bmp stays valid after the
                    // read accessor is disposed at the end of this block.
                    bmp = BitmapSource.Create(
                        subImage.Descriptor.Width, subImage.Descriptor.Height, 
                        96, 96,
                        System.Windows.Media.PixelFormats.Bgra32,
                        null,
                        readAccessor.Ptr(),
                        subImage.Descriptor.StrideY * subImage.Descriptor.Height,
                        subImage.Descriptor.StrideY);
                }
            }
            else if (subImage.Descriptor.Encoding == Encoding.Bgr
               && subImage.Descriptor.Bits == 24)
            {
                using (var readAccessor = subImage.GetReadAccess<Color>())
                {
                    bmp = BitmapSource.Create(
                        subImage.Descriptor.Width, subImage.Descriptor.Height,
                        96, 96,
                        System.Windows.Media.PixelFormats.Bgr24,
                        null,
                        readAccessor.Ptr(),
                        subImage.Descriptor.StrideY * subImage.Descriptor.Height,
                        subImage.Descriptor.StrideY);
                }
            }
            else if (subImage.Descriptor.Encoding == Encoding.Unsigned
                     && subImage.Descriptor.Bits == 8)
            {
                using (var readAccessor = subImage.GetReadAccess<byte>())
                {
                    bmp = BitmapSource.Create(
                        subImage.Descriptor.Width, subImage.Descriptor.Height,
                        96, 96,
                        System.Windows.Media.PixelFormats.Gray8,
                        null,
                        readAccessor.Ptr(),
                        subImage.Descriptor.StrideY * subImage.Descriptor.Height,
                        subImage.Descriptor.StrideY);
                }
            }
            else if (subImage.Descriptor.Encoding == Encoding.Unsigned
                     && subImage.Descriptor.Bits == 16)
            {
                using (var readAccessor = subImage.GetReadAccess<ushort>())
                {
                    bmp = BitmapSource.Create(
                        subImage.Descriptor.Width, subImage.Descriptor.Height,
                        96, 96,
                        System.Windows.Media.PixelFormats.Gray16,
                        null,
                        readAccessor.Ptr(),
                        subImage.Descriptor.StrideY * subImage.Descriptor.Height,
                        subImage.Descriptor.StrideY);
                }
            }
            else
            {
                throw new ArgumentException("Unsupported pixel format", nameof(subImage));
            }

            // Descriptor width and height give the destination rectangle, so the pyramid receives
            // the pixels unscaled.
            pyramid.DrawImage(bmp, new Rectangle(x, y, subImage.Descriptor.Width, subImage.Descriptor.Height));
        }

        /// <summary>
        /// Gets a preview of the underlying image without loading the whole image.
        /// </summary>
        /// <param name="width">The desired width of the preview.</param>
        /// <returns>The preview of the underlying image scaled to <paramref name="width"/>.</returns>
        public RawImage GetPreview(int width)
        {
            ThrowIfDisposed();
            // Integer arithmetic truncates the height. For example, width 100 for a 3000x2000
            // image gives 66. Width must be nonzero, or this divides by zero.
            var height = (width * Height) / (Width);
            using (var bmp = pyramid.Paint(new Rectangle(0, 0, Width, Height), new Size(width, height)) as Bitmap)
            {
                // The RawImage is copied before the bitmap is disposed at the end of the using
                // block.
                using (var ri = new RawImage(bmp))
                {
                    return ri.Clone(RawImage.Access.ReadWrite);
                }
            }
        }
        
        /// <summary>
        /// Same as <see cref="Dispose()" />
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        #endregion

        #region IDisposable Support
        private bool disposed;

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("LargePyramidImage");
            }
        }
        
        /// <summary>
        /// Disposes this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Disposes this instance
        /// </summary>
        /// <param name="disposing">True: indicates this is being called due to a Dispose() call.
        /// False: indicates this is being called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposing the image also disposes the pyramid, including one passed to
                    // FromPyramid.
                    pyramid.Dispose();
                }

                disposed = true;
            }
        }

        #endregion
    }
}
