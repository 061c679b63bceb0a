/*
 * Mirrors the public members of System.Timers.Timer, so code can depend on this interface instead
 * of the concrete timer. Elapsed carries the standard ElapsedEventHandler signature.
 */
using System;
using System.ComponentModel;
using System.Timers;

namespace Maps.Common.SystemWrappers.Timer
{
    public interface ITimer : IDisposable
    {
        void BeginInit();
        void Close();
        void EndInit();
        void Start();
        void Stop();

        bool AutoReset { get; set; }
        bool Enabled { get; set; }
        double Interval { get; set; }
        ISite Site { get; set; }
        ISynchronizeInvoke SynchronizingObject { get; set; }

        event ElapsedEventHandler Elapsed;
    }
}
