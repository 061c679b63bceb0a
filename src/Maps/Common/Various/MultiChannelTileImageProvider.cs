/*
 * Builds composite tiles from several single-channel image pyramids, one per channel, for the
 * currently selected z-plane and time frame. Initialize picks one of three on-disk layouts, and
 * GenerateFilename uses it to turn channel, level, column, row, plane and frame into a file path.
 * Each composite tile is computed by a MultiChannelImageRenderer, which lists one file per channel
 * and passes the loaded bitmaps to MultiChannelCorrelator. Plane and frame are part of each
 * renderer's key, so switching CurrentZPlane or CurrentTimeFrame invalidates the compound cache,
 * and older requests stop reporting StillCurrent. MoveImage and ImageChanged loop over every plane
 * and frame so that queued requests and cached tiles stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;

using Rendario.Common.Cache;

using Maps.Common.Utils;
using Maps.Common.Properties;



namespace Maps.Common.Various
{
	public class MultiChannelTileImageProvider : ComputedTileImageProvider
	{
		private string pyramidFolderNameFormat;
		private int numChannels;
		private bool usesOldDirectoryStructure;
		private bool simpleMultiChannel;
		private int currentZPlane;
		private int currentTimeFrame;
		private readonly string filePathTemplate;
        
		public string PyramidDataSubfolder { get; private set; }

		public MultiChannelTileImageProvider(int numChannels, string fileSystemLocation, string pyramidDataSubfolder, Size tileSize, string filePathTemplate,
			PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache,
			string pyramidFolderNameFormat, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, cache8b, cache32b, compoundCache, keepTopmost)
		{
			this.numChannels = numChannels;
			this.PyramidDataSubfolder = pyramidDataSubfolder;
			this.filePathTemplate = filePathTemplate;
			this.pyramidFolderNameFormat = pyramidFolderNameFormat;

			// Runs only after PyramidDataSubfolder and the template fields are set, because layout
			// detection and GenerateFilename use them.
			this.Initialize();
		}

		protected void Initialize()
		{
			// Layouts are checked in order of precedence: a pyramid subfolder directly under the
			// location means the old layout; failing that, any immediate subfolder whose name
			// parses as an integer, such as "0", means the simple per-channel layout. If neither
			// applies, or the location does not exist, both flags stay false and folder names come
			// from pyramidFolderNameFormat.
			if (Directory.Exists(Path.Combine(this.FileSystemLocation, this.PyramidDataSubfolder)))
			{
				usesOldDirectoryStructure = true;
			}
			else if (Directory.Exists(this.FileSystemLocation))
			{
				string[] subdirs = Directory.GetDirectories(this.FileSystemLocation);
				if ((subdirs != null) && (subdirs.Length > 0))
				{
					foreach (string subdir in subdirs)
					{
						int res;
						if (Int32.TryParse(Path.GetFileName(subdir), out res))
						{
							simpleMultiChannel = true;
							break;
						}
					}
				}
			}

			// The disk pixel format is taken from the tile at level 0, column 0, row 0.
			this.DiskPixelFormat = this.GetImageFormat(0, 0, 0);
		}

		private string GenerateFilename(int channel, int level, int column, int row, int zPlane, int timeFrame)
		{
			string filePath = this.filePathTemplate;
			// Fills the {l}, {c} and {r} placeholders. For example, "{l}_{c}_{r}.png" with level
			// 2, column 5 and row 7 becomes "2_5_7.png".
			filePath = filePath.Replace("{l}", level.ToString());
			filePath = filePath.Replace("{c}", column.ToString());
			filePath = filePath.Replace("{r}", row.ToString());

			if (this.usesOldDirectoryStructure)
			{
				// The old layout ignores channel, plane and frame, so every channel resolves to
				// the same file.
				filePath = Path.Combine(Path.Combine(FileSystemLocation, this.PyramidDataSubfolder), filePath);
			}
			else if (simpleMultiChannel)
			{
				// The simple layout uses location/channel/subfolder/file; plane and frame are
				// ignored.
				filePath = Path.Combine(Path.Combine(Path.Combine(this.FileSystemLocation, channel.ToString()), this.PyramidDataSubfolder), filePath);
			}
			else
			{
				// The format arguments are {0} = time frame, {1} = z-plane and {2} = channel.
				string pyramidFolderName = string.Format(this.pyramidFolderNameFormat, timeFrame, zPlane, channel);
				filePath = Path.Combine(this.FileSystemLocation, pyramidFolderName, this.PyramidDataSubfolder, filePath);
			}
			return filePath;
		}


		public int NumChannels
		{
			get
			{
				return this.numChannels;
			}
		}


		/// <summary>
		/// NumZPlanes and NumTimeFrames default to 1 and only bound the loops in MoveImage and
		/// ImageChanged; changing them invalidates nothing.
		/// </summary>
		private int numZPlanes = 1;
		public int NumZPlanes
		{
			get
			{
				return this.numZPlanes;
			}
			set
			{
				if (this.numZPlanes != value)
				{
					this.numZPlanes = value;
				}
			}
		}

		private int numTimeFrames = 1;
		public int NumTimeFrames
		{
			get
			{
				return this.numTimeFrames;
			}
			set
			{
				if (this.numTimeFrames != value)
				{
					this.numTimeFrames = value;
				}
			}
		}

		public int CurrentZPlane
		{
			get
			{
				return this.currentZPlane;
			}
			set
			{
				if (this.currentZPlane != value)
				{
					this.currentZPlane = value;
					// Compound tiles cached for the previous plane are dropped so that newly
					// requested tiles are rendered for the new plane.
					this.InvalidateCompoundCache();
				}
			}
		}

		public int CurrentTimeFrame
		{
			get
			{
				return this.currentTimeFrame;
			}
			set
			{
				if (this.currentTimeFrame != value)
				{
					this.currentTimeFrame = value;
					this.InvalidateCompoundCache();
				}
			}
		}

		protected override ComputedTileImageProvider.ImageRenderer CreateImageRenderer(int level, int column, int row)
		{
			return new MultiChannelImageRenderer(this, level, column, row, this.CurrentZPlane, this.CurrentTimeFrame);
		}

		public override bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
		{
			// The compound cache is locked before the request queue. For each plane and frame, a
			// pending request at the old position is removed and replaced by a clone that targets
			// the new position.
			lock (this.compoundImageCache)
			{
				lock (this.imageLoadRequestQueue)
				{
					for (int zPlane = 0; zPlane < this.NumZPlanes; zPlane++)
					{
						for (int timeFrame = 0; timeFrame < this.NumTimeFrames; timeFrame++)
						{
							string srcKey = MultiChannelImageRenderer.KeyFor(this, oldLevel, oldColumn, oldRow, zPlane, timeFrame);
							string dstKey = MultiChannelImageRenderer.KeyFor(this, newLevel, newColumn, newRow, zPlane, timeFrame);

							ImageRenderer srcImage = imageLoadRequestQueue.Get(srcKey);
							if (srcImage != null)
							{
								imageLoadRequestQueue.Remove(srcImage);
								ImageRenderer dstImage = srcImage.CloneRequestWhenMovedToNewLocation(newLevel, newColumn, newRow);
								imageLoadRequestQueue.Push(dstImage);
							}

							// The topmost cache, if present, is disposed; otherwise, when
							// keepTopmost is set and the target is level 0, the cached tile is
							// removed instead of moved. In all other cases an existing cached tile
							// is re-keyed.
							if (this.keepTopmost && this.topmostTileCache != null)
							{
								this.DisposeTopMostCache();
							}
							else if (this.keepTopmost && newLevel == 0)
							{
								this.compoundImageCache.Remove(srcKey);
							}
							else
							{
								// The bitmap is fetched only to test that an entry exists and is
								// disposed by the using block; the cache entry itself is moved by
								// key.
								using (var bitmap = this.compoundImageCache.Get(srcKey))
								{
									if (bitmap != null)
										this.compoundImageCache.Move(srcKey, dstKey);
								}
							}
						}
					}
				}
			}
			// Reports success in every case.
			return true;
		}

		public override void ImageChanged(int level, int column, int row)
		{
			lock (this.compoundImageCache)
			{
				// Locks are taken in the order compound, 8-bit, 32-bit. Every per-channel source
				// file for every plane and frame is invalidated in both channel caches, followed
				// by the compound tile for that plane and frame.
				lock (this.imageCache8b)
				{
					lock (this.imageCache32b)
					{
						for (int zPlane = 0; zPlane < NumZPlanes; zPlane++)
						{
							for (int timeFrame = 0; timeFrame < NumTimeFrames; timeFrame++)
							{
								for (int channel = 0; channel < this.numChannels; channel++)
								{
									string filePath = this.GenerateFilename(channel, level, column, row, zPlane, timeFrame);
									// The individual channel gets invalidated because it will not be replaced at once.
									// Some other call to this method will process the other channels and update them if necessary
									// in the cache.
									if (this.imageCache8b.IsCached(filePath))
									{
										this.imageCache8b.Invalidate(filePath);
									}
									if (this.imageCache32b.IsCached(filePath))
									{
										this.imageCache32b.Invalidate(filePath);
									}
								}

								string compoundKey = MultiChannelImageRenderer.KeyFor(this, level, column, row, zPlane, timeFrame);
								if (this.compoundImageCache.IsCached(compoundKey))
								{
									this.compoundImageCache.Invalidate(compoundKey);
								}
							}
						}
					}
				}
			}

			// After the locks are released, a changed level-0 tile under keepTopmost queues a
			// reload of the top tile.
			if (this.keepTopmost && (level == 0))
			{
				this.QueueLoad(0, 0, 0);
			}
		}

		protected class MultiChannelImageRenderer : ComputedTileImageProvider.ImageRenderer
		{
			/// <summary>
			/// Re-exposes the base Owner with the concrete type so the renderer can reach
			/// GenerateFilename and the current plane and frame.
			/// </summary>
			public new MultiChannelTileImageProvider Owner { get { return (MultiChannelTileImageProvider)base.Owner; } }

			public int ZPlane { get; set; }

			public int TimeFrame { get; set; }

			protected new MultiChannelPreprocessParameters PreProcessParametersCopied { get { return (MultiChannelPreprocessParameters)base.PreProcessParametersCopied; } }

			public MultiChannelImageRenderer(MultiChannelTileImageProvider owner, int level, int column, int row, int zPlane, int timeFrame)
				: base(owner, level, column, row, KeySuffixFor(zPlane, timeFrame))
			{
				this.ZPlane = zPlane;
				this.TimeFrame = timeFrame;
			}

			public static string KeyFor(MultiChannelTileImageProvider owner, int level, int column, int row, int zPlane, int timeFrame)
			{
				return ImageRenderer.KeyFor(owner, level, column, row, KeySuffixFor(zPlane, timeFrame));
			}

			private static string KeySuffixFor(int zPlane, int timeFrame)
			{
				// The suffix keeps keys distinct per plane and frame, for example
				// "zPlane=2,timeFrame=0".
				return string.Format("zPlane={0},timeFrame={1}", zPlane, timeFrame);
			}

			public override bool StillCurrent
			{
				get
				{
					// Becomes false as soon as the owner's current plane or frame differs from the
					// one this request was built for.
					return (this.ZPlane == Owner.CurrentZPlane) && (this.TimeFrame == Owner.CurrentTimeFrame);
				}
			}

			protected override IEnumerable<string> GetFilesRequiredInternal()
			{
				// One path per channel, in channel order from 0 to NumChannels - 1. Level is
				// clamped with Math.Max so that a negative level reads level-0 files.
				var files = Enumerable.Range(0, this.Owner.NumChannels)
					.Select(channel => this.Owner.GenerateFilename(channel, Math.Max(0, this.Level), this.Column, this.Row, this.ZPlane, this.TimeFrame))
					.ToList();
				return files;
			}

			public override void RenderCompoundImage(IEnumerable<Bitmap> inputImages, Bitmap output)
			{
				// Each input bitmap is wrapped together with the owner's disk pixel depth, and the
				// composite is written into output using the renderer's copied preprocessing
				// parameters.
				MultiChannelCorrelator.ChannelImageRecord[] channels = inputImages
					.Select(inputImage => new MultiChannelCorrelator.ChannelImageRecord(inputImage, this.Owner.DiskPixelFormatDepth)).ToArray();
				MultiChannelPreprocessParameters preProcessParameters = this.PreProcessParametersCopied;
				MultiChannelCorrelator.Instance.CreateMultiChannel(this.Key, channels, preProcessParameters, output);
			}

			public override ImageRenderer CloneRequestWhenMovedToNewLocation(int newLevel, int newColumn, int newRow)
			{
				// The clone keeps this request's plane and frame, so a moved request still renders
				// the slice it was created for.
				return new MultiChannelImageRenderer(this.Owner, newLevel, newColumn, newRow, this.ZPlane, this.TimeFrame);
			}
		}
	}
}
