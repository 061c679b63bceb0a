using System;
using System.Windows;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Threading;

using Maps.Plugins.Interfaces;
using Maps.Common.Various;
using Maps.Common.Utils;



namespace Maps.Common.ImageAnalysis
{
    /// <summary>
    /// Keeps a channel histogram up to date as tiles change. Images are read on the shared worker,
    /// and the results arrive through TileProcess.
    /// </summary>
    public class TileSetHistogramCalculator : ITileSetImageAnalyzer
    {
        #region IDisposable Members

        private bool disposed = false;

        #endregion

        #region Fields

        private string projectLocation; // the absolute location of the project

        private IHistogram histogram;

        #endregion

        #region Properties

        /// <summary>
        /// The Histogram to be populated
        /// </summary>
        public IHistogram Histogram
        {
            get
            {
                return this.histogram;
            }
        }

        ImageHistogramCalculator innerCalculator;

        public Guid ChannelGuid { get; private set; }

        #endregion

        /// <summary>
        /// Create a tile set histogram calculator
        /// </summary>
        /// <param name="projectLocation">The absolute location of the project</param>
        /// <param name="channelGuid">Unique key that identifies this channel</param>
        public TileSetHistogramCalculator(string projectLocation, Guid channelGuid)
        {
            this.projectLocation = projectLocation;
            this.ChannelGuid = channelGuid;
            innerCalculator = new ImageHistogramCalculator();
            // Subscribes to the process-wide worker. Dispose unsubscribes, and without that the
            // worker keeps this object reachable.
            Worker.TileProcess += new EventHandler<TileSetHistogramWorker.TileProcessEventArgs>(TileSetHistogramWorker_TileProcess);
        }

        private TileSetHistogramWorker Worker { get { return TileSetHistogramWorker.Instance; } }

        #region Events

         public event EventHandler<HistogramChangeEventArgs> HistogramChanged;

         private void OnHistogramChanged(HistogramChangeReason reason)
         {
             HistogramChanged?.Invoke(this, new HistogramChangeEventArgs(reason));
         }
        #endregion
        /// <summary>
        /// Initialize the TileSetHistogramCalculator object if you called the default constructor
        /// </summary>
        public void Initialize(IHistogram histogram)
        {
            this.histogram = histogram;
            innerCalculator.Initialize(histogram);
        }

        #region ITileSetImageAnalyzer Members

        /// <summary>
        /// Serialises queue changes made by this calculator, so that a dequeue and the matching
        /// enqueue happen together.
        /// </summary>
        readonly object globalLock = new object();

        /// <summary>
        /// Indicate the start of a series of changes. Call BatchEnd to signal the changes are complete
        /// </summary>
        public void BatchBegin()
        {

        }

        /// <summary>
        /// Indicate the end of a series of changes. Call after calling BatchBegin
        /// </summary>
        public void BatchEnd()
        {

        }

        /// <summary>
        /// Drops the pending jobs of this channel before clearing, so that queued tiles do not
        /// refill the cleared histogram.
        /// </summary>
        public void Reset()
        {
            lock (globalLock)
            {
                // Waits for any job of this channel that is running before the histogram is
                // cleared.
                this.Worker.DequeueTiles(this.ChannelGuid);
                this.innerCalculator.Reset();
                this.OnHistogramChanged(HistogramChangeReason.Reset);
            }
        }

        /// <summary>
        /// Resize tileset to fit the new number of columns and rows
        /// </summary>
        /// <param name="newColumns">The new value for the number of columns</param>
        /// <param name="newRows">The new value for the number of rows</param>
        public void Resize(int newColumns, int newRows)
        {
            
        }

        /// <summary>
        /// Add an image to tile at column and row
        /// </summary>
        /// <param name="column">The column of the tile to add the image to</param>
        /// <param name="row">The row of the tile to add the image to</param>
        /// <param name="imagePath">The path of the image to add. Can be a relative path to the root folder.</param>
        /// <param name="subRect">The subrect of the image to use as tile. Can be null if the entire image is to be used</param>
        public void TileImageAdded(int column, int row, string imagePath, Rectangle subRect)
        {
            // subRect is not used; the whole image is queued.
            lock (globalLock)
            {
                this.Worker.EnqueueTile(projectLocation, this.ChannelGuid, column, row, imagePath);
            }
        }

        /// <summary>
        /// Remove an image from tile at column and row
        /// </summary>
        /// <param name="column">The column of the tile to remove the image from</param>
        /// <param name="row">The row of the tile to remove the image to</param>
        /// <param name="imagePath">The path of the image to remove. Can be a relative path to the root folder.</param>
        /// <param name="subRect">The subrect of the image to remove. Can be null if the entire image is to be removed</param>
        public void TileImageRemoved(int column, int row, string imagePath, Rectangle subRect)
        {
            lock (globalLock)
            {
                // If the tile was still queued, its pixels were never counted, so nothing needs
                // removing.
                if (!this.Worker.DequeueTile(projectLocation, this.ChannelGuid, column, row, imagePath))
                {
                    // Since we didn't find it waiting in the queue (at least its location), we need to tell the histogram to remove the old stats because they are now invalid. 
                    try { this.RemoveImage(System.IO.Path.Combine(projectLocation, imagePath)); }
                    catch (Exception e) { Properties.Log.Error("Exception thrown during histogram calculation for " + imagePath, e); }

                    this.OnHistogramChanged(HistogramChangeReason.Reset);
                }
            }
        }

