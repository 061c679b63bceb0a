using System;

namespace Maps.Common.ImageAnalysis
{
    /// <summary>
    /// Represents a histogram of pixel intensities.
    /// </summary>
    public interface IHistogram
    {
        /// <summary>
        /// Minimum pixel intensity (as counts).
        /// </summary>
        ushort MinPixelIntensity { get; set; }

        /// <summary>
        /// Maximum pixel intensity (as counts).
        /// </summary>
        ushort MaxPixelIntensity { get; set; }

        /// <summary>
        /// Minimum pixel intensity.
        /// Same as the minimum pixel value in the image (mostly); differs if the intensity is clipped.
        /// </summary>
        ushort PixelMin { get; set; }

        /// <summary>
        /// Maximum pixel intensity.
        /// Same as the maximum pixel value in the image (mostly); differs if the intensity is clipped.
        /// </summary>
        ushort PixelMax { get; set; }

        /// <summary>
        /// Maximum counter value.
        /// </summary>
        Int64 MaxValue { get; set; }

        /// <summary>
        /// Number of values included in this histogram
        /// </summary>
        Int64 NumValues { get; set; }

        /// <summary>
        /// Resets all the values in the histogram
        /// </summary>
        void Reset();

        /// <summary>
        /// Number of histogram bins.
        /// </summary>
        int NumBins { get; }

        /// <summary>
        /// Gets a copy of the raw histogram bins.
        /// This is mainly useful for the GUI, which may display the histogram.
        /// </summary>
        Int64[] Bins { get; }

        /// <summary>
        /// Gets a normalized histogram bin value.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>percentage of max value</returns>
        double GetNormalizedBin(int index);

        /// <summary>
        /// Gets an aggregated histogram bin value.  The specified bin is aggregated with a given number of lower histogram bins (which are larger values).
        /// </summary>
        /// <param name="index"></param>
        /// <param name="aggregationFactor"></param>
        /// <param name="maxValue"></param>
        /// <returns>The aggregated histogram value.  This is intended to make it easier to display the histogram.  The returned value is normalized to be 0..<paramref name="maxValue"/></returns>
        double GetAggregatedNormalizedBin(int index, int aggregationFactor, int maxValue);

        /// <summary>
        /// Calculates the 0% pixel intensity, given the pattern of dark pixels.
        /// </summary>
        /// <param name="blackTailPercent">The fraction of pixels that you consider black.</param>
        /// <returns>The pixel intensity corresponding to 0% intensity</returns>
        ushort GetPixelMin(float blackTailPercent);

        /// <summary>
        /// Calculates the 100% pixel intensity, given the pattern of bright pixels.
        /// </summary>
        /// <param name="whiteTailPercent">The fraction of all pixels that you consider as bright as that which corresponds to 100% intensity.</param>
        /// <param name="blackTailPercent">The fraction of all pixels that you consider as black as what corresponds to 0% intensity.</param>
        /// <returns>The pixel intensity corresponding to 100% intensity</returns>
        ushort GetPixelMax(float whiteTailPercent, float blackTailPercent);

        /// <summary>
        /// Histogram is out of date
        /// </summary>
        bool IsDirty { get; set; }
    }
}
