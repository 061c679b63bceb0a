/*
 * Keeps a running intensity histogram in a shared IHistogram. Each image buffer that is added or
 * removed is counted into a fresh bin array, which is then summed into, or subtracted from, the
 * histogram's bins and value count. After each change the largest bin is recomputed into MaxValue
 * and IsDirty is set. Initialize must be called first, because every other method dereferences the
 * histogram it stores. Removal counts the buffer again rather than recalling earlier results, so
 * the counts cancel only when the same buffer is removed as was added.
 */
using System;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;

namespace Maps.Common.ImageAnalysis
{
    public class ImageHistogramCalculator
    {
        #region Fields

        /// <summary>
        /// Supplied by the caller through Initialize and null until then.
        /// </summary>
        private IHistogram histogram;

        #endregion

        #region Construction

        public ImageHistogramCalculator() //can be public if has no effect on MicroscopeAccess load at plugin load time.
        {
        }

        #endregion

        #region Methods

        public void Initialize(IHistogram histogram)
        {
            this.histogram = histogram;
        }

        public void Reset()
        {
            histogram.Reset();
        }

        /// <summary>
        /// Pixel extrema only widen here. RemoveBitmapBuffer leaves PixelMin and PixelMax
        /// unchanged, because they cannot be recovered from bin counts.
        /// </summary>
        public void AddBitmapBuffer(ImageBuffer bitmapBuffer)
        {
            var binCount = histogram.NumBins;

            ushort newMax;
            ushort newMin;
            // GetHistogramBins starts newMin and newMax at opposite ends of the intensity range,
            // so an empty buffer cannot narrow the stored extrema.
            var histogramBins = GetHistogramBins(bitmapBuffer, out newMin, out newMax);

            //Add bins from last pixel buffer
            for (var i = 0; i < histogramBins.Length; i++)
            {
                var thisBinValue = histogramBins[i];
                // histogramBins has NumBins entries, so this loop requires histogram.Bins to be at
                // least that long.
                histogram.Bins[i] += thisBinValue;
                histogram.NumValues += thisBinValue;
            }

            //Calculate max bin value (needed for histogram normalization)
            long maxBinValue = 0;
            // Scans every bin, not just the changed ones, because MaxValue must be the maximum
            // across the whole histogram.
            for (var i = 0; i < binCount; i++)
            {
                if (histogram.Bins[i] > maxBinValue)
                    maxBinValue = histogram.Bins[i];
            }

            //Update extrema
            if (newMin < histogram.PixelMin)
                histogram.PixelMin = newMin;
            if (newMax > histogram.PixelMax)
                histogram.PixelMax = newMax;

            histogram.MaxValue = maxBinValue;
            histogram.IsDirty = true;
        }

        public void RemoveBitmapBuffer(ImageBuffer bitmapBuffer)
        {
            var binCount = histogram.NumBins;

            ushort newMax;
            ushort newMin;
            var histogramBins = GetHistogramBins(bitmapBuffer, out newMin, out newMax);

            //Subtract bins of last pixel buffer
            for (var i = 0; i < histogramBins.Length; i++)
            {
                var thisBinValue = histogramBins[i];
                histogram.Bins[i] -= thisBinValue;
                histogram.NumValues -= thisBinValue;
            }

            //Calculate max bin value (needed for histogram normalization)
            long maxBinValue = 0;
            // After subtraction the previous maximum bin may have shrunk, so a full rescan is
            // needed rather than keeping the old MaxValue.
            for (var i = 0; i < binCount; i++)
            {
                if (histogram.Bins[i] > maxBinValue)
                    maxBinValue = histogram.Bins[i];
            }

            histogram.MaxValue = maxBinValue;
            histogram.IsDirty = true;
        }

