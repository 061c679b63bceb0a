using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Call order: Initialize once, then register managers and queue jobs, then Start. Start blocks
    /// the calling thread until stopped, so do not call it from the UI thread. Stop ends it. Queue
    /// positions count from 0.
    /// </summary>
    public interface IJobDirector
    {
        /// <summary>
        /// Get Jobdirector ready. Must be called once before starting.
        /// </summary>
        void Initialize();

#region Manager (Plugin ...)
        /// <summary>
        /// Add a new job engine to the list of available engines.
        /// </summary>
        /// <param name="jobManager">The job engine.</param>
        void AddJobManager(IJobManager jobManager);

        /// <summary>
        /// Add multiple engines.
        /// </summary>
        /// <param name="engines">The engines to be added.</param>
        void AddJobManagers(IEnumerable<IJobManager> engines);
#endregion

#region Routing Jobs (What jobs may be started or put into an existing queue. Where the jobs go en route.
        /// <summary>
        /// Returns true if the passed job could be queued or preempt.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        bool CanQueueJob(IJob job);

        /// <summary>
        /// Returns true if the passed job could be dequeued.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        bool CanDequeueJob(IJob job);
        
        /// <summary>
        /// Adds a job to the queue.
        /// </summary>
        /// <param name="job"></param>
        /// <returns>True if it was successful. False otherwise. E.g. some screens are busy already</returns>
        bool QueueJob(IJob job);

        /// <summary>
        /// Adds multiple jobs to the queue.
        /// </summary>
        /// <param name="jobsToQueue"></param>
        bool QueueJobs(IEnumerable<IJob> jobsToQueue);
        
        /// <summary>
        /// Remove a job from the queue.
        /// </summary>
        /// <param name="job"></param>
        void DequeueJob(IJob job);

        /// <summary>
        /// Remove the supplied jobs from the queue.
        /// </summary>
        /// <param name="jobsToDequeue"></param>
        void DequeueJobs(IEnumerable<IJob> jobsToDequeue);
        
        /// <summary>
        /// Mark a layer as deleted. (Acqisition jobs reconsider before acquiring).
        /// </summary>
        /// <param name="tileLayer"></param>
        void MarkAsDone(ITileLayer tileLayer);

        /// <summary>
        /// Looks up a single job by its Guid.
        /// </summary>
        IJob FindJob(Guid jobGuid);
        /// <summary>
        /// The condition defaults to null. T is limited to reference types implementing IJob, so
        /// the result can be tested against null.
        /// </summary>
        T FindJob<T>(Predicate<T> condition = null) where T: class, IJob;

        /// <summary>
        /// Find a job by layer, returns null if there is no job containing the passed layer guid.
        /// </summary>
        /// <typeparam name="T">Any job derived from IQueryTilelayerJob.</typeparam>
        /// <param name="layerGuid"></param>
        /// <param name="includeUnScheduled">Optional if also unscheduled jobs should be reported.</param>
        /// <param name="includeCompleted">Optional if also completed jobs should be reported.</param>
        /// <param name="condition">Optional if something else or more things need to be checked.</param>
        /// <returns></returns>
        IJob GetJobFromLayer<T>(Guid layerGuid, bool includeUnScheduled = false, bool includeCompleted = false, System.Predicate<T> condition = null) where T: class, IQueryTileLayerJob;
        /// <summary>
        /// Unscheduled jobs are left out unless includeUnScheduled is true, the same default as
        /// GetJobFromLayer.
        /// </summary>
        bool IsAnyJobWaiting<T>(bool includeUnScheduled = false, System.Predicate<T> condition = null) where T: class, IJob;
        /// <summary>
        /// Takes the same flags and defaults as GetJobFromLayer but answers only yes or no.
        /// </summary>
        bool IsLayerInJob<T>(Guid layerGuid, bool includeUnScheduled = false, bool includeCompleted = false, System.Predicate<T> condition = null) where T :class, IQueryTileLayerJob;
        /// <summary>
        /// Has no includeUnScheduled or includeCompleted flags, because only the running job is
        /// asked about.
        /// </summary>
        bool IsLayerInRunningJob<T>(Guid layerGuid, System.Predicate<T> condition = null) where T:class, IQueryTileLayerJob;

        /// <summary>
        /// Returns true if the currently active job could be preempted
        /// </summary>
        /// <returns></returns>
        bool CanPreemptJob();

        /// <summary>
        /// Returns true if 'job' can be preempted. CanPreemptJob() needs to be used instead.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        bool CanPreemptJob(IJob job);

        /// <summary>
        /// Try to preempt the currently running job (even if it is not preemptable). Return false when it failed.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        bool TryPreemptJob(IJob job);

        /// <summary>
        /// Preempt the currently running job.
        /// </summary>
        /// <param name="job"></param>
        void PreemptJob(IJob job);

        /// <summary>
        /// Bring the job to position 0.
        /// </summary>
        /// <param name="job"></param>
        void BringJobToFront(IJob job);

        /// <summary>
        /// Bring the job forward.
        /// </summary>
        /// <param name="job"></param>
        void BringJobForward(IJob job);

        /// <summary>
        /// Send job back.
        /// </summary>
        /// <param name="job"></param>
        void SendJobBack(IJob job);

        /// <summary>
        /// Send job to the final position.
        /// </summary>
        /// <param name="job"></param>
        void SendJobToBack(IJob job);
        /// <summary>
        /// Position counts from 0, the position BringJobToFront uses.
        /// </summary>
        void SendJobToPosition(IJob job, int position);
#endregion

#region Run (Start, Stop, State)

        /// <summary>
        /// Try starting the first job, if there is one.
        /// </summary>
        /// <returns>false if there was an error. Returns true in any other case.</returns>
        bool TryStart();
        /// <summary>
        /// Synchronous, unlike the two calculations below.
        /// </summary>
        bool CheckAllJobsPrerequisites();
        /// <summary>
        /// Takes a cancellation token, unlike CalculateTimeNeededForJobsAsync. The total is a long,
        /// while each IJob reports a DataSize.
        /// </summary>
        Task<long> CalculateRequiredSpaceForJobsAsync(System.Threading.CancellationToken cancellationToken);
        Task CalculateTimeNeededForJobsAsync();
        
        /// <summary>
        /// Blocking. Start the job director (process the queue from the beginning). 
        /// Continues to run unless 'result.Data.Stopped is true'
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the jobdirector and all jobs. 
        /// </summary>
        void Stop();
        
        /// <summary>
        /// Returns true if the job director can start (typically: a job is in the queue).
        /// </summary>
        bool CanStart { get; }
        
        /// <summary>
        /// Raised when the CanStart state changes.
        /// </summary>
        event EventHandler CanStartChanged;

        /// <summary>
        /// Unlike CanStart, CanStop has no change event, so read it again when StateChanged fires.
        /// </summary>
        bool CanStop { get; }
        
        /// <summary>
        /// Returns true if 'State == JobState.Idle' and there are no jobs queued.
        /// </summary>
        bool IdleWithNoJobs { get; }

        /// <summary>
        /// Returns true if 'State == JobState.Idle' ad there are jobs in the queue (they could be not active).
        /// </summary>
        bool IdleWithJobsQueued { get; }

        /// <summary>
        /// Returns 'true' if a job was preempted, otherwise 'false'
        /// </summary>
        bool IsPreempting { get; }
        /// <summary>
        /// Values run Idle 0, Running 1, Stopping 2, Starting 3, Completed 4. IdleWithNoJobs and
        /// IdleWithJobsQueued both require Idle.
        /// </summary>
        JobState State { get; }
        
        /// <summary>
        /// Event raised when 'State' changed.
        /// </summary>
        event EventHandler StateChanged;

        /// <summary>
        /// For a single job, IJob gives the progress range as 0.0 to 1.0.
        /// </summary>
        double Progress { get; }
        /// <summary>
        /// Raised when Progress changed.
        /// </summary>
        event EventHandler ProgressChanged;

        /// <summary>
        /// Nullable, so callers have to handle the case where no time is given.
        /// </summary>
        TimeSpan? TimeRemaining { get; }
        /// <summary>
        /// Raised when TimeRemaining changed.
        /// </summary>
        event EventHandler TimeRemainingChanged;

        /// <summary>
        /// Nullable like TimeRemaining, but with no change event, so it has to be read again when
        /// needed.
        /// </summary>
        TimeSpan? TimeElapsed { get; }

        /// <summary>
        /// CurrentActivityDescriptionChanged below signals new text.
        /// </summary>
        string CurrentActivityDescription { get; }
        /// <summary>
        /// Raised when CurrentActivityDescription changed.
        /// </summary>
        event EventHandler CurrentActivityDescriptionChanged;

        /// <summary>
        /// CurrentJobChanged below announces a new value.
        /// </summary>
        IJob CurrentJob { get; }
        /// <summary>
        /// Raised when the used job changed.
        /// </summary>
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;

        /// <summary>
        /// Refers to CurrentJob, so read it again after CurrentJobChanged.
        /// </summary>
        bool CurrentJobSupportsStop { get; }

        /// <summary>
        /// Gives per-job time information, looked up by job Guid.
        /// </summary>
        IJobTimeManager TimeManager { get; }
        /// <summary>
        /// These per-job events share JobEventArgs. Completed further down is raised once all jobs
        /// are done.
        /// </summary>
        event EventHandler<JobEventArgs> JobCompleted;
        event EventHandler<JobEventArgs> JobStopped;
        event EventHandler<JobEventArgs> JobStarted;
        event EventHandler<JobEventArgs> JobScheduled;
#endregion

#region events, infos
        /// <summary>
        /// Read-only view. Change the queue through QueueJob, DequeueJob and the position methods,
        /// and follow it through QueuedJobsChanged.
        /// </summary>
        ReadOnlyCollection<IJob> QueuedJobs { get; }
        /// <summary>
        /// Raised when the queue changed (added, removed, rearranged ...)
        /// </summary>
        event EventHandler QueuedJobsChanged;
        /// <summary>
        /// Same name as IJob.DataSpaceNeededChanged, raised by the director.
        /// </summary>
        event EventHandler DataSpaceNeededChanged;

        /// <summary>
        /// Raised when a job was queued.
        /// </summary>
        event EventHandler<JobEventArgs> JobQueued;

        /// <summary>
        /// Raised when a job was removed from the queue.
        /// </summary>
        event EventHandler<JobEventArgs> JobDequeued;

        /// <summary>
        /// Raised when all jobs were completed.
        /// </summary>
        event EventHandler Completed;

        /// <summary>
        /// Raised when a warning was reported. Warnings are currently only logged. Think about better feedback
        /// 'a few seconds later offset could not be calculated'.
        /// </summary>
        event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// Raised when an error was reported. Errors get classified as errors when they are from user code (bugs, etc.).
        /// They require a reaction of the user.
        /// </summary>

        event EventHandler<ErrorEventArgs> Error;
#endregion
    }
}
