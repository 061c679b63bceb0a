/*
 * Maps tile coordinates (level, column, row) to file paths through a template and serves tile
 * bitmaps from a bitmap cache keyed by those paths. On a cache miss it decodes the file from disk,
 * or makes a blank bitmap when there is no file. A single background thread drains a keyed request
 * queue fed by QueueLoad and ImageChanged, decodes each file into a recycled cache bitmap, and
 * raises the loaded or error event. Most operations lock the cache object, and queue access locks
 * the queue object. Bitmaps this class creates or loads use Format, while saved files are
 * converted to a disk pixel format taken from the first tile found or saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Rendario.Common.Cache;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Common.Utils.Logging;

namespace Maps.Common.Pyramid


{
    /// <summary>
    /// Provides access to 256x256 pixel images stored in the file system, and
    /// with a cache to improve performance.
    /// </summary>
    public class TileImageProvider : ITileImageProvider, IDisposable
    {
        /// <summary>
        /// Root folder for every generated path, and also the prefix DeleteCache uses to pick out
        /// this provider's cache keys.
        /// </summary>
        private readonly string fileSystemLocation;
        /// <summary>
        /// True only when the size-taking constructor built the cache; Dispose then disposes it,
        /// and a cache passed in by the caller is left alone.
        /// </summary>
        private readonly bool privateCache;
        /// <summary>
        /// Keyed by full file path and used as the lock object for cache, file and save operations;
        /// the worker thread and callers share it.
        /// </summary>
        private readonly PerseusBitmapCache imageCache;
        /// <summary>
        /// Keyed by full file path, so QueueLoad keeps at most one pending request per tile.
        /// </summary>
        private Queue<string, ImageLoadRequest> imageLoadRequestQueue;
        /// <summary>
        /// Set by Dispose; the worker checks it while waiting and again after every request it
        /// handles.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;
        private Thread imageLoadThread;
        /// <summary>
        /// Stays undefined until Initialize finds tile 0/0/0 on disk or the first save sets it in
        /// ConvertSavedImageToDiskFormat.
        /// </summary>
        private System.Windows.Media.PixelFormat diskFormat;
        /// <summary>
        /// Shared by all instances and incremented once per Initialize, so each worker thread gets
        /// its own numbered name.
        /// </summary>
        private static int threadNameId = 0;
        private IPreprocessParameters preprocessParameters;
        private bool disposed;

        /// <summary>
        /// Kept between calls so later frames can reuse them; only PixelsToBitmapSource and
        /// PixelsToScaledBitmapSource read or write these three fields.
        /// </summary>
        System.Windows.Media.Imaging.WriteableBitmap bitmapSourceBuffer;
        System.Windows.Media.Imaging.WriteableBitmap transformedBitmapBuffer;
        System.Windows.Media.Imaging.FormatConvertedBitmap formatBitmapBuffer;

        /// <summary>
        /// Chains to the size-taking constructor with a fixed default cache size, so the provider
        /// owns a private cache.
        /// </summary>
        public TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate)
            : this(fileSystemLocation, tileSize, filePathTemplate, 104857600)
        {
        }

        public TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize)
            : this(fileSystemLocation, tileSize, filePathTemplate, new PerseusBitmapCache(cacheSize))
        {
            // Assigned after the chained constructor has finished, so the worker thread is already
            // running when the cache is marked as owned.
            privateCache = true;
        }

        public TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache)
        {
            // A cache passed in here is not marked private, so it can be shared by several
            // providers and outlive this one.
            imageCache = cache;
            this.fileSystemLocation = fileSystemLocation;
            TileSize = tileSize;
            FilePathTemplate = filePathTemplate;
            // Start as undefined, because Initialize may replace it by probing tile 0/0/0.
            diskFormat = ImageUtilities.UndefinedPixelFormat;
            Initialize();
        }

        private void Initialize()
        {
            // The event and the queue must exist before the thread starts, because the thread
            // waits on both handles at once.
            quitWorkerThreads = new ManualResetEvent(false);
            imageLoadRequestQueue = new Queue<string, ImageLoadRequest>();
            // A background thread does not keep the process alive if Dispose is never called.
            imageLoadThread = new Thread(ImageLoadThread) { Name = "PerseusImagePyramid_ImageLoadThread" + threadNameId, IsBackground = true };
            imageLoadThread.Start();
            threadNameId++;
            // The disk format comes from the tile at level 0, column 0, row 0; if that file is
            // missing it stays undefined until the first save.
            DiskPixelFormat = this.GetImageFormat(0, 0, 0);
        }

        /// <summary>
        /// This static function has been created to make the
        /// filenames extremely transparent.  This allows
        /// other application (AVA) to understand how
        /// the file system storage is set up.
        /// </summary>
        public static string GenerateFilename(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            // Replaces each placeholder with the number's text, so template "{l}\{c}\{r}.png" with
            // level 2, column 5, row 7 and location "tiles" gives "tiles\2\5\7.png". Placeholders
            // missing from the template leave the number out, and Path.Combine ignores the
            // location when the template is rooted.
            string filename = filepathTemplate;
            filename = filename.Replace("{l}", level.ToString());
            filename = filename.Replace("{c}", column.ToString());
            filename = filename.Replace("{r}", row.ToString());

            filename = Path.Combine(fileSystemLocation, filename);
            return filename;
        }

        private string GenerateFilename(int level, int column, int row)
        {
            // Every cache key, queue key and file access in this class goes through this overload,
            // so keys and paths always match.
            return GenerateFilename(fileSystemLocation, FilePathTemplate, level, column, row);
        }

        public static PixelFormat GetImageFormat(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            // Reads the first frame's format with PreservePixelFormat, so the decoder does not
            // normalize it, and converts it to a GDI+ format; a missing file gives
            // PixelFormat.Undefined.
            string filename = GenerateFilename(fileSystemLocation, filepathTemplate, level, column, row);
            if (File.Exists(filename))
            {
                using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    System.Windows.Media.Imaging.BitmapDecoder bitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                    return ImageUtilities.ConvertPixelFormat(bitmapDecoder.Frames[0].Format);
                }
            }
            return PixelFormat.Undefined;
        }

        private System.Windows.Media.PixelFormat GetImageFormat(int level, int column, int row)
        {
            // WPF-format twin of the static method, used by Initialize to set DiskPixelFormat; a
            // missing file yields the undefined WPF format.
            string filename = GenerateFilename(level, column, row);
            if (File.Exists(filename))
            {
                using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    System.Windows.Media.Imaging.BitmapDecoder bitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                    return bitmapDecoder.Frames[0].Format;
                }
            }
            return ImageUtilities.UndefinedPixelFormat;
        }

        private void ImageLoadThread()
        {
            bool finished = false;
            while (!finished)
            {
                // WaitAny returns the lowest signalled index, so a quit signal wins over pending
                // work when both are set.
                int index = WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty });
                switch (index)
                {
                    case 0: // Quit thread
                        finished = true;
                        break;
                    case 1: // Process image load queue
                        ImageLoadRequest imageLoadRequest;
                        do
                        {
                            lock (imageLoadRequestQueue)
                            {
                                // The request is taken and removed under the queue lock, and the
                                // file is decoded after the lock is released. QueueLoad therefore
                                // never blocks on decoding and can post a fresh request for the
                                // same tile while this one loads.
                                imageLoadRequest = imageLoadRequestQueue.GetLast();
                                if (imageLoadRequest != null)
                                {
                                    imageLoadRequestQueue.Remove(imageLoadRequest);
                                    imageLoadRequest.InProgress = true;
                                }
                            }
                            if (imageLoadRequest != null)
                            {
                                try
                                {
                                    // Decodes into a recycled or new cache bitmap; any failure,
                                    // including an unknown extension or a missing file, lands in
                                    // the catch below.
                                    Bitmap bitmap = LoadImageRecycleCache(imageLoadRequest.Key);
                                    if (bitmap != null)
                                    {
                                        lock (imageCache)
                                        {
                                            // Adds the loaded bitmap under its path, so later
                                            // GetImage and GetImageCopy calls find it without
                                            // touching the disk.
                                            imageCache.Add(imageLoadRequest.Key, bitmap);
                                        }
                                        // Raised on this worker thread after the cache lock is
                                        // released, so handlers run here and may call back into
                                        // the cache.
                                        OnQueuedImageLoaded(bitmap, imageLoadRequest.Level, imageLoadRequest.Column, imageLoadRequest.Row);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Requeue this item on failure if retries remain

                                    if (imageLoadRequest.RetryCount-- > 0)
                                    {
                                        // Reached only while RetryCount was above zero before its
                                        // post-decrement. Starting at 3, a request is requeued
                                        // after its first three failures, so one tile gets at most
                                        // four attempts.
                                        lock (imageLoadRequestQueue)
                                        {
                                            // Check for a duplicate request primarily to cover
                                            // the case where we get an event from a saved image
                                            // and a new request is posted between loading this request
                                            // and getting this far.  Favor the new request in
                                            // that case.
                                            if (imageLoadRequestQueue.Get(imageLoadRequest.Key) == null)
                                            {
                                                imageLoadRequestQueue.Push(imageLoadRequest);
                                            }
                                        }
                                    }

                                    // Raised for every failure, including those that were
                                    // requeued, so handlers can see the same tile fail several
                                    // times.
                                    OnQueuedImageError(ex, imageLoadRequest.Level, imageLoadRequest.Column, imageLoadRequest.Row);
                                }
                            }
                            // Polls the quit signal without blocking after each request, so
                            // Dispose waits for at most one more load rather than the whole queue.
                            finished = quitWorkerThreads.WaitOne(0);
                        } while (imageLoadRequest != null && !finished);
                        break;
                    default:
                        // WaitAny without a timeout over two handles only returns 0 or 1, so this
                        // branch cannot be reached.
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Overridable hook used to blank a recycled bitmap before it is handed out as a new tile.
        /// </summary>
        protected virtual void ClearImage(Bitmap image)
        {
            FastImageIO.ClearImage(image);
        }

        /// <summary>
        /// Overridable hook behind GetImageCopy for duplicating a cached bitmap.
        /// </summary>
        protected virtual Bitmap CopyImage(Bitmap srcImage)
        {
            return FastImageIO.CopyImage(srcImage);
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
        {
            return FastImageIO.CopyImage(srcImage, destImage);
        }

        /// <summary>
        /// Loads the image into a bitmap in memory.  The image may need
        /// to be processed into a bitmap of another pixelformat later,
        /// if it does not match the pixelformat of the images
        /// provided by this image provider.
        /// </summary>
        private Bitmap LoadImage(string fullPath)
        {
            // Decodes into a new bitmap that is not added to the cache; GetImageCopy uses it so
            // the caller gets its own image.
            System.Windows.Media.Imaging.BitmapSource bitmapSource;
            using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                System.Windows.Media.Imaging.BitmapDecoder decoder = null;
                System.Windows.Media.Imaging.BitmapCreateOptions bco = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                // The decoder is chosen from the extension, which is lowercased first, so ".PNG"
                // and ".png" are treated alike; other extensions throw.
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        // OnLoad reads all pixel data at once, so the frame stays usable after the
                        // stream is closed at the end of the using block.
                        decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        decoder = new System.Windows.Media.Imaging.BmpBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw (new Exception("Unknown image format."));
                }
                bitmapSource = decoder.Frames[0];
            }
            // Converts to Format, so the returned bitmap matches those made by CreateImage, for
            // example a Bgr24 JPEG becomes Bgra32.
            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);
            return ImageUtilities.GetBitmap(bitmapSource);
        }

        private Bitmap LoadImageRecycleCache(string fullPath)
        {
            System.Windows.Media.Imaging.BitmapSource bitmapSource;
            // Decodes the same way as LoadImage, but writes the pixels into a bitmap taken from or
            // added to the cache.
            using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                System.Windows.Media.Imaging.BitmapDecoder decoder = null;
                System.Windows.Media.Imaging.BitmapCreateOptions bco = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        decoder = new System.Windows.Media.Imaging.BmpBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, bco, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw (new Exception("Unknown image format."));
                }
                bitmapSource = decoder.Frames[0];
            }
            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            // Matches on the decoded file's size rather than TileSize, so a file that is not
            // tile-sized still gets a buffer of its own dimensions.
            BitmapValidator bitmapValidator = new BitmapValidator(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight), ImageUtilities.ConvertPixelFormat(Format));
            lock (imageCache)
            {
                Bitmap bitmap;
                // When the path is already cached, the existing bitmap is not written into; the
                // entry is removed and a new bitmap receives the pixels.
                if (imageCache.IsCached(fullPath))
                {
                    imageCache.Remove(fullPath);
                    bitmap = CreateImage(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                }
                else
                {
                    // Otherwise a free cache bitmap with matching width, height and pixel format
                    // is reused. A new one is made and added under the path only when none fits.
                    bitmap = imageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable);
                    if (bitmap == null)
                    {
                        bitmap = CreateImage(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                        imageCache.Add(fullPath, bitmap);

                    }
                }
                // Copying happens under the cache lock, so no other thread can pick up this bitmap
                // while its pixels are half written.
                ImageUtilities.CopyToBitmap(bitmapSource, bitmap);

                // A recycled bitmap is not added under the new path here; callers add it after
                // this returns.
                return bitmap;
            }
        }


        private Bitmap CreateImageRecycleCache()
        {
            // Blank tiles are always TileSize in Format, so only free cache bitmaps of that exact
            // size and format are reused.
            BitmapValidator bitmapValidator = new BitmapValidator(TileSize, ImageUtilities.ConvertPixelFormat(Format));
            lock (imageCache)
            {
                Bitmap bitmap = imageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable);
                if (bitmap == null)
                {
                    return CreateTileImage();
                }
                // A recycled bitmap still holds its previous tile's pixels, so it is cleared
                // before being returned as blank.
                ClearImage(bitmap);
                return bitmap;
            }
        }

        public void QueueLoad(int level, int column, int row)
        {
            // The queue key is the same full path used as the cache key, so the worker can add the
            // result straight to the cache.
            string fullPath = GenerateFilename(level, column, row);
            ImageLoadRequest imageLoadRequest = new ImageLoadRequest();
            imageLoadRequest.Key = fullPath;
            imageLoadRequest.Level = level;
            imageLoadRequest.Column = column;
            imageLoadRequest.Row = row;
            lock (imageLoadRequestQueue)
            {
                // A pending request for the same tile makes this call a no-op. A request already
                // taken by the worker is no longer in the queue, so calling this during a load
                // queues a fresh reload.
                ImageLoadRequest oldImageLoadRequest = imageLoadRequestQueue.Get(imageLoadRequest.Key);
                if (oldImageLoadRequest == null)
                {
                    imageLoadRequestQueue.Push(imageLoadRequest);
                }
            }
        }

        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;
        protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
        {
            // Copied to a local first, so a handler removed between the null check and the call
            // cannot cause a null invocation.
            EventHandler<ImageLoadedEventArgs> handler = QueuedImageLoaded;
            if (handler != null)
            {
                ImageLoadedEventArgs args = new ImageLoadedEventArgs();
                args.Image = image;
                args.Level = level;
                args.Column = column;
                args.Row = row;
                handler(this, args);
            }
        }

        public event EventHandler<ImageLoadErrorArgs> QueuedImageError;
        protected void OnQueuedImageError(Exception ex, int level, int column, int row)
        {
            // Same local-copy pattern as the loaded event; called from the worker thread's catch
            // block.
            EventHandler<ImageLoadErrorArgs> handler = QueuedImageError;
            if (handler != null)
            {
                ImageLoadErrorArgs args = new ImageLoadErrorArgs();
                args.Exception = ex;
                args.Level = level;
                args.Column = column;
                args.Row = row;
                handler(this, args);
            }
        }

        public ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true)
        {
            // Cached wins when the entry exists and either invalidOk is true or the entry is not
            // marked invalid. Otherwise the result is NotCached if the file exists and
            // DoesNotExist if it does not.
            string filename = GenerateFilename(level, column, row);
            if (imageCache.IsCached(filename) && (invalidOk || !imageCache.IsInvalid(filename)))
            {
                return ImageCacheState.Cached;
            }
            if (File.Exists(filename))
            {
                return ImageCacheState.NotCached;
            }
            return ImageCacheState.DoesNotExist;
        }

        public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
            // Returns a bitmap the caller owns outright: a copy of the cached one, a fresh decode,
            // or a blank tile. None of these is added to the cache.
            lock (imageCache)
            {
                string filename = GenerateFilename(level, column, row);
                // A using block on a null reference is allowed and skips Dispose, so the miss
                // branch below needs no separate handling.
                using (Reference<Bitmap> bitmapReference = imageCache.Get(filename))
                {
                    if (bitmapReference == null)
                    {
                        if (File.Exists(filename))
                        {
                            return LoadImage(filename);
                        }
                        else
                        {
                            return CreateTileImage();
                        }
                    }
                    else
                    {
                        // Locks the bitmap itself while copying, so a thread holding the same
                        // cached bitmap under this lock cannot change it mid-copy.
                        lock (bitmapReference.Resource)
                        {
                            return CopyImage(bitmapReference.Resource);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the image, guaranteed to be the preferred PixelFormat. Get the image
        /// from the cache if it exists, get it from disk if it exists, or create an
        /// empty image.  Place the image in the cache if it is not already there. Then
        /// return the image.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true)
        {
            // The whole lookup, load and insert runs under the cache lock, so two callers cannot
            // load the same tile twice.
            lock (imageCache)
            {
                string filename = GenerateFilename(level, column, row);
                // Without invalidOk an invalidated entry is dropped, so the tile is loaded afresh.
                if (!invalidOk && imageCache.IsInvalid(filename))
                {
                    // Removing the entry forces the miss path below, which reloads the file or
                    // builds a blank tile.
                    imageCache.Remove(filename);
                }
                Reference<Bitmap> reference = imageCache.Get(filename);
                if (reference == null)
                {
                    Bitmap bitmap;
                    if (File.Exists(filename))
                    {
                        // Files on disk are decoded into a recycled bitmap; missing files get a
                        // cleared blank tile of TileSize.
                        bitmap = LoadImageRecycleCache(filename);
                    }
                    else
                    {
                        bitmap = CreateImageRecycleCache();
                    }
                    // The bitmap is added and then fetched again, so the returned Reference comes
                    // from the cache. Other methods here dispose the references they get, and the
                    // caller owns this one.
                    imageCache.Add(filename, bitmap);
                    reference = imageCache.Get(filename);
                }

                return reference;
            }
        }

        protected virtual Bitmap CreateTileImage()
        {
            // Overridable so subclasses can change how blank tiles are made; both blank-tile paths
            // in this class come through here.
            return CreateImage(TileSize);
        }

        public virtual Bitmap CreateImage(Size size)
        {
            // Format is converted to its GDI+ equivalent, so with the default Bgra32 the bitmap is
            // 32-bit with alpha.
            Bitmap bitmap = new Bitmap(size.Width, size.Height, ImageUtilities.ConvertPixelFormat(Format));
            return bitmap;
        }

        public virtual System.Windows.Media.Imaging.BitmapSource ConvertDrawnImageToOwnFormat(System.Windows.Media.Imaging.BitmapSource sourceImage)
        {
            // Returns the source unchanged when formats match. Otherwise it returns a
            // FormatConvertedBitmap wrapping the source with Format as destination, set up inside
            // BeginInit and EndInit because the converter's settings only take effect there.
            if (sourceImage.Format != Format)
            {
                System.Windows.Media.Imaging.FormatConvertedBitmap fc = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                fc.BeginInit();
                fc.Source = sourceImage;
                fc.DestinationFormat = Format;
                fc.EndInit();
                return fc;
            }
            else
            {
                return sourceImage;
            }
        }

        protected virtual System.Windows.Media.Imaging.BitmapSource ConvertLoadedImageToOwnFormat(System.Windows.Media.Imaging.BitmapSource sourceImage)
        {
            // Same conversion as for drawn images, kept as a separate virtual so subclasses can
            // treat images loaded from disk differently.
            if (sourceImage.Format != Format)
            {
                System.Windows.Media.Imaging.FormatConvertedBitmap fc = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                fc.BeginInit();
                fc.Source = sourceImage;
                fc.DestinationFormat = Format;
                fc.EndInit();
                return fc;
            }
            else
            {
                return sourceImage;
            }
        }

        protected virtual System.Windows.Media.Imaging.BitmapSource ConvertSavedImageToDiskFormat(System.Windows.Media.Imaging.BitmapSource sourceImage)
        {
            // The first image saved while the disk format is undefined fixes that format and is
            // written unconverted.
            if (DiskPixelFormat == ImageUtilities.UndefinedPixelFormat)
            {
                DiskPixelFormat = sourceImage.Format;
            }
            else if(sourceImage.Format != DiskPixelFormat)
            {
                // Later saves are converted to the fixed disk format; for example, if tile 0/0/0
                // was a Bgr24 file, a Bgra32 tile is written as Bgr24 without alpha.
                System.Windows.Media.Imaging.FormatConvertedBitmap fc = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                fc.BeginInit();
                fc.Source = sourceImage;
                fc.DestinationFormat = DiskPixelFormat;
                fc.EndInit();
                return fc;
            }
            return sourceImage;
        }

        /// <summary>
        /// A utility method that erases the contents of the image cache.
        /// </summary>
        public void DeleteAll()
        {
            // Clears this provider's cache entries before touching the folder, so no cached tile
            // outlives its deleted file.
            lock (imageCache)
            {
                DeleteCache();
                // The folder is renamed first, for example "tiles" to "tiles_ToDelete", so the
                // original path is free at once while the slow delete runs on the thread pool.
                string deletePath = fileSystemLocation + "_ToDelete";
                try
                {
                    if (Directory.Exists(fileSystemLocation))
                    {
                        Directory.Move(fileSystemLocation, deletePath);
                        ThreadPool.QueueUserWorkItem(DeleteDirectory, deletePath);
                    }
                }
                catch (Exception ex)
                {
					// Any failure, such as an existing "_ToDelete" folder making Directory.Move
					// throw, is logged and not rethrown.
					Log.WriteException("Error caught while trying to delete pyramid files.", "InternalError", "TileImageProvider", ex);
                }
            }
        }

        public void DeleteCache()
        {
            lock (imageCache)
            {
                // Keys are collected first and removed afterwards, so the cache is not changed
                // while its Keys are being enumerated.
                List<string> keysToDelete = new List<string>();
                foreach (string key in imageCache.Keys)
                {
                    // Only keys under this provider's folder are removed, so other providers
                    // sharing the cache keep their entries.
                    if (key.StartsWith(fileSystemLocation))
                    {
                        keysToDelete.Add(key);
                    }
                }
                foreach (string key in keysToDelete)
                {
                    imageCache.Remove(key);
                }
                return;
            }
        }

        private void DeleteDirectory(object o)
        {
            string deletePath = (string)o;
            bool deleted = false;
            // Up to ten attempts with ten seconds between them; after the tenth failure the folder
            // is left in place and nothing is reported.
            for (int i = 0; i < 10 && !deleted; i++)
            {
                try
                {
                    Directory.Delete(deletePath, true);
                    deleted = true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                }
            }
        }

        public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
            // Holds the cache lock through encoding, writing and any retries, so other cache users
            // wait up to several seconds on a failing write.
            lock (imageCache)
            {
                string path = GenerateFilename(level, column, row);
                // Creates any missing level or column folders the template implies before the file
                // is opened.
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                System.Windows.Media.Imaging.BitmapSource bitmapSource = ImageUtilities.GetBitmapSource(image);
                // Conversion to the disk format applies only to the encoder paths below; the GDI+
                // fallback writes the bitmap as it is.
                bitmapSource = ConvertSavedImageToDiskFormat(bitmapSource);

                System.Windows.Media.Imaging.BitmapEncoder bitmapEncoder = null;
                switch (Path.GetExtension(path).ToLower())
                {
                    case ".png":
                        bitmapEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        break;

                    case ".tif":
                    case ".tiff":
                        System.Windows.Media.Imaging.TiffBitmapEncoder tiffBitmapEncoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
                        // TIFF tiles are written uncompressed.
                        tiffBitmapEncoder.Compression = System.Windows.Media.Imaging.TiffCompressOption.None;
                        bitmapEncoder = tiffBitmapEncoder;
                        break;

                    case ".bmp":
                        bitmapEncoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                        break;

                    case ".jpg":
                    case ".jpeg":
                        bitmapEncoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                        break;
                    default:
                        // Unknown extensions fall back to GDI+ Image.Save, which skips the
                        // disk-format conversion and the retry loop.
                        image.Save(path);
                        break;
                }

                if (bitmapEncoder != null)
                {
                    bitmapEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));

                    // Up to four attempts with two seconds between them; the fourth failure is
                    // rethrown to the caller.
                    int retryCount = 4;
                    bool success = false;
                    while(!success && retryCount > 0)
                    {
                        try
                        {
                            // FileMode.Create replaces an existing tile file rather than appending
                            // to it.
                            using (FileStream stream = new FileStream(path, FileMode.Create))
                            {
                                bitmapEncoder.Save(stream);
                                success = true;
                            }
                        }
                        catch
                        {
                            retryCount--;
                            if (retryCount <= 0)
                            {
                                throw;
                            }
                            Thread.Sleep(2000);
                        }
                    }
                }

                // The saved bitmap is put in the cache under its path, so following GetImage calls
                // return it without reading the file back.
                imageCache.Add(path, image);
            }
        }

        public void DeleteImage(int level, int column, int row)
        {
            lock (imageCache)
            {
                string path = GenerateFilename(level, column, row);
                // The cache entry goes first, so no lookup can return a tile whose file is about
                // to be removed; a missing file is ignored.
                imageCache.Remove(path);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
        }

        public bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            lock (imageCache)
            {
                string oldPath = GenerateFilename(oldLevel, oldColumn, oldRow);
                string newPath = GenerateFilename(newLevel, newColumn, newRow);
                // The cache entry is moved only when one exists, and the reference fetched to
                // check this is released at the end of the block.
                using (Reference<Bitmap> bitmapReference = imageCache.Get(oldPath))
                {
                    if (bitmapReference != null)
                    {
                        imageCache.Move(oldPath, newPath);
                    }
                }
                // Returns false only when the file move throws; when there is no file to move, or
                // the move succeeds, the result is true.
                if (File.Exists(oldPath))
                {
                    Log.Write("MoveImage(): Moving file " + oldPath + " to " + newPath, LogSeverity.Verbose, "Notification", "TileImageProvider");
                    Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                    try
                    {
                        File.Move(oldPath, newPath);
                    }
                    catch (Exception ex)
                    {
						Log.WriteException("Error while trying to rename file", "InternalError", "TileImageProvider", ex);
                        return false;
                    }
                }
            }
            return true;
        }

        public void ImageChanged(int level, int column, int row)
        {
            // Only tiles already in the cache are reloaded, because uncached ones will be read
            // from disk when next asked for.
            lock (imageCache)
            {
                string path = GenerateFilename(level, column, row);
                if (imageCache.IsCached(path))
                {
                    // QueueLoad takes the queue lock while the cache lock is held, so code holding
                    // the queue lock must not wait for the cache lock.
                    QueueLoad(level, column, row);
                }
                return;
            }
        }

        public string FilePathTemplate
        {
            get;
            private set;
        }

        public Size TileSize
        {
            get;
            private set;
        }

        public virtual System.Windows.Media.PixelFormat Format
        {
            // Every bitmap this class creates or loads uses this format; subclasses can override
            // it.
            get { return System.Windows.Media.PixelFormats.Bgra32; }
        }

        /// <summary>
        /// Pixel format top use for storing images on disk.
        /// </summary>
        public virtual System.Windows.Media.PixelFormat DiskPixelFormat
        {
            // Starts undefined, then is set by Initialize from tile 0/0/0 or by the first save.
            get
            {
                return diskFormat;
            }
            set
            {
                // Only stores the value when it changes; no notification is raised.
                if (diskFormat != value)
                {
                    diskFormat = value;
                }
            }
        }

        public IPreprocessParameters PreprocessParameters
        {
            get
            {
                return preprocessParameters;
            }
            set
            {
                // Equal or identical values are ignored. Otherwise the handler moves from the old
                // object to the new one, and the cache is cleared once.
                if (!Object.Equals(preprocessParameters, value))
                {
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;
                    }
                    preprocessParameters = value;
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged += PreprocessParameters_PropertyChanged;
                    }
                    ApplyNewPreprocessParameters();
                }
            }
        }

        void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            // Any property change on the current parameters also clears this provider's cached
            // tiles, so they are rebuilt under the new settings.
            ApplyNewPreprocessParameters();
        }

        protected virtual void ApplyNewPreprocessParameters()
        {
            // Removes only this provider's cache entries; files on disk are not touched.
            DeleteCache();
        }

        /// <summary>An internal class to assist with constructing the image load queue.</summary>
        private class ImageLoadRequest : Queue<string, ImageLoadRequest>.IQueueItem
        {
            public ImageLoadRequest()
            {
                // Three retries allow up to four load attempts in total; the worker decrements
                // this count on each failure.
                RetryCount = 3;
            }
            public string Key { get; set; }
            public bool InProgress { get; set; }
            public int Level { get; set; }
            public int Row { get; set; }
            public int Column { get; set; }
            public int RetryCount { get; set; }
        }

        private class BitmapValidator
        {
            private Size size;
            private PixelFormat pixelFormat;

            /// <summary>An object which validates or rejects a bitmap based on comparison to
            /// an existing bitmap prototype</summary>
            public BitmapValidator(Bitmap fileBitmap)
            {
                // Takes the size and pixel format from an existing bitmap rather than from
                // explicit values.
                this.size = fileBitmap.Size;
                this.pixelFormat = fileBitmap.PixelFormat;
            }

            /// <summary>An object which validates or rejects a bitmap based on comparison to
            /// an existing bitmap size and pixelformat</summary>
            public BitmapValidator(Size size, PixelFormat pixelFormat)
            {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            /// <summary>Returns true if a the bitmap passes the prototype checks.</summary>
            public bool IsBitmapSuitable(Bitmap bitmap)
            {
                // Used as the predicate for GetFreeItem: a free bitmap is reused only when width,
                // height and pixel format all match exactly.
                return
                    bitmap.Width == size.Width &&
                    bitmap.Height == size.Height &&
                    bitmap.PixelFormat == pixelFormat;
            }
        }

        //This dispose is implemented with respect to the C# documentation at http://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.90).aspx
        public void Dispose()
        {
            // Suppressing finalization after a full dispose follows the standard dispose pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns repeated calls into no-ops.
            if (!disposed)
            {
                if (disposing)
                {
                    // Only a cache this provider created is disposed; a shared cache is left to
                    // its owner.
                    if (privateCache)
                    {
                        imageCache.Dispose();
                    }
                    if (quitWorkerThreads != null)
                    {
                        // Signals the worker and waits for it to leave its loop, which happens at
                        // most after the request it is currently loading.
                        quitWorkerThreads.Set();
                        imageLoadThread.Join();
                    }
                }
                disposed = true;
            }
        }

        private System.Windows.Media.Imaging.WriteableBitmap PixelsToBitmapSource(int pixelWidth, int pixelHeight, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            // If the last frame created is no longer being shown we can reuse it
            if (bitmapSourceBuffer == null || !bitmapSourceBuffer.CheckAccess())
            {
                transformedBitmapBuffer = null;
                // Writes at 96 dpi, with the GDI+ palette converted for WPF; a new buffer also
                // drops the scaled buffer derived from the old one.
                bitmapSourceBuffer = new System.Windows.Media.Imaging.WriteableBitmap(pixelWidth, pixelHeight, 96, 96, pixelFormat, ImageUtilities.ConvertPalette(palette));
            }
            else if (bitmapSourceBuffer.PixelWidth != pixelWidth || bitmapSourceBuffer.PixelHeight != pixelHeight || bitmapSourceBuffer.Format != pixelFormat)
            {
                // A reused buffer must match the incoming width, height and format exactly, so a
                // caller that changes frame parameters on the same thread gets an exception.
                throw new ArgumentException("Buffer parameters changed.");
            }

            // Copies the whole frame from the unmanaged buffer in one call; bufferSize and stride
            // must describe pixelWidth by pixelHeight pixels.
            bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);

            return bitmapSourceBuffer;
        }
        /// <summary>
        /// Converts a set of pixels directly to bitmap source
        /// </summary>
        /// <param name="sourceSize">The source size.</param>
        /// <param name="targetSize">The target size.</param>
        /// <param name="pixelFormat">The pixel format</param>
        /// <param name="buffer">The buffer</param>
        /// <param name="bufferSize">Size of the buffer.</param>
        /// <param name="stride">The stride.</param>
        /// <param name="palette">The palette.</param>
        /// <returns>A bitmap source</returns>
        public System.Windows.Media.Imaging.BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            // The source pixels first go into the reusable WriteableBitmap, which is then shrunk
            // by WriteableBitmapUtil.BilinearShrinkHalfSize.
            System.Windows.Media.Imaging.WriteableBitmap writeableBitmap = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);

            transformedBitmapBuffer = System.Windows.Media.Imaging.WriteableBitmapUtil.BilinearShrinkHalfSize(writeableBitmap);

            // If the last frame created is no longer being shown it is okay to reuse it



            if (formatBitmapBuffer != null && formatBitmapBuffer.CheckAccess())
            {
                // A converter that can still be used from this thread ignores property changes
                // after initialization, so it is dropped and a new one is built for the new frame.
                formatBitmapBuffer = null;
            }


            // Conversion happens only when the shrunk frame's format differs from Format;
            // otherwise the shrunk bitmap is returned directly.
            if (transformedBitmapBuffer.Format != Format)
            {
                // If the last frame created is no longer being shown one can reuse it

                if (formatBitmapBuffer == null || !formatBitmapBuffer.CheckAccess())
                {
                    // The block above clears any converter usable from this thread, so this
                    // condition always holds and each call that needs conversion builds a new
                    // converter.
                    formatBitmapBuffer = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                    formatBitmapBuffer.BeginInit();
                    formatBitmapBuffer.Source = transformedBitmapBuffer;
                    formatBitmapBuffer.DestinationFormat = Format;
                    // The source palette becomes the destination palette, and an AlphaThreshold of
                    // 1 is applied when converting to the target format.
                    formatBitmapBuffer.DestinationPalette = ImageUtilities.ConvertPalette(palette);
                    formatBitmapBuffer.AlphaThreshold = 1;
                    formatBitmapBuffer.EndInit();
                }

                return formatBitmapBuffer;
            }

            return transformedBitmapBuffer;
        }
    }
}
