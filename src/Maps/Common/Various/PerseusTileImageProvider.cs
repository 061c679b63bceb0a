/*
 * Serves tile images of an image pyramid stored as files under a root directory, using the full
 * file path built from a template with level, column and row as the key. Reads go through a shared
 * bitmap cache that hands out disposable Reference<Bitmap> handles. On a miss, a tile is decoded
 * from disk or, if no file exists, made as a blank tile, and a free cached bitmap of matching size
 * and format is reused when one is available. A background thread takes load requests from a queue
 * keyed by path, raises loaded or error events, requeues failed loads, and keeps IsBusy in step
 * with the queue. Save, delete, move and invalidate calls keep the cache entry and the file
 * consistent under a lock on the cache, and the level 0 tile can be pinned by holding an extra
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Common.Cache;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using Maps.Common.Properties;
using Maps.Common.Pyramid;
using Maps.Common.Utils;


namespace Maps.Common.Various
{
	public class PerseusTileImageProvider : ITileImageProvider, IBusy, IDisposable
    {
        private readonly String fileSystemLocation;
        /// <summary>
        /// Pending background loads keyed by full file path. Locking on this object guards every
        /// push, removal and IsBusy update, and the worker thread waits on its QueueNotEmpty
        /// handle.
        /// </summary>
        private Queue<string, ImageLoadRequest> imageLoadRequestQueue;
        /// <summary>
        /// Set by Dispose. The worker thread watches it in its WaitAny call and polls it after each
        /// request it handles.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;
        private Thread imageLoadThread;
        /// <summary>
        /// True only when the constructor that takes cacheSize built the cache, so Dispose disposes
        /// only a cache this instance created.
        /// </summary>
        private readonly bool privateCache;
        /// <summary>
        /// In-memory pixel format shared by all bitmaps this provider creates or caches. Loaded and
        /// drawn images are converted to it.
        /// </summary>
        PixelFormat format = PixelFormats.Bgra32;
        /// <summary>
        /// Pixel format used for files written by SaveImage. It is read from the level 0 file at
        /// startup, or taken from the first saved image if it is still undefined.
        /// </summary>
        private PixelFormat diskFormat;
        private readonly PerseusBitmapCache imageCache;
        private bool keepTopmost;
        /// <summary>
        /// Format for a throwaway key. An existing entry under a path is moved to a key built from
        /// a new GUID before a new bitmap is added under that path.
        /// </summary>
        private const string deletedSuffix = "Deprecated_{0}";
        /// <summary>
        /// Extra reference on the level 0 tile, held only when keepTopmost is set. It is disposed
        /// before being replaced, and when that tile is deleted or moved or the cache is cleared.
        /// </summary>
        private Reference<Bitmap> topmostImageReference;
        /// <summary>
        /// Static counter that gives each provider's worker thread its own name suffix.
        /// </summary>
        private static int threadNameId;
        IPreprocessParameters preprocessParameters;
        TiffCompressOption tiffCompression = TiffCompressOption.None;

        /// <summary>
        /// One queued load. Key is the full file path, which QueueLoad and the retry path use to
        /// avoid queuing the same tile twice.
        /// </summary>
        private class ImageLoadRequest : Queue<string, ImageLoadRequest>.IQueueItem
        {
            public ImageLoadRequest()
            {
                // The worker decrements the count after comparing it with zero, so the values 3, 2
                // and 1 each allow a requeue. That gives at most four attempts before failures
                // stop being retried.
                RetryCount = 3;
            }

            public string Key { get; set; }
            public bool InProgress { get; set; }
            public int Level { get; set; }
            public int Row { get; set; }
            public int Column { get; set; }
            public int RetryCount { get; set; }
        }

        /// <summary>
        /// Predicate for picking a free cached bitmap to reuse: width, height and GDI+ pixel format
        /// must all match exactly.
        /// </summary>
        private class BitmapValidator
        {
            Size size;
            System.Drawing.Imaging.PixelFormat pixelFormat;

            public BitmapValidator(Bitmap fileBitmap)
            {
                size = fileBitmap.Size;
                pixelFormat = fileBitmap.PixelFormat;
            }

            public BitmapValidator(Size size, System.Drawing.Imaging.PixelFormat pixelFormat)
            {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            public bool IsBitmapSuitable(Bitmap bitmap)
            {
                return bitmap.Width == size.Width && bitmap.Height == size.Height && bitmap.PixelFormat == pixelFormat;
            }
        }

		/// <summary>
		/// Size of tiles in the pyramid.
		/// </summary>
		public Size TileSize { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fileSystemLocation">First part of the path to the tag file on the file system.</param>
		/// <param name="tileSize">Size of tiles in the pyramid.</param>
		/// <param name="filePathTemplate">Template including netted level row and column numbers. Last part of path.</param>
		/// <param name="keepTopmost">Should the tile for 0-0-0 always be kept in memory?</param>
		public PerseusTileImageProvider(String fileSystemLocation, Size tileSize, String filePathTemplate, bool keepTopmost = false)
            : this(fileSystemLocation, tileSize, filePathTemplate, 100L * 1024L*1024L, keepTopmost)
        {}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fileSystemLocation">First part of the path to the tag file on the file system.</param>
		/// <param name="tileSize">Size of tiles in the pyramid.</param>
		/// <param name="filePathTemplate">Template including netted level row and column numbers. Last part of path.</param>
		/// <param name="cacheSize">Size of the cache used.</param>
		/// <param name="keepTopmost">Should the tile for 0-0-0 always be kept in memory?</param>
		public PerseusTileImageProvider(String fileSystemLocation, Size tileSize, String filePathTemplate, long cacheSize, bool keepTopmost = false)
            : this(fileSystemLocation, tileSize, filePathTemplate, new PerseusBitmapCache(cacheSize), keepTopmost)
        {
            // Runs after the chained constructor has finished, so Initialize and the worker thread
            // have already started by the time the cache is marked as owned.
            privateCache = true;
        }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fileSystemLocation">First part of the path to the tag file on the file system.</param>
		/// <param name="tileSize">Size of tiles in the pyramid.</param>
		/// <param name="filePathTemplate">Template including netted level row and column numbers. Last part of path.</param>
		/// <param name="cache">Cache to keep tiles.</param>
		/// <param name="keepTopmost">Should the tile for 0-0-0 always be kept in memory?</param>
		public PerseusTileImageProvider(String fileSystemLocation, Size tileSize, String filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
        {
            imageCache = cache;
            this.fileSystemLocation = fileSystemLocation;
            this.keepTopmost = keepTopmost;
            TileSize = tileSize;
            FilePathTemplate = filePathTemplate;
            // Starts as undefined. Initialize overwrites it from the level 0 file when that file
            // can be read.
            diskFormat = ImageUtilities.UndefinedPixelFormat;
            // Must come after the path fields are set, because Initialize builds the level 0 file
            // name from them.
            Initialize();
        }

        private void Initialize()
        {
            quitWorkerThreads = new ManualResetEvent(false);
            int nameId = threadNameId;
            threadNameId++;
			// The queue must exist before the thread starts, because the thread immediately waits
			// on its QueueNotEmpty handle.
			imageLoadRequestQueue = new Queue<string, ImageLoadRequest>();
            imageLoadThread = new Thread(ImageLoadThread)
            {
                Name = "PerseusTileImageProvider_Pyramid_ImageLoadThread" + nameId,
                IsBackground = true
            };
            imageLoadThread.Start();
			// Reads only the header parameters of the 0-0-0 file. A missing or unreadable file
			// leaves the format undefined, and the first SaveImage then sets it.
			DiskPixelFormat = GetImageFormat(0, 0, 0);
            string tiffCompressOption = System.Configuration.ConfigurationManager.AppSettings["TiffCompressOption"];

            if(!string.IsNullOrEmpty(tiffCompressOption))
            {
                try
                {
                    // Parsed case-insensitively, so "lzw" selects TiffCompressOption.Lzw. A name
                    // that fails to parse makes the constructor throw, with the parse error as the
                    // inner exception.
                    tiffCompression = (TiffCompressOption) Enum.Parse(typeof (TiffCompressOption), tiffCompressOption, true);
                }
                catch (Exception ex)
                {
                    throw new Exception(
                        string.Format("Incorrect tiff compression option '{0}' used in the application .config file.",
                                      tiffCompressOption), ex);
                }
            }

            if(keepTopmost)
            {
                // Queues the level 0 tile so the worker loads it and pins it through
                // topmostImageReference.
                QueueLoad(0, 0, 0);
            }
        }

		/// <summary>
		/// Replaces the {l}, {c} and {r} tokens, then joins the result to the root. For example,
		/// template "{l}/{r}_{c}.png" with level 2, column 5 and row 3 becomes "2/3_5.png" under
		/// fileSystemLocation.
		/// </summary>
		public static String GenerateFilename(String fileSystemLocation, String filepathTemplate, int level, int column, int row)
        {
            String filepath = filepathTemplate;
            filepath = filepath.Replace("{l}", level.ToString());
            filepath = filepath.Replace("{c}", column.ToString());
            filepath = filepath.Replace("{r}", row.ToString());
            filepath = Path.Combine(fileSystemLocation, filepath);
            return filepath;
        }

		private String GenerateFilename(int level, int column, int row)
        {
            return PerseusTileImageProvider.GenerateFilename(fileSystemLocation, FilePathTemplate, level, column, row);
        }

        /// <summary>
        /// Returns the GDI+ pixel format from the file header, or PixelFormat.Undefined when the
        /// parameters cannot be read.
        /// </summary>
        public static System.Drawing.Imaging.PixelFormat GetImageFormat(String fileSystemLocation, String filepathTemplate, int level, int column, int row)
        {
            String filepath = GenerateFilename(fileSystemLocation, filepathTemplate, level, column, row);
            int width;
            int height;
            System.Drawing.Imaging.PixelFormat pixelFormat;
            if(ImageUtilities.GetImageParameters(filepath, out width, out height, out pixelFormat))
            {
                return pixelFormat;
            }
            return System.Drawing.Imaging.PixelFormat.Undefined;
        }

		/// <summary>
		/// WPF counterpart of the static overload. It returns ImageUtilities.UndefinedPixelFormat
		/// on failure, which ConvertSavedImageToDiskFormat tests for.
		/// </summary>
		private PixelFormat GetImageFormat(int level, int column, int row)
        {
            String filepath = GenerateFilename(level, column, row);
            int width;
            int height;
            PixelFormat pixelFormat;
            if (ImageUtilities.GetImageParameters(filepath, out width, out height, out pixelFormat))
            {
                return pixelFormat;
            }
            return ImageUtilities.UndefinedPixelFormat;
        }

		/// <summary>
		/// Overridable hooks around FastImageIO. CreateImageRecycleCache clears reused bitmaps
		/// through ClearImage, and GetImageCopy copies cached bitmaps through CopyImage.
		/// </summary>
		protected virtual void ClearImage(Bitmap image)
		{
			FastImageIO.ClearImage(image);
		}

		protected virtual Bitmap CopyImage(Bitmap srcImage)
		{
			return FastImageIO.CopyImage(srcImage);
		}

		protected virtual Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
		{
			return FastImageIO.CopyImage(srcImage, destImage);
		}

		/// <summary>
		/// Decodes a file into a new Bitmap in Format that is not put in the cache. GetImageCopy
		/// uses it to hand the caller a bitmap it owns.
		/// </summary>
		private Bitmap LoadImage(String fullPath)
		{
			BitmapSource source;
			using(Stream imageFileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				BitmapDecoder decoder = null;
				// PreservePixelFormat keeps the file's own format, so
				// ConvertLoadedImageToOwnFormat alone decides whether a conversion happens.
				var options = BitmapCreateOptions.PreservePixelFormat;

				// The decoder is chosen from the extension, case-insensitively. OnLoad decodes all
				// pixels before the stream is closed at the end of the using block.
				switch (Path.GetExtension(fullPath).ToLower())
				{
					case ".png": decoder = new PngBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					case ".tif":
					case ".tiff": decoder = new TiffBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					case ".bmp": decoder = new BmpBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					case ".jpg":
					case ".jpeg":decoder = new JpegBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					// Any other extension, for example ".gif", throws before anything is decoded.
					default: throw new Exception("Unknown image format.");
				}
				source = decoder.Frames[0];
			}
			source = ConvertLoadedImageToOwnFormat(source);
			return ImageUtilities.GetBitmap(source);
		}

		/// <summary>
		/// Decodes the file, fills a reused or new bitmap, stores it under the path and returns a
		/// new reference to it. The caller must dispose that reference.
		/// </summary>
		private Reference<Bitmap> LoadImageRecycleCache(String fullPath, Boolean keepAsTopmost)
		{
			BitmapSource source;
			using(Stream imageFileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				BitmapDecoder decoder = null;
				var options = BitmapCreateOptions.PreservePixelFormat;

				switch (Path.GetExtension(fullPath).ToLower())
				{
					case ".png": decoder = new PngBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					case ".tif":
					case ".tiff": decoder = new TiffBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					case ".bmp": decoder = new BmpBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					case ".jpg":
					case ".jpeg":decoder = new JpegBitmapDecoder(imageFileStream, options, BitmapCacheOption.OnLoad); break;
					default: throw new Exception("Unknown image format.");
				}
				source = decoder.Frames[0];
			}
			source = ConvertLoadedImageToOwnFormat(source);

			// Built from the decoded size rather than TileSize, so a file of another size only
			// reuses a free bitmap of exactly that size.
			BitmapValidator validator = new BitmapValidator(
				new Size(source.PixelWidth, source.PixelHeight), 
				ImageUtilities.ConvertPixelFormat(Format));
			Bitmap bitmap;
			lock(imageCache)
			{
				// Passes a zero wait, unlike CreateImageRecycleCache, which uses GetFreeItem's
				// default.
				bitmap = imageCache.GetFreeItem(validator.IsBitmapSuitable, TimeSpan.Zero);
			}
			if(bitmap == null)
			{
				bitmap = CreateImage(new Size(source.PixelWidth, source.PixelHeight));
			}
			// The pixel copy runs outside the cache lock. The bitmap is not yet in the cache, so
			// no other thread can reach it.
			ImageUtilities.CopyToBitmap(source, bitmap);
			lock(imageCache)
			{
				// A previous entry for this path is moved to a unique throwaway key so that Add
				// can store the new bitmap under the path.
				if(imageCache.IsCached(fullPath))
				{
					imageCache.Move(fullPath, String.Format(deletedSuffix, Guid.NewGuid().ToString()));
				}
				Boolean added = imageCache.Add(fullPath, bitmap);
				if(keepAsTopmost)
				{
					// Only one pin is kept: the old pinned reference is released before a
					// reference to the new bitmap is taken.
					if(topmostImageReference != null)
					{
						topmostImageReference.Dispose();
						topmostImageReference = null;
					}
					topmostImageReference = imageCache.Get(fullPath);
				}
				// This reference is separate from the pin. The worker thread and GetImage callers
				// dispose it.
				return imageCache.Get(fullPath);
			}
		}

		/// <summary>
		/// Provides a blank TileSize tile for a path with no file. It goes through the same
		/// reuse-then-add steps as LoadImageRecycleCache.
		/// </summary>
		private Reference<Bitmap> CreateImageRecycleCache(String key)
		{
			BitmapValidator validator = new BitmapValidator(
				TileSize,
				ImageUtilities.ConvertPixelFormat(Format));
			Bitmap bitmap;

			lock(imageCache)
			{
				bitmap = imageCache.GetFreeItem(validator.IsBitmapSuitable);
			}

			if(bitmap != null)
			{
				// A reused bitmap still holds another tile's pixels, so it is cleared first. A
				// bitmap from CreateTileImage is used as created.
				ClearImage(bitmap);
			}
			else
			{
				bitmap = CreateTileImage();
			}

			lock(imageCache)
			{
				if(imageCache.IsCached(key))
				{
					imageCache.Move(key, String.Format(deletedSuffix, Guid.NewGuid().ToString()));
				}
				Boolean added = imageCache.Add(key, bitmap);
				return imageCache.Get(key);
			}
		}

		/// <summary>
		/// Does nothing if a request for the same path is already queued, and IsBusy stays as it is
		/// in that case.
		/// </summary>
		public void QueueLoad(int level, int column, int row)
        {
			String fullPath = GenerateFilename(level, column, row);
			ImageLoadRequest request = new ImageLoadRequest() { Key = fullPath, Level = level, Column = column, Row = row };
            lock(imageLoadRequestQueue)
            {
                ImageLoadRequest loadedRequest = imageLoadRequestQueue.Get(request.Key);
                if (loadedRequest == null)
				{
                    imageLoadRequestQueue.Push(request);
                    // Set inside the queue lock, so it cannot interleave with the worker's recount
                    // of the queue in its finally block.
                    IsBusy = true;
                }
            }
        }

		public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;
		/// <summary>
		/// Runs on the worker thread. The handler gets the Bitmap while the worker still holds its
		/// reference, and that reference is disposed as soon as the handlers return.
		/// </summary>
		protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
        {
			EventHandler<ImageLoadedEventArgs> imageLoaded = QueuedImageLoaded;
            if (imageLoaded != null)
            {
				ImageLoadedEventArgs args = new ImageLoadedEventArgs { Image = image, Level = level, Column = column, Row = row };
                imageLoaded(this, args);
            }
        }

		public event EventHandler<ImageLoadErrorArgs> QueuedImageError;
		/// <summary>
		/// Raised after every failed attempt, including attempts that have just been requeued for
		/// another try.
		/// </summary>
		protected void OnQueuedImageError(Exception ex, int level, int column, int row)
        {
			EventHandler<ImageLoadErrorArgs> imageLoaded = QueuedImageError;
            if (imageLoaded != null)
            {
				ImageLoadErrorArgs args = new ImageLoadErrorArgs { Exception = ex, Level = level, Column = column, Row = row };
                imageLoaded(this, args);
            }
        }

		private void ImageLoadThread()
		{
		    bool quit = false;
		    while (!quit)
		    {
		        // WaitAny reports the lowest signaled index, so a quit request wins over a
		        // non-empty queue.
		        int i = WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty });
		        switch (i)
		        {
		            case 0:
		                quit = true;
		                break;
		            case 1:
					    while(true)
					    {
					        ImageLoadRequest request;
						    lock(imageLoadRequestQueue)
						    {
						        // The request is taken and removed under the lock, but decoding
						        // happens outside it, so QueueLoad callers are not blocked during
						        // disk I/O.
						        request = imageLoadRequestQueue.GetLast();
						        if (request != null)
						        {
						            imageLoadRequestQueue.Remove(request);
						            request.InProgress  = true;
						        }
						    }

						    if (request != null)
						    {
						        try
						        {
						            // Only a level 0 tile is pinned, and only when the provider
						            // was built with keepTopmost.
						            Boolean keepTopmost = this.keepTopmost && request.Level == 0;
						            using (Reference<Bitmap> image = LoadImageRecycleCache(request.Key, keepTopmost))
						            {
						                OnQueuedImageLoaded(image.Resource, request.Level, request.Column, request.Row);
						            }
						        }
						        catch (Exception ex)
						        {
						            // Post-decrement: a request that starts at 3 is requeued after
						            // its first three failures and dropped after the fourth.
						            if (request.RetryCount-- > 0)
						            {
						                lock (imageLoadRequestQueue)
						                {
						                    // Requeues the request only if no request for the same
						                    // path was queued while this one was being loaded.
						                    if (imageLoadRequestQueue.Get(request.Key) == null)
						                    {
						                        imageLoadRequestQueue.Push(request);
						                    }
						                }
						            }
						            OnQueuedImageError(ex, request.Level, request.Column, request.Row);
						        }
						        finally
						        {
						            lock (imageLoadRequestQueue)
						            {
						                // Recomputed after every request. A requeued retry has
						                // already been pushed by this point, so IsBusy stays true
						                // for it.
						                IsBusy = imageLoadRequestQueue.Count > 0;
						            }
						        }
						    }

						    // We check if there is an immediate quit
						    quit = quitWorkerThreads.WaitOne(0);
						    // If there is a quit and a valid request, we stop
						    // processing - no need to drain the queue. If no quit,
						    // nor valid request, we break to wait for the next queue
						    // item. If the request is valid but no quit, we continue
						    // to pickup the next item and process that.
						    if (request != null)
						    {
						        if (quit)
						        {
						            break;
						        }
						        else
						        {
						            continue;
						        }
						    }
						    else
						    {
						        break;
						    }
					    }
		                break;
		            default:
		                // Only two handles are waited on, so only indexes 0 and 1 are expected.
		                throw new InvalidOperationException();
		        }
		    }
		}

		/// <summary>
		/// Reports whether a tile is usable from the cache, exists only on disk, or does not exist.
		/// With invalidOk false, an invalidated entry does not count as cached.
		/// </summary>
		public virtual ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true)
        {
			String fullPath = GenerateFilename(level, column, row);

			lock (imageCache)
			{
				// An invalid tile above level 0 counts as cached only when the pinned level 0 tile
				// is also invalid. If the top tile is still valid, the else branch is skipped and
				// the answer comes from the file check below.
				if (level > 0 && topmostImageReference != null && imageCache.IsInvalid(fullPath))
				{
					String topStoreFile = GenerateFilename(0, 0, 0);
					if (imageCache.IsInvalid(topStoreFile))
					{
						return ImageCacheState.Cached;
					}
				}
				else if (imageCache.IsCached(fullPath) && (invalidOk || !imageCache.IsInvalid(fullPath)))
				{
					return ImageCacheState.Cached;
				}
			}
            if (File.Exists(fullPath))
            {
                return ImageCacheState.NotCached;
            }
            return ImageCacheState.DoesNotExist;
        }

		/// <summary>
		/// Always returns a Bitmap that the caller owns: a copy of the cached tile, a fresh decode
		/// of the file, or a new blank tile. Nothing is added to the cache.
		/// </summary>
		public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
			lock(imageCache)
			{
				String fullPath = GenerateFilename(level, column, row);
                using (var reference = imageCache.Get(fullPath))
                {
                    if (reference == null)
                    {
				        if (File.Exists(fullPath))
				        {
					        return LoadImage(fullPath);
				        }
				        return CreateTileImage();
                    }
                    // Locks the bitmap itself while copying, so the copy is not made while other
                    // code holding the same lock is using it.
                    lock (reference.Resource)
                    {
                        return CopyImage(reference.Resource);
                    }
                }
			}
        }

		public Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true)
		{
			String fullPath = GenerateFilename(level, column, row);
			Reference<Bitmap> reference;
			lock(imageCache)
			{
				// With invalidOk an invalidated entry is still returned below, while a background
				// reload is queued to replace it; without it the entry is dropped and reloaded here.
				if(imageCache.IsInvalid(fullPath))
				{
					if (invalidOk)
					{
						QueueLoad(level, column, row);
					}
					else
					{
						imageCache.Remove(fullPath);
					}
				}
				reference = imageCache.Get(fullPath);
			}

			// The load below runs outside the cache lock. If two callers miss at once, the later
			// Add moves the earlier entry aside under a throwaway key.
			if(reference == null)
			{
				if(File.Exists(fullPath))
				{
					Boolean keepTopmost = this.keepTopmost && level == 0;
					// Both this branch and the blank-tile branch insert the result into the cache.
					// The caller must dispose the returned reference.
					reference = LoadImageRecycleCache(fullPath, keepTopmost);
				}
				else
				{
					reference = CreateImageRecycleCache(fullPath);
				}
			}
			return reference;
		}

		protected virtual Bitmap CreateTileImage()
        {
            return CreateImage(TileSize);
        }

		public virtual Bitmap CreateImage(Size size)
		{
			// Allocated in the GDI+ equivalent of Format, so BitmapValidator's format check
			// matches bitmaps made here.
			Bitmap bitmap = new Bitmap(size.Width, size.Height, ImageUtilities.ConvertPixelFormat(Format));
			return bitmap;
		}

		/// <summary>
		/// Public counterpart of ConvertLoadedImageToOwnFormat for drawn images. It returns the
		/// input unchanged when the formats already match.
		/// </summary>
		public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
		{
			if (sourceImage.Format != Format)
			{
				FormatConvertedBitmap source = new FormatConvertedBitmap();
				source.BeginInit();
				source.Source = sourceImage;
				source.DestinationFormat = Format;
				source.EndInit();

				return (BitmapSource)source;
			}
		    return sourceImage;
		}

		protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
		{
			if (sourceImage.Format != Format)
			{
				FormatConvertedBitmap source = new FormatConvertedBitmap();
				source.BeginInit();
				source.Source = sourceImage;
				source.DestinationFormat = Format;
				source.EndInit();

				return (BitmapSource)source;
			}
		    return sourceImage;
		}

		/// <summary>
		/// The first image saved while the disk format is undefined fixes it. For example, a first
		/// save in Bgra32 sets DiskPixelFormat to Bgra32, and a later Pbgra32 image is converted to
		/// Bgra32 before encoding.
		/// </summary>
		protected virtual BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
		{
			if (DiskPixelFormat == ImageUtilities.UndefinedPixelFormat)
			{
				DiskPixelFormat = sourceImage.Format;
			}
			else if (sourceImage.Format != DiskPixelFormat)
			{
				FormatConvertedBitmap source = new FormatConvertedBitmap();
				source.BeginInit();
				source.Source = sourceImage;
				source.DestinationFormat = DiskPixelFormat;
				source.EndInit();

				return (BitmapSource)source;
			}
		    return sourceImage;
		}

		/// <summary>
		/// Completely deletes all the cached files created for this pyramid.
		/// </summary>
		public void DeleteAll()
		{
			// Clears this provider's cache entries first, then renames the directory, for example
			// "tiles/p1" to "tiles/p1_ToDelete". The slow recursive delete then runs on a thread
			// pool thread so this call does not wait for it.
			lock(imageCache)
			{
				DeleteCache();
				String directoryToKill = fileSystemLocation + "_ToDelete";
				try
				{
					if(Directory.Exists(fileSystemLocation))
					{
						Directory.Move(fileSystemLocation, directoryToKill);
						ThreadPool.QueueUserWorkItem(DeleteDirectory, directoryToKill);
					}
				}
				catch(Exception ex)
				{
					// Failures are only logged. If the rename fails, the directory stays where it
					// is.
					Log.Error("Error caught while trying to delete pyramid files.", ex);
				}
			}
		}

		/// <summary>
		/// Invalidates the cache of this provider.
		/// </summary>
		public void InvalidateCache()
		{
			lock (imageCache)
			{
				// Marks every entry whose key starts with the root path as invalid without
				// removing it. GetImage with invalidOk still returns such entries and queues a
				// reload.
				foreach (String location in imageCache.Keys)
				{
					if (location.StartsWith(fileSystemLocation))
					{
						imageCache.Invalidate(location);
					}
				}
				if (keepTopmost)
				{
					// Reloads the pinned level 0 tile in the background so the pin is refreshed.
					QueueLoad(0, 0, 0);
				}
			}
		}

		/// <summary>
		/// Deletes the cache for this provider.
		/// </summary>
		public void DeleteCache()
		{
			lock(imageCache)
			{
				// The pin is released first so it does not keep the level 0 bitmap alive after its
				// entry is removed.
				if (topmostImageReference != null)
				{
					topmostImageReference.Dispose();
					topmostImageReference = null;
				}

				// Keys are collected into a list first and removed afterwards, so the key
				// collection is not changed while the foreach enumerates it.
				List<String> locationsToDelete = new List<String>();
				foreach(String location in imageCache.Keys)
				{
					if(location.StartsWith(fileSystemLocation))
					{
						locationsToDelete.Add(location);
					}
				}
				foreach(String location in locationsToDelete)
				{
					imageCache.Remove(location);
				}
			}
		}

		/// <summary>
		/// Makes up to 10 attempts, sleeping 10 seconds after each failure. If every attempt fails,
		/// the thread has slept for about 100 seconds and gives up without reporting anything.
		/// </summary>
		private void DeleteDirectory(Object o)
		{
			String path = (String)o;
			Boolean success = false;
			for (int i = 0; i < 10 && !success; ++i)
			{
				try
				{
					Directory.Delete(path, true);
					success = true;
				}
				catch
				{
					Thread.Sleep(TimeSpan.FromSeconds(10));
				}
			}
		}

		/// <summary>
		/// Writes the file only and does not touch the cache. ImageChanged is the method that
		/// invalidates a cached copy after a save.
		/// </summary>
		public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
            var fullPath = GenerateFilename(level, column, row);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
			var bitmapSource = ImageUtilities.GetBitmapSource(image);
			// Converts to the disk format before the encoder is picked, so every encoder receives
			// the same pixel format.
			bitmapSource = ConvertSavedImageToDiskFormat(bitmapSource);
			BitmapEncoder encoder = null;

			string extension = Path.GetExtension(fullPath).ToLower();
			switch (extension)
			{
				case ".png": encoder = new PngBitmapEncoder(); break;
				case ".tif":
				case ".tiff":
						TiffBitmapEncoder enc = new TiffBitmapEncoder();
						enc.Compression = tiffCompression;
						encoder = enc;
						break;
				case ".bmp": encoder = new BmpBitmapEncoder(); break;
				case ".jpg":
				case ".jpeg":encoder = new JpegBitmapEncoder(); break;
				default:
					// An unknown extension falls back to Bitmap.Save, which writes once with no
					// conversion and no retry. The encoder stays null, so the block below is
					// skipped.
					image.Save(fullPath);
					break;
			}
			if (encoder != null)
			{
				encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
				// Four attempts with 2 seconds between them. The fourth failure brings numTries to
				// 0 and rethrows, after about 6 seconds of sleeping in total.
				int numTries = 4;
				bool success = false;
				while (!success && (numTries > 0))
				{
					try
					{
						// FileMode.Create truncates any existing file. The same encoder and frame
						// are reused for each attempt.
						using (FileStream file = new FileStream(fullPath, FileMode.Create))
						{
							encoder.Save(file);
							success = true;
						}
					}
					catch
					{
						if((--numTries) <= 0)
						{
							throw;
						}
						Thread.Sleep(2000);
					}
				}
			}
        }

		public void DeleteImage(int level, int column, int row)
		{
			String fullPath = GenerateFilename(level, column, row);
			lock(imageCache)
			{
				// Releases the pin before removing the entry. This happens for any level 0 delete,
				// whatever the tile's column and row.
				if (level == 0 && topmostImageReference != null)
				{
					topmostImageReference.Dispose();
					topmostImageReference = null;
				}
				imageCache.Remove(fullPath);
				if (File.Exists(fullPath))
				{
					// The file is deleted while the cache lock is held, so no cache reload can run
					// for this path in the middle of the delete.
					File.Delete(fullPath);
				}
			}
		}

		public Boolean MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
		{
			String oldFullPath = GenerateFilename(oldLevel, oldColumn, oldRow);
			String newFullPath = GenerateFilename(newLevel, newColumn, newRow);
			lock(imageCache)
			{
				if (oldLevel == 0 && topmostImageReference != null)
				{
					topmostImageReference.Dispose();
					topmostImageReference = null;
				}

				// The old entry is moved under the new key if it is cached. Otherwise any entry
				// already at the new path is removed so it does not show a stale image there.
				using (Reference<Bitmap> reference = imageCache.Get(oldFullPath))
				{
					if (reference != null)
					{
						imageCache.Move(oldFullPath, newFullPath);
					}
					else
					{
						imageCache.Remove(newFullPath);
					}
				}
				if (keepTopmost && newLevel == 0)
				{
					// Re-pins the tile when it lands at level 0.
					topmostImageReference = imageCache.Get(newFullPath);
				}

				if (File.Exists(oldFullPath))
				{
					String directory = Path.GetDirectoryName(newFullPath);
					Directory.CreateDirectory(directory);
					try
					{
						// File.Move throws if the destination already exists. That failure is
						// logged and reported as false, while the cache move above is kept.
						File.Move(oldFullPath, newFullPath);
					}
					catch (Exception ex)
					{
						Log.Error("Error while trying to rename file", ex);
						return false;
					}
				}
			}
			// Also true when the old file did not exist, because only a failed file move returns
			// false.
			return true;
        }

		/// <summary>
		/// Only a cached tile is invalidated. A pinned level 0 tile is also queued for a background
		/// reload so the pin picks up the new contents.
		/// </summary>
		public void ImageChanged(int level, int column, int row)
		{
			String fullPath = GenerateFilename(level, column, row);
			lock (imageCache)
			{
				if (imageCache.IsCached(fullPath))
				{
					imageCache.Invalidate(fullPath);
					if (keepTopmost && level == 0)
					{
						QueueLoad(level, column, row);
					}
				}
			}
		}

        public String FilePathTemplate { get; private set; }

		public virtual PixelFormat Format
		{
			get { return format; }
			set
			{
				// Bitmaps already cached keep their old format. Later reuse checks compare against
				// the new format, so those bitmaps are no longer picked for reuse.
				if (format != value)
				{
					format = value;
				}
			}
		}

		public virtual PixelFormat DiskPixelFormat
		{
			get { return diskFormat; }
			set
			{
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
				// Moves the PropertyChanged subscription from the old object to the new one. Any
				// change, whether a new object or a property change, invalidates the cache through
				// ApplyNewPreprocessParameters.
				if (!object.Equals(preprocessParameters, value))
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

		void PreprocessParameters_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			ApplyNewPreprocessParameters();
		}

		protected virtual void ApplyNewPreprocessParameters()
		{
			InvalidateCache();
		}

        /// <summary>
        /// The worker thread and QueueLoad callers set IsBusy while already holding the queue lock.
        /// The change event is raised inside this lock, on whichever thread made the change.
        /// </summary>
        private readonly Object isBusyLock = new Object();
        private bool isBusy;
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

		public event EventHandler<EventArgs<Boolean>> IsBusyChanged;
        void OnIsBusyChanged()
        {
            if (IsBusyChanged != null)
            {
                // Reading IsBusy here takes isBusyLock again, which works because Monitor locks
                // are re-entrant on the same thread.
                IsBusyChanged(this, new EventArgs<bool>(IsBusy));
            }
        }

        private bool disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private readonly Object quitLock = new Object();
        /// <summary>
        /// Only signals the worker thread to quit and does not wait for it to exit. The worker
        /// stops after the request it is currently handling.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if(disposing)
                {
                    lock (quitLock)
                    {
                        if (privateCache)
                        {
                            imageCache.Dispose();
                        }
                        if (quitWorkerThreads != null)
                        {
                            quitWorkerThreads.Set();
                        }
                    }
                }

                disposed = true;
            }
        }

		/// <summary>
		/// Buffers reused across PixelsToScaledBitmapSource calls. WPF CheckAccess ties each one to
		/// the thread that created it.
		/// </summary>
		WriteableBitmap bitmapSourceBuffer;
		WriteableBitmap transformedBitmapBuffer;
		FormatConvertedBitmap formatBitmapBuffer;

		private System.Windows.Media.Imaging.WriteableBitmap PixelsToBitmapSource(int pixelWidth, int pixelHeight, PixelFormat pixelFormat,
			IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
		{
			// A new source buffer is made on the first call or when the calling thread does not
			// own the old one, at 96 dpi with the converted palette.
			if (bitmapSourceBuffer == null || !bitmapSourceBuffer.CheckAccess())
			{
				transformedBitmapBuffer = null;
				bitmapSourceBuffer = new WriteableBitmap(pixelWidth, pixelHeight, 96.0, 96.0, pixelFormat, ImageUtilities.ConvertPalette(palette));
			}
			else
			{
				if (bitmapSourceBuffer.PixelWidth != pixelWidth || bitmapSourceBuffer.PixelHeight != pixelHeight
					|| bitmapSourceBuffer.Format != pixelFormat)
				{
					// On the owning thread the size and format must stay the same. For example, a
					// 512x512 call followed by a 256x256 call throws ArgumentException.
					throw new ArgumentException("Buffer parameters changed.");
				}
			}
			bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);
			return bitmapSourceBuffer;
		}

        /// <summary>
        /// Writes the raw pixels into the reused source buffer, shrinks the result with
        /// BilinearShrinkHalfSize, and converts it to Format only when the formats differ.
        /// </summary>
        public BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, PixelFormat pixelFormat,
            IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            var sourceImage = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);
            transformedBitmapBuffer = WriteableBitmapUtil.BilinearShrinkHalfSize(sourceImage);
            if (formatBitmapBuffer != null && formatBitmapBuffer.CheckAccess())
            {
                // Drops the existing converter, since it ignores property changes after
                // initialization; a new one is built for the new half-size image when needed.
                formatBitmapBuffer = null;
            }
            // Because the check above clears any converter the current thread can access, a new
            // FormatConvertedBitmap is built on every call that needs a conversion.
            if (transformedBitmapBuffer.Format != Format)
            {
                if (formatBitmapBuffer == null || !formatBitmapBuffer.CheckAccess())
                {
                    formatBitmapBuffer = new FormatConvertedBitmap();
                    formatBitmapBuffer.BeginInit();
                    formatBitmapBuffer.Source = transformedBitmapBuffer;
                    formatBitmapBuffer.DestinationFormat = Format;
					formatBitmapBuffer.DestinationPalette = ImageUtilities.ConvertPalette(palette);
                    // AlphaThreshold 1 and the caller's palette apply only when the destination
                    // format is an indexed one.
                    formatBitmapBuffer.AlphaThreshold = 1;
                    formatBitmapBuffer.EndInit();
                }
                return formatBitmapBuffer;
            }
            return transformedBitmapBuffer;
        }
    }
}
