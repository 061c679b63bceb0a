using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Properties;

namespace Maps.Common.OpenCV
{
    /// <summary>
    /// Static helpers that mirror a few SciPy and scikit-image routines on OpenCV Mats. The
    /// duration counter is static and unsynchronised, so concurrent calls share one running total.
    /// </summary>
    static class SciPyImpl
    {
        /// <summary>
        /// Running total in seconds of every PeakLocalMax call since the last reset; each call adds
        /// its wall-clock time.
        /// </summary>
        public static double FindPeakDuration = 0;

        /// <summary>
        /// Reset the duration sum time for FindPeak
        /// </summary>
        public static void ResetFindPeakDuration()
        {
            FindPeakDuration = 0;
        }
        /// <summary>
        /// This is Mimicking the "peak_local_max" function in Python
        /// The following is Sample Python code that can be used to derive
        /// input parameters for this function for a specific image.
        /// <![CDATA[
        /// from scipy import ndimage
        /// import cv2 as cv
        /// img = cv.imread(r'CornerImage.jpg', 0)
        /// local_max = peak_local_max(img,  min_distance=20, threshold_abs=60, threshold_rel = .9, num_peaks=1 ) 
        /// ]]>
        /// </summary>
        /// <param name="image"> OpenCV Mat object (usually CV_32FC1 image type)</param>
        /// <param name="min_distance">
        /// Minimum number of pixels separating peaks in a region of 2 * min_distance + 1
        /// (i.e. peaks are separated by at least min_distance).
        /// </param>
        /// <param name="threshold_abs">
        /// Minimum intensity of peaks.
        /// </param>
        /// <param name="threshold_rel">
        /// Minimum intensity of peaks, calculated as
        /// `max(image) * threshold_rel`.
        /// </param>
        /// <param name="num_peaks">
        /// Maximum number of peaks. If the number of peaks found after filtering
        /// exceeds `num_peaks`, only the `num_peaks` coordinates with
        /// the highest peak intensity are returned.
        /// </param>
        /// <returns>
        /// List of OpenCV Point.  Note these are OpenCV Points, which are the ( col, row ) i.e. center of the point
        /// Note Python returns Row, Col
        /// </returns>
        public unsafe static List<Point> PeakLocalMax( Mat image,
                                                       int imageWidth,
                                                       int imageHeight,
                                                       int min_distance,
                                                       float threshold_abs,
                                                       float threshold_rel,
                                                       int num_peaks )
        {
            // The pixel loop reads the Mat data as contiguous floats, so the image must be
            // CV_32FC1 and continuous, with imageWidth * imageHeight matching its real size, or
            // the reads run past the buffer.
            Log.Info( "Performing Peak Finder" );
            DateTime start = DateTime.Now;

            List<Point> result = new List<Point>();
            // Linear pixel count used as the loop bound over the raw float buffers. For example,
            // 640 x 480 gives 307200.
            int pixels = imageWidth * imageHeight;

            // Size of the 2 * min_distance + 1 neighbourhood for the maximum filter
            int distance = 2 * min_distance + 1;

            // Each filter pixel holds the largest value in its distance x distance window. With
            // min_distance 20 the window is 41 x 41, so a pixel that equals its filter value is
            // the maximum of that window.
            Mat filter = Filters.Maximum_Filter( image, distance );

            // The effective threshold is the stricter of the two. For example, with abs 60, rel
            // 0.9 and an image max of 200, the threshold is max(60, 180) = 180.
            double threshold = Math.Max( threshold_abs, ( threshold_rel * GetMaxValInMat( image ) ) );

            // Using the image and filter, find the peaks that are greater than the threshold and are equal to the max filter in
            // the image.
            Mat holeCopy = image.Clone();

            // Stores the peaks with a peak and intensity
            List<Peak> peaks = new List<Peak>();

            // The filter is read with the same float stride as the image, so both must share type
            // and layout.
            float* hc = (float*) holeCopy.Data;
            float* flt = (float*) filter.Data;

            // Row-major scan: for index i, the row is i / imageWidth and the column is i %
            // imageWidth. With width 640, i = 1300 gives row 2, column 20.
            for ( int i = 0; i < pixels; ++i )
            {
                // Intensity test
                if ( Types.Decimal.FloatEqualsWithDelta( hc[ i ], flt[ i ] ) && hc[ i ] > threshold )
                {
                    // Get Row 
                    int tempRow = i / imageWidth;
                    int tempCol = i % imageWidth;

                    // Peaks are stored as (col, row) to match OpenCV Point order, not the (row,
                    // col) order that Python uses.
                    peaks.Add( new Peak( tempCol, tempRow, hc[ i ] ) );
                }
            }

            GC.KeepAlive( holeCopy ); // Keep the Mat alive while its raw data pointer is in use
            GC.KeepAlive( filter ); // Keep the Mat alive while its raw data pointer is in use
            filter.Dispose();
            holeCopy.Dispose();

            // An empty peak list, or num_peaks of zero or less, gives an empty result.
            result = GetHighIntensityPeaks( peaks, num_peaks );

            Log.Info( string.Format( "Total found peaks {0}", result.Count ) );

            DateTime end = DateTime.Now;
            FindPeakDuration += ( end - start ).TotalSeconds;

            return result;
        }