        /// <summary>
        /// Change the image at column and row in tile to image at newImagePath
        /// </summary>
        /// <param name="column">The column of the tile to change the image to</param>
        /// <param name="row">The row of the tile to change the image to</param>
        /// <param name="oldImagePath">The path of the old image to remove. Can be a relative path to the root folder.</param>
        /// <param name="newImagePath">The path of the new image to add. Can be a relative path to the root folder.</param>
        /// <param name="oldSubRect">The subrect of the old image</param>
        /// <param name="newSubRect">The subrect of the new image</param>
        public void TileImageChanged(int column, int row, string oldImagePath, string newImagePath, Rectangle oldSubRect, Rectangle newSubRect)
        {
            lock (globalLock)
            {
                // An empty or null old path means there was no previous image to remove.
                if (oldImagePath != null && oldImagePath.Length > 0 && !this.Worker.DequeueTile(projectLocation, this.ChannelGuid, column, row, oldImagePath))
                {
                    // Since we didn't find it waiting in the queue (at least its location), we need to tell the histogram to remove the old stats because they are now invalid. 
                    try { this.RemoveImage(System.IO.Path.Combine(projectLocation, oldImagePath)); }
                    catch (Exception e) { Properties.Log.Error("Exception thrown during histogram calculation for " + oldImagePath, e); }
                }

                if (newImagePath != null && newImagePath.Length > 0)
                {
                    this.Worker.EnqueueTile(projectLocation, this.ChannelGuid, column, row, newImagePath);
                }
            }
        }

        /// <summary>
        /// Change the image path at column and row in tile from oldImagePath to newImagePath
        /// </summary>
        /// <param name="column">The column of the tile to rename the image in</param>
        /// <param name="row">The row of the tile to rename the image in</param>
        /// <param name="oldImagePath">The old path of the image.</param>
        /// <param name="newImagePath">The new path of the image.</param>
        public void TileImageRenamed(int column, int row, string oldImagePath, string newImagePath)
        {
            lock (globalLock)
            {
                // A rename only requeues when the old path was still pending. An image that was
                // already counted keeps its counts, since the pixels are unchanged.
                bool foundOld = false;
                if (oldImagePath != null && oldImagePath.Length > 0 && this.Worker.DequeueTile(projectLocation, this.ChannelGuid, column, row, oldImagePath))
                {
                    foundOld = true;
                }

                if (foundOld && newImagePath != null && newImagePath.Length > 0)
                {
                    this.Worker.EnqueueTile(projectLocation, this.ChannelGuid, column, row, newImagePath);
                }
            }
        }

        public void TileImageMoved(int oldColumn, int oldRow, int newColumn, int newRow)
        {
            
        }

        #endregion

        /// <summary>
        /// The worker raises this for every channel, so events for other channels are ignored.
        /// </summary>
        void TileSetHistogramWorker_TileProcess(object sender, TileSetHistogramWorker.TileProcessEventArgs e)
        {
            if (e.ChannelGuid == this.ChannelGuid)
            {
                try { this.AddImage(System.IO.Path.Combine(projectLocation, e.ImagePath)); }
                catch (AccessViolationException av) { Properties.Log.Error("Exception thrown during histogram calculation for " + e.ImagePath, av); }
                this.OnHistogramChanged(HistogramChangeReason.Acquisition);
            }
        }

        /// <summary>
        /// Add an image to this histogram
        /// 
        /// This will increment the count for each histogram bin corresponding to each pixel value
        /// </summary>
        /// <param name="imageFullPath">The full path and filename of the image to add</param>
        private void AddImage(string imageFullPath)
        {
            // A file can contain several parts, such as pages of a multi-page tiff, and each part
            // is counted.
            using (ImageFileHelper fileHelper = new ImageFileHelper(imageFullPath))
            {
                foreach (ImageFileHelper.ImagePart imagePart in fileHelper.GetImageParts())
                {
                    AddImagePart(imagePart);
                }
            }
        }

        /// <summary>
        /// Add a single sub image or part of a multi-page tiff file
        /// </summary>
        /// <param name="imagePart">The image part to add</param>
        private void AddImagePart(ImageFileHelper.ImagePart imagePart)
        {
            innerCalculator.AddBitmapBuffer(imagePart.ImageBuffer);
        }

        /// <summary>
        /// Remove an image from this histogram
        /// </summary>
        /// <param name="imageFullPath">The full path and filename of the image to remove</param>
        private void RemoveImage(string imageFullPath)
        {
            using (ImageFileHelper fileHelper = new ImageFileHelper(imageFullPath))
            {
                foreach (ImageFileHelper.ImagePart imagePart in fileHelper.GetImageParts())
                {
                    RemoveImagePart(imagePart);
                }
            }
        }

        /// <summary>
        /// Remove a single sub image or part of a multi-page tiff file
        /// </summary>
        /// <param name="imagePart">The image part to remove</param>
        private void RemoveImagePart(ImageFileHelper.ImagePart imagePart)
        {
            innerCalculator.RemoveBitmapBuffer(imagePart.ImageBuffer);
        }

        #region IDisposable Members

      

        /// <summary>
        /// Only the disposing path touches the worker. The finalizer path only marks the object as
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Worker.DequeueTiles(this.ChannelGuid);
                    this.Worker.TileProcess -= new EventHandler<TileSetHistogramWorker.TileProcessEventArgs>(TileSetHistogramWorker_TileProcess);
                }
                
                disposed = true;
            }
           
           
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TileSetHistogramCalculator()
        {
            Dispose(false);
        }

        #endregion
    }
}
