/*
 * Builds map pyramid tiles by combining several source images into one compound bitmap. Rendering
 * runs either on a background STA worker thread that drains a keyed request queue, or on the
 * caller's thread when a tile is asked for and is not cached yet. Each request is an ImageRenderer
 * subclass that lists the files it needs and draws the result. Source bitmaps go through an 8-bit
 * or a 32-bit recycling cache, picked by the pixel depth of the last loaded file, and results are
 * stored in a compound cache keyed by provider location and tile position. Preprocessing
 * parameters carry a version number that is read and bumped under the compound cache lock, so a
 * finished render can be marked invalid if the parameters changed while it ran. With keepTopmost,
 * renders at level 0 and below are also shrunk into per-level copies for negative levels, which
 * are kept in a separate dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Common.Cache;
using Maps.Common.Utils;
using Maps.Common.Various;

using PixelFormat = System.Windows.Media.PixelFormat;
using Color = System.Drawing.Color;
using Brushes = System.Drawing.Brushes;
using Pen = System.Drawing.Pen;
using Int32Rect = System.Windows.Int32Rect;


namespace Maps.Common.Pyramid
{
    public abstract class ComputedTileImageProvider : ITileImageProvider, IBusy, IDisposable
    {
        /// <summary>
        /// Shared source-image caches, chosen by ImageCache from the disk pixel depth and keyed by
        /// file path. Calls on them here are made while holding a lock on the cache object itself.
        /// </summary>
        protected readonly PerseusBitmapCache imageCache8b;
        protected readonly PerseusBitmapCache imageCache32b;
        /// <summary>
        /// Holds finished tiles under renderer keys. Its lock also guards preprocessParameters and
        /// preprocessParametersVersion.
        /// </summary>
        protected readonly PerseusBitmapCache compoundImageCache;


        /// <summary>
        /// This lock is static, so across every provider instance only one thread at a time decodes
        /// a file and fills a recycled bitmap in LoadImageRecycleCache.
        /// </summary>
        private static readonly object dont_load_all_bitmaps_at_same_time = new Object();


        /// <summary>
        /// Pending tile requests keyed by renderer Key. Add, Remove, GetLast and Count are called
        /// under a lock on this object, and its QueueNotEmpty handle wakes the worker.
        /// </summary>
        protected Queue<string, ImageRenderer> imageLoadRequestQueue;
        /// <summary>
        /// Set by Dispose. The worker waits on it in WaitAny and polls it between items, and it
        /// leaves its loop once the event is signalled.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;
        private readonly Thread imageLoadThread;
        /// <summary>
        /// When true, renders at levels 0 and below also feed topmostTileCache, and requests for
        /// negative levels are answered from it.
        /// </summary>
        protected bool keepTopmost;
        /// <summary>
        /// Maps each negative level to a shrunk copy of the latest render at level 0 or below. It
        /// is replaced as a whole by UpdateTopmostTileCache and guarded by topTileCacheLock.
        /// </summary>
        protected Dictionary<int, SharedDisposable<Bitmap>> topmostTileCache;
        private readonly object topTileCacheLock = new object();
        /// <summary>
        /// Holds the stamp of the render that last rebuilt topmostTileCache. Starting at -1 lets
        /// the first stamp, 0, through.
        /// </summary>
        private long lastTopCacheRequestStamp = -1L;

        /// <summary>
        /// Represents one tile request: it fixes the tile position and cache key, lists its source
        /// files through GetFilesRequired and draws the compound image. Subclasses decide which
        /// files are needed, how they are drawn and whether the request is still wanted.
        /// </summary>
        protected abstract class ImageRenderer : Queue<string, ImageRenderer>.IQueueItem,
            ComputedTileImageProviderUtils.ITileRenderRequest
        {
            /// <summary>
            /// Stamps increase with creation order across all renderers of all providers.
            /// UpdateTopmostTileCache uses them to ignore results older than the last one applied.
            /// </summary>
            public long Stamp { get; private set; }
            private static long lastRequestStamp = 0;
            private static Object stampLock = new Object();

            public string Key { get; private set; }

            public ComputedTileImageProvider Owner { get; private set; }
            
            public int Level { get; private set; }
            public int Column { get; private set; }
            public int Row { get; private set; }

            /// <summary>
            /// Counts the failures allowed before the worker drops the request; the catch block in
            /// ImageLoadThread decrements it.
            /// </summary>
            public int RetryCount { get; set; }

            /// <summary>
            /// Snapshot of the parameters taken by GetFilesRequired, for subclasses to render with.
            /// It stays null until that method has run.
            /// </summary>
            protected IPreprocessParameters PreProcessParametersCopied { get; private set; }
            /// <summary>
            /// The version that went with the snapshot, compared later against the owner's current
            /// version.
            /// </summary>
            private int preProcessedParametersVersionCopied;
            
            // ================================================================================

            protected ImageRenderer(ComputedTileImageProvider owner, int level, int column, int row, string keySuffix)
            {
                // The key depends only on provider location, position and suffix. Two renderers
                // for the same tile with the same suffix therefore share a key, and QueueLoad
                // replaces the older request with the newer one.
                Key = KeyFor(owner, level, column, row, keySuffix);
                Owner = owner;
                Level = level;
                Column = column;
                Row = row;
                RetryCount = 3;

                // The stamp counter is static and shared by every thread that creates renderers,
                // hence the lock.
                lock (stampLock)
                {
                    Stamp = lastRequestStamp++;
                }
            }


            /// <summary>
            /// The provider location opens the string, which is what lets KeyPrefixFor(owner) match
            /// all keys of one provider with StartsWith.
            /// </summary>
            protected static string KeyFor(ComputedTileImageProvider owner, int level, int column, int row, string suffix)
            {
                return string.Format("ComputedTile from {0},level={1},row={2},column={3},{4}",
                    owner.FileSystemLocation, level, column, row, suffix);
            }

            /// <summary>
            /// Equals a key with an empty suffix, so it is a prefix of every key for this tile
            /// whatever suffix a subclass passes.
            /// </summary>
            public static string KeyPrefixFor(ComputedTileImageProvider owner, int level, int column, int row)
            {
                return KeyFor(owner, level, column, row, "");
            }

            /// <summary>
            /// DeleteCompoundCache and InvalidateCompoundCache use this prefix to find all of this
            /// provider's compound entries.
            /// </summary>
            public static string KeyPrefixFor(ComputedTileImageProvider owner)
            {
                return ("ComputedTile from " + owner.FileSystemLocation);
            }


            /// <summary>
            /// If this function is successful, we know that PreProcessParametersCopied was current during the GetFilesRequiredInternal
            /// and therefore these files should remain current during the render.
            /// 
            /// Of course, if the parameters change after that point, result of this function will be invalidated... so client code should
            /// consider checking PreProcessParametersUsedByRenderingAreStillCurrent at the appropriate time.
            /// </summary>
            public IEnumerable<string> GetFilesRequired()
            {
                // Copying under the compound cache lock pairs the parameter object with its
                // version, because the PreprocessParameters setter swaps both under the same lock.
                lock (Owner.compoundImageCache)
                {
                    PreProcessParametersCopied = Owner.preprocessParameters;
                    preProcessedParametersVersionCopied = Owner.preprocessParametersVersion;
                }

                // Runs after the snapshot is taken, so an override that reads
                // PreProcessParametersCopied sees the values just copied.
                return GetFilesRequiredInternal();
            }

            protected abstract IEnumerable<string> GetFilesRequiredInternal();


            public bool PreProcessParametersUsedByRenderingAreStillCurrent
            {
                get
                {
                    lock (Owner.compoundImageCache)
                    {
                        // Only a version bump, which happens when a different parameter object is
                        // assigned, makes this false. Property changes inside the same object
                        // leave the version unchanged.
                        if (preProcessedParametersVersionCopied != Owner.preprocessParametersVersion)
                            return false;
                        return true;
                    }
                }
            }


            /// <summary>
            /// Checked after a failed render; when it is false, no error event is raised for that
            /// request.
            /// </summary>
            public abstract bool StillCurrent { get; }


            /// <summary>
            /// Receives the source bitmaps in the same order in which GetFilesRequired listed their
            /// paths, and draws into an output bitmap of TileSize.
            /// </summary>
            public abstract void RenderCompoundImage(IEnumerable<Bitmap> inputImages, Bitmap output);

            public abstract ImageRenderer CloneRequestWhenMovedToNewLocation(int level, int column, int row);
        }

        /// <summary>
        /// Every public method that takes a tile position calls this; the renderer's Key ties cache
        /// entries and queued requests together.
        /// </summary>
        protected abstract ImageRenderer CreateImageRenderer(int level, int column, int row);


        protected string FileSystemLocation { get; private set; }

        public Size TileSize { get; private set; }

        /// <summary>
        /// Lets CheckImage report Cached when all source files are already in memory, even though
        /// the compound tile itself is not.
        /// </summary>
        public bool PermitShadersOnUIThread { get; set; }

        /// <summary>
        /// Stays undefined until the first file is loaded. GetPixelDepthFromFormat treats the
        /// undefined format as 32 bits, so the 32-bit cache is used until then.
        /// </summary>
        private PixelFormat diskPixelFormat = ImageUtilities.UndefinedPixelFormat;


        protected ComputedTileImageProvider(string fileSystemLocation, Size tileSize,
            PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache,
            bool keepTopmost = false)
        {
            this.keepTopmost = keepTopmost;

            imageCache8b = cache8b;
            imageCache32b = cache32b;
            compoundImageCache = compoundCache;

            FileSystemLocation = fileSystemLocation;
            TileSize = tileSize;

            // Created before the thread starts, because ImageLoadThread waits on this event and on
            // the queue straight away.
            quitWorkerThreads = new ManualResetEvent(false);

            imageLoadRequestQueue = new Queue<string, ImageRenderer>();

            // threadNameId is a static counter, so successive workers get increasing numbers in
            // their names.
            var threadId = threadNameId++;
            imageLoadThread = new Thread(ImageLoadThread)
            {
                Name = "ComputedTileImageProvider_Pyramid_ImageLoadThread" + threadId.ToString(),
                IsBackground = true
            };

            // Apartment state can only be set before Start. This thread runs WPF decoding code and
            // ends by shutting down its own Dispatcher.
            imageLoadThread.SetApartmentState(ApartmentState.STA);
            imageLoadThread.Start();
        }

        #region Perform loading in a separate thread

        private PerseusBitmapCache ImageCache {
            get {
                // Evaluated on every access, so the cache in use can switch after a file of
                // another depth is loaded. For example, Gray8 gives depth 8 and the 8-bit cache,
                // 16 or 32 bits give the 32-bit cache, and a 24-bit format throws.
                switch (DiskPixelFormatDepth)
                {
                    case 8:
                        return imageCache8b;
                    case 16:
                        return imageCache32b;
                    case 32:
                        return imageCache32b;
                    default:
                        throw new NotSupportedException(string.Format("DiskPixelFormat {0} is not supported.",
                            DiskPixelFormat));
                }
            }
        }

        /// <summary>
        /// Returns 32 for the undefined format and the format's own BitsPerPixel for any other.
        /// </summary>
        public static int GetPixelDepthFromFormat(PixelFormat pixelFormat)
        {
            if (pixelFormat == ImageUtilities.UndefinedPixelFormat) // PixelFormats.Pbgra32
            {
                return 32;
            }
            return pixelFormat.BitsPerPixel;
        }

        public int DiskPixelFormatDepth
        {
            get { return GetPixelDepthFromFormat(DiskPixelFormat); }
        }

        public PixelFormat DiskPixelFormat
        {
            get { return diskPixelFormat; }
            protected set
            {
                // The event fires only on a real change, on whichever thread loaded the file: the
                // worker, or a caller of GetImage or GetImageCopy.
                if (diskPixelFormat != value)
                {
                    diskPixelFormat = value;
                    OnDiskPixelFormatChanged();
                }
            }
        }

        public event EventHandler DiskPixelFormatChanged;

        private void OnDiskPixelFormatChanged()
        {
            if (DiskPixelFormatChanged != null)
            {
                DiskPixelFormatChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Worker loop: it sleeps until quit or queued work, then drains the queue one renderer at
        /// a time. It renders a tile only when every source loaded, and reports finished tiles in
        /// batches through ImageUpdateNotifications.
        /// </summary>
        private void ImageLoadThread()
        {
            bool quit = false;

            // OnQueuedImageLoaded is handed over as the callback, along with a 200 ms interval.
            var imageUpdateNotifications = new ComputedTileImageProviderUtils.
                ImageUpdateNotifications(OnQueuedImageLoaded, TimeSpan.FromMilliseconds(200));

            while (!quit)
            {
                // Index 0 is the quit event. WaitAny reports the lowest signalled index, so
                // quitting wins when both handles are set.
                switch (WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty }))
                {
                    case 0:
                        quit = true;
                        break;
                    case 1:

                        // loop until we've gotten all the items in the queue
                        ImageRenderer item;
                        do
                        {
                            // An item is taken off the queue only further down: after an attempt
                            // that did not throw, or once its retries run out.
                            lock (imageLoadRequestQueue)
                            {
                                item = imageLoadRequestQueue.GetLast();
                            }
                            if (item != null)
                            {
                                Reference<Bitmap>[] imgReferences = null;
                                try
                                {
                                    imageUpdateNotifications.BeginRequestTimer();

                                    bool allLoaded;
                                    IList<string> filesRequired;
                                    LoadFilesForRenderer(item, out filesRequired, out imgReferences, out allLoaded,
                                        imageUpdateNotifications);

                                    // If any source came back null, the tile is not rendered. The
                                    // request is still removed below, so it is not retried unless
                                    // it is queued again.
                                    if (allLoaded)
                                    {
                                        // The output bitmap may be a recycled compound-cache entry
                                        // of matching size and format.
                                        var compoundBitmap = CreateImageRecycleCompoundCache();
                                        item.RenderCompoundImage(imgReferences.Select(r => r.Resource).ToList(), compoundBitmap);
                                        // Stores the result under item.Key; the entry may be
                                        // marked invalid at once if inputs or parameters changed
                                        // during the render.
                                        UpdateResultCache(item, compoundBitmap, filesRequired);

                                        imageUpdateNotifications.Add(item);
                                    }


                                    lock (imageLoadRequestQueue)
                                    {
                                        imageLoadRequestQueue.Remove(item);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // flush everything that was loaded, so that app doesn't wait forever for a lost image.
                                    imageUpdateNotifications.Flush();

                                    // Uses a post-decrement. RetryCount starts at 3, so successive
                                    // failures see 3, 2, 1 and 0, and the request is dropped on
                                    // the fourth failure. Until then it stays queued and is picked
                                    // up again.
                                    if (item.RetryCount-- <= 0)
                                    {
                                        lock (imageLoadRequestQueue)
                                        {
                                            imageLoadRequestQueue.Remove(item);
                                        }
                                    }

                                    // Failures of requests that are no longer wanted are not
                                    // reported.
                                    if (item.StillCurrent)
                                    {
                                        OnQueuedImageError(ex, item.Level, item.Column, item.Row);
                                    }
                                }
                                finally
                                {
                                    // Cache references are released whether or not rendering
                                    // succeeded.
                                    if (imgReferences != null)
                                        foreach (var r in imgReferences)
                                        {
                                            r?.Dispose();
                                        }

                                    lock (imageLoadRequestQueue)
                                    {
                                        // Recomputed after every item, so IsBusy turns false once
                                        // the queue is empty.
                                        IsBusy = (imageLoadRequestQueue.Count > 0);
                                    }
                                }
                            }

                            // Polled between items, so a quit signal takes effect without waiting
                            // for the whole queue to drain.
                            quit = quitWorkerThreads.WaitOne(0);
                        } while (item != null && !quit);

                        // Delivers any notifications still batched before the loop goes back to
                        // waiting.
                        imageUpdateNotifications.Flush();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }

            // Shuts down this thread's dispatcher, which CurrentDispatcher creates if none exists,
            // before the thread exits.
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Fills references at the same indexes as filesRequired; on return, a null slot means that
        /// file could not be provided and allLoaded is false. Cached entries are used unless marked
        /// invalid. Otherwise the file is decoded, or a blank bitmap of TileSize is cached and used
        /// if the file is absent.
        /// </summary>
        private void LoadFilesForRenderer(ImageRenderer renderer, out IList<string> filesRequired,
            out Reference<Bitmap>[] references, out bool allLoaded,
            ComputedTileImageProviderUtils.ImageUpdateNotifications imageUpdateNotifications)
        {
                // This call also snapshots the preprocessing parameters, which UpdateResultCache
                // compares against later.
                var pngPaths = renderer.GetFilesRequired();

                filesRequired = pngPaths.ToList();

                references = new Reference<Bitmap>[filesRequired.Count];

                allLoaded = true;

                for (var i = 0; i < filesRequired.Count; i++)
                {
                    var path = filesRequired[i];

                    var cache = ImageCache;
                    lock (cache)
                    {
                        // Invalid entries count as missing, so a changed file is reloaded rather
                        // than reused.
                        if (!cache.IsInvalid(path))
                        {
                            references[i] = cache.Get(path);
                        }
                    }

                    if (references[i] == null) // PRAGMA: not in cache
                    {
                        // Flush intermediate files - this way we never have to load more than pyramid height+1 images
                        if (imageUpdateNotifications != null)
                        {
                            // Batched notifications are delivered before a disk read, so tiles
                            // that are already finished are reported first.
                            imageUpdateNotifications.Flush();
                        }


                        // A required file that is missing on disk gets an empty channel bitmap,
                        // cached under the same path.
                        if (File.Exists(path))
                        {
                            references[i] = LoadImageRecycleCache(path);
                        }
                        else
                        {
                            references[i] = CreateChannelImageRecycleCache(path);
                        }
                    }
                    if (references[i] == null)
                    {
                        allLoaded = false;
                    }
                }
        }

        /// <summary>
        /// Stores a finished render, and marks it invalid if its inputs or parameters changed while
        /// it was being made.
        /// </summary>
        private void UpdateResultCache(ImageRenderer renderer, Bitmap compoundBitmap, IEnumerable<string> filesRequired)
        {
            // PRAGMA: If keepTopmost is on and we're working on -1 or above level that means
            // we're filling up cache with pyramid layers comprising of just one tile each (traditional
            // pyramid method. Then we're working on level 0, which happens to be (0,0,0) tile of the
            // traditional pyramid method. It's the same thing, though, just different scale.
            // Therefore, split the bitmap and store its tiles in two places (that is the ill design of this)
            if (keepTopmost && renderer.Level <= 0) // Stuff that stays up top is kept in its own cache
            {
                UpdateTopmostTileCache(renderer, compoundBitmap);

                // Negative levels exist only as topmost copies and never enter the compound cache;
                // level 0 goes to both.
                if (renderer.Level < 0)
                {
                    return;
                }
            }

            lock (compoundImageCache)
            {
                if (compoundImageCache.IsCached(renderer.Key))
                {
                    // Any entry already under this key is moved to a unique Deprecated_ key, so
                    // the new bitmap can be added without a clash.
                    compoundImageCache.Move(renderer.Key, "Deprecated_" + Guid.NewGuid().ToString());
                }

                // Read from the application configuration on every store. The value matches "true"
                // without regard to case, and the red 5-pixel frame is drawn into the stored
                // bitmap itself.
                string strDrawPyramidTileBorder = System.Configuration.ConfigurationManager.AppSettings["DrawPyramidTileBorder"];
                if (!string.IsNullOrEmpty(strDrawPyramidTileBorder))
                {
                    if (strDrawPyramidTileBorder.ToLower() == "true")
                    {
                        using (Graphics g = Graphics.FromImage(compoundBitmap))
                        {
                            g.DrawRectangle(new Pen(Brushes.Red, 5), new Rectangle(0, 0, compoundBitmap.Width - 3, compoundBitmap.Height - 3));
                        }
                    }
                }

                compoundImageCache.Add(renderer.Key, compoundBitmap);

                // Check whether any of the required cache images have been invalidated while we were
                // processing... and invalidate accordingly (the result may still be current, but is
                // not certain, and should be updated when possible)

                bool entireOperationStillValid = true;
                var cache = ImageCache;
                lock (cache)
                {
                    foreach (var path in filesRequired)
                    {
                        if (cache.IsInvalid(path))
                        {
                            entireOperationStillValid = false;
                            break;
                        }
                    }
                }

                // Check whether any of the preprocessing parameters changed - these should definitely invalidate
                // the image we just rendered
                if (!renderer.PreProcessParametersUsedByRenderingAreStillCurrent)
                {
                    entireOperationStillValid = false;
                }

                if (!entireOperationStillValid)
                {
                    // Marked invalid rather than removed, so GetImage can still return it with
                    // invalidOk while a refresh is queued.
                    compoundImageCache.Invalidate(renderer.Key);
                }
            }
        }

        /// <summary>
        /// Rebuilds every topmost copy from one render. A render whose stamp is older than the last
        /// one applied is skipped, so a late result cannot replace a newer one.
        /// </summary>
        private void UpdateTopmostTileCache(ImageRenderer renderer, Bitmap compoundBitmap)
        {
            lock (topTileCacheLock)
            {
                if (lastTopCacheRequestStamp > renderer.Stamp)
                {
                    return;
                }

                lastTopCacheRequestStamp = renderer.Stamp;
                
                DisposeTopMostCache();

                topmostTileCache = new Dictionary<int, SharedDisposable<Bitmap>>();

                // Walks level from -1 down to ImagePyramid.HighestTileLevel, halving the scale at
                // each step: a 256x256 render gives 128x128 at -1 and 64x64 at -2.
                for (int i = ImagePyramid.HighestTileLevel, level = -1; level >= i; level--)
                {
                    // Created images must be of PixelFormat.Format32bppArgb, because there is nowhere
                    // to load those accurately from, otherwise.
                    var scale = 1.0 / Math.Pow(2.0, Math.Abs(level));
                    topmostTileCache.Add(level, new SharedDisposable<Bitmap>(ResizeBitmap(scale, compoundBitmap)));
                }
            }
        }

        /// <summary>
        /// Sizes are truncated to integers, so a 255-pixel side at scale 0.5 becomes 127. new
        /// Bitmap(w, h) defaults to 32bpp ARGB, which matches the note above.
        /// </summary>
        private Bitmap ResizeBitmap(double scale, Bitmap image)
        {
            var newWidth = (int)(image.Width*scale);
            var newHeight = (int)(image.Height*scale);
            var newImage = new Bitmap(newWidth, newHeight);
            using (var graphics = Graphics.FromImage(newImage))
            {
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }
            return newImage;
        }

        /// <summary>
        /// Used on a recycled bitmap before it serves as a blank channel image, since a recycled
        /// bitmap still holds old pixels.
        /// </summary>
        protected virtual void ClearImage(Bitmap image)
        {
            FastImageIO.ClearImage(image);
        }

        /// <summary>
        /// GetImageCopy uses this to hand out copies the caller keeps, separate from the cached
        /// bitmap.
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
        /// Non-recycling decode used by GetImageCopy. It updates DiskPixelFormat from the file and
        /// returns a new Bitmap, which GetImageCopy disposes after rendering.
        /// </summary>
        private Bitmap LoadImage(string fullPath)
        {
            BitmapSource bitmapSource;

            using (Stream bitmapStream =
                new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder = null;

                // all pyramid images are disk cached, even in memory and disk is not controlled by us
                BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;

                // The decoder is chosen by file extension, ignoring case. Any other extension
                // throws, which counts as a failed attempt when it happens in the worker.
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        // BitmapCacheOption.OnLoad reads all pixels before the stream is closed at
                        // the end of the using block.
                        decoder = new PngBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new TiffBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        decoder = new BmpBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        decoder = new JpegBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }
                // Only the first frame is used, for example the first page of a multi-page TIFF.
                bitmapSource = decoder.Frames[0];
            }

            // Recorded before conversion, so it reflects the file rather than the converted
            // pixels; it can also change which cache ImageCache returns.
            DiskPixelFormat = bitmapSource.Format;

            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            return ImageUtilities.GetBitmap(bitmapSource);
        }

        /// <summary>
        /// Decode path for the worker and GetImage. Pixels are copied into a recycled or new
        /// bitmap, which the image cache then holds under fullPath, and a reference to that entry
        /// is returned.
        /// </summary>
        private Reference<Bitmap> LoadImageRecycleCache(string fullPath)
        {
            lock (dont_load_all_bitmaps_at_same_time)
            {
                BitmapSource bitmapSourceWindows;

                using (Stream bitmapStream =
                    new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder decoder = null;

                    // all pyramid images are disk cached, even in memory and disk is not controlled by us
                    BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;

                    switch (Path.GetExtension(fullPath).ToLower())
                    {
                        case ".png":
                            decoder = new PngBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                            break;
                        case ".tif":
                        case ".tiff":
                            decoder = new TiffBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                            break;
                        case ".bmp":
                            decoder = new BmpBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                            break;
                        case ".jpg":
                        case ".jpeg":
                            decoder = new JpegBitmapDecoder(bitmapStream, createOptions, BitmapCacheOption.OnLoad);
                            break;
                        default:
                            throw new Exception("Unknown image format.");
                    }
                    bitmapSourceWindows = decoder.Frames[0];
                }

                DiskPixelFormat = bitmapSourceWindows.Format;

                var cache = ImageCache;
                // The cache was picked just above, after DiskPixelFormat was updated from this
                // file.
                var bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSourceWindows); // new format

                // Size and GDI+ format come from the converted source, so only bitmaps of exactly
                // that shape are reused.
                var bitmapValidator = new BitmapValidator(new System.Drawing.Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight),
                    ImageUtilities.ConvertPixelFormat(bitmapSource.Format)); // not new format, unfortunately

                Bitmap bitmap;
                lock (cache)
                {
                    bitmap = cache.GetFreeItem(bitmapValidator.IsBitmapSuitable, TimeSpan.Zero);
                }

                if (bitmap == null)
                {
                    bitmap = new Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight,
                        ImageUtilities.ConvertPixelFormat(bitmapSource.Format));
                }
                    
                ImageUtilities.CopyToBitmap(bitmapSource, bitmap);

                lock (cache)
                {
                    // Uses the same move-aside-then-add steps as UpdateResultCache. The reference
                    // is taken while the lock is still held, so the new entry is present when it
                    // is read.
                    if (cache.IsCached(fullPath))
                    {
                        cache.Move(fullPath, "Deprecated_" + Guid.NewGuid().ToString());
                    }

                    cache.Add(fullPath, bitmap);

                    return cache.Get(fullPath);
                }
            }
        }

        /// <summary>
        /// Compound outputs are TileSize in Format. A matching free bitmap from the compound cache
        /// is reused; otherwise CreateImage allocates one.
        /// </summary>
        private Bitmap CreateImageRecycleCompoundCache()
        {
            var bitmapValidator = new BitmapValidator(TileSize, ImageUtilities.ConvertPixelFormat(this.Format));
            Bitmap bitmap;

            lock (compoundImageCache)
            {
                bitmap = compoundImageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable, TimeSpan.Zero);
            }

            if (bitmap == null)
            {
                bitmap = CreateImage(TileSize);
            }

            return bitmap;
        }

        /// <summary>
        /// Builds the shared palette once: entry 0 is fully transparent black and entries 1 to 255
        /// are opaque gray with R=G=B=i, so entry 128 is (255,128,128,128). A 1x1 indexed bitmap
        /// supplies the ColorPalette, since that type has no public constructor.
        /// </summary>
        protected virtual ColorPalette CreateGrayscalePalette()
        {
            if (palette == null)
            {
                using (var bmp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    palette = bmp.Palette;
                }

                // Transparent
                palette.Entries[0] = Color.FromArgb(0, 0, 0, 0);
                // Grayscale colors
                for (int i = 1; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(0xff, i, i, i);
                }
            }
            return palette;
        }

        private static int threadNameId = 0;

        #endregion

        #region Queue a load request

        /// <summary>
        /// Removing by key first leaves at most one pending request per tile, the newest one.
        /// IsBusy is set here and cleared by the worker once the queue is empty.
        /// </summary>
        public void QueueLoad(int level, int column, int row)
        {
            var renderer = CreateImageRenderer(level, column, row);
            lock (imageLoadRequestQueue)
            {
                imageLoadRequestQueue.Remove(renderer.Key);
                imageLoadRequestQueue.Add(renderer);
                IsBusy = true;
            }
        }

        /// <summary>
        /// Returns the format of the first required file whose parameters ImageUtilities can read,
        /// or the undefined format if it can read none. GetFilesRequired also refreshes the
        /// parameter snapshot on this renderer.
        /// </summary>
        protected PixelFormat GetImageFormat(int level, int column, int row)
        {
            var renderer = CreateImageRenderer(level, column, row);
            foreach (var path in renderer.GetFilesRequired())
            {
                int w, h;
                PixelFormat f;
                if (ImageUtilities.GetImageParameters(path, out w, out h, out f))
                {
                    return f;
                }
            }
            return ImageUtilities.UndefinedPixelFormat;
        }

        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

        /// <summary>
        /// ImageLoadThread passes this method to ImageUpdateNotifications as its callback. The
        /// handler list is read into a local first, so an unsubscribe between the check and the
        /// call cannot null it.
        /// </summary>
        protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
        {
            var evt = QueuedImageLoaded;
            if (evt != null)
            {
                var evtArgs = new ImageLoadedEventArgs { Image = image, Level = level, Column = column, Row = row };
                evt(this, evtArgs);
            }
        }

        public event EventHandler<ImageLoadErrorArgs> QueuedImageError;

        /// <summary>
        /// Raised from the worker's catch block with the failing tile's position.
        /// </summary>
        protected void OnQueuedImageError(Exception ex, int level, int column, int row)
        {
            var evt = QueuedImageError;
            if (evt != null)
            {
                var evtArgs = new ImageLoadErrorArgs { Exception = ex, Level = level, Column = column, Row = row };
                evt(this, evtArgs);
            }
        }

        #endregion

        #region ITileImageProvider Members

        /// <summary>
        /// Checks topmost copies first, then the compound cache (where invalid entries count when
        /// invalidOk is true), then the source files. allFilesRequiredExist becomes true as soon as
        /// any single file exists. For example, with no compound entry and PermitShadersOnUIThread
        /// false, one of two files on disk gives NotCached and neither gives DoesNotExist.
        /// </summary>
        public virtual ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true)
        {
            var renderer = CreateImageRenderer(level, column, row);

            if ( keepTopmost && level < 0 && topmostTileCache != null )
            {
                return ImageCacheState.Cached;
            }

            lock (compoundImageCache)
            {
                if (compoundImageCache.IsCached(renderer.Key) || (invalidOk && compoundImageCache.IsInvalid(renderer.Key)))
                {
                    return ImageCacheState.Cached;
                }
            }

            bool allFilesRequiredAreCached = true;
            bool allFilesRequiredExist = false;

            var filesRequired = renderer.GetFilesRequired();
            foreach (var path in filesRequired)
            {
                var cache = ImageCache;
                lock (cache)
                {
                    if (!cache.IsCached(path))
                    {
                        allFilesRequiredAreCached = false;
                    }
                }

                if (File.Exists(path))
                {
                    allFilesRequiredExist = true;
                }
            }

            // With an empty file list both flags keep their initial values, so the result is
            // Cached when shaders are permitted and DoesNotExist otherwise.
            if (PermitShadersOnUIThread && allFilesRequiredAreCached)
            {
                return ImageCacheState.Cached;
            }

            return (allFilesRequiredExist ? ImageCacheState.NotCached : ImageCacheState.DoesNotExist);
        }

        /// <summary>
        /// Returns a bitmap owned by the caller. A cached compound tile is copied while holding a
        /// lock on the bitmap. Otherwise the tile is rendered from private copies or fresh loads,
        /// and the result is not stored in any cache.
        /// </summary>
        public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
            var renderer = CreateImageRenderer(level, column, row);

            lock (compoundImageCache)
            {
                using (var bitmapReference = compoundImageCache.Get(renderer.Key))
                {
                    if (bitmapReference != null)
                    {
                        lock (bitmapReference.Resource)
                        {
                            return CopyImage(bitmapReference.Resource);
                        }
                    }
                }
            }


            // If we didn't return above, we have to build the image directly here.
            // Don't put this in the image load thread, because that code path has
            // to wait for numerous files to be loaded, even if they're load-queued.
            // If this gets called directly from Slowpoke, we only need to load the
            // one image being requested; slowpoke will dbe the one view requesting 
            // the files in the first place.
            List<Bitmap> inputBitmaps = new List<Bitmap>();       // So that we can ensure they're all disposed -- this is necessary / important because this method won't be dealing with the recycling cache
            foreach (var path in renderer.GetFilesRequired())
            {
                Bitmap bmp = null;

                var cache = ImageCache;
                lock (cache)
                {
                    using (var bitmapReference = cache.Get(path))
                    {
                        if (bitmapReference != null)
                        {
                            lock (bitmapReference.Resource)
                            {
                                bmp = CopyImage(bitmapReference.Resource);
                            }
                        }
                    }
                }

                if (bmp == null)
                {
                    if (File.Exists(path))
                    {
                        bmp = LoadImage(path);
                    }
                    else
                    {
                        // A missing file yields a blank TileSize bitmap, 8-bit indexed or 32-bit
                        // ARGB according to DiskPixelFormat.
                        bmp = CreateChannelImage(TileSize);
                    }
                }

                inputBitmaps.Add(bmp);
            }

            // This path always renders into 32bpp ARGB, whereas the recycled path uses Format.
            var compoundBitmap = new Bitmap(TileSize.Width, TileSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            renderer.RenderCompoundImage(inputBitmaps, compoundBitmap);

            foreach (var inputBitmap in inputBitmaps)
            {
                inputBitmap.Dispose();
            }

            return compoundBitmap;
        }

        /// <summary>
        /// Returns a cache reference. It tries the topmost copies for negative levels first, then
        /// the compound cache, and finally renders synchronously on the calling thread and stores
        /// the result before returning it.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true)
        {
            var renderer = CreateImageRenderer(level, column, row);

            if (keepTopmost && level < 0)
            {
                lock (topTileCacheLock)
                {
                    if (topmostTileCache != null)
                        return topmostTileCache[level].AddReference();
                }
            }

            // check if the image is cached but no longer key... if so, queue a new load request that 
            // will be fulfilled once the image gets loaded.
            bool queueRefresh = false;
            Reference<Bitmap> existingLoadedImage;
            lock (compoundImageCache)
            {
                // An invalid tile is either returned as is and re-rendered in the background
                // (invalidOk), or removed so that the code below renders it now.
                if (compoundImageCache.IsInvalid(renderer.Key))
                {
                    if (invalidOk)
                        queueRefresh = true;
                    else
                        compoundImageCache.Remove(renderer.Key);
                }

                existingLoadedImage = compoundImageCache.Get(renderer.Key);
            }

            // Queued after the compound lock is released; QueueLoad takes only the queue lock.
            if (queueRefresh)
                QueueLoad(level, column, row);

            if (existingLoadedImage != null)
                return existingLoadedImage;

            // Do the rendering directly; this will block the UI thread until it's done, but
            // that seems better than showing a checkered image.
            // Don't put this in the image load thread, because that code path has
            // to wait for numerous files to be loaded, even if they're load-queued.
            // If this gets called directly from Slowpoke, we only need to load the
            // one image being requested; slowpoke will dbe the one view requesting 
            // the files in the first place.
            Reference<Bitmap>[] imgReferences = null;
            try
            {
                bool allLoaded;
                IList<string> filesRequired;
                // Null notifications, so this path has nothing to flush before loading files.
                LoadFilesForRenderer(renderer, out filesRequired, out imgReferences, out allLoaded, null);

                Bitmap compoundBitmap = CreateImageRecycleCompoundCache();
                renderer.RenderCompoundImage(imgReferences.Select(r => r.Resource).ToList(), compoundBitmap);
                // Holding the compound lock while storing and reading means no other thread can
                // replace or remove the entry in between. UpdateResultCache takes this lock again,
                // which Monitor allows.
                lock (compoundImageCache)
                {
                    UpdateResultCache(renderer, compoundBitmap, filesRequired);

                    // Negative levels never enter the compound cache, so they are answered from
                    // the topmost copies just rebuilt.
                    if (keepTopmost && level < 0)
                    {
                        lock (topTileCacheLock)
                        {
                            if (topmostTileCache != null)
                                return topmostTileCache[level].AddReference();
                        }
                    }

                    return compoundImageCache.Get(renderer.Key);
                }
            }
            finally // ensure that all intermediate content is disposed
            {
                if (imgReferences != null)
                    foreach (var r in imgReferences)
                    {
                        r?.Dispose();
                    }
            }
        }

        /// <summary>
        /// Blank source for a file that does not exist, matched to the depth of files seen so far:
        /// 8-bit indexed with the grayscale palette for Gray8 or Indexed8, 32bpp ARGB otherwise.
        /// </summary>
        private Bitmap CreateChannelImage(Size size)
        {
            Bitmap channelBitmap;
            if (DiskPixelFormat == PixelFormats.Gray8 || DiskPixelFormat == PixelFormats.Indexed8)
            {
                channelBitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                channelBitmap.Palette = CreateGrayscalePalette();
            }
            else
            {
                channelBitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
            return channelBitmap;
        }

        /// <summary>
        /// Cached counterpart of CreateChannelImage. It reuses and clears a free bitmap of TileSize
        /// in the chosen format, and stores it under fullPath so that later lookups find it in the
        /// cache without checking the disk.
        /// </summary>
        private Reference<Bitmap> CreateChannelImageRecycleCache(string fullPath)
        {
            System.Drawing.Imaging.PixelFormat format;
            if (DiskPixelFormat == PixelFormats.Gray8 || DiskPixelFormat == PixelFormats.Indexed8)
            {
                format = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            }
            else
            {
                format = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            }

            var bitmapValidator = new BitmapValidator(TileSize, format);

            var cache = ImageCache;
            Bitmap bitmap;

            lock (cache)
            {
                bitmap = cache.GetFreeItem(bitmapValidator.IsBitmapSuitable);
            }

            if (bitmap != null)
            {
                ClearImage(bitmap);
            }
            else
            {
                bitmap = CreateChannelImage(TileSize);
            }

            lock (cache)
            {
                if (cache.IsCached(fullPath))
                {
                    cache.Move(fullPath, "Deprecated_" + Guid.NewGuid().ToString());
                }

                cache.Add(fullPath, bitmap);

                return cache.Get(fullPath);
            }
        }

        #endregion

        #region Creation utility methods

        /// <summary>
        /// Utility function that creates a bitmap with the proper format (bit depth and palette) for this
        /// image provider type. Note that source and destination bitmaps must actually have the same
        /// pixel format, rather than a compatible one, for FastImageIO copies to work, and various
        /// imaging operations in FastImageIO will fail on unknown bitmap types.
        /// </summary>
        public virtual Bitmap CreateImage(Size size)
        {
            return new Bitmap(size.Width, size.Height,
                ImageUtilities.ConvertPixelFormat(Format));
        }

        public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            throw new NotSupportedException("ComputedTileImageProvider cannot draw images to pyramid.");
        }

        /// <summary>
        /// Only Gray8 sources are converted; every other format is returned unchanged.
        /// </summary>
        protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format == PixelFormats.Gray8)
            {
                // Attention! For PixelFormats.Indexed8-PixelFormats.Gray8 conversions PBGRA32 and
                // BGRA32 will encounter unsolvable problems. Only Gray32Float is working.
                // So, sadly, if you're thinking about using any other conversions, you might
                // as well not-do-that... at least not with this code. :/
                return ImageUtilities.ConvertToGrayscale(sourceImage);
            }
            return sourceImage;
        }

        /// <summary>
        /// Shared by every instance and built lazily by CreateGrayscalePalette.
        /// </summary>
        private static ColorPalette palette;

        #endregion

        #region Delete the images in this pyramid from cache

        /// <summary>
        /// Same as DeleteCache; no file on disk is touched.
        /// </summary>
        public void DeleteAll()
        {
            DeleteCache();
        }

        /// <summary>
        /// Removes this provider's entries from all three caches: compound keys matched by renderer
        /// prefix, and source keys that start with FileSystemLocation.
        /// </summary>
        public void DeleteCache()
        {
            DeleteCompoundCache();

            lock (imageCache8b)
            {
                // Keys are collected first and removed afterwards, so the key collection is not
                // changed while it is being enumerated.
                var keysToRemove = new List<string>();
                foreach (var key in imageCache8b.Keys)
                {
                    if (key.StartsWith(FileSystemLocation))
                    {
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    imageCache8b.Remove(key);
                }
            }

            lock (imageCache32b)
            {
                var keysToRemove = new List<string>();
                foreach (var key in imageCache32b.Keys)
                {
                    if (key.StartsWith(FileSystemLocation))
                    {
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    imageCache32b.Remove(key);
                }
            }
        }

        private void DeleteCompoundCache()
        {
            if (topmostTileCache != null)
            {
                DisposeTopMostCache();
            }

            lock (compoundImageCache)
            {
                var keyPrefix = ImageRenderer.KeyPrefixFor(this);

                var keysToRemove = new List<string>();
                foreach (var key in compoundImageCache.Keys)
                {
                    if (key.StartsWith(keyPrefix))
                    {
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    compoundImageCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Marks every compound tile of this provider as invalid rather than removing it, so
        /// GetImage with invalidOk can still return these tiles. When topmost copies exist, tile
        /// (0,0,0) is queued so that the copies get rebuilt.
        /// </summary>
        protected void InvalidateCompoundCache()
        {
            lock (compoundImageCache)
            {
                var keyPrefix = ImageRenderer.KeyPrefixFor(this);

                foreach (var key in compoundImageCache.Keys)
                {
                    if (key.StartsWith(keyPrefix))
                    {
                        compoundImageCache.Invalidate(key);
                    }
                }
            }

            if (keepTopmost && topmostTileCache != null)
            {
                QueueLoad(0, 0, 0);
            }
        }

        #endregion

        #region Functions specific to FilePathTileImageProvider that have no meaning in our context

        /// <summary>
        /// These ITileImageProvider operations throw NotSupportedException, because tiles here are
        /// computed from other images and are not kept as files.
        /// </summary>
        public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
            // Could actually be implemented if desired. Source image would have to have all the images required.
            throw new NotSupportedException("ComputedTileImageProvider cannot save anything on disk.");
        }

        public void DeleteImage(int level, int column, int row)
        {
            throw new NotSupportedException("ComputedTileImageProvider cannot delete anything from disk.");
        }

        public virtual bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            throw new NotSupportedException(
                "ComputedTileImageProvider does not store any files on disk and cannot move any images");
        }

        public virtual void ImageChanged(int level, int column, int row)
        {
            throw new NotSupportedException(
                "ComputedTileImageProvider does not store any files on disk and should not have any images changed after they're created");
        }

        public string FilePathTemplate
        {
            get
            {
                throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk");
            }
        }

        #endregion

        #region Format & common multi-image code

        /// <summary>
        /// Pixel format of compound tiles. CreateImage, the compound-cache validator and
        /// PixelsToScaledBitmapSource all follow it, so an override changes all three together.
        /// </summary>
        public virtual PixelFormat Format {
            get {
                return PixelFormats.Bgra32;
            }
        }

        #endregion


        #region Pre Process Parameters

        private IPreprocessParameters preprocessParameters;
        protected int preprocessParametersVersion;


        /// <summary>
        /// Assigning an object that is not Equal to the current one moves the PropertyChanged
        /// subscription to it, bumps the version and invalidates the compound cache through
        /// ApplyNewPreprocessParameters. Assigning an equal object does nothing.
        /// </summary>
        public IPreprocessParameters PreprocessParameters
        {
            get { return preprocessParameters; }
            set
            {
                if (!Equals(preprocessParameters, value))
                {
                    // Remove the property changed handler from the previous parameters
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;
                    }

                    // The version bump is what lets renders still in progress detect the change in
                    // UpdateResultCache.
                    lock (compoundImageCache)
                    {
                        preprocessParameters = value;
                        preprocessParametersVersion++;
                    }


                    // Add the property changed handler to the new parameters
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged += PreprocessParameters_PropertyChanged;
                    }

                    ApplyNewPreprocessParameters();
                }
            }
        }

        /// <summary>
        /// Any property change on the current parameters invalidates the compound cache, without
        /// bumping the version.
        /// </summary>
        private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyNewPreprocessParameters();
        }

        /// <summary>
        /// Overridable hook run after every parameter change; the base implementation invalidates
        /// this provider's compound tiles.
        /// </summary>
        protected virtual void ApplyNewPreprocessParameters()
        {
            InvalidateCompoundCache();
        }

        #endregion

        #region IBusy Members

        public event EventHandler<EventArgs<bool>> IsBusyChanged;

        private bool isBusy;
        private Object isBusyLock = new Object();

        /// <summary>
        /// Set by QueueLoad and by the worker. The lock makes the check-and-set atomic, and
        /// IsBusyChanged is raised while the lock is still held, on the thread that changed the
        /// value.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (isBusyLock)
                {
                    return isBusy;
                }
            }
            private set
            {
                lock (isBusyLock)
                {
                    if (isBusy != value)
                    {
                        isBusy = value;
                        OnIsBusyChanged();
                    }
                }
            }
        }

        private void OnIsBusyChanged()
        {
            IsBusyChanged?.Invoke(this, new EventArgs<bool>(IsBusy));
        }

        #endregion

        #region Cleanup code

        #region IDisposable Members 

#region WriteableBitmap Operations

        /// <summary>
        /// Reusable buffers for PixelsToScaledBitmapSource. A WPF bitmap belongs to the thread that
        /// created it, which is why CheckAccess decides whether one can be reused.
        /// </summary>
        private WriteableBitmap bitmapSourceBuffer;
        private WriteableBitmap transformedBitmapBuffer;
        private FormatConvertedBitmap formatBitmapBuffer;

        /// <summary>
        /// Copies raw pixels into a reusable WriteableBitmap, creating a new one on first use or
        /// when called from another thread. A reused buffer must match width, height and format
        /// exactly, or ArgumentException is thrown. The palette is applied only when the buffer is
        /// created.
        /// </summary>
        private WriteableBitmap PixelsToBitmapSource(int pixelWidth, int pixelHeight, PixelFormat pixelFormat,
            IntPtr buffer, int bufferSize, int stride, ColorPalette palette)
        {
            if (bitmapSourceBuffer == null || !bitmapSourceBuffer.CheckAccess())
            {
                transformedBitmapBuffer = null;
                bitmapSourceBuffer = new WriteableBitmap(pixelWidth, pixelHeight, 96.0, 96.0,
                    pixelFormat, ImageUtilities.ConvertPalette(palette));
            }
            else
            {
                if (bitmapSourceBuffer.PixelWidth != pixelWidth || bitmapSourceBuffer.PixelHeight != pixelHeight ||
                    bitmapSourceBuffer.Format != pixelFormat)
                {
                    throw new ArgumentException("Buffer parameters changed.");
                }
            }

            // The same object is returned on each call from this thread, so its content changes
            // with the next call.
            bitmapSourceBuffer.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);
            return bitmapSourceBuffer;
        }

        /// <summary>
        /// Override point for the shrink step; the base implementation passes fastShrink as false.
        /// </summary>
        protected virtual WriteableBitmap VirtualBilinearShrinkHalfSize(WriteableBitmap bitmapSource)
        {
            bool fastShrink = false;
            return WriteableBitmapUtil.BilinearShrinkHalfSize(bitmapSource, fastShrink);
        }

        /// <summary>
        /// Turns a raw pixel buffer into a BitmapSource in Format. It writes into the reusable
        /// buffer, shrinks the result with VirtualBilinearShrinkHalfSize, then wraps it in a format
        /// converter if the shrunk format differs.
        /// </summary>
        public BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride,
            ColorPalette palette)
        {
            var origBmp = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize,
                stride, palette);

            transformedBitmapBuffer = VirtualBilinearShrinkHalfSize(origBmp);

            

            // A converter this thread can access ignores property changes after initialization,
            // so it is dropped and a new one is built for the newest shrunk image when needed.
            if (formatBitmapBuffer != null && formatBitmapBuffer.CheckAccess())
            {
                formatBitmapBuffer = null;
            }

            // After the step above, formatBitmapBuffer is either null or not accessible from this
            // thread, so any call that needs conversion builds a new converter. When the formats
            // already match, the shrunk bitmap is returned directly.
            if (transformedBitmapBuffer.Format != Format)
            {
                if (formatBitmapBuffer == null || !formatBitmapBuffer.CheckAccess())
                {
                    formatBitmapBuffer = new FormatConvertedBitmap();

                    formatBitmapBuffer.BeginInit();

                    formatBitmapBuffer.Source = transformedBitmapBuffer;
                    formatBitmapBuffer.DestinationFormat = Format;
                    formatBitmapBuffer.DestinationPalette = ImageUtilities.ConvertPalette(palette);

                    formatBitmapBuffer.EndInit();
                }

                return formatBitmapBuffer;
            }
            else
            {
                return transformedBitmapBuffer;
            }
        }

        #endregion


        /// <summary>
        /// On the finalizer path only the disposed flag is set; managed cleanup runs only through
        /// Dispose().
        /// </summary>
        ~ComputedTileImageProvider()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Runs once. Managed cleanup unsubscribes from the parameters, frees the topmost copies,
        /// signals the worker to quit and then clears this provider's cache entries. The worker is
        /// signalled but not joined, so it can still be handling an item while the caches are
        /// cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (preprocessParameters != null)
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;

                    DisposeTopMostCache();

                    if (quitWorkerThreads != null)
                    {
                        quitWorkerThreads.Set();
                    }

                    DeleteCache();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Disposes every shared copy and sets the dictionary to null under topTileCacheLock;
        /// CheckImage and GetImage treat null as having no topmost copies.
        /// </summary>
        protected void DisposeTopMostCache()
        {
            lock (topTileCacheLock)
            {
                if (topmostTileCache != null)
                {
                    foreach (var item in topmostTileCache)
                    {
                        item.Value?.Dispose();
                    }
                    topmostTileCache.Clear();
                    topmostTileCache = null;
                }
            }
        }

        #endregion

        #endregion

        #region Class BitmapValidator

        /// <summary>
        /// Predicate for GetFreeItem: a recycled bitmap qualifies only with exactly the same width,
        /// height and GDI+ pixel format. For example, a 256x256 Format8bppIndexed request rejects a
        /// 256x256 Format32bppArgb bitmap.
        /// </summary>
        private class BitmapValidator
        {
            private System.Drawing.Size size;
            private System.Drawing.Imaging.PixelFormat pixelFormat;

            public BitmapValidator(Bitmap fileBitmap)
            {
                size = fileBitmap.Size;
                pixelFormat = fileBitmap.PixelFormat;
            }

            public BitmapValidator(System.Drawing.Size size, System.Drawing.Imaging.PixelFormat pixelFormat)
            {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            public bool IsBitmapSuitable(Bitmap bitmap)
            {
                return ((bitmap.Width == size.Width) && (bitmap.Height == size.Height) &&
                        (bitmap.PixelFormat == pixelFormat));
            }
        }

        #endregion
    }
}
