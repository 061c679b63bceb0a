/*
 * Runs requested loads one at a time on a background worker and reports each result through an
 * event, reading and filling a shared cache keyed by file name. AddRequest answers from the cache
 * at once when it can; otherwise it queues the request and sets filledEvent. The worker waits on
 * the finish, suspend and filled events, loads the head of the queue outside the lock, and pops it
 * only if it is still the head. Suspend and Resume hand off with the worker between loads, and
 * Dispose stops it by setting finishEvent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using System.Threading;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// this class is meant to be inherited by a specific class that loads a resource and stores it in the 
    /// Cache<> object that is also provided
    /// </summary>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TResult"></typeparam>
    public abstract class Loader<TRequest, TResult> : IDisposable
        where TRequest : LoadRequest
        where TResult : class
    {
        private object suspendLock = new object();
        private readonly Cache<TResult> cache;
        private readonly List<TRequest> requests;
        /// <summary>
        /// Manual reset and kept set while the queue has requests; every path that can empty the
        /// queue resets it, so the worker does not wake for nothing.
        /// </summary>
        private readonly ManualResetEvent filledEvent;
        private readonly ManualResetEvent finishEvent;
        private readonly BackgroundWorker loadWorker;

        /// <summary>
        /// suspendEvent asks the worker to pause, suspendedEvent is its acknowledgement, and the
        /// auto-reset resumeEvent releases it once.
        /// </summary>
        private readonly ManualResetEvent suspendEvent;
        private readonly ManualResetEvent suspendedEvent;
        private readonly AutoResetEvent resumeEvent;

        public Loader(Cache<TResult> cache)
        {
            this.cache = cache;
            requests = new List<TRequest>();
            filledEvent = new ManualResetEvent(false);
            finishEvent = new ManualResetEvent(false);
            suspendEvent = new ManualResetEvent(false);
            suspendedEvent = new ManualResetEvent(false);
            resumeEvent = new AutoResetEvent(false);

            loadWorker = new BackgroundWorker();
            loadWorker.DoWork += new DoWorkEventHandler(loadWorker_DoWork);
            loadWorker.RunWorkerAsync();
        }

        public void Clear()
        {
            lock (requests)
            {
                requests.Clear();
                filledEvent.Reset();
            }
        }

        public void Suspend()
        {
            lock (suspendLock)
            {
                suspendEvent.Set();
                // Blocks until the worker reaches its suspend branch, which happens only between
                // loads, so a running Load finishes first. If the worker is already paused, it
                // returns at once because suspendedEvent stays set.
                suspendedEvent.WaitOne();
            }
        }

        public void Resume()
        {
            lock (suspendLock)
            {
                // A zero timeout only tests the event, so Resume does nothing unless the worker
                // has acknowledged a suspend.
                if (suspendedEvent.WaitOne(0))
                {
                    suspendEvent.Reset();
                    suspendedEvent.Reset();
                    resumeEvent.Set();
                }
            }
        }

        public void AddRequest(TRequest req)
        {
            lock (requests)
            {
                if (cache != null)
                {
                    // On a cache hit, ResultAvailable is raised synchronously on the caller's
                    // thread inside the requests lock, and the request is never queued.
                    var res = cache.Get(req.Filename);
                    if (res != null)
                    {
                        OnResultAvailable(req, res);
                        return;
                    }
                }
                requests.Add(req);
                filledEvent.Set();
            }
        }

        public void RemoveRequest(TRequest req)
        {
            lock (requests)
            {
                // LoadRequest and ImageLoadRequest keep the default Equals, so for them only this
                // exact instance is removed, even if another request names the same file.
                requests.Remove(req);
                if (requests.Count == 0)
                {
                    filledEvent.Reset();
                }
            }
        }

        public void RemoveRequests(Predicate<TRequest> removePredicate)
        {
            lock (requests)
            {
                // Walking backward keeps the indices of unvisited items valid across RemoveAt.
                for (int i = requests.Count - 1; i >= 0; --i)
                {
                    var request = requests[i];
                    if (removePredicate(request))
                    {
                        requests.RemoveAt(i);
                    }
                }
                if (requests.Count == 0)
                {
                    filledEvent.Reset();
                }
            }
        }

        private TRequest PeekFirst()
        {
            lock (requests)
            {
                if (requests.Count > 0)
                {
                    return requests[0];
                }
                return null;
            }
        }

        private bool PopFirst(TRequest req)
        {
            lock (requests)
            {
                if (requests.Count > 0)
                {
                    // Compares by reference: if the head was removed or the queue was cleared
                    // while Load ran, a different request or none is now first, and nothing is
                    // popped.
                    if (object.ReferenceEquals(req, requests[0]))
                    {
                        requests.RemoveAt(0);
                        if (requests.Count == 0)
                        {
                            filledEvent.Reset();
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else { return false; }
            }
        }

        #region Implementation

        protected abstract TResult Load(TRequest request);

        #endregion

        #region Results

        public event EventHandler<LoaderResultAvailableEventArgs<TRequest, TResult>> ResultAvailable;

        protected virtual void OnResultAvailable(TRequest request, TResult result)
        {
            if (ResultAvailable != null)
            {
                ResultAvailable(this,
                    new LoaderResultAvailableEventArgs<TRequest, TResult>(request, result));
            }
        }

        #endregion

        private void loadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                ManualResetEvent[] events = 
                {
                    finishEvent,        // 0 
                    suspendEvent,       // 1
                    filledEvent         // 2
                };

                // WaitAny returns the lowest signalled index, so finishing wins over suspending
                // and suspending wins over loading.
                var sig = WaitHandle.WaitAny(events);
                switch (sig)
                {
                    case 0: return;
                    case 1:
                        {
                            suspendedEvent.Set();
                            // Also waking on finishEvent lets Dispose end a suspended worker; the
                            // loop then finds finishEvent still set and returns.
                            WaitHandle.WaitAny(new WaitHandle[] { finishEvent, resumeEvent });
                            break;
                        }
                    case 2:
                        {
                            var first = PeekFirst();
                            if (first != null)
                            {
                                // Load runs without the lock, so requests can be added or removed
                                // meanwhile.
                                var result = Load(first);
                                lock (requests)
                                {
                                    // Popping, caching and reporting happen under one lock, so a
                                    // request removed before this point gets no result.
                                    // ResultAvailable runs here on the worker thread.
                                    if (PopFirst(first)) // the first request can be cancelled if not popped first
                                    {
                                        if (cache != null)
                                        {
                                            cache.Add(first.Filename, result);
                                        }
                                        OnResultAvailable(first, result);
                                    }
                                }
                            }
                            break;
                        }
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Stops the worker at its next wait. A Load already running completes first,
                    // and its result is still reported if its request remains at the head.
                    finishEvent.Set();
                }
                disposed = true;
            }
        }

        ~Loader()
        {
            if (!disposed)
            {
                Dispose(false);
            }
        }

        private bool disposed = false;

        #endregion
    }

    /// <summary>
    /// Non-generic form that takes plain LoadRequest and object results and reports them with the
    /// non-generic event args.
    /// </summary>
    public abstract class Loader : Loader<LoadRequest, object>
    {
        public Loader(Cache<object> cache) : base(cache) { }
        /// <summary>
        /// Hides the base event. Because OnResultAvailable is overridden, the base ResultAvailable
        /// is never raised for this class, so subscribers must use this one.
        /// </summary>
        public new event EventHandler<LoaderResultAvailableEventArgs> ResultAvailable;
        protected override void OnResultAvailable(LoadRequest request, object result)
        {
            if (ResultAvailable != null)
            {
                ResultAvailable(this,
                    new LoaderResultAvailableEventArgs(request, result));
            }
        }
    }
}
