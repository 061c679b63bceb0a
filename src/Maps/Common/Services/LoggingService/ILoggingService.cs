using System;

namespace Maps.Common.Services.LoggingService
{
    /// <summary>
    /// Logging contract that takes only Originator values. The project log can be switched to a new
    /// path or turned off while application logging carries on.
    /// </summary>
    public interface ILoggingService : IDisposable
    {
        /// <summary>
        /// Sends an entry to the logger with INFO level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        void LogInfo(string message, Originator originator);

        /// <summary>
        /// Sends an entry to the logger with ERROR level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="exception">Exception to log.</param>
        void LogError(string message, Originator originator, Exception exception = null);

        /// <summary>
        /// Sends an entry to the logger with WARNING level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="exception">Exception to log.</param>
        void LogWarning(string message, Originator originator, Exception exception = null);
		
        /// <summary>
        /// Set the project log listener to the log system based on provided project path.
        /// </summary>
        /// <param name="projectPath">Project path for which log must be set.</param>
        void SetProjectLog(string projectPath);

        /// <summary>
        /// Remove the project log listener from the log system.
        /// </summary>
        void DisableProjectLog();
    }
}
