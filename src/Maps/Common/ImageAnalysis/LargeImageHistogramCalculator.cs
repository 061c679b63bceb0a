/*
 * Builds an intensity histogram for a large image on a background process, reading the image
 * rectangle by rectangle and binning each pixel between the histogram's minimum and maximum
 * intensity. Initialize supplies the image and the target histogram. RunInternal resets the
 * histogram and walks the full rows of tiles, each followed by a partial column, then a partial
 * bottom strip, calling ProcessBits for each rectangle. ProcessBits adds its counts to the shared
 * histogram and updates its totals, peak bin and observed pixel range, so results accumulate
 * across rectangles. Errors, including cancellation, are logged and stored in Exception.
 */
using System;
using System.Drawing;

using Rendario.Imaging;
using Maps.Common.Various;
using Maps.Common.LargeImage;
using Maps.Common.Pyramid;
using Maps.Plugins.Interfaces;


namespace Maps.Common.ImageAnalysis
{
    public class LargeImageHistogramCalculator : BackgroundProcess, ILargeImageLayerAnalyzer
	{
		#region Fields
        ILargeImage image;
        IHistogram histogram;
        #endregion Fields

        /// <summary>
        /// Creates a new LargeImageHistogramCalculator
        /// </summary>
        public LargeImageHistogramCalculator()
        {
            image = null;
            histogram = null;
        }

        /// <summary>
        /// Initialize a LargeImageHistogramCalculator object if you called the default constructor
        /// </summary>
        /// <param name="image">The large image to analyse</param>
        /// <param name="histogram">The target histogram to be populated. All information in this histogram object will be lost</param>
        public void Initialize(ILargeImage image, IHistogram histogram)
        {
            this.image = image;
            this.histogram = histogram;
        }


        #region ILargeImageLayerAnalyzer Members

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
                Size tileSize;
                // Pyramid-backed images are read in their native tile size; any other image uses
                // 1024 by 1024 rectangles.
                if (image is LargePyramidImage)
                {
                    tileSize = ((image as LargePyramidImage).GetUnderlyingObject() as ImagePyramid).TileSize;
                }
                else
                {
                    tileSize = new Size(1024, 1024);
                }

                // These count whole tiles only, and the remainders are handled by the partial
                // column and the bottom strip. For a 2500 by 1500 image with 1024 tiles, gridWidth
                // is 2 and gridHeight is 1.
                int gridHeight = image.Height / tileSize.Height;
                int gridWidth = image.Width / tileSize.Width;

                // Every row counts one more step for its partial column; the bottom strip is a row
                // only when there is one.
                int cnt = (gridHeight + (image.Height % tileSize.Height > 0 ? 1 : 0)) * (gridWidth + 1);

