using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using Rendario.Common.Cache;
using Rendario.Applications.Perseus.Base.Types;
using System.ComponentModel;

namespace Maps.Common.Pyramid
{
    /// <summary>
    /// A comprehensive interface to be implemented by a busy object.
    /// </summary>
    public interface IBusy
    {
        bool IsBusy { get; }
        event EventHandler<EventArgs<bool>> IsBusyChanged;
    }

    /// <summary>
    /// Describes the states of a tile image.
    /// </summary>
    public enum ImageCacheState
    {
        /// <summary>
        /// A tile image does not exist. Need to create one if you need it.
        /// </summary>
        DoesNotExist,
        /// <summary>
        /// A tile image is not cached, but it already exists. Its invalidated status only can sae whether it needs to be recached.
        /// </summary>
        NotCached,
        /// <summary>
        /// A tile image is cached.
        /// </summary>
        Cached
    }

    /// <summary>
    /// Interface for tile pyramid meta data object
    /// </summary>
    public interface ITileImageProvider
    {
        /// <summary>
        /// Returns nothing; the result arrives through QueuedImageLoaded or QueuedImageError.
        /// </summary>
        void QueueLoad(int level, int column, int row);

        event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;
        event EventHandler<ImageLoadErrorArgs> QueuedImageError;
        
        /// <summary>
        /// Checks the state of the image: It may not exist, it may not be cached (=loaded).
        /// This method should be used if there is no need to load an image from the disk as this method does not load the image.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="column"></param>
        /// <param name="row"></param>
        /// <param name="invalidOk"></param>
        ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true);
        /// <summary>
        /// invalidOk defaults to true, the same as in CheckImage.
        /// </summary>
        Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true);
        Bitmap GetImageCopy(int level, int column, int row);
        Bitmap CreateImage(Size size);
        void SaveImage(Bitmap image, int level, int column, int row);
        void DeleteImage(int level, int column, int row);
        /// <summary>
        /// Returns a bool so a failed move can be reported; the other write methods return nothing.
        /// </summary>
        bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow);
        void ImageChanged(int level, int column, int row);

        string FilePathTemplate {
            get; }
        /// <summary>
        /// Format and DiskPixelFormat are separate, so the format used in memory can differ from
        /// the one on disk.
        /// </summary>
        PixelFormat Format {
            get;
        }
		PixelFormat DiskPixelFormat {
			get;
		}

        /// <summary>
        /// Settable. Its changes are raised through INotifyPropertyChanged.
        /// </summary>
        IPreprocessParameters PreprocessParameters { get; set; }
        
        BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage);

        void DeleteAll();
        void DeleteCache();
        /// <summary>
        /// stride is the number of bytes per row. For example, 256 pixels at 3 bytes each give 768
        /// when rows have no padding.
        /// </summary>
        BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette);
    }

    /// <summary>
    /// Interface for tile preprocess parameters. Adds INotifyPropertyChanged to the interface.
    /// </summary>
    public interface IPreprocessParameters : INotifyPropertyChanged
	{
	    /// <summary>
	    /// Works on the passed bitmap and returns nothing.
	    /// </summary>
	    void ApplyOnImage(System.Windows.Media.Imaging.WriteableBitmap image);
	}
}
