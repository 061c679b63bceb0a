/*
 * Serves map pyramid tiles that are computed rather than stored. Each tile is rendered by an
 * ImageRenderer subclass from one or more channel image files into a compound bitmap. Channel
 * bitmaps are decoded from disk, or made blank when a file is absent, and kept in one of two
 * channel caches picked by the disk bit depth. Rendered tiles go to a compound cache keyed by
 * owner location and tile coordinates. GetImage renders on the calling thread when nothing is
 * cached, while QueueLoad hands work to a background STA thread that renders, caches and reports
 * through QueuedImageLoaded or QueuedImageError. Replacing the preprocess parameters bumps a
 * version and invalidates compound entries, and with keepTopmost one level-0 render also yields
 * shrunken copies for every negative level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Configuration;
using Rendario.Common.Cache;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Pyramid;
using Maps.Common.ComputedTileImageProviderUtils;
using Maps.Common.Utils;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace Maps.Common.Various
{
	public abstract partial class ComputedTileImageProvider : ITileImageProvider, IBusy, IDisposable
	{
		#region Fields and properties

		/// <summary>
		/// Static lock shared by every provider instance, so LoadImageRecycleCache decodes only one
		/// file at a time across all of them.
		/// </summary>
		private static readonly object dont_load_all_bitmaps_at_same_time = new object();

		/// <summary>
		/// Channel caches keyed by file path; ImageCache chooses between the two by
		/// DiskPixelFormatDepth, and each cache is also the lock object around its own accesses.
		/// </summary>
		protected readonly PerseusBitmapCache imageCache8b;
		protected readonly PerseusBitmapCache imageCache32b;
		/// <summary>
		/// Holds rendered tiles under ImageRenderer keys. Its monitor also guards
		/// preprocessParameters and preprocessParametersVersion, so a renderer always snapshots a
		/// matching pair.
		/// </summary>
		protected readonly PerseusBitmapCache compoundImageCache;

		/// <summary>
		/// One tile render job that is also the queue item: Key deduplicates it in the queue and
		/// addresses it in the compound cache, while subclasses list the channel files and combine
		/// them.
		/// </summary>
		protected abstract class ImageRenderer : Pyramid.Queue<string, ImageRenderer>.IQueueItem, ITileRenderRequest
		{
			/// <summary>
			/// Checked by the worker after a failure; the error event is raised only while this is
			/// true.
			/// </summary>
			public abstract bool StillCurrent { get; }

			public string Key { get; private set; }
			public ComputedTileImageProvider Owner { get; private set; }
			public int Level { get; private set; }
			public int Column { get; private set; }
			public int Row { get; private set; }

			protected IPreprocessParameters PreProcessParametersCopied { get; private set; }

			/// <summary>
			/// Version taken together with PreProcessParametersCopied in GetFilesRequired and
			/// compared later to detect a parameter change during rendering.
			/// </summary>
			private int preProcessedParametersVersionCopied;
			public int RetryCount { get; set; }
			
			protected ImageRenderer(ComputedTileImageProvider owner, int level, int column, int row, string keySuffix)
			{
				Key = KeyFor(owner, level, column, row, keySuffix);
				Owner = owner;
				Level = level;
				Column = column;
				Row = row;
				// Failures allowed before the worker drops the request: starting at 3 the request
				// stays queued after the first three failures (3→2, 2→1, 1→0) and is removed on
				// the fourth.
				RetryCount = 3;
			}

			/// <summary>
			/// Row comes before column in the key. Example: location "loc", level 2, column 3, row
			/// 5 and an empty suffix give "ComputedTile from loc,level=2,row=5,column=3,". Every
			/// key starts with KeyPrefixFor(owner), which DeleteCompoundCache and
			/// InvalidateCompoundCache match on.
			/// </summary>
			protected static string KeyFor(ComputedTileImageProvider owner, int level, int column, int row, string suffix)
			{
				return String.Format("ComputedTile from {0},level={1},row={2},column={3},{4}", owner.FileSystemLocation, level, column, row, suffix);
			}

			public static string KeyPrefixFor(ComputedTileImageProvider owner, int level, int column, int row)
			{
				return KeyFor(owner, level, column, row, "");
			}

			public static string KeyPrefixFor(ComputedTileImageProvider owner)
			{
				return String.Format("ComputedTile from {0}", owner.FileSystemLocation);
			}

			/// <summary>
			/// Copies the owner's parameters and version under the compound cache lock, so the file
			/// list and the later render use one snapshot even if PreprocessParameters is replaced
			/// meanwhile. Every caller in this class calls it before RenderCompoundImage.
			/// </summary>
			public IEnumerable<string> GetFilesRequired()
			{
				lock (Owner.compoundImageCache)
				{
					PreProcessParametersCopied = Owner.preprocessParameters;
					preProcessedParametersVersionCopied = Owner.preprocessParametersVersion;
				}
				return GetFilesRequiredInternal();
			}

			protected abstract IEnumerable<string> GetFilesRequiredInternal();

			/// <summary>
			/// Turns false once PreprocessParameters has been replaced after the snapshot;
			/// UpdateResultCache then invalidates the freshly added tile.
			/// </summary>
			public bool PreProcessParametersUsedByRenderingAreStillCurrent
			{
				get
				{
					lock (Owner.compoundImageCache)
					{
						return preProcessedParametersVersionCopied == Owner.preprocessParametersVersion;
					}
				}
			}

			/// <summary>
			/// Receives the channel bitmaps in the same order as the file list returned by
			/// GetFilesRequired.
			/// </summary>
			public abstract void RenderCompoundImage(IEnumerable<Bitmap> inputImages, Bitmap output);
			public abstract ImageRenderer CloneRequestWhenMovedToNewLocation(int level, int column, int row);
		}

		/// <summary>
		/// Guards topmostTileCache. In this class it is taken inside the compound cache lock in
		/// GetImage, and the compound lock is never acquired while it is held.
		/// </summary>
		private readonly object topTileCacheLock = new object();

		/// <summary>
		/// Pending renders keyed by ImageRenderer.Key; every access locks the queue object itself.
		/// </summary>
		protected Pyramid.Queue<string, ImageRenderer> imageLoadRequestQueue;

		protected string FileSystemLocation { get; private set; }

		/// <summary>
		/// Set by Dispose; the worker loop ends when it sees it.
		/// </summary>
		private ManualResetEvent quitWorkerThreads;
		private readonly Thread imageLoadThread;

		protected bool keepTopmost;
		/// <summary>
		/// Scaled copies of the last level-0 render keyed by negative level (-1, -2, ...); null
		/// before the first such render and after disposal.
		/// </summary>
		protected Dictionary<int, SharedDisposable<Bitmap>> topmostTileCache;

		/// <summary>
		/// Counter appended to worker thread names so each provider's thread can be told apart.
		/// </summary>
		private static int threadNameId = 0;
		/// <summary>
		/// Grayscale palette built once by CreateGrayscalePalette and shared by all instances.
		/// </summary>
		private static ColorPalette palette;

		#region Disk pixel format

		/// <summary>
		/// Undefined until a file is decoded; each decode overwrites it with that file's format.
		/// </summary>
		private PixelFormat diskPixelFormat = ImageUtilities.UndefinedPixelFormat;

		/// <summary>
		/// An undefined format counts as 32 bits, so before any file has been loaded ImageCache
		/// resolves to the 32-bit cache.
		/// </summary>
		public static int GetPixelDepthFromFormat(PixelFormat pixelFormat)
		{
			if (pixelFormat == ImageUtilities.UndefinedPixelFormat)
			{
				return 32;
			}
			return pixelFormat.BitsPerPixel;
		}

		public int DiskPixelFormatDepth
		{
			get
			{
				return GetPixelDepthFromFormat(DiskPixelFormat);
			}
		}
		public PixelFormat DiskPixelFormat
		{
			get
			{
				return diskPixelFormat;
			}
			protected set
			{
				// The change event fires only on an actual change, not on every decode that sets
				// the same format.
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
			DiskPixelFormatChanged?.Invoke(this, EventArgs.Empty);
		}
		#endregion

		#region Pre-ocessing parameters

		private IPreprocessParameters preprocessParameters;
		protected int preprocessParametersVersion;

		#endregion

		/// <summary>
		/// 16-bit files share the 32-bit cache because ConvertLoadedImageToOwnFormat passes 16-bit
		/// sources to ConvertImageToFake32RGBA. Any other depth, for example 24, throws
		/// NotSupportedException.
		/// </summary>
		private PerseusBitmapCache ImageCache
		{
			get
			{
				switch (DiskPixelFormatDepth)
				{
					case 8:
						return imageCache8b;
					case 16:
						return imageCache32b;
					case 32:
						return imageCache32b;
					default:
						throw new NotSupportedException(String.Format("DiskPixelFormat {0} is not supported.", DiskPixelFormat));
				}
			}
		}

		public Size TileSize { get; private set; }

		#region Busy state

		private object isBusyLock = new object();
		private bool isBusy;

		public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> IsBusyChanged;

		/// <summary>
		/// Set true by QueueLoad when a new request is pushed and reset by the worker from the
		/// queue count after each request.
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
			// The change event is raised while isBusyLock is held, so handlers run inside that
			// lock.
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
			IsBusyChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<bool>(IsBusy));
		}

		#endregion

		/// <summary>
		/// When true, CheckImage reports a tile as cached as soon as all its channel files are in
		/// the channel cache, even without a compound entry.
		/// </summary>
		public bool PermitShadersOnUIThread { get; set; }

		#endregion

		protected ComputedTileImageProvider(
			string fileSystemLocation, Size tileSize,
			PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache,
			bool keepTopmost = false
		)
		{
			this.keepTopmost = keepTopmost;
			this.imageCache8b = cache8b;
			this.imageCache32b = cache32b;
			this.compoundImageCache = compoundCache;
			FileSystemLocation = fileSystemLocation;
			TileSize = tileSize;

			quitWorkerThreads = new ManualResetEvent(false);
			imageLoadRequestQueue = new Pyramid.Queue<string, ImageRenderer>();

			int currentThreadNameId = threadNameId++;
			imageLoadThread = new Thread(ImageLoadThread) { Name = "ComputedTileImageProvider_Pyramid_ImageLoadThread" + currentThreadNameId, IsBackground = true };
			// The thread starts inside the base constructor, so it is already waiting before a
			// subclass constructor body runs.
			imageLoadThread.SetApartmentState(ApartmentState.STA);
			imageLoadThread.Start();
		}

		private void ImageLoadThread()
		{
			bool shouldQuit = false;

			// Collects rendered requests for OnQueuedImageLoaded with a 200 ms interval; it is
			// flushed at the end of each drain, on errors and before disk reads.
			var imageUpdateNotifications = new ImageUpdateNotifications(OnQueuedImageLoaded, TimeSpan.FromMilliseconds(200));

			while (!shouldQuit)
			{
				// WaitAny returns the lowest signalled index, so the quit signal wins when both
				// handles are set.
				int result = WaitHandle.WaitAny(new WaitHandle[]{ quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty });
				switch (result)
				{
					case 0:
						// Quit thread
						shouldQuit = true;
						break;

					case 1:
						// Process request queue
						ImageRenderer request;
						do
						{
							lock (imageLoadRequestQueue)
							{
								// The request stays in the queue while it is processed and is
								// removed only after completion or after its retries run out, so
								// QueueLoad cannot push a duplicate for the same key meanwhile.
								request = imageLoadRequestQueue.GetLast();
							}
							if (request != null)
							{
								Reference<Bitmap>[] channelBitmapReferences = null;
								try
								{
									imageUpdateNotifications.BeginRequestTimer();
									bool allLoaded;
									IList<String> filesRequired;
									LoadFilesForRenderer(request, out filesRequired, out channelBitmapReferences, out allLoaded, imageUpdateNotifications);
									// When a channel could not be obtained, the request is still
									// removed below, with no render and no notification.
									if (allLoaded)
									{
										Bitmap compoundBitmap = CreateImageRecycleCompoundCache();
										request.RenderCompoundImage(
											channelBitmapReferences
												.Select(r => r.Resource)
												.ToList(),
											compoundBitmap);

										// compoundBitmap is handed over to the result cache here
										// and is not disposed by this method.
										UpdateResultCache(request, compoundBitmap, filesRequired);
										imageUpdateNotifications.Add(request);
									}
									lock (imageLoadRequestQueue)
									{
										imageLoadRequestQueue.Remove(request);
									}
								}
								catch (Exception ex)
								{
									imageUpdateNotifications.Flush();
									// Post-decrement: the check sees the value before it drops,
									// giving the four attempts described at the constructor.
									if (request.RetryCount-- <= 0)
									{
										lock (imageLoadRequestQueue)
										{
											imageLoadRequestQueue.Remove(request);
										}
									}
									if (request.StillCurrent)
									{
										OnQueuedImageError(ex, request.Level, request.Column, request.Row);
									}
								}
								finally
								{
									// Channel references are released on success and failure
									// alike.
									if (channelBitmapReferences != null)
									{
										foreach (var textureBitmap in channelBitmapReferences)
										{
											if (textureBitmap != null)
											{
												textureBitmap.Dispose();
											}
										}
									}
									lock (imageLoadRequestQueue)
									{
										// Recomputed after every request, so IsBusy drops to false
										// when the last one leaves the queue.
										IsBusy = imageLoadRequestQueue.Count > 0;
									}
								}
							}
							// Polled between requests so Dispose ends a long drain after the
							// current request.
							shouldQuit = quitWorkerThreads.WaitOne(0);
						} while (request != null && !shouldQuit);
						imageUpdateNotifications.Flush();
						break;
					default:
						throw new InvalidOperationException();
				}
			}
			// Shuts down the dispatcher belonging to this worker thread before the thread exits.
			System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
		}

		/// <summary>
		/// Fills references slot by slot in file-list order: a valid cached channel is reused, an
		/// invalid or uncached one is decoded, and a missing file becomes a blank channel. Example:
		/// files A cached, B absent, C on disk but uncached give a cache reference, a blank image
		/// and a fresh decode, with allLoaded true. allLoaded turns false only if a slot is still
		/// null.
		/// </summary>
		private void LoadFilesForRenderer(
			ImageRenderer renderer,
			out IList<string> filesRequired,
			out Reference<Bitmap>[] references, 
			out bool allLoaded,
			ImageUpdateNotifications imageUpdateNotifications)
		{
			filesRequired = renderer.GetFilesRequired().ToList();
			references = new Reference<Bitmap>[filesRequired.Count];
			allLoaded = true;

			for (int i = 0; i < filesRequired.Count; i++)
			{
				var channelFileName = filesRequired[i];

				// Read per file because a decode can change DiskPixelFormat and so switch the
				// cache in the middle of the loop.
				var imageCache = ImageCache;
				lock (imageCache)
				{
					if (!imageCache.IsInvalid(channelFileName))
					{
						references[i] = imageCache.Get(channelFileName);
					}
				}
				if (references[i] == null)
				{
					// Pending notifications go out before the slow disk path; GetImage passes null
					// and skips this.
					if (imageUpdateNotifications != null)
					{
						imageUpdateNotifications.Flush();
					}
					// Load from disk
					if (File.Exists(channelFileName))
					{
						references[i] = LoadImageRecycleCache(channelFileName);
					}
					else
					{
						// Nothing to load, use empty image
						references[i] = CreateChannelImageRecycleCache(channelFileName);
					}
				}
				if (references[i] == null)
				{
					allLoaded = false;
				}
			}
		}

		private void UpdateResultCache(ImageRenderer renderer, Bitmap compoundBitmap, IEnumerable<string> filesRequired)
		{
			// Level 0 feeds the topmost cache and is also cached normally; negative levels stop
			// here and live only in the topmost cache.
			if (keepTopmost && renderer.Level <= 0)
			{
				UpdateTopmostTileCache(compoundBitmap);
				if (renderer.Level < 0)
				{
					return;
				}
			}
			lock (compoundImageCache)
			{
				if (compoundImageCache.IsCached(renderer.Key))
				{
					// An existing entry is renamed to a unique Deprecated_ key instead of removed,
					// which frees the real key for the new bitmap.
					compoundImageCache.Move(renderer.Key, String.Format("Deprecated_{0}", Guid.NewGuid().ToString()));
				}

				// Draw border around processed image when the app setting is set
				String drawBorderOnProcessedTiles = ConfigurationManager.AppSettings["DrawPyramidTileBorder"];
				// Compared case-insensitively; the red 5-pixel rectangle is inset by 3 pixels from
				// the right and bottom edges.
				if (!String.IsNullOrEmpty(drawBorderOnProcessedTiles) && drawBorderOnProcessedTiles.ToLower() == "true")
				{
					using (var graphicsObj = Graphics.FromImage(compoundBitmap))
					{
						graphicsObj.DrawRectangle(new System.Drawing.Pen(System.Drawing.Brushes.Red, 5F), new Rectangle(0, 0, compoundBitmap.Width - 3, compoundBitmap.Height - 3));
					}
				}
				bool added = compoundImageCache.Add(renderer.Key, compoundBitmap);

				// Re-checks after adding: if any channel file was invalidated or the parameters
				// were replaced while rendering, the new tile is marked invalid at once, so the
				// next GetImage queues another render.
				bool allStillCached = true;
				{
					var imageCache = ImageCache;
					lock (imageCache)
					{
						foreach (var path in filesRequired)
						{
							if (imageCache.IsInvalid(path))
							{
								allStillCached = false;
								break;
							}
						}
					}
				}

				if (!renderer.PreProcessParametersUsedByRenderingAreStillCurrent)
				{
					allStillCached = false;
				}

				if (!allStillCached)
				{
					compoundImageCache.Invalidate(renderer.Key);
				}
			}
		}

		private void UpdateTopmostTileCache(Bitmap compoundBitmap)
		{
			// Old bitmaps are disposed first; until the new dictionary is assigned below, GetImage
			// sees null and falls back to the compound path.
			DisposeTopMostCache();
			lock (this.topTileCacheLock)
			{
				topmostTileCache = new Dictionary<int, SharedDisposable<Bitmap>>();
				// Example: with ImagePyramid.HighestTileLevel at -3, a 256x256 render yields level
				// -1 at 128x128 (factor 0.5), -2 at 64x64 and -3 at 32x32.
				for (int level = ImagePyramid.HighestTileLevel, scale = -1; scale >= level; scale--)
				{
					double factor = 1/Math.Pow(2, Math.Abs(scale));
					topmostTileCache.Add(scale, new SharedDisposable<Bitmap>(ResizeBitmap(factor, compoundBitmap)));
				}
			}
		}

		/// <summary>
		/// Sizes are truncated: a 255-pixel side scaled by 0.5 becomes 127.
		/// </summary>
		private Bitmap ResizeBitmap(double scale, Bitmap image)
		{
			var width = (int)(image.Width * scale);
			var height = (int)(image.Height * scale);
			var bmp = new Bitmap(width, height);
			using (var graphics = Graphics.FromImage(bmp))
			{
				graphics.DrawImage(image, 0, 0, width, height);
			}
			return bmp;
		}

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
		/// Decodes the first frame keeping its pixel format and returns a bitmap that belongs to
		/// the caller, bypassing the channel caches; used by GetImageCopy. The extension check is
		/// case-insensitive and unknown extensions throw.
		/// </summary>
		private Bitmap LoadImage(string fullPath)
		{
			BitmapSource convertedImage;
			using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				BitmapDecoder decoder = null;
				const BitmapCreateOptions CREATE_OPTIONS = BitmapCreateOptions.PreservePixelFormat;

				switch (Path.GetExtension(fullPath).ToLower())
				{
					case ".png":
						decoder = new PngBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
						break;
					case ".tif":
					case ".tiff":
						decoder = new TiffBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
						break;
					case ".bmp":
						decoder = new BmpBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
						break;
					case ".jpg":
					case ".jpeg":
						decoder = new JpegBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
						break;
					default:
						throw new Exception("Unknown image format.");
				}
				convertedImage = decoder.Frames[0];
			}
			// Records the format as read from the file, before conversion, which is what
			// ImageCache and the blank-channel choice key on.
			DiskPixelFormat = convertedImage.Format;
			convertedImage = ConvertLoadedImageToOwnFormat(convertedImage);

			return ImageUtilities.GetBitmap(convertedImage);
		}

		/// <summary>
		/// Same decode as LoadImage, but the pixels go into a recycled or new bitmap that is stored
		/// in the channel cache under fullPath, and a cache reference is returned.
		/// </summary>
		private Reference<Bitmap> LoadImageRecycleCache(string fullPath)
		{
			lock (dont_load_all_bitmaps_at_same_time)
			{
				BitmapSource convertedImage;
				using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					BitmapDecoder decoder = null;
					const BitmapCreateOptions CREATE_OPTIONS = BitmapCreateOptions.PreservePixelFormat;
					switch (Path.GetExtension(fullPath).ToLower())
					{
						case ".png":
							decoder = new PngBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
							break;
						case ".tif":
						case ".tiff":
							decoder = new TiffBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
							break;
						case ".bmp":
							decoder = new BmpBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
							break;
						case ".jpg":
						case ".jpeg":
							decoder = new JpegBitmapDecoder(stream, CREATE_OPTIONS, BitmapCacheOption.OnLoad);
							break;
						default:
							throw new Exception("Unknown image format.");
					}
					convertedImage = decoder.Frames[0];
				}
				DiskPixelFormat = convertedImage.Format;


				// Taken after DiskPixelFormat is updated from this file, so the bitmap lands in
				// the cache matching its own depth.
				var imageCacheTile = ImageCache;

				convertedImage = ConvertLoadedImageToOwnFormat(convertedImage);

				var bitmapValidator = new BitmapValidator(new Size(convertedImage.PixelWidth, convertedImage.PixelHeight), ImageUtilities.ConvertPixelFormat(convertedImage.Format));

				Bitmap bitmap;
				lock (imageCacheTile)
				{
					// Asks for a free cached bitmap of the same size and format without waiting;
					// its old pixels are overwritten by CopyToBitmap.
					bitmap = imageCacheTile.GetFreeItem(bitmapValidator.IsBitmapSuitable, TimeSpan.Zero);
				}
				if (bitmap == null)
				{
					bitmap = new Bitmap(convertedImage.PixelWidth, convertedImage.PixelHeight, ImageUtilities.ConvertPixelFormat(convertedImage.Format));
				}

				ImageUtilities.CopyToBitmap(convertedImage, bitmap);

				lock (imageCacheTile)
				{
					if (imageCacheTile.IsCached(fullPath))
					{
						// Renamed rather than removed for the same reason as in UpdateResultCache.
						imageCacheTile.Move(fullPath, String.Format("Deprecated_{0}", Guid.NewGuid().ToString()));
					}
					bool added = imageCacheTile.Add(fullPath, bitmap);

					var reference = imageCacheTile.Get(fullPath);

					Debug.Assert(added == (reference != null));

					return reference;
				}
			}
		}

		/// <summary>
		/// Reuses a free compound-cache bitmap of TileSize in Format without waiting, else creates
		/// one. A reused bitmap is not cleared here, so it still holds the pixels of an earlier
		/// tile when RenderCompoundImage receives it.
		/// </summary>
		private Bitmap CreateImageRecycleCompoundCache()
		{
			var bitmapValidator = new BitmapValidator(TileSize, ImageUtilities.ConvertPixelFormat(Format));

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
		/// The palette comes from a throwaway 8bpp bitmap because ColorPalette has no public
		/// constructor. Entry 0 is fully transparent black and entries 1 to 255 are opaque grays
		/// with value i.
		/// </summary>
		protected virtual ColorPalette CreateGrayscalePalette()
		{
			if (palette == null)
			{
				using (Bitmap tmp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
				{
					palette = tmp.Palette;
				}
				palette.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);
				for (int i = 1; i < 256; i++)
				{
					palette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
				}
			}
			return palette;
		}

		/// <summary>
		/// A renderer is built every time to obtain the key, but it is pushed only when no request
		/// with that key is already queued.
		/// </summary>
		public void QueueLoad(int level, int column, int row)
		{
			var renderer = CreateImageRenderer(level, column, row);
			lock (imageLoadRequestQueue)
			{
				var existingRequest = imageLoadRequestQueue.Get(renderer.Key);
				if (existingRequest == null)
				{
					imageLoadRequestQueue.Push(renderer);
					IsBusy = true;
				}
			}
		}

		protected abstract ImageRenderer CreateImageRenderer(int level, int column, int row);

		/// <summary>
		/// Returns the format of the first required file whose parameters can be read, or the
		/// undefined format when none can.
		/// </summary>
		protected PixelFormat GetImageFormat(int level, int column, int row)
		{
			var renderer = CreateImageRenderer(level, column, row);
			IEnumerable<string> files = renderer.GetFilesRequired();
			foreach (string filename in files)
			{
				int width;
				int height;
				PixelFormat format;
				if (ImageUtilities.GetImageParameters(filename, out width, out height, out format))
				{
					return format;
				}
			}
			return ImageUtilities.UndefinedPixelFormat;
		}

		public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;
		protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
		{
			EventHandler<ImageLoadedEventArgs> loaded = QueuedImageLoaded;
			if (loaded != null)
			{
				var args =
					new ImageLoadedEventArgs
					{
						Image = image,
						Level = level,
						Column = column,
						Row = row
					};
				loaded(this, args);
			}
		}

		public event EventHandler<ImageLoadErrorArgs> QueuedImageError;
		protected void OnQueuedImageError(Exception ex, int level, int column, int row)
		{
			EventHandler<ImageLoadErrorArgs> error = QueuedImageError;
			if (error != null)
			{
				var args =
					new ImageLoadErrorArgs
					{
						Exception = ex,
						Level = level,
						Column = column,
						Row = row
					};
				error(this, args);
			}
		}

		/// <summary>
		/// Order of checks: topmost cache, compound cache, then channel files. Example: with an
		/// empty file list allCached stays true and anyOnDisk false, so the result is Cached when
		/// PermitShadersOnUIThread is set and DoesNotExist otherwise.
		/// </summary>
		public virtual ImageCacheState CheckImage(int level, int column, int row)
		{
			var renderer = CreateImageRenderer(level, column, row);

			if (keepTopmost && level < 0 && topmostTileCache != null)
			{
				return ImageCacheState.Cached;
			}

			lock (compoundImageCache)
			{
				if (compoundImageCache.IsCached(renderer.Key))
				{
					return ImageCacheState.Cached;
				}
			}
			bool allCached = true;
			bool anyOnDisk = false;
			foreach (var file in renderer.GetFilesRequired())
			{
				var imageCache = ImageCache;
				lock (imageCache)
				{
					if (!imageCache.IsCached(file))
					{
						allCached = false;
					}
				}
				if (File.Exists(file))
				{
					anyOnDisk = true;
				}
			}
			if (PermitShadersOnUIThread && allCached)
			{
				return ImageCacheState.Cached;
			}
			if (anyOnDisk)
			{
				return ImageCacheState.NotCached;
			}
			return ImageCacheState.DoesNotExist;
		}

		/// <summary>
		/// Returns a new bitmap the caller owns: either a copy of the cached compound tile, or a
		/// fresh render from copies of the channels that are disposed afterwards. The caches are
		/// only read, never filled.
		/// </summary>
		public virtual Bitmap GetImageCopy(int level, int column, int row)
		{
			var renderer = CreateImageRenderer(level, column, row);
			lock (compoundImageCache)
			{
				using (var compoundCacheItem = compoundImageCache.Get(renderer.Key))
				{
					if (compoundCacheItem != null)
					{
						lock (compoundCacheItem.Resource)
						{
							return CopyImage(compoundCacheItem.Resource);
						}
					}
				}
			}
			var loadedBitmaps = new List<Bitmap>();
			foreach (var filePath in renderer.GetFilesRequired())
			{
				Bitmap result = null;
				var imageCache = ImageCache;
				lock (imageCache)
				{
					using (var item = imageCache.Get(filePath))
					{
						if (item != null)
						{
							lock (item.Resource)
							{
								result = CopyImage(item.Resource);
							}
						}
					}
				}
				if (result == null)
				{
					if (File.Exists(filePath))
					{
						result = LoadImage(filePath);
					}
					else
					{
						result = CreateChannelImage(TileSize);
					}
				}
				loadedBitmaps.Add(result);
			}
			// The freshly rendered result is always 32bpp ARGB at TileSize, regardless of Format.
			var compoundBitmap = new Bitmap(TileSize.Width, TileSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			try
			{
				renderer.RenderCompoundImage(loadedBitmaps, compoundBitmap);
			}
			finally
			{
				foreach (var loadedBitmap in loadedBitmaps)
				{
					loadedBitmap.Dispose();
				}
			}
			return compoundBitmap;
		}

		
		/// <summary>
		/// Returns a cache reference. An invalid compound entry queues a background render, but the
		/// compound cache is still asked for the key, and only a null result leads to a render on
		/// the calling thread.
		/// </summary>
		public Reference<Bitmap> GetImage(int level, int column, int row)
		{
			var renderer = CreateImageRenderer(level, column, row);

			if (keepTopmost && level < 0)
			{
				lock (this.topTileCacheLock)
				{
					if (topmostTileCache != null)
					{
						// level has to be one of the keys built in UpdateTopmostTileCache, that is
						// from -1 down to ImagePyramid.HighestTileLevel.
						return topmostTileCache[level].AddReference();
					}
				}
			}
			bool isInvalid;
			lock (compoundImageCache)
			{
				isInvalid = compoundImageCache.IsInvalid(renderer.Key);
			}
			if (isInvalid)
			{
				QueueLoad(level, column, row);
			}

			Reference<Bitmap> compoundCacheItem;
			lock (compoundImageCache)
			{
				compoundCacheItem = compoundImageCache.Get(renderer.Key);
			}
			if (compoundCacheItem != null)
			{
				return compoundCacheItem;
			}

			Reference<Bitmap>[] channelBitmapReferences = null;
			try
			{
				IList<string> filesRequired;
				bool allLoaded;
				// Runs on the caller's thread without notifications.
				LoadFilesForRenderer(renderer, out filesRequired, out channelBitmapReferences, out allLoaded, imageUpdateNotifications: null);

				Bitmap compoundBitmap = CreateImageRecycleCompoundCache();

				renderer.RenderCompoundImage(
					channelBitmapReferences.Select(r => r.Resource).ToList(), 
					compoundBitmap);

				lock (compoundImageCache)
				{
					// The compound lock is held across caching and the final Get, so no other
					// thread can replace or invalidate the entry in between.
					UpdateResultCache(renderer, compoundBitmap, filesRequired);

					if (keepTopmost && level < 0)
					{
						lock (this.topTileCacheLock)
						{
							if (topmostTileCache != null)
							{
								return topmostTileCache[level].AddReference();
							}
						}
					}
					return compoundImageCache.Get(renderer.Key);
				}
			}
			finally
			{
				if (channelBitmapReferences != null)
				{
					foreach (var textureBitmap in channelBitmapReferences)
					{
						if (textureBitmap != null)
						{
							textureBitmap.Dispose();
						}
					}
				}
			}
		}

		private Bitmap CreateChannelImage(Size size)
		{
			Bitmap bmp;
			// 8-bit gray or indexed disk formats get an 8bpp indexed blank with the shared
			// grayscale palette; everything else, including an undefined format, gets 32bpp ARGB.
			if (DiskPixelFormat == PixelFormats.Gray8 || DiskPixelFormat == PixelFormats.Indexed8) // patch for ScanMiner 3.8.0-rc7
			{
				bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
				bmp.Palette = CreateGrayscalePalette();
			}
			else
			{
				bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			}
			return bmp;
		}

		private Reference<Bitmap> CreateChannelImageRecycleCache(string fullPath)
		{
			System.Drawing.Imaging.PixelFormat format;
			if (DiskPixelFormat == PixelFormats.Gray8 || DiskPixelFormat == PixelFormats.Indexed8) // patch for ScanMiner 3.8.0-rc7
			{
				format = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
			}
			else
			{
				format = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
			}
			// Uses the same 8-bit versus 32-bit choice as CreateChannelImage so that a recycled
			// bitmap matches a newly created one.
			var bitmapValidator = new BitmapValidator(TileSize, format);

			var imageCacheTile = this.ImageCache;

			Bitmap bitmap;
			lock (imageCacheTile)
			{
				bitmap = imageCacheTile.GetFreeItem(bitmapValidator.IsBitmapSuitable);
			}
			if (bitmap != null)
			{
				// A recycled bitmap still holds an earlier image, so it is cleared to act as the
				// empty channel.
				ClearImage(bitmap);
			}
			else
			{
				bitmap = CreateChannelImage(TileSize);
			}

			lock (imageCacheTile)
			{
				if (imageCacheTile.IsCached(fullPath))
				{
					imageCacheTile.Move(fullPath, String.Format("Deprecated_{0}", Guid.NewGuid().ToString()));
				}
				bool added = imageCacheTile.Add(fullPath, bitmap);

				var reference = imageCacheTile.Get(fullPath);

				Debug.Assert(added == (reference != null));

				return reference;
			}
		}

		#region Image copies

		public virtual Bitmap CreateImage(Size size)
		{
			Bitmap result = new Bitmap(size.Width, size.Height, ImageUtilities.ConvertPixelFormat(Format));
			return result;
		}

		public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
		{
			throw new NotSupportedException("ComputedTileImageProvider cannot draw images to pyramid.");
		}

		/// <summary>
		/// 16-bit sources are widened to 32 bits and Gray8 goes through
		/// ImageUtilities.ConvertToGrayscale; every other format is returned unchanged.
		/// </summary>
		protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
		{
			if (sourceImage.Format.BitsPerPixel == 16)
			{
				return ConvertImageToFake32RGBA(sourceImage);
			}

			// Convert Gray8 Images to own Grayscale Pixel Format
			if (sourceImage.Format == PixelFormats.Gray8)
			{
				return ImageUtilities.ConvertToGrayscale(sourceImage);
			}

			return sourceImage;
		}
		#endregion

		public void DeleteAll()
		{
			DeleteCache();
		}

		/// <summary>
		/// Channel cache keys are file paths, so entries under FileSystemLocation are removed from
		/// both caches. Keys are collected first so the key collection is not modified while it is
		/// enumerated.
		/// </summary>
		public void DeleteCache()
		{
			DeleteCompoundCache();

			lock (imageCache8b)
			{
				var deleteCache8b = new System.Collections.Generic.List<string>();
				foreach (var itemkey in imageCache8b.Keys)
				{
					if (itemkey.StartsWith(FileSystemLocation))
					{
						deleteCache8b.Add(itemkey);
					}
				}
				foreach (var deleteCacheKey in deleteCache8b)
				{
					imageCache8b.Remove(deleteCacheKey);
				}
			}

			lock (imageCache32b)
			{
				var deleteCache32b = new System.Collections.Generic.List<string>();
				foreach (var itemkey in imageCache32b.Keys)
				{
					if (itemkey.StartsWith(FileSystemLocation))
					{
						deleteCache32b.Add(itemkey);
					}
				}
				foreach (var deleteCacheKey in deleteCache32b)
				{
					imageCache32b.Remove(deleteCacheKey);
				}
			}
		}

		private void DeleteCompoundCache()
		{
			// The topmost copies are derived from compound renders, so they are disposed together
			// with them.
			if (topmostTileCache != null)
			{				
				DisposeTopMostCache();
			}
			lock (compoundImageCache)
			{
				var prefix = ImageRenderer.KeyPrefixFor(this);
				var deleteCache = new System.Collections.Generic.List<string>();
				foreach (var itemkey in compoundImageCache.Keys)
				{
					if (itemkey.StartsWith(prefix))
					{
						deleteCache.Add(itemkey);
					}
				}
				foreach (var deleteCacheKey in deleteCache)
				{
					compoundImageCache.Remove(deleteCacheKey);
				}
			}
		}

		/// <summary>
		/// Entries are marked invalid rather than removed, so the next GetImage for each one queues
		/// a rerender.
		/// </summary>
		protected void InvalidateCompoundCache()
		{
			lock (compoundImageCache)
			{
				var prefix = ImageRenderer.KeyPrefixFor(this);
				foreach (var itemkey in compoundImageCache.Keys)
				{
					if (itemkey.StartsWith(prefix))
					{
						compoundImageCache.Invalidate(itemkey);
					}
				}
			}
			if (keepTopmost && this.topmostTileCache != null)
			{
				// A level-0 render rebuilds the topmost copies through UpdateResultCache.
				QueueLoad(0, 0, 0);
			}
		}

		#region Cannot be used

		public virtual void SaveImage(Bitmap image, int level, int column, int row)
		{
			throw new NotSupportedException("ComputedTileImageProvider cannot save anything on disk.");
		}

		public void DeleteImage(int level, int column, int row)
		{
			throw new NotSupportedException("ComputedTileImageProvider cannot delete anything from disk.");
		}

		public virtual bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
		{
			throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk and cannot move any images");
		}

		public virtual void ImageChanged(int level, int column, int row)
		{
			throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk and should not have any images changed after they're created");
		}

		public string FilePathTemplate { get { throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk"); } }

		#endregion

		#region Format

		public virtual PixelFormat Format
		{
			get
			{
				return PixelFormats.Bgra32;
			}
		}
		#endregion

		#region Pre-processing parameters

		public IPreprocessParameters PreprocessParameters
		{
			get { return preprocessParameters; }
			set
			{
				// The version is bumped only when a different object is assigned; a property
				// change on the same object invalidates cached tiles but leaves the version
				// unchanged.
				if (!Equals(preprocessParameters, value))
				{
					if (preprocessParameters != null)
					{
						preprocessParameters.PropertyChanged -= this.PreprocessParameters_PropertyChanged;
					}
					// Assigned under the compound cache lock, the same lock
					// ImageRenderer.GetFilesRequired copies under, so a render never pairs the new
					// parameters with the old version.
					lock (this.compoundImageCache)
					{
						preprocessParameters = value;
						preprocessParametersVersion++;
					}
					if (preprocessParameters != null)
					{
						preprocessParameters.PropertyChanged += this.PreprocessParameters_PropertyChanged;
					}
					ApplyNewPreprocessParameters();
				}
			}
		}

		private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ApplyNewPreprocessParameters();
		}

		protected virtual void ApplyNewPreprocessParameters()
		{
			this.InvalidateCompoundCache();
		}

		#endregion

		#region IDispose

		protected void DisposeTopMostCache()
		{
			lock (this.topTileCacheLock)
			{
				if (topmostTileCache != null)
				{
					foreach (var tileCache in topmostTileCache)
					{
						tileCache.Value?.Dispose();
					}
					topmostTileCache.Clear();
					topmostTileCache = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed;

		/// <summary>
		/// Unhooks the parameter events, disposes the topmost copies and signals the worker to
		/// stop; the caches passed to the constructor are not disposed here.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (preprocessParameters != null)
					{
						preprocessParameters.PropertyChanged -= this.PreprocessParameters_PropertyChanged;
					}
					this.DisposeTopMostCache();

					if (quitWorkerThreads != null)
					{
						quitWorkerThreads.Set();
					}
				}
				disposed = true;
			}
		}

		#endregion

		#region Utilities

		WriteableBitmap bitmapSourceBuffer;
		WriteableBitmap transformedBitmapBuffer;
		FormatConvertedBitmap formatBitmapBuffer;

		/// <summary>
		/// Reuses one WriteableBitmap per provider while it stays on the same thread, so each call
		/// overwrites the pixels returned by the previous one. On a first call or another thread
		/// the buffer is recreated; on the same thread a change of size or format throws
		/// ArgumentException.
		/// </summary>
		private WriteableBitmap PixelsToBitmapSource(int pixelWidth, int pixelHeight, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette)
		{
			if (bitmapSourceBuffer == null || !bitmapSourceBuffer.CheckAccess())
			{
				transformedBitmapBuffer = null;
				bitmapSourceBuffer = new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, pixelFormat, ImageUtilities.ConvertPalette(palette));
			}
			else if (bitmapSourceBuffer.PixelWidth != pixelWidth ||
				bitmapSourceBuffer.PixelHeight != pixelHeight ||
				bitmapSourceBuffer.Format != pixelFormat
				)
			{
				throw new ArgumentException("Buffer parameters changed.");
			}

			bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);

			return bitmapSourceBuffer;
		}

		#region Pyramid Build

		/// <summary>Shrinks the given pixels to half size and converts them to the format of this provider</summary>
		public BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette)
		{
			// Pixels are first written into the reusable buffer, then shrunk; the result is
			// returned directly when already in Format, otherwise through a new converter to
			// Format using the given palette.
			var input = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);
			this.transformedBitmapBuffer = WriteableBitmapUtil.BilinearShrinkHalfSize(input);
			// A converter from an earlier call ignores changes made after initialisation, so it
			// is dropped and a new one is built for the new halved image.
			if (this.formatBitmapBuffer != null && this.formatBitmapBuffer.CheckAccess())
			{
				this.formatBitmapBuffer = null;
			}
			if (this.transformedBitmapBuffer.Format != Format)
			{
				if (this.formatBitmapBuffer == null || !this.formatBitmapBuffer.CheckAccess())
				{
					this.formatBitmapBuffer = new FormatConvertedBitmap();
					this.formatBitmapBuffer.BeginInit();
					this.formatBitmapBuffer.Source = this.transformedBitmapBuffer;
					this.formatBitmapBuffer.DestinationFormat = Format;
					this.formatBitmapBuffer.DestinationPalette = ImageUtilities.ConvertPalette(palette);
					this.formatBitmapBuffer.EndInit();
				}
				return this.formatBitmapBuffer;
			}
			return this.transformedBitmapBuffer;
		}

		/// <summary>
		/// Decides whether a free cached bitmap can be recycled: width, height and pixel format
		/// must all match exactly.
		/// </summary>
		private class BitmapValidator
		{
			private Size size;
			private System.Drawing.Imaging.PixelFormat pixelFormat;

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
	}
	#endregion
	#endregion
}
