using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Generic interface for an commad job worker
    /// </summary>
    /// <typeparam name="TJob">Type of the job operated on</typeparam>
    public interface IQueuedJobWorker<TJob> : IDisposable where TJob : JobBase
    {
        /// <summary>
        /// Raised when a job is added to the queue
        /// </summary>
        event EventHandler<EventArgs<TJob>> JobEnqueued;

        /// <summary>
        /// Raised when a job is removed from the queue
        /// </summary>
        event EventHandler<EventArgs<TJob>> JobDequeued;

        /// <summary>
        /// Notifies when the state changed or TimeRemaining/Progress/PercentComplete/CurrentActivityDescription changed 
        /// </summary>
        event EventHandler StateChanged;
        
        /// <summary>
        /// Enumerate through the jobs. IMPORTANT: immediately enter lock.
        /// </summary>
        /// <param name="actionMethod"></param>
        void EnumerateJobs(Action<TJob> actionMethod);

        /// <summary>
        /// Remove special jobs (delete command) from the queue
        /// </summary>
        /// <param name="jobsToDequeue"></param>
        void DequeueJobs(IEnumerable<TJob> jobsToDequeue);

        /// <summary>
        /// Add special jobs (delete command) to the queue
        /// </summary>
        /// <param name="jobs"></param>
        void EnqueueJobs(IEnumerable<TJob> jobs);

        /// <summary>
        /// Returns true if this server is busy
        /// </summary>
        /// <returns></returns>
        bool IsBusy();
        
        /// <summary>
        /// Returns true if this server is ready to take requests
        /// </summary>
        /// <returns></returns>
        bool IsReady();

        /// <summary>
        /// Stops the job
        /// </summary>
        void Stop();
    }
}
