/*
 * Measures cached bitmaps in bytes as height × width × bits per pixel / 8, in long, so a 1000×1000
 * image at 16 bits counts 2,000,000.
 */
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common
{
    public class ImageCache : Cache<BitmapSource>
    {
        public ImageCache(long capacity) : base(capacity) { }
                
        protected override long GetSize(BitmapSource image)
        {
            return (long)image.PixelHeight * image.PixelWidth * image.Format.BitsPerPixel / 8;
        }
    }
}
