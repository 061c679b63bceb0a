/*
 * Runs tile histogram jobs through one shared queued worker. Callers enqueue a job per tile image
 * and can remove queued jobs by image path or by channel. When the base worker processes a job,
 * DoWork raises TileProcess so that subscribers compute the histogram, and it counts errors so
 * that a repeatedly failing job is pushed to the end of the queue. The job type carries the
 * project, channel, grid position and image path and is serializable by data contract;
 * HistogramChangeEventArgs carries the reason a histogram changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Rendario.Applications.Common;


namespace Maps.Common.ImageAnalysis
{
    public class TileSetHistogramWorker : QueuedJobWorker<TileSetHistogramJob>
    {
        #region Singleton

        private static object instanceSyncObject = new object();
        private static TileSetHistogramWorker instance = null;

        /// <summary>
        /// Created lazily on first access; the lock makes concurrent first callers share a single
        /// instance.
        /// </summary>
        public static TileSetHistogramWorker Instance
        {
            get
            {
                lock (instanceSyncObject)
                {
                    if (instance == null)
                    {
                        instance = new TileSetHistogramWorker();
                    }
                    return instance;
                }
            }
        }

        #endregion

        #region Events

       

        public event EventHandler<TileProcessEventArgs> TileEnqueued;
        public event EventHandler<TileProcessEventArgs> TileDequeued;
        public event EventHandler<TileProcessEventArgs> TileProcess;

        #endregion

        #region Class

        /// <summary>
        /// Copies the job's channel, grid position and image path so that handlers don't hold the
        /// job itself.
        /// </summary>
        public class TileProcessEventArgs : EventArgs
        {
            public TileProcessEventArgs(Guid channelGuid, int column, int row, string imagePath)
            {
                ChannelGuid = channelGuid;
                Column = column;
                Row = row;
                ImagePath = imagePath;
            }

            public Guid ChannelGuid { get; set; }
            public int Column { get; set; }
            public int Row { get; set; }
            public string ImagePath { get; set; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Counts consecutive failures across all jobs, not per job, and any success resets it.
        /// </summary>
        private int errorCounter;
        /// <summary>
        /// Serializes the public enqueue and dequeue methods against each other.
        /// </summary>
        private object syncObject = new object();
        #endregion Fields

        #region Constructors

        public TileSetHistogramWorker()
        {
        }

        #endregion Constructors

        #region Public Methods

        public void EnqueueTile(string projectLocation, Guid ChannelGuid, int column, int row, string imagePath)
        {
            lock (syncObject)
            {
                EnqueueJob(new TileSetHistogramJob(projectLocation, ChannelGuid, column, row, imagePath));
            }
        }

        public bool DequeueTile(string projectLocation, Guid ChannelGuid, int column, int row, string imagePath)
        {
            bool foundSomething;
            lock (syncObject)
            {
                foundSomething = false;
                // The predicate matches jobs by image path alone, ignoring case; the channel,
                // column, row and project arguments take no part in the match.
                this.DequeueJobsByCondition(delegate(TileSetHistogramJob job)
                {
                    if (string.Compare(job.ImagePath, imagePath, true) == 0)
                    {
                        foundSomething = true;
                        // A matched job that is already running is waited on until its Finished
                        // handle is set, so the caller returns only after that job's processing
                        // has completed.
                        if (job.Running)
                        {
                            while (!job.Finished.WaitOne())
                            {
                                if (!job.Running)
                                {
                                    return true;
                                }
                            }
                        }
                        return true;
                    }
                    return false;
                });

                // True when at least one job matched the path, which tells callers whether the
                // image was still pending.
                return foundSomething;
            }
        }
        public void DequeueTiles(Guid ChannelGuid)
        {
            lock (syncObject)
            {
                // Matches every job of the given channel.
                this.DequeueJobsByCondition(delegate(TileSetHistogramJob job)
                {
                    if (job.ChannelGuid == ChannelGuid)
                    {
                        if (job.Running)
                        {
                            // Waits in one-second slices and stops waiting early once the job
                            // reports that it is no longer running.
                            while (!job.Finished.WaitOne(1000))
                            {
                                if (!job.Running)
                                {
                                    return true;
                                }
                            }
                        }
                        return true;
                    }
                    return false;
                });
            }
        }
        #endregion Public Methods

        #region Protected Methods

        protected override void OnJobEnqueued(TileSetHistogramJob job)
        {
            // Each call raises the event with a fresh event-args object built from the job.
            this.TileEnqueued?.Invoke(this,
                    new TileProcessEventArgs(job.ChannelGuid, job.Column, job.Row, job.ImagePath));
        }

        protected override void OnJobDequeued(TileSetHistogramJob job)
        {
            this.TileDequeued?.Invoke(this,
                    new TileProcessEventArgs(job.ChannelGuid, job.Column, job.Row, job.ImagePath));
        }

        private void OnJobProcessed(TileSetHistogramJob job)
        {
            this.TileProcess?.Invoke(this, new TileProcessEventArgs(job.ChannelGuid, job.Column, job.Row, job.ImagePath));
        }

        /// <summary>
        /// TileProcess handlers run synchronously inside this call, so an exception from any
        /// handler lands in the catch below and the job reports failure.
        /// </summary>
        protected override bool DoWork(TileSetHistogramJob job)
        {
            bool result = false;

            try
            {
                this.OnJobProcessed(job);
                this.errorCounter = 0;
                result = true;
            }
            catch (Exception e)
            {
                Properties.Log.Error("Error in tile histogram calculation", e);
                ++errorCounter;

                // After the fourth consecutive failure, the job is moved to the back of the queue
                // by dequeuing and re-enqueuing it, and the counter restarts at zero.
                if (errorCounter >= 4)
                {
                    Properties.Log.Info("Histogram calculation failed 4 times, putting job to the end of the queue");
                    this.DequeueJob(job);
                    this.EnqueueJob(job);
                    errorCounter = 0;
                }
            }

            return result;
        }

        private class ProjectJobsCollector
        {
            public List<TileSetHistogramJob> JobsList { get; private set; }

            private string projectLocation;
            public ProjectJobsCollector(string projectLocation)
            {
                this.JobsList = new List<TileSetHistogramJob>();
                this.projectLocation = projectLocation;
            }

            public void VisitJob(TileSetHistogramJob job)
            {
                // Collects jobs whose ProjectLocation equals the given string exactly, with
                // case-sensitive ordinal comparison.
                if (job.ProjectLocation == this.projectLocation)
                {
                    this.JobsList.Add(job);
                }
            }
        }

        #endregion Protected Methods
    }

    /// <summary>
    /// TileSetHistogramJob
    /// </summary>
    [DataContract(IsReference=true)]
    public class TileSetHistogramJob : JobBase
    {
        #region Constructors

        public TileSetHistogramJob(string projectLocation, Guid channelGuid, int column, int row, string imagePath)
        {
            this.ProjectLocation = projectLocation;
            this.ChannelGuid = channelGuid;
            this.Column = column;
            this.Row = row;
            this.ImagePath = imagePath;
        }

        [DataMember]
        public string ProjectLocation { get; set; }
        [DataMember]
        public Guid ChannelGuid { get; set; }
        [DataMember]
        public int Column { get; set; }
        [DataMember]
        public int Row { get; set; }
        [DataMember]
        public string ImagePath { get; set; }

        #endregion Constructors


        #region Operators

        /// <summary>
        /// Equality uses only channel, row and column, so two jobs for the same grid cell compare
        /// equal even when their image paths or project locations differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as TileSetHistogramJob;
            return other != null && other.ChannelGuid == this.ChannelGuid && other.Row == this.Row && other.Column == this.Column;
        }
        public override int GetHashCode()
        {
            // Combining the same three hashes with XOR keeps the hash consistent with Equals.
            return this.ChannelGuid.GetHashCode() ^ this.Row.GetHashCode() ^ this.Column.GetHashCode();
        }
        #endregion Operators
    }
    /// <summary>
    /// Carries the reason passed to HistogramChanged.
    /// </summary>
    public class HistogramChangeEventArgs : EventArgs
    {
        public HistogramChangeEventArgs(HistogramChangeReason reason)
        {
            this.Reason = reason;
        }

        public HistogramChangeReason Reason { get; private set; }

    }
}
