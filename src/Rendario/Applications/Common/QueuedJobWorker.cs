using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Properties;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Utility class for performing a sequence of jobs on a background thread.
    /// </summary>
    /// <typeparam name="TJob">The type of job to be performed. This must
    /// be a class and derive from JobBase.</typeparam>
    public abstract class QueuedJobWorker<TJob> : IQueuedJobWorker<TJob>, IDisposable where TJob : JobBase
    {
        /// <summary>
        /// Running means jobs are being taken, Sleeping means waiting on the wakeup event, and
        /// Terminating is final.
        /// </summary>
        private enum WorkerThreadStateEnum
        {
            Running,
            Sleeping,
            Terminating
        }

        /// <summary>
        /// Queue of jobs to be performed.
        /// </summary>
        private readonly List<TJob> workerQueue;

        /// <summary>
        /// Thread to do the work. May be null when no active work.
        /// </summary>
        private BackgroundWorker workerThread;

        /// <summary>
        /// Signalled when the worker thread is not running or is about
        /// to exit.
        /// </summary>
        private readonly ManualResetEvent workerThreadFinishedEvent;

        /// <summary>
        /// Signalled when something is enqueued while the thread is
        /// sleeping.
        /// </summary>
        private readonly AutoResetEvent workerThreadWakeupEvent;

        /// <summary>
        /// Protected by workerQueue lock.
        /// </summary>
        private WorkerThreadStateEnum workerState;

        public event EventHandler StateChanged;

        private WorkerThreadStateEnum workerThreadState
        {
            get { return workerState; }
            set
            {
                workerState = value;
                var handler = StateChanged;

                // Raised on whichever thread changes the state, and while the queue lock is held.
                handler?.Invoke(this, null);
            }
        }

        public QueuedJobWorker()
        {
            workerThreadState = WorkerThreadStateEnum.Running;
            workerQueue = new List<TJob>();
            workerThread = null;
            workerThreadFinishedEvent = new ManualResetEvent(false);
            workerThreadWakeupEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Add a single job.
        /// </summary>
        /// <param name="job"></param>
        public void EnqueueJob(TJob job)
        {
            EnqueueJobs(new[] {job});
        }

        /// <summary>
        /// Add a collection of jobs.
        /// </summary>
        public void EnqueueJobs(IEnumerable<TJob> jobs)
        {
            var realEnqueued = new List<TJob>();

            // Jobs already in the queue are skipped, so enqueuing a duplicate reference adds
            // nothing and fires no event.
            lock (workerQueue)
            {
                if (workerThreadState == WorkerThreadStateEnum.Terminating)
                    return;

                foreach (var j1 in jobs)
                {
                    if (!workerQueue.Contains(j1))
                    {
                        workerQueue.Add(j1);
                        realEnqueued.Add(j1);
                    }
                }
            }

            // Events are raised outside the lock so handlers cannot deadlock by calling back into
            // the worker.
            foreach (var j in realEnqueued)
                OnJobEnqueuedPrivate(j);

            lock (workerQueue)
            {
                // While suspended, jobs are queued but the thread is neither started nor woken;
                // Resume does that.
                if (!suspended)
                {
                    if (workerThread == null)
                    {
                        // Create and start the thread
                        workerThreadState = WorkerThreadStateEnum.Running;
                        workerThreadFinishedEvent.Reset();
                        workerThread = new BackgroundWorker();
                        workerThread.DoWork += workerThread_DoWork;
                        // The thread is set back to null only when it exits, so while it runs
                        // later enqueues only wake it.
                        workerThread.RunWorkerAsync();
                    }
                    else if (workerThreadState == WorkerThreadStateEnum.Sleeping)
                    {
                        // Wake up the thread.
                        workerThreadState = WorkerThreadStateEnum.Running;
                        workerThreadWakeupEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Remove a job.
        /// </summary>
        public void DequeueJob(TJob job)
        {
            DequeueJobs(new[] {job});
        }

        /// <summary>
        /// Remove a collection of jobs.
        /// </summary>
        public void DequeueJobs(IEnumerable<TJob> jobs)
        {
            var removedJobs = new List<TJob>();

            lock (workerQueue)
            {
                foreach (var j in jobs)
                {
                    // Removing the job the worker is running does not stop it; the worker finishes
                    // it and its later dequeue finds nothing.
                    if (workerQueue.Remove(j))
                        removedJobs.Add(j);
                }
            }

            foreach (var j in removedJobs)
                OnJobDequeuedPrivate(j);
        }

        public void DequeueJobsByCondition(Func<TJob, bool> condition)
        {
            var removedJobs = new List<TJob>();
            lock (workerQueue)
            {
                // Matches are collected first because removing from a List while enumerating it
                // throws.
                var toRemove = new List<TJob>();
                foreach (var job in workerQueue)
                {
                    if (condition(job))
                        toRemove.Add(job);
                }

                foreach (var j in toRemove)
                {
                    if (workerQueue.Remove(j))
                        removedJobs.Add(j);
                }
            }

            foreach (var j in removedJobs)
                OnJobDequeuedPrivate(j);
        }

        protected virtual void OnJobEnqueued(TJob job)
        {
        }

        protected virtual void OnJobDequeued(TJob job)
        {
        }

        private void OnJobEnqueuedPrivate(TJob job)
        {
            JobEnqueued?.Invoke(this, new EventArgs<TJob>(job));
            OnJobEnqueued(job);
        }

        private void OnJobDequeuedPrivate(TJob job)
        {
            JobDequeued?.Invoke(this, new EventArgs<TJob>(job));
            OnJobDequeued(job);
        }

        public event EventHandler<EventArgs<TJob>> JobEnqueued;
        public event EventHandler<EventArgs<TJob>> JobDequeued;

        public void EnumerateJobs(Action<TJob> delegateMethod)
        {
            lock (workerQueue)
            {
                foreach (var j in workerQueue)
                {
                    // The delegate runs under the queue lock, so it must not wait on the worker
                    // thread.
                    delegateMethod(j);
                }
            }
        }

        public bool IsBusy()
        {
            lock (workerQueue)
            {
                return workerThreadState == WorkerThreadStateEnum.Running;
            }
        }

        public bool IsReady()
        {
            return !suspended && !HasTerminated;
        }

        private void workerThread_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;

            try
            {
                while (true)
                {
                    TJob job = null;

                    lock (workerQueue)
                    {
                        // The first job is taken but left in the queue until DoWork reports
                        // success, so PeekFirst still returns it.
                        if (workerThreadState == WorkerThreadStateEnum.Running)
                        {
                            if (workerQueue.Count > 0)
                            {
                                job = workerQueue[0];
                                job.Running = true;
                            }
                            else
                            {
                                // There's no work to do, so we go to sleep.
                                // EnqueueJobs() will wake us up when it adds a job
                                // to the queue.
                                workerThreadState = WorkerThreadStateEnum.Sleeping;
                                // Reset here under the lock so a Set from an earlier wake cannot
                                // end the coming wait early.
                                workerThreadWakeupEvent.Reset();
                            }
                        }
                        else if (workerThreadState == WorkerThreadStateEnum.Terminating)
                        {
                            break;
                        }
                        else if (workerThreadState != WorkerThreadStateEnum.Sleeping)
                        {
                            throw new InvalidOperationException();
                        }
                    }

                    if (job != null)
                    {
                        // DoWork runs outside the lock so other threads can enqueue and dequeue
                        // meanwhile.
                        if (DoWork(job))
                        {
                            job.Running = false;
                            job.Finished.Set();
                            // Finished is signalled before removal, so a waiter may still see the
                            // job queued.
                            DequeueJob(job);
                        }
                        else
                        {
                            // Go back and retry.

                            job.Running = false;
                        }
                    }
                    else
                    {
                        // Sleep until we're wakened up by EnqueueJobs().
                        workerThreadWakeupEvent.WaitOne();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from DoWork ends this thread; the next EnqueueJobs or Resume starts
                // a new one, which takes the failed job again.
                Log.Error("Exception in QueuedJobWorker<>", ex);
            }
            finally
            {
                // Signalled on every exit path so Stop and HasTerminated do not wait forever.
                lock (workerQueue)
                {
                    workerThreadFinishedEvent.Set();
                    workerThread = null;
                }
            }

            GC.KeepAlive(worker);
        }

        public void Stop()
        {
            lock (workerQueue)
            {
                // A second Stop throws instead of returning.
                if (workerThreadState == WorkerThreadStateEnum.Terminating)
                    throw new InvalidOperationException();

                bool wakeThread = workerThreadState == WorkerThreadStateEnum.Sleeping;

                workerThreadState = WorkerThreadStateEnum.Terminating;

                if (wakeThread)
                    workerThreadWakeupEvent.Set();
            }

            // if thread is already started then we'll wait until it gets terminated
            if (workerThread != null)
                workerThreadFinishedEvent.WaitOne(TimeSpan.FromSeconds(15));
        }

        private bool suspended;

        protected void Suspend()
        {
            lock (workerQueue)
            {
                if (workerThreadState == WorkerThreadStateEnum.Terminating)
                    return;

                suspended = true;

                // A job already inside DoWork finishes; the state change only stops the next job
                // being taken.
                if (workerThreadState == WorkerThreadStateEnum.Running)
                {
                    workerThreadState = WorkerThreadStateEnum.Sleeping;
                    workerThreadWakeupEvent.Reset();

                    // Clears the flag on the head job, which may be the job still inside DoWork.
                    if (workerQueue.Count > 0)
                        workerQueue[0].Running = false;
                }
            }
        }

        protected void Resume()
        {
            lock (workerQueue)
            {
                // Resume without a matching Suspend throws.
                if (workerThreadState == WorkerThreadStateEnum.Terminating)
                    throw new InvalidOperationException();

                if (!suspended)
                    throw new InvalidOperationException();

                suspended = false;

                if (workerThread == null && workerQueue.Count > 0)
                {
                    // Create and start the thread, as EnqueueJobs does when not suspended
                    workerThreadState = WorkerThreadStateEnum.Running;
                    workerThreadFinishedEvent.Reset();
                    workerThread = new BackgroundWorker();
                    workerThread.DoWork += workerThread_DoWork;
                    workerThread.RunWorkerAsync();
                }
                else if (workerThreadState == WorkerThreadStateEnum.Sleeping)
                {
                    // Wake up the thread.
                    workerThreadState = WorkerThreadStateEnum.Running;
                    workerThreadWakeupEvent.Set();
                }
            }
        }

        /// <summary>
        /// Do work on a job.
        /// </summary>
        /// <param name="job">The job</param>
        /// <returns>True if done with the job, false if need to try again.</returns>
        protected abstract bool DoWork(TJob job);

        private bool disposed;

        /// <summary>
        /// Dispose of objects used by the worker.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// When overridden dispose of objects used by the worker.
        /// </summary>
        /// <param name="disposing">True if being disposed, false if finalizing</param>
        protected virtual void OnDispose(bool disposing)
        {
            // The background thread itself is not stopped here; call Stop first.
            if (disposing && workerThread != null)
            {
                workerThread.DoWork -= workerThread_DoWork;
                workerThread.Dispose();
                workerThread = null;
            }
        }

        ~QueuedJobWorker()
        {
            OnDispose(false);
        }

        /// <summary>
        /// Get the next job but does not dequeue it.
        /// </summary>
        /// <returns>The next job, or null if no more jobs</returns>
        protected TJob PeekFirst()
        {
            TJob job = null;

            lock (workerQueue)
            {
                if (workerQueue.Count > 0)
                    job = workerQueue[0];
            }

            return job;
        }

        protected TJob PeekNext(TJob currJob)
        {
            TJob job = null;
            int jobIndex;

            lock (workerQueue)
            {
                // Compares by reference; a job no longer queued gives null rather than the head.
                jobIndex = workerQueue.FindIndex(j => { return j == currJob; });

                if (jobIndex < 0)
                    return null;

                if (workerQueue.Count > jobIndex + 1)
                    job = workerQueue[jobIndex + 1];
            }

            return job;
        }

        /// <summary>
        /// True once the worker thread has exited, for any reason.
        /// </summary>
        public bool HasTerminated => workerThreadFinishedEvent.WaitOne(0);
    }
}