        /// <summary>
        /// Returns counts for this buffer alone and never touches the histogram, so Add and Remove
        /// can apply the same numbers with opposite signs.
        /// </summary>
        private unsafe long[] GetHistogramBins(ImageBuffer bitmapBuffer, out  ushort minPixel, out ushort maxPixel)
        {
            //Get local copies
            minPixel = histogram.MaxPixelIntensity;
            // Seeded inverted, with the minimum at the top of the range and the maximum at the
            // bottom, so the first pixel inside the range replaces both.
            maxPixel = histogram.MinPixelIntensity;

            var histMin = histogram.MinPixelIntensity;
            double histDelta = histogram.MaxPixelIntensity - histogram.MinPixelIntensity;
            var binCount = histogram.NumBins;

            // Uses integer division: Bgr24 gives 3, Bgr32 and Bgra32 give 4, and Gray16 gives 2.
            var bytesPerPixel = bitmapBuffer.Format.BitsPerPixel / 8;

            //Check file bit depth
            var pixFormat = EnumPixelFormat.Unsupported;
            // The format is chosen by byte width first, so any format with 1 or 2 bytes per pixel
            // is read as gray before the colour checks run.
            if (bytesPerPixel == 1) //NOTE: Videos supports 8-bit Mono and 8-bit RGB
                pixFormat = EnumPixelFormat.Gray8;
            else if (bytesPerPixel == 2)
                pixFormat = EnumPixelFormat.Gray16;
            else if (bitmapBuffer.Format == System.Windows.Media.PixelFormats.Bgra32 ||
                     bitmapBuffer.Format == System.Windows.Media.PixelFormats.Bgr24 ||
                     bitmapBuffer.Format == System.Windows.Media.PixelFormats.Bgr32)
                pixFormat = EnumPixelFormat.Bgr;
            else if (bitmapBuffer.Format == System.Windows.Media.PixelFormats.Rgb24)
                pixFormat = EnumPixelFormat.Rgb;

            if (pixFormat == EnumPixelFormat.Unsupported)
                throw new NotSupportedException(string.Format("PixelFormat {0} is not supported.",
                       bitmapBuffer.Format));

            var bins = new long[binCount];
            // Pixels are read through a raw pointer, so the buffer must stay valid and span at
            // least Height rows of Stride bytes for the whole call.
            var imagePtr = (byte*)bitmapBuffer.Buffer.ToPointer();
            var height = bitmapBuffer.Height;
            var width = bitmapBuffer.Width;
            var stride = bitmapBuffer.Stride;

            var loggedOutOfRange = false;

            for (var row = 0; row < height; row++)
            {
                var currPtr = imagePtr;
                for (var col = 0; col < width; col++)
                {
                    ushort thisPixValue = 0;
                    switch (pixFormat)
                    {
                        case EnumPixelFormat.Gray8:
                            thisPixValue = currPtr[0];
                            break;
                        case EnumPixelFormat.Gray16:
                            // Reads two bytes as one ushort in machine byte order.
                            thisPixValue = *(ushort*)currPtr;
                            break;
                        case EnumPixelFormat.Bgr:
                            // In WPF's Bgr layouts byte 2 is red and byte 0 is blue, so the 0.2990
                            // weight falls on red and the 0.1140 weight on blue whatever the local
                            // names say. The Rgb case swaps the byte indices so the weights land
                            // on the same channels.
                            var valB = (uint)currPtr[2];
                            var valG = (uint)currPtr[1];
                            var valR = (uint)currPtr[0];
                            thisPixValue = (ushort)(0.2990 * valB + 0.5870 * valG + 0.1140 * valR);
                            break;
                        case EnumPixelFormat.Rgb:
                            var valR2 = (uint)currPtr[2];
                            var valG2 = (uint)currPtr[1];
                            var valB2 = (uint)currPtr[0];
                            thisPixValue = (ushort)(0.2990 * valB2 + 0.5870 * valG2 + 0.1140 * valR2);
                            break;
                    }

                    //Update extrema
                    if (thisPixValue < minPixel)
                        minPixel = thisPixValue;
                    if (thisPixValue > maxPixel)
                        maxPixel = thisPixValue;

                    //Calculate histogram bin
                    thisPixValue = (ushort)(((thisPixValue - histMin) / histDelta) * (binCount - 1));
                    // The index maps [MinPixelIntensity, MaxPixelIntensity] linearly onto
                    // 0..NumBins-1 and truncates. With a range of 0..255 and 64 bins, a value of
                    // 128 gives 128/255*63 = 31.6, which is bin 31. A value above
                    // MaxPixelIntensity can give an index of NumBins or more, and that pixel is
                    // not counted.
                    if (thisPixValue < binCount)
                        bins[thisPixValue]++;
                    else if (!loggedOutOfRange)
                    {
                        Properties.Log.Info(string.Format("Histogram bin outside of array! {0}", thisPixValue));
                        // Logs only once per buffer so a badly ranged image does not flood the
                        // log; later out-of-range pixels are still dropped without a message.
                        loggedOutOfRange = true;
                    }
                    currPtr += bytesPerPixel;
                }

                // Advancing by Stride rather than Width*bytesPerPixel skips any padding at the end
                // of each row.
                imagePtr += stride;
            }

            return bins;
        }
        #endregion


        private enum EnumPixelFormat
        {
            Unsupported = 0,
            Gray8 = 1,
            Gray16 = 2,
            Bgr = 3,
            Rgb = 4
        }
    }
}
