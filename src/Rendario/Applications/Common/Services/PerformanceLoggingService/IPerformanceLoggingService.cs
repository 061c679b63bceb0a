using System;
using Rendario.Applications.Perseus.Base.Types;


namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    /// <summary>
    /// Interface for a service to check & log application peformance
    /// </summary>
    public interface IPerformanceLoggingService : IDisposable
    {
        /// <summary>
        /// Create a PerformanceLog which automatically measures from its creation to its Dispose.
        /// Use 'using var log = Log(..)' to automatically log the time from 'log' creation to Dispose.
        /// </summary>
        /// <param name="tag">Tag for the tag store. A unique string, identifying what is logged.</param>
        /// <param name="param">Additional parameters, not part of identification.</param>
        /// <returns></returns>
        IPerformanceLog Log(string tag, Maps.Common.Services.Logging.Originator originator, params string[] param);
        /// <summary>
        /// Logs a duration measured elsewhere, so no IPerformanceLog has to be created or disposed.
        /// Unlike Log, the originator is a plain string and the caller decides isWarning itself.
        /// </summary>
        void LogExplicitTime(string tag, string originator, TimeSpan elapsedTimeSpan, bool isWarning, params string[] parameters);
        
        /// <summary>
        /// Event which is fired when an entry is written to the log
        /// </summary>
        event EventHandler<EventArgs<PerformanceLogEntry>> PerformanceEntryLogged;
    }
}
