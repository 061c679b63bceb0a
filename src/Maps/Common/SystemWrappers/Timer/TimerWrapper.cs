/*
 * Puts a System.Timers.Timer behind ITimer, so code that uses a timer can be given another ITimer
 * implementation. Every property and method passes straight through to the inner timer. The inner
 * timer's Elapsed event is raised again through this object's own Elapsed event. Disposing the
 * wrapper disposes the inner timer.
 */
using System;
using System.ComponentModel;
using System.Timers;

namespace Maps.Common.SystemWrappers.Timer
{
    public class TimerWrapper : ITimer, IDisposable
    {
        private readonly System.Timers.Timer timer;

        public event ElapsedEventHandler Elapsed;

        public bool AutoReset { get => timer.AutoReset; set => timer.AutoReset = value; }
        public bool Enabled { get => timer.Enabled; set => timer.Enabled = value; }
        public double Interval { get => timer.Interval; set => timer.Interval = value; }
        public ISite Site { get => timer.Site; set => timer.Site = value; }
        public ISynchronizeInvoke SynchronizingObject { get => timer.SynchronizingObject; set => timer.SynchronizingObject = value; }

        public TimerWrapper()
        {
            timer = new System.Timers.Timer();
            // The relay is subscribed once, here, so handlers added to the wrapper's Elapsed at
            // any later time still receive ticks.
            timer.Elapsed += TimerOnElapsed;
        }

        public TimerWrapper(double interval)
        {
            timer = new System.Timers.Timer(interval);
            // Same relay as the parameterless constructor; the interval is passed to the inner
            // timer as given.
            timer.Elapsed += TimerOnElapsed;
        }

        public void BeginInit()
        {
            timer.BeginInit();
        }

        public void Close()
        {
            timer.Close();
        }

        public void EndInit()
        {
            timer.EndInit();
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

#pragma warning disable CA1030 // ok
        /// <summary>
        /// Handlers receive the inner System.Timers.Timer as sender, not this wrapper; a tick with
        /// no subscribers is dropped.
        /// </summary>
        private void TimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e) => Elapsed?.Invoke(sender, e);
#pragma warning restore CA1030

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With no finalizer in this class, the false branch does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer?.Dispose();
            }
        }
    }
}
