/*
 * Computes an intensity histogram for a whole image pyramid by walking it in tile-sized rectangles
 * on a background process. Initialize must be called first to supply the pyramid and the
 * histogram, which is also handed to the inner calculator that does the per-pixel binning.
 * RunInternal resets the histogram, then for each tile it copies the pixels into a temporary
 * buffer, feeds them to the inner calculator and reports progress. Failures and cancellation are
 * logged and stored in Exception instead of propagating.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Common.Various;

namespace Maps.Common.ImageAnalysis
{
    public class ImagePyramidHistogramCalculator : BackgroundProcess, IImagePyramidAnalyzer
    {
        private ImagePyramid pyramid;
        private IHistogram histogram;
        /// <summary>
        /// Performs the actual binning into the same histogram instance set in Initialize.
        /// </summary>
        ImageHistogramCalculator innerCalculator;

        /// <summary>
        /// Create Image Pyramid Histogram Calculator
        /// </summary>
        public ImagePyramidHistogramCalculator()
        {
            pyramid = null;
            histogram = null;
            innerCalculator = new ImageHistogramCalculator();
        }

        /// <summary>
        /// Initialize a PyramidHistogramCalculator object if you called the default constructor
        /// </summary>
        /// <param name="pyramid"></param>
        /// <param name="histogram"></param>
        public void Initialize(ImagePyramid pyramid, IHistogram histogram)
        {
            this.pyramid = pyramid;
            this.histogram = histogram;
            innerCalculator.Initialize(histogram);
        }

        #region IImagePyramidAnalyzer Members

        /// <summary>
        /// The Histogram to be populated
        /// </summary>
        public IHistogram Histogram
        {
            get
            {
                return this.histogram;
            }
        }

        #endregion

        protected override void RunInternal()
        {
            try
            {
                histogram.Reset();

                // Ceiling division makes a partial edge tile count. A 2500-pixel width with
                // 1024-pixel tiles gives (2500 + 1023) / 1024 = 3 columns.
                int colums = (pyramid.ImageSize.Width + pyramid.TileSize.Width - 1) / pyramid.TileSize.Width;
                int rows = (pyramid.ImageSize.Height + pyramid.TileSize.Height - 1) / pyramid.TileSize.Height;

                int totalTiles = 0;
                int totalTilesToProcess = rows * colums;

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < colums; c++)
                    {
                        Point point = new Point(c * pyramid.TileSize.Width, r * pyramid.TileSize.Height);
                        Rectangle rect = new Rectangle(point, this.pyramid.TileSize);
                        // Edge tiles are clipped to the image. The third column starts at 2048 and
                        // its Right of 3072 exceeds 2500, so its width becomes 1024 - 572 = 452.
                        if (rect.Right > this.pyramid.ImageSize.Width)
                        {
                            rect.Width = rect.Width - (rect.Right - this.pyramid.ImageSize.Width);
                        }
                        if (rect.Bottom > this.pyramid.ImageSize.Height)
                        {
                            rect.Height = rect.Height - (rect.Bottom - this.pyramid.ImageSize.Height);
                        }
                        BitmapSource tile = this.pyramid.CopyRect(rect);
                        ProcessTile(tile);
                        ++totalTiles;
                        // Progress is the finished share in percent; after 6 of 12 tiles it
                        // reports 50.
                        OnProgressChanged((100.0f * totalTiles) / totalTilesToProcess);
                    }
                }
            }
            catch (Exception e)
            {
                Properties.Log.Error("Error during ImagePyramid histogram calculation", e);
                this.Exception = e;
            }
        }

        private void ProcessTile(BitmapSource tile)
        {
            // Cancellation is checked per tile. The partial histogram is cleared, and the thrown
            // exception ends the run through the catch in RunInternal.
            if (this.Cancelled)
            {
                histogram.Reset();
                throw new Exception("Cancelled by user");
            }
            // The buffer is sized from the tile's own pixel dimensions and format, and it is
            // disposed once the inner calculator has consumed it.
            using (ImageBuffer buffer = new ImageBuffer(tile.PixelHeight, tile.PixelWidth, tile.Format))
            {
                System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, tile.PixelWidth, tile.PixelHeight);
                tile.CopyPixels(rect, buffer.Buffer, buffer.Size, buffer.Stride);
                innerCalculator.AddBitmapBuffer(buffer);
            }
        }
    }
}
