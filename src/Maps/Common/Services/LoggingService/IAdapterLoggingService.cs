using System;

namespace Maps.Common.Services.LoggingService
{
    /// <summary>
    /// Logging contract where each call can choose its log target. Every overload defaults to
    /// ProjectAndApplication, and the originator can be given either as free text or as an
    /// Originator value.
    /// </summary>
    public interface IAdapterLoggingService : IDisposable
    {
        /// <summary>
        /// Sends an entry to the logger with INFO level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="logTarget">Log target.</param>
        void LogInfo(string message, string originator, Logging.LogTarget logTarget = Logging.LogTarget.ProjectAndApplication);

        /// <summary>
        /// Sends an entry to the logger with ERROR level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="exception">Exception to log.</param>
        /// <param name="logTarget">Log target.</param>
        void LogError(string message, string originator, Exception exception = null, Logging.LogTarget logTarget = Logging.LogTarget.ProjectAndApplication);

        /// <summary>
        /// Sends an entry to the logger with WARNING level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="exception">Exception to log.</param>
        /// <param name="logTarget">Log target.</param>
        void LogWarning(string message, string originator, Exception exception = null, Logging.LogTarget logTarget = Logging.LogTarget.ProjectAndApplication);
        
        /// <summary>
        /// Gets the log location.
        /// </summary>
        /// <value>
        /// The log location.
        /// </value>
        string LogLocation { get; }

        /// <summary>
        /// Sends an entry to the logger with INFO level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="logTarget">Log target.</param>
        void LogInfo(string message, Originator originator, Logging.LogTarget logTarget = Logging.LogTarget.ProjectAndApplication);

        /// <summary>
        /// Sends an entry to the logger with ERROR level.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="originator">Originator of the message.</param>
        /// <param name="exception">Exception to log.</param>
        /// <param name="logTarget">Log target.</param>
        void LogError(string message, Originator originator, Exception exception = null, Logging.LogTarget logTarget = Logging.LogTarget.ProjectAndApplication);
    }
}
