using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Lifecycle: CanServeJob, then CheckPrerequisites, then Start with a job other than
    /// CurrentJob. A run ends either with Completed, after which CurrentJob is null and State is
    /// Idle, or with Stopped after a successful Stop.
    /// </summary>
    public interface IJobEngine
    {
        /// <summary>
        /// Identifies the engine. This Guid is separate from any job's PluginGuid.
        /// </summary>
        Guid EngineGuid { get; }

        /// <summary>
        /// Return true when your JobEngine uses the microscope.
        /// Careful: The JobEngine doesn't use the microscope simply because it's working now. 
        /// It uses the microscope if it depends on a micropscope that is potentially not available.
        /// E.g. the OffsetJobEngine does not use the microscope normally, but it needs the calibration when the user wants to 
        /// correct the offset - and therefore the OffsetJobEngine uses the microscope.
        /// </summary>
        bool UsesMicroscope { get; }
        
        /// <summary>
        /// Check if the job engine could run this type of job.
        /// For example: A TileScanEngine could run any TileScanJobs. It could also run OpticalOffsetJobs (=subclass of TileScanJob, that are bothersome)
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        bool CanServeJob(IJob job);
        /// <summary>
        /// This is THE interface to be used for Pre-Checks. Return false when job cannot be started for any reason.
        /// Hint: For example, the user tries to start an acquisition, then you must check with the EscapeLightManager if you're allowed to do so. 
        /// If you're not allowed to, create a tupleCallback that will run the GUI call for lowering the lens, and passes the tupleCallback back; now you're done with the check.
        /// To return true as CheckPrerequisites(), you can either wait & recheck until you're really ok - OR, for better performance, 
        /// create a tupleCallback that sets the job to "IsScheduled = false", passes this tupleCallback back and returns false. 
        /// The screener will then set the job to IsScheduled = false and ask the user whether he/she wants to run the other job.
        /// CheckPrerequisites() calls now should pass back the Job/Checking results - and maybe an asynchronuous call to the GUI to fix it.
        /// ------------
        /// A sample for complicated processes:
        /// 1) if user has a new job, directly after starting JD, the JD changes its IsJobDirectorBusy status to true but is not marked 'running' yet.
        /// 2) A plugin checks if its jobs could run ("what are my job's prerequisites?"). If you need to lower the lens then, you need to ask the user asynchronuously. 
        /// 3) After the user chose "Run the other job instead" or "Lower the lens", the tupleCallback is executed. Now the jobs is running!
        /// </summary>
        /// <param name="job"></param>
        /// <param name="tupleCallback"></param>
        /// <returns>The tupleCallback is a tuple of a parameter to be used for GUI update and function. 
        /// This allows the associated method to identify a GUI component, e.g. LayerNode (optimum sceernig layer), 
        /// and enable the calling the method of used LayerNode instead of a generic method
        /// </returns>
        bool CheckPrerequisites(IJob job, out Tuple<string,Func<bool>> tupleCallback);

        /// <summary>
        /// The job currently running
        /// </summary>
        IJob CurrentJob { get; }

        /// <summary>
        /// Paired with CanStartChanged, the same as IJobDirector.CanStart.
        /// </summary>
        bool CanStart { get; }
        event EventHandler CanStartChanged;

        /// <summary>
        /// Starts the passed job. The 'passed job' must not be the 'CurrentJob'.
        /// </summary>
        /// <param name="job"></param>
        void Start(IJob job);

        /// <summary>
        /// Stops the job. Raises 'Stopped' when succesful.
        /// </summary>
        void Stop();

        /// <summary>
        /// Check this before calling Stop. Stopped is raised only when stopping succeeds.
        /// </summary>
        bool SupportsStop { get; }

        /// <summary>
        /// Returns to Idle when Completed is raised. StateChanged reports every change.
        /// </summary>
        JobState State { get; }
        event EventHandler StateChanged;
        
        /// <summary>
        /// ProgressChanged reports every change to this value.
        /// </summary>
        double Progress { get; }
        event EventHandler ProgressChanged;

        /// <summary>
        /// Raised when a job was stopped. 'CurrentJob' regains its 'original' value.
        /// </summary>
        event EventHandler Stopped;
        
        /// <summary>
        /// Raised when the selected job was finished. The current job will then be 'null' again and State will be 'Idle'.
        /// </summary>
        event EventHandler Completed;
        
        /// <summary>
        /// CurrentActivityDescriptionChanged signals new text.
        /// </summary>
        string CurrentActivityDescription { get; }
        event EventHandler CurrentActivityDescriptionChanged;
        
        /// <summary>
        /// Raised when a warning occured. E.g.: 'Could not calculate offset'
        /// </summary>
        event EventHandler<WarningEventArgs> Warning;
        
        /// <summary>
        /// Raised when something bad happened.
        /// </summary>
        event EventHandler<JobErrorEventArgs> Error;
    }
}
