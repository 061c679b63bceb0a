/*
 * Gives readable labels for the 8-bit and 16-bit grayscale pixel formats and the format's own
 * ToString text for every other format.
 */
using System.Windows.Media;

namespace Maps.Common.Extensions
{
    public static class PixelFormatExtensions
    {
        private static readonly string grayscale8bitFormat = "8-bit grayscale";
        private static readonly string grayscale16bitFormat = "16-bit grayscale";

        public static string ToFormattedString(this PixelFormat pixelFormat)
        {
            // Equals compares against the WPF format instances; any unmatched format, such as
            // Bgr32, falls through to ToString.
            if (pixelFormat.Equals(PixelFormats.Gray8))
            {
                return grayscale8bitFormat;
            }
            if (pixelFormat.Equals(PixelFormats.Gray16))
            {
                return grayscale16bitFormat;
            }

            return pixelFormat.ToString();
        }
    }
}
