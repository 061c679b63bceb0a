using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Loads, saves and removes the jobs of a plugin.
    /// </summary>
    public interface IJobManager
    {
        /// <summary>
        /// Not nullable here, while IJob.PluginGuid is, so a job without a plugin Guid cannot
        /// match.
        /// </summary>
        Guid PluginGuid { get; }

        /// <summary>
        /// Returns true if this manager is responsible for the passed job.
        /// </summary>
        bool CanServe(IJob job);

        /// <summary>
        /// Loads a job by its Guid.
        /// </summary>
        IJob LoadJob(Guid jobGuid);
        void SaveJob(IJob job);
        void DisposeJob(IJob job);
        void RemoveJob(IJob job);
    }
}
