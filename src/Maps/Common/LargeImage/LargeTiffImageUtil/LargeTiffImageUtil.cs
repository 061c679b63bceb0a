using System.Collections.Generic;
using System.Drawing;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Utils;

namespace Maps.Common.LargeImage.LargeTiffImageUtil
{
    /// <summary>
    /// One TIFF strip as a chunk; reads and writes always cover the whole encoded strip.
    /// </summary>
    internal class TiffStrip : ITiffChunk
    {
        private readonly Tiff image;
        private readonly int stripIndex;

        /// <summary>
        /// Construct a LargeImage Tile, similar to Tifflib Strip
        /// </summary>
        /// <param name="image"></param>
        /// <param name="chunkImageArea"></param> 
        public TiffStrip(Tiff image, int stripIndex, Rectangle chunkImageArea)
        {
            this.stripIndex = stripIndex;
            this.image = image;
            ImageArea = chunkImageArea;
        }

        /// <summary>
        /// The portion of the 'large image' that this tile represents
        /// </summary>
        public Rectangle ImageArea { get; private set; }

        /// <summary>
        /// Read pixels out of the strip into the given buffer
        /// </summary>
        /// <param name="pixels"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void ReadPixels(byte[] pixels, int offset, int length)
        {
            image.ReadEncodedStrip(stripIndex, pixels, offset, length);
        }

        /// <summary>
        /// Write pixels from the buffer into the strip
        /// </summary>
        /// <param name="pixels"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void WritePixels(byte[] pixels, int offset, int length)
        {
            image.WriteEncodedStrip(stripIndex, pixels, offset, length);
        }
    }

    internal class TiffStripEnumerator : ITiffChunkEnumerator
    {
        private readonly Tiff image;
        
        /// <summary>
        /// Construct an enumerator around a Tiff image that is Stripped
        /// </summary>
        /// <param name="image"></param>
        public TiffStripEnumerator(Tiff image)
        {
            this.image = image;
            // Bytes per pixel: every sample of the pixel.
            StrideX = image.SamplesPerPixel() * image.BitsPerSample() / 8;
            // Row stride of a strip buffer is the full image width in bytes.
            StrideY = image.Width() * image.SamplesPerPixel() * ((image.BitsPerSample() + 7) / 8);
            // TiffStrip objects are read-write

            SizeInBytes = image.StripSize();
        }

        public int SizeInBytes { get; private set; }
        public int StrideY { get; private set; }
        public int StrideX { get; private set; }

        /// <summary>
        /// Enumerate over the chunks of the Stripped Image
        /// </summary>
        /// <returns></returns>
        public IEnumerator<ITiffChunk> GetEnumerator()
        {
            int stripCount = image.NumberOfStrips();
            int stripHeight = image.RowsPerStrip();
            int stripWidth = image.Width();
            for (int i = 0; i < stripCount; i++)
            {
                // The last strip's rectangle may extend below the image; intersection with the
                // requested area trims it.
                Rectangle stripArea = new Rectangle(0, stripHeight * i, stripWidth, stripHeight);
                yield return new TiffStrip(image, i, stripArea);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
