using System;

namespace Maps.Common.Various
{
    /// <summary>
    /// Runs work on its own thread; Exception holds the failure once it ends.
    /// </summary>
    public interface IBackgroundProcess : IDisposable
    {
        void Run();
        bool IsRunning { get; }

        /// <summary>
        /// Cancel asks for a stop; Cancelled shows whether it was honoured.
        /// </summary>
        void Cancel();
        bool Cancelled { get; }

        Exception Exception { get; }

        /// <summary>
        /// Triggered from the process thread
        /// </summary>
        event EventHandler Started;
        /// <summary>
        /// Triggered from the process thread
        /// </summary>
        event EventHandler<BackgroundProcessFinishedEventArgs> Finished;
        /// <summary>
        /// Triggered from the process thread
        /// </summary>
        event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
    }
}
