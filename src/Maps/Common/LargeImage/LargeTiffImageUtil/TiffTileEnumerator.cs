using System.Collections.Generic;
using System.Drawing;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Utils;

namespace Maps.Common.LargeImage.LargeTiffImageUtil
{
    /// <summary>
    /// Enumerate the tiles of a tiled TIff that represents a LargeImage
    /// </summary>
    internal class TiffTileEnumerator : ITiffChunkEnumerator
    {
        private readonly Tiff image;
        /// <summary>
        /// Construct an enumerator around a Tiff image that is Tiled
        /// </summary>
        /// <param name="image"></param>
        public TiffTileEnumerator(Tiff image)
        {
            this.image = image;
            // Bytes per pixel: every sample of the pixel.
            StrideX = image.SamplesPerPixel() * image.BitsPerSample() / 8;
            // Row stride of a tile buffer is the tile width, not the image width.
            StrideY = image.TileWidth() * image.SamplesPerPixel() * ((image.BitsPerSample() + 7) / 8);
            SizeInBytes = image.TileSize();
        }

        public int SizeInBytes { get; private set; }
        public int StrideY { get; private set; }
        public int StrideX { get; private set; }

        /// <summary>
        /// Enumerate over the chunks/tiles of the Tiled TIff image
        /// </summary>
        /// <returns></returns>
        public IEnumerator<ITiffChunk> GetEnumerator()
        {
            int tileWidth = image.TileWidth();
            int tileHeight = image.TileHeight();
            int tileRows = image.TileRows();
            int tileColumns = image.TileColumns();

            for (int row = 0; row < tileRows; row++)
            {
                for (int col = 0; col < tileColumns; col++)
                {
                    // Tiles are numbered row by row, which matches the TIFF tile order for one
                    // plane.
                    int tileIndex = row * tileColumns + col;

                    // Edge tiles may extend past the image; callers clip them by intersecting with
                    // the requested area.
                    Rectangle tileArea = new Rectangle(tileWidth * col, tileHeight * row, tileWidth, tileHeight);
                    yield return new TiffTile(image, tileIndex, tileArea);
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
