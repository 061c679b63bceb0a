using System.Drawing;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Utils;

namespace Maps.Common.LargeImage.LargeTiffImageUtil
{
    /// <summary>
    /// Encapsulate a single chunk of the TIff image which is aligned with TIff tile boundaries.
    /// This class supports writing to the underlying TIff as well
    /// </summary>
    internal class TiffTile : ITiffChunk
    {
        /// <summary>
        /// One TIFF tile as a chunk; reads and writes always cover the whole encoded tile.
        /// </summary>
        private readonly Tiff image;
        private readonly int tileIndex;

        /// <summary>
        /// Construct a LargeImage Tile, similar to Tifflib Tile
        /// </summary>
        /// <param name="image"></param>
        /// <param name="chunkImageArea"></param> 
        public TiffTile(Tiff image, int tileIndex, Rectangle chunkImageArea)
        {
            this.tileIndex = tileIndex;
            this.image = image;
            ImageArea = chunkImageArea;
        }

        /// <summary>
        /// The portion of the 'large image' that this tile represents
        /// </summary>
        public Rectangle ImageArea { get; private set; }

        /// <summary>
        /// Read pixels out of the tile into the given buffer
        /// </summary>
        /// <param name="pixels"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void ReadPixels(byte[] pixels, int offset, int length)
        {
            image.ReadEncodedTile(tileIndex, pixels, offset, length);
        }

        /// <summary>
        /// Write pixels from the buffer into the tile
        /// </summary>
        /// <param name="pixels"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void WritePixels(byte[] pixels, int offset, int length)
        {
            // The buffer must be a full tile in size; edge tiles still carry the padding beyond
            // the image.
            image.WriteEncodedTile(tileIndex, pixels, offset, length);
        }
    }
}
