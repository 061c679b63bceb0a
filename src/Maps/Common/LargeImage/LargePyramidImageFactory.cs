/*
 * Builds pyramid-backed large images for the factory's CreateNewImage hook. It either wraps one
 * ImagePyramid given to its constructor, or picks a tile provider from the stored pixel format and
 * transparency flag and creates a new pyramid on disk under the stored location. The string
 * constructors all lead into the four-argument one, which supplies DefaultCacheSize and a false
 * transparency flag when they are omitted.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using Maps.Common.Pyramid;
using Maps.Common.Various;

namespace Maps.Common.LargeImage
{
    public class LargePyramidImageFactory : LargeImageFactory
    {
        /// <summary>
        /// Set only by the pyramid constructor; when it is non-null, CreateNewImage wraps it and
        /// reads none of the other fields.
        /// </summary>
        private readonly ImagePyramid existingImage;
        private readonly string fileSystemLocation;
        private readonly PixelFormat pyramidPixelFormat;
	    private readonly long cacheSize;
	    /// <summary>
	    /// Only the 8-bit and 16-bit grayscale cases use this flag; the 32-bit ARGB case ignores
	    /// it.
	    /// </summary>
	    private readonly bool zeroIsTransparent;

		/// <summary>
		/// The default cache size for pyramids - presently 140 MB.
		/// </summary>
		public static readonly long DefaultCacheSize = 146800640L;

		public LargePyramidImageFactory(ImagePyramid pyramid)
		{
			this.existingImage = pyramid;
		}

		public LargePyramidImageFactory(string fileSystemLocation, PixelFormat pyramidPixelFormat) 
			: this(fileSystemLocation, pyramidPixelFormat, DefaultCacheSize)
		{
		}

	    public LargePyramidImageFactory(string fileSystemLocation, PixelFormat pyramidPixelFormat, long cacheSize)
		    : this(fileSystemLocation, pyramidPixelFormat, cacheSize, false)
	    {
	    }

	    public LargePyramidImageFactory(string fileSystemLocation, PixelFormat pyramidPixelFormat, bool zeroIsTransaprent)
		    : this(fileSystemLocation, pyramidPixelFormat, DefaultCacheSize, zeroIsTransaprent)
	    {
	    }

        public LargePyramidImageFactory(string fileSystemLocation, PixelFormat pyramidPixelFormat, long cacheSize, bool zeroIsTransparent)
        {
		    this.fileSystemLocation = fileSystemLocation;
            this.pyramidPixelFormat = pyramidPixelFormat;
		    this.cacheSize = cacheSize;
		    this.zeroIsTransparent = zeroIsTransparent;
        }

        /// <summary>
        /// The new image takes its encoding and bit depth from the chosen tile provider's format,
        /// so encoding and bitDepth are used only in the check below.
        /// </summary>
        protected override ILargeImage CreateNewImage(System.Drawing.Size imageSize, Encoding encoding, int bitDepth)
	    {
		    // imageSize, encoding and bitDepth play no part on this path, and each call returns a
		    // new wrapper around the same pyramid.
		    if (existingImage != null)
		    {
			    return LargePyramidImage.FromPyramid(existingImage);
		    }

            if (encoding == Encoding.Bgra && bitDepth == 32
                || encoding == Encoding.Unsigned && bitDepth == 8
                || encoding == Encoding.Unsigned && bitDepth == 16)
            {
            }
            else if(pyramidPixelFormat != PixelFormat.Format32bppArgb && pyramidPixelFormat != PixelFormat.Format8bppIndexed && pyramidPixelFormat != PixelFormat.Format16bppGrayScale)
		    {
			    throw new ArgumentException("Unsupported pixel format", nameof(pyramidPixelFormat));
		    }
            
		    // Tiles are fixed at 1024 by 1024 pixels and stored in the "data" subfolder of
		    // fileSystemLocation.
		    var tileSize = new System.Drawing.Size(1024, 1024);
		    ITileImageProvider tileImageProvider;
            switch (pyramidPixelFormat)
            {
			    case PixelFormat.Format8bppIndexed:
				    // For example, Format8bppIndexed with zeroIsTransparent true selects
				    // TransparentGrayscaleTileImageProvider, and with false selects
				    // GrayscaleTileImageProvider.
				    if (zeroIsTransparent)
				    {
					    tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
					    break;
				    }
					tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
					break;

                case PixelFormat.Format16bppGrayScale:
                    if (zeroIsTransparent)
                    {
		                tileImageProvider = new TransparentGray16TileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
		                break;
	                }
                    tileImageProvider = new Gray16TileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
	                break;

                case PixelFormat.Format32bppArgb:
                    tileImageProvider = new PerseusTileImageProvider(Path.Combine(fileSystemLocation, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, cacheSize);
                    break;

                default:
                    throw new ArgumentException("Unsupported pixel format", nameof(pyramidPixelFormat));
            }

	        // Create also writes the pyramid definition files into fileSystemLocation, which
	        // LargePyramidImage.Load reads back to reopen the image.
	        return LargePyramidImage.Create(imageSize, fileSystemLocation, tileImageProvider, tileSize);
	    }
    }
}
