using System.Drawing;
using System.Collections.Generic;

namespace Maps.Common.LargeImage.LargeTiffImageUtil
{
    /// <summary>
    /// A lesser known feature of TIFF is its ability to store image pixels in different
    /// organizations other than just horizontal strips.
    ///   Volume 2 of the TIFF 6 specification outlines a second data organization called
    /// tiling.  This is a far more complicated organization that involves splitting
    /// the image into variable width and height tiles of fixed dimensions.  There are
    /// also two new TIFF tags which are used to specify the size of the tiles involved
    /// and the offsets to the start of the tiles in the data file.  These are TileWidth,
    /// TileLength, TileOffsets, and TileByteCounts.  Just like their counterparts, the
    /// TIFF standard states that all tags (with the exception of SubfileType) must
    /// be specified in both tiled and stripped images.
    ///   The main advantage of tiling is that one can selectively pull out portions of
    /// a large image without having to read in the entire image (something that is very
    /// desirable when working with a large image).  Also, since only part of the image
    /// is being read/written at any one time, the entire image doesn't need to be
    /// stored in memory resulting in smaller memory requirements for your TIFF
    /// application.
    /// </summary>
    internal interface ITiffChunk
    {
        /// <summary>
        /// Interact with our underlying image data
        /// </summary>
        /// <param name="pixels"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        void ReadPixels(byte[] pixels, int offset, int length);
        /// <summary>
        /// Takes the same buffer, offset and length arguments as ReadPixels, with the data moving
        /// the opposite way. Keep the calls symmetric when changing either one.
        /// </summary>
        void WritePixels(byte[] pixels, int offset, int length);

        /// <summary>
        /// The part of the whole image this chunk covers. Use it to place the bytes passed to
        /// ReadPixels or WritePixels.
        /// </summary>
        System.Drawing.Rectangle ImageArea { get; }
    }

    /// <summary>
    /// Interface for enumerating with a foreach over large tiff images.
    /// </summary>
    internal interface ITiffChunkEnumerator : IEnumerable<ITiffChunk>
    {
        /// <summary>
        /// Reported as int, so the value cannot exceed int.MaxValue bytes. Very large chunks would
        /// overflow it.
        /// </summary>
        int SizeInBytes { get; }
        /// <summary>
        /// Get-only, like StrideX. Callers read the strides and do not set them.
        /// </summary>
        int StrideY { get;  }
        int StrideX { get;  }
    }
}
