using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Extends INotifyPropertyChanged, so bindings can follow property changes through
    /// PropertyChanged.
    /// </summary>
    public interface IJob : INotifyPropertyChanged
    {
        /// <summary>
        /// Nullable, so a job can have no plugin Guid. IJobManager.PluginGuid is not nullable, so
        /// check HasValue before comparing.
        /// </summary>
        Guid? PluginGuid { get; }

        /// <remarks>
        /// This replaces the old 'IsActive' flag
        /// </remarks>
        bool IsScheduled { get; set; }
        
        /// <summary>
        /// The job name to display to the user.
        /// </summary>
        string DisplayName { get; }
        
        /// <summary>
        /// The Guid of this job.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// True if this job needs to access the microscope. That's typically acquisitions but also other jobs.
        /// </summary>
        bool UsesMicroscope { get; }
        
        /// <summary>
        /// Describes whether this job could be started now. Typically, it expresses 'UI prerequisites'.
        /// </summary>
        bool CanBeStarted { get; }
        
        /// <summary>
        /// The current state of the job.
        /// </summary>
        JobState JobState { get; }

        /// <summary>
        /// Gets the progress of this job between 0.0 (incomplete) and 1.0 (complete).
        /// </summary>
        double Progress { get;}

        /// <summary>
        /// The job error message (if any).
        /// </summary>
        string ErrorMessage { get; }
        
        /// <summary>
        /// The job warning message (if any).
        /// </summary>
        string WarningMessage { get; }

        /// <summary>
        /// Return the data space needed by this particular Job. Some job engines need to access this information.
        /// </summary>
        /// <returns></returns>
        Task<DataSize> EstimateDataSpaceNeededAsync(System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Returns no value and takes no cancellation token, unlike EstimateDataSpaceNeededAsync.
        /// </summary>
        Task EstimateTimeNeededAsync();
        /// <summary>
        /// IJobDirector has an event of the same name.
        /// </summary>
        event EventHandler DataSpaceNeededChanged;
    }
}
