/*
 * Binds log calls to an originator: GetLogger returns an instance holding one originator, and its
 * instance methods pass it to the static Write and WriteException, which forward to Log. The
 * static Write passes the EnumString text of Verbose or Information as the log category, and
 * WriteException always uses the Error text.
 */
using Maps.Common.Utils.Logging;
using System;

namespace Maps.Common.Utils.LogHelper
{
    public class LogHelper : ILogHelper
    {
        /// <summary>
        /// Used to get an instance of LogHelper that is unique to the supplied originator.
        /// </summary>
        public static ILogHelper GetLogger(string originator)
        {
            // Null, empty or whitespace originators are rejected, so every instance carries an
            // originator with text.
            if (string.IsNullOrWhiteSpace(originator))
                throw new ArgumentNullException(nameof(originator), "Originator must have a value");

            return new LogHelper
            {
                originator = originator
            };
        }

        public static void Write(string message, string originator, LogHelperSeverity severity = LogHelperSeverity.Information)
        {
            // Any severity other than Verbose, Warning and Error included, gets the Information
            // text as its category.
            string message2Severity = severity == LogHelperSeverity.Verbose
                ? EnumStringAttribute.GetStringValue(LogHelperSeverity.Verbose)
                : EnumStringAttribute.GetStringValue(LogHelperSeverity.Information);
            
            // The cast maps severity to LogSeverity by numeric value, not by name.
            Log.Write(message, (LogSeverity)severity, message2Severity, originator);
        }

        public static void WriteException(string message, string originator, Exception exceptionToHandle)
        {
            Log.WriteException(message, EnumStringAttribute.GetStringValue(LogHelperSeverity.Error), originator, exceptionToHandle);
        }


        #region ILogHelper

        /// <summary>
        /// An ILogHelper that is unique to the originator.
        /// </summary>
        private string originator;

        public void Write(string message, LogHelperSeverity severity = LogHelperSeverity.Information)
        {
            Write(message, originator, severity);
        }

        public void WriteException(string message, Exception exceptionToHandle)
        {
            WriteException(message, originator, exceptionToHandle);
        }

        #endregion ILogHelper
    }
}
