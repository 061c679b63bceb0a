using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Job director that additionally reports on acquisitions.
    /// </summary>
    public interface IAcquisitionJobDirector : IJobDirector
    {
        /// <summary>
        /// Raised when an acquisition was completed.
        /// </summary>
        event EventHandler AcquisitionCompleted;

        /// <summary>
        /// Raised when the acquisition became idle after an error.
        /// </summary>
        event EventHandler<JobEventArgs> AcqusitionIdleAfterError;

        /// <summary>
        /// Has no change event of its own, so read it again when AcquisitionCompleted or a state
        /// change fires.
        /// </summary>
        bool IsAcquisitionRunning { get; }
    }
}
