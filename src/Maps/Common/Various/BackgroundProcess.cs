/*
 * Runs a subclass's RunInternal away from the caller, either on a BackgroundWorker or, when chosen
 * at construction, on a new background STA thread. Run marks the process running and clears
 * Exception; the thread entry then records the start time and raises Started, runs the work,
 * stores any exception it throws, clears IsRunning and raises Finished carrying that exception.
 * Started and Finished are raised on the worker thread, not the caller's. Cancellation is
 * cooperative: Cancel sets a locked flag that the work can poll through Cancelled and calls the
 * OnCancel hook. Disposal follows the standard pattern with overridable managed and unmanaged
 * hooks.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;

namespace Maps.Common.Various
{
    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage runs from 0 to 100, as the estimate in OnProgressChanged assumes.
        /// </summary>
        public float ProgressPercentage { get; private set; }
        public TimeSpan EstimatedTimeLeft { get; private set; }

        public BackgroundProcessProgressChangedEventArgs(float percentage, TimeSpan timeLeft)
        {
            this.ProgressPercentage = percentage;
            this.EstimatedTimeLeft = timeLeft;
        }
    }

    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// Null when the run ended without an exception.
        /// </summary>
        public Exception Exception { get; private set; }

        public BackgroundProcessFinishedEventArgs(Exception ex)
        {
            this.Exception = ex;
        }
    }

    public abstract class BackgroundProcess : IBackgroundProcess, IDisposable
    {
        /// <summary>
        /// IsRunning is written by the caller of Run and by the worker thread, so reads and writes
        /// go through this lock.
        /// </summary>
        object isRunningLock = new object();

        public bool IsRunning
        {
            get { lock (isRunningLock) { return isRunning; } }
            set
            {
                lock (isRunningLock)
                {
                    if (isRunning != value)
                    {
                        isRunning = value;
                    }
                }
            }
        }

        private object syncCancel = new object();

        /// <summary>
        /// Nothing resets the flag, so once Cancel is called Cancelled stays true for every later
        /// run of this instance.
        /// </summary>
        public bool Cancelled
        {
            get
            {
                lock (syncCancel)
                {
                    return cancel;
                }
            }
        }

        public Exception Exception { get; protected set; }

        public event EventHandler Started;

        protected virtual void OnStarted()
        {
            // The start time is set before Started is raised and is the base OnProgressChanged
            // measures elapsed time from.
            startTime = DateTime.Now;
            if (Started != null)
            {
                Started(this, EventArgs.Empty);
            }
        }

        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        protected virtual void OnFinished()
        {
            if (Finished != null)
            {
                Finished(this, new BackgroundProcessFinishedEventArgs(this.Exception));
            }
        }

        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;

        protected virtual void OnProgressChanged(float percentage)
        {
            //set estimate time left
            TimeSpan runTime = DateTime.Now - startTime;
            TimeSpan estimatedTimeLeft = TimeSpan.Zero;
            // Total time is estimated as elapsed * 100 / percentage, and the remainder is that
            // minus elapsed: 20 s at 25% gives 80 s total and 60 s left; at zero or below the
            // estimate stays zero.
            if (percentage > 0.0f)
            {
                double millis = runTime.TotalMilliseconds;
                estimatedTimeLeft = TimeSpan.FromMilliseconds((100.0 / percentage) * millis - millis);
            }
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new BackgroundProcessProgressChangedEventArgs(percentage, estimatedTimeLeft));
            }
        }

        bool disposed = false;

        BackgroundWorker workerThread;
        Thread staThread;

        /// <summary>
        /// Fixed at construction; the parameterless constructor leaves it false, so work runs on a
        /// BackgroundWorker.
        /// </summary>
        bool useStaThread;
        bool isRunning;
        DateTime startTime;

        bool cancel = false;
        /// <summary>
        /// The flag is set under lock before OnCancel runs, and OnCancel runs on the caller's
        /// thread, not the worker's.
        /// </summary>
        public void Cancel()
        {
            lock (syncCancel)
            {
                cancel = true;
            }
            OnCancel();
        }

        protected virtual void OnCancel()
        { }

        public BackgroundProcess()
        {
            this.Exception = null;
        }

        public BackgroundProcess(bool useStaThread)
        {
            this.Exception = null;
            this.useStaThread = useStaThread;
        }

        public void Run()
        {
            // Starting again while a run is in progress throws NotSupportedException.
            if (IsRunning)
                throw new NotSupportedException();

            IsRunning = true;
            // Clearing the previous run's exception keeps Finished from reporting an old failure.
            this.Exception = null;
            if (useStaThread)
            {
                int currentId;
                // The counter is static and shared by all instances, so thread names get distinct
                // suffixes, such as "<type name>_thread_0" then "_thread_1".
                lock (syncThreadId)
                {
                    currentId = threadId;
                    threadId++;
                }
                staThread = new Thread(PrivateRunInternal);
                staThread.Name = string.Format("{0}_thread_{1}", this.GetType(), currentId);
                // A background thread does not keep the process alive; the STA apartment is set
                // before Start, as it must be.
                staThread.IsBackground = true;
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();
            }
            else
            {
                workerThread = new BackgroundWorker();
                workerThread.DoWork += PrivateRunInternal;
                workerThread.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Exceptions thrown here are caught by the thread entry and exposed through Exception and
        /// Finished.
        /// </summary>
        protected abstract void RunInternal();

        static object syncThreadId = new object();
        static int threadId = 0;

        /// <summary>
        /// Internal method to invoke the suppliers run method.
        /// </summary>
        /// <remarks>
        /// This method was required to implement proper exception handling and 
        /// thread context in which the the background thread runs.
        /// </remarks>
        void PrivateRunInternal()
        {
            // An exception from RunInternal is stored in Exception and reported through Finished
            // instead of leaving the thread.
            try
            {
                OnStarted();
                this.RunInternal();
            }
            catch (Exception ex)
            {
                this.Exception = ex;
            }
            finally
            {
                // IsRunning is cleared before Finished is raised, so a Finished handler can call
                // Run again.
                IsRunning = false;
                OnFinished();
                // CurrentDispatcher creates a dispatcher for this thread if none exists; shutting
                // it down releases the dispatcher tied to the STA thread as it ends.
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
        }

        /// <summary>
        /// Internal method to invoke the suppliers run method.
        /// </summary>
        /// <remarks>
        /// This method was required to implement proper exception handling and 
        /// thread context in which the the background thread runs.
        /// </remarks>
        void PrivateRunInternal(object sender, DoWorkEventArgs e)
        {
            try
            {
                OnStarted();
                this.RunInternal();
            }
            catch (Exception ex)
            {
                this.Exception = ex;
            }
            finally
            {
                // IsRunning is reset after finishing, so Run can be called again.
                IsRunning = false;
                OnFinished();
            }
        }

        protected virtual void OnDisposeManaged()
        {
            if (workerThread != null)
            {
                workerThread.Dispose();
                workerThread = null;
            }
        }

        protected virtual void OnDisposeUnmanaged()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls do nothing; from the finalizer,
            // disposing is false and managed objects are left alone.
            if (!this.disposed)
            {
                if (disposing)
                {
                    OnDisposeManaged();
                }

                OnDisposeUnmanaged();

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        ~BackgroundProcess()
        {
            Dispose(false);
        }
    }
}
