/*
 * Defines event-data classes that carry job events: a generic one wrapping a single value, and
 * ones carrying a warning message, a job with the exception it raised, and the previous and
 * current job of a change.
 */
using System;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// Event data that carries one value.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Set once by the constructor and read-only after; for a reference T it holds the caller's
        /// object itself.
        /// </summary>
        public T Value { get; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(IJob job, Exception exception)
        {
            Job = job;
            Exception = exception;
        }

        public IJob Job { get; }

        public Exception Exception { get; }
    }

    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob previousJob, IJob currentJob)
        {
            PreviousJob = previousJob;
            CurrentJob = currentJob;
        }

        public IJob PreviousJob { get; }

        public IJob CurrentJob { get; }
    }
}
