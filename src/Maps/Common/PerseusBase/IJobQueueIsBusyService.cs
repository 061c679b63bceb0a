using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Reports whether the job queue is busy.
    /// </summary>
    public interface IJobQueueIsBusyService
    {
        /// <summary>
        /// The change event carries no value, so read this property again when it fires.
        /// </summary>
        bool JobQueueIsBusy { get; }
        event EventHandler JobQueueIsBusyChanged;
    }
}
