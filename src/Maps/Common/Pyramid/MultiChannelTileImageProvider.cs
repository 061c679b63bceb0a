/*
 * Serves computed tiles that combine one image per channel into a compound image for a chosen Z
 * plane and time frame. Initialize inspects the folder once to pick one of three directory
 * layouts, and GenerateFilename builds each channel's tile path from that layout and the file path
 * template. A nested renderer lists the per-channel files a tile needs and hands the loaded
 * images, with copied preprocessing parameters, to the shared MultiChannelCorrelator. Changing the
 * current Z plane or time frame clears the compound cache, and renderers made for an older plane
 * or frame report themselves stale. MoveImage and ImageChanged re-key or invalidate cached entries
 * across every Z plane and time frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;

using Rendario.Common.Cache;
using Maps.Common.Utils;
using Maps.Common.Various;

namespace Maps.Common.Pyramid
{
    public class MultiChannelTileImageProvider : ComputedTileImageProvider
    {
        #region Private Fields
        /// <summary>
        /// Composite format string that receives time frame, Z plane and channel as arguments 0, 1
        /// and 2; it is used only by the standard layout.
        /// </summary>
        private string pyramidFolderNameFormat;
        private int numChannels;
        /// <summary>
        /// Set by Initialize when the data subfolder sits directly under the root; it is checked
        /// before simpleMultiChannel, so it wins if both would apply.
        /// </summary>
        private bool usesOldDirectoryStructure;
        /// <summary>
        /// Set when any top-level directory name parses as an integer, meaning channels are
        /// root-level folders.
        /// </summary>
        private bool simpleMultiChannel;

        /// <summary>
        /// Both counts start at 1, so MoveImage and ImageChanged still visit plane 0 and frame 0
        /// when they are never set.
        /// </summary>
        private int numZPlanes = 1;
        private int numTimeFrames = 1;
        private int currentZPlane;
        private int currentTimeFrame;

        private readonly string filePathTemplate;
        #endregion

        public string PyramidDataSubfolder { get; private set; }

        #region Construction
        public MultiChannelTileImageProvider(int numChannels, string fileSystemLocation, string pyramidDataSubfolder, Size tileSize, string filePathTemplate,
            PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache, string pyramidFolderNameFormat,
            bool keepTopmost = false)
            : base(fileSystemLocation, tileSize, cache8b, cache32b, compoundCache, keepTopmost)
        {
            this.numChannels = numChannels;
            this.PyramidDataSubfolder = pyramidDataSubfolder;
            this.filePathTemplate = filePathTemplate;
            this.pyramidFolderNameFormat = pyramidFolderNameFormat;

            // Runs last because the layout checks and GenerateFilename depend on the fields
            // assigned above.
            this.Initialize();
        }
        #endregion

        #region Methods
        protected void Initialize()
        {
            // Layout detection order: a data subfolder directly under the root means the
            // single-channel layout; otherwise any integer-named subfolder, such as "0" or "1",
            // means channel folders at the top; if neither is found, or the root does not exist,
            // the standard formatted folder names are assumed.
            if (System.IO.Directory.Exists(System.IO.Path.Combine(this.FileSystemLocation, this.PyramidDataSubfolder)))
            {
                this.usesOldDirectoryStructure = true;
            }
            else if (System.IO.Directory.Exists(this.FileSystemLocation))
            {
                string[] directories = System.IO.Directory.GetDirectories(this.FileSystemLocation);
                if ((directories != null) && (directories.Length > 0))
                {
                    // check to see if the top level is channels, e.g. [Pyramid]/[Channel index]/[EXPLORER_Files]
                    foreach (var directory in directories)
                    {
                        int n;
                        if (int.TryParse(System.IO.Path.GetFileName(directory), out n))
                        {
                            // this is a numbered channel directory
                            this.simpleMultiChannel = true;
                            break;
                        }
                    }
                }
            }

            // The disk pixel format is taken from GetImageFormat for level 0, column 0, row 0, and
            // this call comes after the layout flags are set.
            this.DiskPixelFormat = GetImageFormat(0, 0, 0);
        }

        private string GenerateFilename(int channel, int level, int column, int row, int zPlane, int timeFrame)
        {
            // Placeholders {l}, {c} and {r} are replaced by level, column and row; for example,
            // the template "{l}/{c}_{r}.png" with level 2, column 5 and row 7 gives "2/5_7.png".
            string filename = this.filePathTemplate;
            filename = filename.Replace("{l}", level.ToString());
            filename = filename.Replace("{c}", column.ToString());
            filename = filename.Replace("{r}", row.ToString());

            // there are three ways to organize the underlying directories:
            // third dimension values in directory names (standard): [Pyramid]/[Channel index]_z[z]_t[t]/[EXPLORER_Files]
            // channels as top-level root directories: [Pyramid]/[Channel index]/[EXPLORER_Files]
            // original directory (no multi channel support): [Pyramid]/[EXPLORER_Files]
            if (this.usesOldDirectoryStructure)
            {
                // In this layout the channel, Z plane and time frame are ignored, so every channel
                // resolves to the same file.
                filename = System.IO.Path.Combine(System.IO.Path.Combine(this.FileSystemLocation, this.PyramidDataSubfolder), filename);
            }
            else if (this.simpleMultiChannel)
            {
                filename = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(this.FileSystemLocation, channel.ToString()), this.PyramidDataSubfolder), filename);
            }
            else
            {
                // Example: a format of "{2}_z{1}_t{0}" with channel 1, Z plane 0 and time frame 3
                // gives the folder "1_z0_t3".
                string channelPath = string.Format(this.pyramidFolderNameFormat, timeFrame, zPlane, channel);
                filename = System.IO.Path.Combine(this.FileSystemLocation, channelPath, this.PyramidDataSubfolder, filename);
            }
            return filename;
        }

        public int NumChannels
        {
            get { return this.numChannels; }
        }

        public int NumZPlanes
        {
            get { return this.numZPlanes; }
            // Changing a count touches no cache; it only widens or narrows the ranges that
            // MoveImage and ImageChanged walk.
            set
            {
                if (numZPlanes != value)
                {
                    numZPlanes = value;
                }
            }
        }

        public int NumTimeFrames
        {
            get { return this.numTimeFrames; }
            set
            {
                if (numTimeFrames != value)
                {
                    numTimeFrames = value;
                }
            }
        }

        public int CurrentZPlane
        {
            get { return this.currentZPlane; }
            set
            {
                // Only a real change clears the compound cache, because compound tiles built for
                // the old plane are not the ones to show now.
                if (this.currentZPlane != value)
                {
                    this.currentZPlane = value;
                    InvalidateCompoundCache();
                }
            }
        }

        public int CurrentTimeFrame
        {
            get { return this.currentTimeFrame; }
            set
            {
                if (this.currentTimeFrame != value)
                {
                    this.currentTimeFrame = value;
                    InvalidateCompoundCache();
                }
            }
        }
        #endregion

        #region Explorer Interface
        /// <summary>
        /// Each renderer captures the current Z plane and time frame when it is created, so a later
        /// change makes it report StillCurrent as false.
        /// </summary>
        protected override ImageRenderer CreateImageRenderer(int level, int column, int row)
        {
            return new MultiChannelImageRenderer(this, level, column, row, this.CurrentZPlane, this.CurrentTimeFrame);
        }

        public override bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            // The compound cache is locked before the load queue, so pending requests and cached
            // tiles are moved together.
            lock (this.compoundImageCache)
            {
                lock (this.imageLoadRequestQueue)
                {
                    // remove old images from cache
                    for (int z = 0; z < NumZPlanes; z++)
                    {
                        for (int t = 0; t < NumTimeFrames; t++)
                        {
                            string oldKey = MultiChannelImageRenderer.KeyFor(this, oldLevel, oldColumn, oldRow, z, t);
                            string newKey = MultiChannelImageRenderer.KeyFor(this, newLevel, newColumn, newRow, z, t);

                            // A pending load for the old location is taken out and replaced by a
                            // clone aimed at the new location, keeping the same plane and frame.
                            ImageRenderer request = this.imageLoadRequestQueue.Get(oldKey);    // use old key first to avoid fetching again in this.QueueLoad
                            if (request != null)
                            {
                                this.imageLoadRequestQueue.Remove(request);

                                ImageRenderer newRequest = request.CloneRequestWhenMovedToNewLocation(newLevel, newColumn, newRow);
                                this.imageLoadRequestQueue.Add(newRequest);
                            }

                            // When topmost tiles are kept and a topmost cache exists, the whole
                            // topmost cache is disposed for each plane and frame pair, and the
                            // compound entry is left unmoved.
                            if (this.keepTopmost && (this.topmostTileCache != null))
                            {
                                DisposeTopMostCache();
                                continue;
                            }
                            else if (this.keepTopmost && (newLevel == 0))
                            {
                                this.compoundImageCache.Remove(oldKey);
                                continue;
                            }

                            // The entry is moved by key only when it is present; the fetched image
                            // is disposed right after the check.
                            using (var cachedImage = this.compoundImageCache.Get(oldKey))
                            {
                                if (cachedImage != null)
                                {
                                    this.compoundImageCache.Move(oldKey, newKey);
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        public override void ImageChanged(int level, int column, int row)
        { 
            // Locks are taken compound, then 8-bit, then 32-bit; for each plane and frame, every
            // channel file is invalidated in both per-file caches, and then the compound entry is
            // invalidated.
            lock (this.compoundImageCache)
            {
                lock (this.imageCache8b)
                {
                    lock (this.imageCache32b)
                    {
                        for (int z = 0; z < NumZPlanes; z++)
                        {
                            for (int t = 0; t < NumTimeFrames; t++)
                            {
                                for (int ch = 0; ch < this.numChannels; ch++)
                                {
                                    string filename = GenerateFilename(ch, level, column, row, z, t);
                                    if (this.imageCache8b.IsCached(filename))
                                    {
                                        this.imageCache8b.Invalidate(filename);
                                    }
                                    if (this.imageCache32b.IsCached(filename))
                                    {
                                        this.imageCache32b.Invalidate(filename);
                                    }
                                }

                                string compoundKey = MultiChannelImageRenderer.KeyFor(this, level, column, row, z, t);
                                if (this.compoundImageCache.IsCached(compoundKey))
                                {
                                    this.compoundImageCache.Invalidate(compoundKey);
                                }
                            }
                        }
                    }
                }
            }

            // With keepTopmost set, a change at level 0 queues tile (0, 0, 0) for loading again as
            // soon as the caches are cleared.
            if (this.keepTopmost && (level == 0))
            {
                this.QueueLoad(0, 0, 0);
            }
        }
        #endregion

        #region MultiChannelImageRenderer
        /// <summary>
        /// Renders one compound tile for a fixed level, column, row, Z plane and time frame.
        /// </summary>
        protected class MultiChannelImageRenderer : ImageRenderer
        {
            public new MultiChannelTileImageProvider Owner
            {
                get { return (MultiChannelTileImageProvider)base.Owner; }
            }

            public int ZPlane { get; set; }
            public int TimeFrame { get; set; }

            protected new MultiChannelPreprocessParameters PreProcessParametersCopied
            {
                get { return (MultiChannelPreprocessParameters)base.PreProcessParametersCopied; }
            }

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

            /// <summary>
            /// Returns an empty string for any plane and frame, so a compound key depends only on
            /// owner, level, column and row; plane 0 and plane 3 of tile (1, 2, 3) get the same
            /// key.
            /// </summary>
            private static string KeySuffixFor(int zPlane, int timeFrame)
            {
                return string.Empty;
            }


            public override bool StillCurrent
            {
                get
                {
                    // A renderer becomes stale once the owner's current plane or frame differs
                    // from the one it was created for.
                    return (this.ZPlane == Owner.CurrentZPlane) && (this.TimeFrame == Owner.CurrentTimeFrame);
                }
            }

            #region Cache Fill
            protected override IEnumerable<string> GetFilesRequiredInternal()
            {
                // Lists one file per channel, in order from 0 to NumChannels - 1; a negative level
                // is clamped to 0, so level -1 reads the level 0 files.
                return Enumerable.Range(0, Owner.NumChannels)
                            .Select(channel => Owner.GenerateFilename(channel, Math.Max(0, this.Level), this.Column, this.Row, this.ZPlane, this.TimeFrame))
                            .ToList();
            }
            #endregion

            #region Compound Rendering
            public override void RenderCompoundImage(IEnumerable<System.Drawing.Bitmap> inputImages, System.Drawing.Bitmap output)
            {
                // Each input image is wrapped with the owner's disk pixel depth, and the
                // correlator writes the combined result into output using this tile's key and the
                // copied preprocessing parameters.
                MultiChannelCorrelator.ChannelImageRecord[] inputs = inputImages
                    .Select(inputImage => new MultiChannelCorrelator.ChannelImageRecord(inputImage, Owner.DiskPixelFormatDepth))
                    .ToArray();

                var pars = this.PreProcessParametersCopied;
                MultiChannelCorrelator.Instance.CreateMultiChannel(this.Key, inputs, pars, output);
            }
            #endregion

            #region Cloning
            public override ComputedTileImageProvider.ImageRenderer CloneRequestWhenMovedToNewLocation(int newLevel, int newColumn, int newRow)
            {
                // The clone keeps this renderer's plane and frame but takes the new level, column
                // and row.
                return new MultiChannelImageRenderer(this.Owner, newLevel, newColumn, newRow, this.ZPlane, this.TimeFrame);
            }
            #endregion
        }
        #endregion
    }
}
