using System;
using System.Runtime.Serialization;
using System.Threading;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Base class for all jobs used by QueuedJobWorker.
    /// </summary>
    [DataContract(IsReference = true)]
    public class JobBase : IDisposable
    {
        /// <summary>
        /// Handles do not survive serialization, so this event is recreated after deserializing.
        /// </summary>
        private ManualResetEvent finished;
        private bool disposed;

        protected JobBase()
        {
            Running = false;
            finished = new ManualResetEvent(false);
        }

        /// <summary>
        /// Indicates whether this job is being processed.
        /// </summary>
        [DataMember]
        public bool Running { get; set; }

        /// <summary>
        /// Signalled when this job has been done.
        /// </summary>
        public ManualResetEvent Finished
        {
            get { return finished; }
        }

        /// <summary>
        /// The constructor is not run on deserialization, so without this Finished would be null.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            finished = new ManualResetEvent(false);
        }

        /// <summary>
        /// Dispose of objects used by job.
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// When overridden dispose of objects used by job.
        /// </summary>
        /// <param name="disposing">True if being disposed, false if finalizing</param>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Only disposed on an explicit Dispose; during finalization the event may already
                // have been finalized.
                finished.Dispose();
            }
        }

        ~JobBase()
        {
            OnDispose(false);
        }
    }
}
