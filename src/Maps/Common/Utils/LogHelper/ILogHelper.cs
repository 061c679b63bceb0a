/*
 * Declares a log writer that takes a message with a severity (Information by default) or a message
 * with an exception, plus the severity levels it accepts.
 */
using Maps.Common.Properties;
using System;

namespace Maps.Common.Utils.LogHelper
{
    public interface ILogHelper
    {
        void Write(string message, LogHelperSeverity severity = LogHelperSeverity.Information);
        void WriteException(string message, Exception exceptionToHandle);
    }

    public enum LogHelperSeverity
    {
        /// <summary>
        /// Declaration order gives these members the values 0 to 3, from Error to Verbose.
        /// </summary>
        [EnumString("Error")]
        Error,
        [EnumString("Warning")]
        Warning,
        [EnumString("Information")]
        Information,
        [EnumString("Verbose")]
        Verbose,
    };
}
