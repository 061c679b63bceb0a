/*
 * Holds three read-only offsets, X, Y and R, set once by the constructor and never changed
 * afterwards.
 */
namespace Maps.Common.OpenCV
{
    public class ImageOffset
    {
        public double XOffset { get; }
        public double YOffset { get; }
        public double ROffset { get; }


        public ImageOffset(double xoffset, double yoffset, double roffset)
        {
            XOffset = xoffset;
            YOffset = yoffset;
            ROffset = roffset;
        }
    }
}
