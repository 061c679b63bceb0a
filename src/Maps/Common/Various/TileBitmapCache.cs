/*
 * Cache of equally sized bitmaps whose dimensions and pixel format are fixed at construction, and
 * which can fill its whole budget up front with blank tiles. 8-bit indexed tiles get a grayscale
 * palette shared by all instances.
 */
namespace Maps.Common.Various
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;

    public class TileBitmapCache : PerseusBitmapCache
    {
        private int tilePixelWidth;
        private int tilePixelHeight;
        private PixelFormat tilePixelFormat;
        private static ColorPalette palette;

        public int TilePixelWidth
        {
            get { return tilePixelWidth; }
        }

        public int TilePixelHeight
        {
            get { return tilePixelHeight; }
        }

        public PixelFormat TilePixelFormat
        {
            get { return tilePixelFormat; }
        }

        public TileBitmapCache(int tilePixelWidth, int tilePixelHeight, PixelFormat tilePixelFormat)
            : base()
        {
            this.tilePixelWidth = tilePixelWidth;
            this.tilePixelHeight = tilePixelHeight;
            this.tilePixelFormat = tilePixelFormat;
        }

        public TileBitmapCache(int tilePixelWidth, int tilePixelHeight, PixelFormat tilePixelFormat, long maximumCacheSize)
            : base(maximumCacheSize)
        {
            this.tilePixelWidth = tilePixelWidth;
            this.tilePixelHeight = tilePixelHeight;
            this.tilePixelFormat = tilePixelFormat;
        }

        public void AllocateFullCapacity()
        {
            // Create a default bitmap tile to allow us to calculate its memory size and thereby determine the number of
            // tiles that should be initally allocated
            Bitmap sampleBitmap = CreateBitmap();
            long tileSize = SizeOf(sampleBitmap);
            // Integer division: a budget of 1,048,576 with a tile size of 262,144 gives 4, so the
            // sample plus three more are added, each under a unique "empty_" key with a new Guid.
            // The sample is added even when the result is 0.
            int numCachedTiles = (int)(MaximumCacheSize / tileSize);

            // Initially allocate the full number of bitmaps
            this.Add(String.Format("empty_{0}", Guid.NewGuid()), sampleBitmap);
            for (int i = 1; i < numCachedTiles; i++)
            {
                sampleBitmap = CreateBitmap();
                this.Add(String.Format("empty_{0}", Guid.NewGuid()), sampleBitmap);
            }
        }

        private Bitmap CreateBitmap()
        {
            Bitmap bitmap = new Bitmap(tilePixelWidth, tilePixelHeight, tilePixelFormat);
            if (tilePixelFormat == PixelFormat.Format8bppIndexed)
            {
                bitmap.Palette = CreateGrayscalePalette();
            }
            return bitmap;
        }

        /// <summary>
        /// The palette is built once and kept static. Bitmap.Palette returns a copy, so the copy
        /// taken from a throwaway 1x1 indexed bitmap stays usable after that bitmap is disposed,
        /// and the grays take effect only when it is assigned back in CreateBitmap.
        /// </summary>
        private ColorPalette CreateGrayscalePalette()
        {
            if (palette == null)
            {
                using (Bitmap bitmap = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
                {
                    palette = bitmap.Palette;
                }
                for (int i = 0; i < 256; i++)
                {
                    // Entry i becomes opaque gray (i, i, i), so 0 is black, 128 is mid-gray and
                    // 255 is white.
                    palette.Entries[i] = Color.FromArgb(255, i, i, i);
                }
            }
            return palette;
        }
    }
}
