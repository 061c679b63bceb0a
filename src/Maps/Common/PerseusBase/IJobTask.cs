/*
 * Declares a job task with a fixed Guid and five settable values: display name, state, nullable
 * progress, nullable remaining time and activity text. Each settable value has its own change
 * event.
 */
using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// A task that is part of a job.
    /// </summary>
    public interface IJobTask
    {
        Guid Guid { get; }
        string DisplayName { get; set; }
        JobState State { get; set; }
        double? Progress { get; set; }
        TimeSpan? TimeRemaining { get; set; }
        string CurrentActivityDescription { get; set; }

        event EventHandler DisplayNameChanged;
        event EventHandler StateChanged;
        event EventHandler ProgressChanged;
        event EventHandler TimeRemainingChanged;
        event EventHandler CurrentActivityDescriptionChanged;
    }
}
