using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Time information of a single job.
    /// </summary>
    public interface IJobTime
    {
        Guid JobGuid { get; }
        TimeSpan? DisplayTime { get; }
        /// <summary>
        /// Settable, while DisplayTime is read-only.
        /// </summary>
        TimeSpan? EstimationTime { get; set; }
        event EventHandler TimeChanged;

        bool CanBeRunNext { get; set; }
        event EventHandler CanBeRunNextChanged;
    }
}
