/*
 * Checks FastImageIO on a 7 by 5 ARGB bitmap. A new copy and a copy into a given bitmap must match
 * the source at two set corners, and clearing must zero those pixels.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Maps.Common.Tests
{
    public class FastImageIOTests
    {
        [Fact]
        public void BitmapsAreCopiedAndClearedThroughTheMappedMemoryCalls()
        {
            using (var source = new Bitmap(7, 5, PixelFormat.Format32bppArgb))
            {
                source.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
                // This is the opposite corner with alpha 128, so a copy that lost alpha or the
                // last row or column would fail.
                source.SetPixel(6, 4, Color.FromArgb(128, 200, 100, 50));

                using (var copy = FastImageIO.CopyImage(source))
                {
                    Assert.Equal(source.GetPixel(0, 0), copy.GetPixel(0, 0));
                    Assert.Equal(source.GetPixel(6, 4), copy.GetPixel(6, 4));

                    using (var reused = new Bitmap(7, 5, PixelFormat.Format32bppArgb))
                    {
                        // This overload must return the bitmap it was given, not a new one.
                        Assert.Same(reused, FastImageIO.CopyImage(source, reused));
                        Assert.Equal(source.GetPixel(6, 4), reused.GetPixel(6, 4));
                    }

                    FastImageIO.ClearImage(copy);
                    Assert.Equal(0, copy.GetPixel(0, 0).ToArgb());
                    Assert.Equal(0, copy.GetPixel(6, 4).ToArgb());
                }
            }
        }
    }
}