        #region Private Methods
        /// <summary>
        /// Used to get a set of points up to num_peaks long, who have the highest intensity
        /// </summary>
        /// <param name="foundPeaks">All the peaks to be processed</param>
        /// <param name="num_peaks">Number of peaks to retain</param>
        /// <returns> The highest intensity peaks. </returns>
        private static List<Point> GetHighIntensityPeaks( List<Peak> foundPeaks, int num_peaks )
        {
            List<Point> results = new List<Point>();

            // Performance Optimization.
            // If the maximum number of peaks is greater than the number of actual peaks,
            // the sorting is not necessary as all the results will be returned
            if ( foundPeaks.Count > num_peaks )
            {
                // List.Sort is unstable, so peaks with near-equal intensity may come out in any
                // order. Intensities within the float delta compare as equal, so "highest" is
                // approximate at that tolerance.
                foundPeaks.Sort( ( point1, point2 ) =>
                {
                    float p1i = point1.Intensity;
                    float p2i = point2.Intensity;

                    if ( Types.Decimal.FloatEqualsWithDelta( p1i, p2i ) )
                    {
                        return 0;
                    }
                    else if ( p1i < p2i )
                    {
                        // Sort in descending order
                        // So if p1i is smaller, then the sort function
                        // is expected to return 1.
                        // This will cause Sort to swap the results.
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                } );
            }

            foreach ( Peak peak in foundPeaks )
            {
                // Stops once num_peaks points are taken. A num_peaks of zero or less adds nothing.
                if ( results.Count >= num_peaks )
                {
                    break;
                }

                results.Add( peak.Point );
            }

            return results;
        }

        /// <summary>
        /// Returns the maximum value in a mat.
        /// </summary>
        /// <param name="mat"></param>
        /// <returns>Maximum value at a location in the mat</returns>
        private static double GetMaxValInMat( Mat mat )
        {
            double min, max;
            // Takes the maximum over all channels and elements of the Mat.
            mat.MinMaxIdx( out min, out max );
            return max;
        }
        #endregion

        #region Private Classes

        /// <summary>
        /// Pairs a pixel position (X = column, Y = row) with its intensity, so peaks can be sorted
        /// by brightness.
        /// </summary>
        private class Peak
        {
            public int X { get; private set; }
            public int Y { get; private set; }
            /// <summary>
            /// Returns a new Point on every call.
            /// </summary>
            public Point Point { get { return new Point( X, Y ); } }
            public float Intensity { get; private set; }

            public Peak( int x, int y, float intensity )
            {
                X = x;
                Y = y;
                Intensity = intensity;
            }
        }

        #endregion
    }
}
