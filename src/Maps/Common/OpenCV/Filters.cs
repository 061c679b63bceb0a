using OpenCvSharp;

namespace Maps.Common.OpenCV
{
    /// <summary>
    /// Neighbourhood filters in the manner of SciPy's ndimage, and placing one image inside
    /// another.
    /// </summary>
    static class Filters
    {
        /// <summary>
        /// Each pixel becomes the largest value in the size x size window around it; pixels
        /// outside the image are not counted.
        /// </summary>
        public static Mat Maximum_Filter(Mat image, int size)
        {
            var result = new Mat();
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(size, size)))
            {
                Cv2.Dilate(image, result, kernel);
            }
            return result;
        }

        /// <summary>
        /// Each pixel becomes the smallest value in the size x size window around it; pixels
        /// outside the image are not counted.
        /// </summary>
        public static Mat Minimum_Filter(Mat image, int size)
        {
            var result = new Mat();
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(size, size)))
            {
                Cv2.Erode(image, result, kernel);
            }
            return result;
        }

        /// <summary>
        /// Copies the width x height source into the middle of the destination, which is
        /// destinationWidth x destinationHeight and at least as large.
        /// </summary>
        public static void SetImageDataInCenterOfOtherImage(Mat source, int width, int height, Mat destination, int destinationWidth, int destinationHeight)
        {
            var area = new Rect((destinationWidth - width) / 2, (destinationHeight - height) / 2, width, height);
            using (var target = new Mat(destination, area))
            using (var part = new Mat(source, new Rect(0, 0, width, height)))
            {
                part.CopyTo(target);
            }
        }
    }
}
