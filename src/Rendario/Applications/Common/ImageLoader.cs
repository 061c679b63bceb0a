/*
 * Decodes the first frame of a TIFF file into a frozen bitmap on the loader's worker thread,
 * returning null when the file is absent or decoding fails.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using Maps.LoggingService;

namespace Rendario.Applications.Common
{
    public class ImageLoader<TRequest> : Loader<TRequest, BitmapSource>
        where TRequest : ImageLoadRequest
    {
        public ImageLoader(ImageCache cache)
            : base(cache)
        {
        }

        protected override BitmapSource Load(TRequest request)
        {
            try
            {
                if(File.Exists(request.Filename) == false)
                {
                    return null;
                }

                using (Stream stream = new FileStream(request.Filename,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // OnLoad reads all pixels before the using block closes the stream, and Freeze
                    // lets the bitmap be used from other threads.
                    var bitmapDecoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    BitmapFrame bitmap = bitmapDecoder.Frames[0];
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so the worker loop keeps running.
                Log.Error(this, "Cannot load image: " + request.Filename, ex);
            }
            return null;
        }

    }

}
