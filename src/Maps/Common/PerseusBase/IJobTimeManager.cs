using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Keeps the time information of the queued jobs.
    /// </summary>
    public interface IJobTimeManager
    {
        event EventHandler TotalTimeChanged;

        /// <summary>
        /// True if the time of at least one job is not known.
        /// </summary>
        bool MissingTimes { get; }

        /// <summary>
        /// Nullable total. MissingTimes tells whether any job's time is unknown.
        /// </summary>
        TimeSpan? GetTotalTime();
        IJobTime GetJobTime(Guid jobGuid);
        void ResetRemainingTime(Guid jobGuid);
    }
}