                // In the 2500 by 1500 example, cnt is (1 + 1) * (2 + 1) = 6. count reaches 6 after
                // the single full row and the bottom strip, giving 100 percent.
                int count = 0;
                int j = 0;
                while (j < gridHeight)
                {
                    int i = 0;
                    // k tracks the left edge of the next rectangle in pixels and advances by one
                    // tile width per step.
                    int k = 0;
                    while (i < gridWidth)
                    {
                        ProcessBits(image, new Rectangle(k, j * tileSize.Height, tileSize.Width, tileSize.Height));
                        ++count;
                        OnProgressChanged((100.0f * count) / cnt);
                        ++i;
                        k += tileSize.Width;
                    }
                    // Remainder width of the last column: 2500 % 1024 = 452, read at x = 2048.
                    int Width = image.Width % tileSize.Width;
                    if (Width > 0)
                    {
                        ProcessBits(image, new Rectangle(k, j * tileSize.Height, Width, tileSize.Height));
                    }
                    // The step for the partial column is counted even when the remainder is zero,
                    // matching the gridWidth + 1 factor in cnt.
                    ++count;
                    OnProgressChanged((100.0f * count) / cnt);
                    ++j;
                }
                // After the loop, j equals gridHeight, so the strip starts at y = gridHeight *
                // tile height. In the example that is y = 1024 with a height of 1500 % 1024 = 476.
                int Height = image.Height % tileSize.Height;
                if (Height > 0)
                {
                    int i = 0;
                    int k = 0;
                    while (i < gridWidth)
                    {
                        ProcessBits(image, new Rectangle(k, j * tileSize.Height, tileSize.Width, Height));
                        ++count;
                        OnProgressChanged((100.0f * count) / cnt);
                        ++i;
                        k += tileSize.Width;
                    }
                    int Width = image.Width % tileSize.Width;
                    if (Width > 0)
                    {
                        // The bottom-right corner rectangle takes both remainders, 452 by 476 in
                        // the example.
                        ProcessBits(image, new Rectangle(k, j * tileSize.Height, Width, Height));
                    }
                    ++count;
                    OnProgressChanged((100.0f * count) / cnt);
                }
            }
            catch (Exception e)
            {
                Properties.Log.Error("Error during LargeImage histogram calculation", e);
                this.Exception = e;
            }
        }

        private void ProcessBits(ILargeImage srcImage, Rectangle areaToProcess)
        {
            // Cancellation is checked before each rectangle. The histogram is cleared and the
            // exception is caught in RunInternal, leaving the histogram empty.
            if (this.Cancelled)
            {
                histogram.Reset();
                throw new Exception("Cancelled by user");
            }
            RawImage rawImage = (RawImage)(srcImage.GetImageData(areaToProcess));

            // realRange spans the configured intensity range, and values are binned relative to
            // MinPixelIntensity.
            double realRange = histogram.MaxPixelIntensity - histogram.MinPixelIntensity;
            ushort rangeMinBin = histogram.MinPixelIntensity;
            // dataMin starts at the top of the range and dataMax at the bottom, so the first pixel
            // seen replaces both; out-of-range pixels still update them before being skipped.
            ushort dataMin = histogram.MaxPixelIntensity;
            ushort dataMax = histogram.MinPixelIntensity;

            int numBins = histogram.NumBins;
            // Counts for this rectangle are gathered locally and merged into the histogram only
            // after all rows are read.
            long[] tmpBins = new long[numBins];

            for (int i = 0; i < tmpBins.Length; ++i)
            {
                tmpBins[i] = 0;
            }

            // rawLine holds one row of bytes. pos starts at the descriptor's offset and moves
            // forward one stride per row.
            int rawStride = rawImage.Descriptor.StrideY;
            byte[] rawLine = new byte[rawStride];
            int pos = rawImage.Descriptor.Offset;
            if (rawImage.Descriptor.Bits == 8)
            {
                int ImageWidth = rawImage.Descriptor.Width;
                RawImage.ReadAccessor<byte> accessor = rawImage.GetReadAccess<byte>();
                for (int y = 0; y < (int)rawImage.Descriptor.Height; ++y)
                {
                    // For 8-bit data a row is Width bytes, one byte per pixel.
                    System.Runtime.InteropServices.Marshal.Copy(accessor.Ptr(pos), rawLine, 0, ImageWidth);
                    for (int i = 0; i < ImageWidth; ++i)
                    {
                        ushort value = rawLine[i];

                        if (value < dataMin)
                        {
                            dataMin = value;
                        }

                        if (value > dataMax)
                        {
                            dataMax = value;
                        }
                        if (value < rangeMinBin || value > histogram.MaxPixelIntensity)
                        {
                            continue;
                        }
                        // Maps an in-range value linearly onto bins 0 to numBins - 1, with
                        // Convert.ToUInt16 rounding to the nearest bin. With range 0 to 255 and 64
                        // bins, value 100 gives 100 / 255 * 63 = 24.7, so bin 25.
                        value = Convert.ToUInt16(((value - rangeMinBin) / realRange) * (numBins - 1));
                        tmpBins[value]++;
                    }
                    pos += rawStride;
                }
            }
            else if (rawImage.Descriptor.Bits == 16)
            {
                // Each 16-bit pixel takes two bytes, so the row copy covers twice the pixel width.
                int ImageWidth = 2 * rawImage.Descriptor.Width;
                RawImage.ReadAccessor<UInt16> accessor = rawImage.GetReadAccess<UInt16>();
                for (int y = 0; y < (int)rawImage.Descriptor.Height; ++y)
                {
                    System.Runtime.InteropServices.Marshal.Copy(accessor.Ptr(pos), rawLine, 0, ImageWidth);
                    for (int i = 0; i < ImageWidth; i += 2)
                    {
                        // Assembles the value with the first byte as the low byte: bytes 0x34 then
                        // 0x12 give 0x1234.
                        ushort value = (ushort)(rawLine[i] + (256 * rawLine[i + 1]));

                        if (value < dataMin)
                        {
                            dataMin = value;
                        }

                        if (value > dataMax)
                        {
                            dataMax = value;
                        }
                        if (value < rangeMinBin || value > histogram.MaxPixelIntensity)
                        {
                            continue;
                        }
                        value = Convert.ToUInt16(((value - rangeMinBin) / realRange) * (numBins - 1));
                        tmpBins[value]++;
                    }
                    pos += rawStride;
                }
            }
            else if ((rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRX) ||
                    (rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) ||
                    (rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGBX) ||
                    (rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR))
            {
                // Defaults describe 4-byte pixels with blue first. The branches below change the
                // stride and channel order for the other encodings.
                int pixelOffset = 4, blueOffset = 0, greenOffset = 1, redOffset = 2;
                // RGB and BGR use three-byte pixels; RGB puts red first and blue third, while BGR
                // keeps the default order. RGBX keeps four-byte pixels but swaps red and blue.
                if (rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB)
                {
                    pixelOffset = 3; blueOffset = 2; redOffset = 0;
                }
                else if (rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR)
                {
                    pixelOffset = 3; blueOffset = 0; greenOffset = 1; redOffset = 2;
                }
                else if (rawImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGBX)
                {
                    blueOffset = 2; greenOffset = 1; redOffset = 0;
                }
                int ImageWidth = pixelOffset * rawImage.Descriptor.Width;
                RawImage.ReadAccessor<Color> accessor = rawImage.GetReadAccess<Color>();
                for (int y = 0; y < (int)rawImage.Descriptor.Height; ++y)
                {
                    System.Runtime.InteropServices.Marshal.Copy(accessor.Ptr(pos), rawLine, 0, ImageWidth);
                    for (int i = 0; i < ImageWidth; i += pixelOffset)
                    {
                        byte blue = rawLine[i + blueOffset];
                        byte green = rawLine[i + greenOffset];
                        byte red = rawLine[i + redOffset];

                        // Color pixels become a luma value using the 0.299, 0.587 and 0.114
                        // weights, truncated to a byte; pure red 255 gives 76.245, so 76.
                        ushort value = (byte)(0.299 * red + 0.587 * green + 0.114 * blue);

                        if (value < dataMin)
                        {
                            dataMin = value;
                        }

                        if (value > dataMax)
                        {
                            dataMax = value;
                        }
                        if (value < rangeMinBin || value > histogram.MaxPixelIntensity)
                        {
                            continue;
                        }
                        value = Convert.ToUInt16(((value - rangeMinBin) / realRange) * (numBins - 1));
                        tmpBins[value]++;
                    }
                    pos += rawStride;
                }
            }
            else
            {
                // Any other bit depth or encoding aborts this rectangle, and the exception ends
                // the run through RunInternal.
                throw new NotSupportedException("Image format not supported: " + rawImage.Descriptor.Encoding.ToString());
            }
            // Merges the local counts into the shared bins and adds them to NumValues; pixels
            // outside the intensity range were never counted.
            for (int i = 0; i < tmpBins.Length; ++i)
            {
                long currentBinValue = tmpBins[i];
                histogram.Bins[i] += currentBinValue;
                histogram.NumValues += currentBinValue;
            }

            // The peak is taken over the accumulated bins, so MaxValue reflects all rectangles
            // processed so far, not just this one.
            long maxBinValue = 0;
            for (int i = 0; i < numBins; ++i)
            {
                if (histogram.Bins[i] > maxBinValue)
                {
                    maxBinValue = histogram.Bins[i];
                }
            }

            // PixelMin and PixelMax only widen, keeping the overall observed extremes across
            // rectangles.
            if (dataMin < histogram.PixelMin)
            {
                histogram.PixelMin = dataMin;
            }

            if (dataMax > histogram.PixelMax)
            {
                histogram.PixelMax = dataMax;
            }

            histogram.MaxValue = maxBinValue;
        }
    }
}
