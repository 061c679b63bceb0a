/*
 * Declares a disposable logging contract with info, error and warning overloads that take the
 * originator as an Originator value or as free text. SetProjectLog and DisableProjectLog switch a
 * project log by path. The file also defines the LogTarget flags and the Originator values.
 */
using System;

namespace Maps.Common.Services.Logging
{
    //Note: Hardcoding the originators isn't preferable, but the latest version of csharp can't really make a string an enum.
    public interface ILoggingService : IDisposable
    {
        void LogInfo(string message, Originator originator);

        void LogError(string message, Originator originator, Exception exception = null);

        void LogWarning(string message, Originator originator, Exception exception = null);

        void LogInfo(string message, string originator);

        void LogError(string message, string originator, Exception exception = null);

        void LogWarning(string message, string originator, Exception exception = null);

        void SetProjectLog(string projectPath);

        void DisableProjectLog();

        void LogTrace(string logMessage, Originator core);
    }

    /// <summary>
    /// Each named target is a single bit, so targets combine with bitwise OR; for example,
    /// ProjectAndApplication is 1 | 2 = 3.
    /// </summary>
    [Flags]
    public enum LogTarget
    {
        Project = 1,
        Application = 2,
        UserAction = 4,
        Trace = 8,
        ProjectAndUserAction = Project | UserAction,
        ProjectAndApplication = Project | Application,
        /// <summary>
        /// ~0 sets every bit (-1 as an int), so All includes each defined flag.
        /// </summary>
        All = ~0,
    }

    public enum Originator
    {
        /// <summary>
        /// As the first member, Undefined has the value 0, which is the default of an unassigned
        /// Originator.
        /// </summary>
        Undefined,
        Core,
        Analytics,
        AvizoBridge,
        Avizo2D,
        ArrayTomography,
        Tem,
        Offline,
        Saving,
        Viewer,
        Sem,
        XPS
    }
}
