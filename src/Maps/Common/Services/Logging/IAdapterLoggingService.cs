/*
 * Declares a disposable logging contract whose entries carry a message and an originator, given as
 * free text or as an Originator value. Most overloads also take a LogTarget that defaults to
 * ProjectAndApplication. LogLocation exposes a read-only location string.
 */
using System;

namespace Maps.Common.Services.Logging
{
    public interface IAdapterLoggingService : IDisposable
    {
        void LogInfo(string message, string originator, LogTarget logTarget = LogTarget.ProjectAndApplication);

        void LogError(string message, string originator, Exception exception = null, LogTarget logTarget = LogTarget.ProjectAndApplication);

        void LogWarning(string message, string originator, Exception exception = null, LogTarget logTarget = LogTarget.ProjectAndApplication);

        string LogLocation { get; }

        void LogInfo(string message, Originator originator, LogTarget logTarget= LogTarget.ProjectAndApplication);

        void LogError(string message, Originator originator, Exception exception = null, LogTarget logTarget= LogTarget.ProjectAndApplication);

        /// <summary>
        /// Unlike the other methods here, LogTrace takes no exception and no LogTarget.
        /// </summary>
        void LogTrace(string message, Originator saving);
    }
}
