using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Maps.Common.Utils.Logging
{
    /// <summary>
    /// Log class to write entries to microscope logs using the enterprise library.
    /// </summary>
    public sealed class Log
    {
        private Log()
        {
        }

        /// <summary>
        /// Writes entry to the Log. Category defaults to "General". Originator defaults to originating assembly.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="severity">See guideline below for suggested severities: </param>
        public static void Write(string message, LogSeverity severity)
        {
            // GetEntryAssembly is null when the entry point is unmanaged, for example under some
            // test runners, so an empty originator is used then.
            string originator = Assembly.GetEntryAssembly() == null ? string.Empty : Assembly.GetEntryAssembly().GetName().Name;
            WriteInternal(message, originator, severity, "General");
        }

        /// <summary>
        /// Writes entry to the Log. Category defaults to "General". Originator defaults to originating assembly.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="severity">See guideline below for suggested severities: </param> 
        /// <param name="category">See Categories class.</param>
        public static void Write(string message, LogSeverity severity, string category)
        {
            string originator = Assembly.GetEntryAssembly() == null ? string.Empty : Assembly.GetEntryAssembly().GetName().Name;
            WriteInternal(message, originator, severity, category);
        }

        /// <summary>
        /// Writes entry to the Log using the specified message, category string, and originator. Category defaults to "General".
        /// </summary> 
        /// <param name="message">The message to log.</param>
        /// <param name="severity">See guideline below for suggested severities: </param> 
        /// <param name="category">See Categories class.</param>
        /// <param name="originator">Should be the originating assembly.</param>
        public static void Write(string message, LogSeverity severity, string category, string originator)
        {
            WriteInternal(message, originator, severity, category);
        }

        /// <summary>
        /// Writes entry to the Log using the specified message, category string, and originator. Category defaults to "General".
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="category">See Categories class.</param>
        /// <param name="originator">Should be the originating assembly</param>
        public static void Write(string message, string category, string originator)
        {
            WriteInternal(message, originator, LogSeverity.Information, category);
        }

        /// <summary>
        /// Writes exception to the Log. Message is extracted from the exception.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="severity">See guideline below for suggested severities: </param> 
        public static void Write(Exception exception, LogSeverity severity)
        {
            string originator = Assembly.GetEntryAssembly() == null ? string.Empty : Assembly.GetEntryAssembly().GetName().Name;

            if (exception != null)
            {
                // Line breaks are removed from the exception message so it stays on one line ahead
                // of the stack trace. A null exception is ignored without logging.
                WriteInternal(exception.Message.Replace(Environment.NewLine, string.Empty) + Environment.NewLine + exception.StackTrace, originator, severity, "General");
            }
        }

        /// <summary>
        /// Handles the exception and publishes messages to the Log. To use the logging injection block, the exception
        /// to handle MUST be captured while iterating a for-each loop. Capturing the exception in any other block will cause
        /// the block to not log the exception as it is propagated upward.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="category">See Categories class.</param>
        /// <param name="originator">Should be the originating assembly.</param>
        /// <param name="exceptionToHandle">
        /// An exception.
        /// </param>
        public static void WriteException(string message, string category, string originator, Exception exceptionToHandle)
        {
            // Counts the exception and all of its inner exceptions. For example, an exception with
            // two nested inner ones gives a count of 3.
            int totalExceptions = 0;
            for (Exception currException = exceptionToHandle; currException != null; currException = currException.InnerException)
            {
                totalExceptions++;
            }

            Write(
                string.Format(
                              "The following {0} errors are nested exceptions from: {1}",
                              totalExceptions,
                              message),
                LogSeverity.Error,
                category,
                originator);

            for (Exception currException = exceptionToHandle;
                 currException != null;
                 currException = currException.InnerException)
            {
                // Each exception in the chain goes through the policy one at a time. Any value
                // HandleException returns is ignored.
                ExceptionPolicy.HandleException(currException, DefaultErrorLogPolicy);
            }
        }

        /// <summary>
        /// A static method to log the error into the test output window.
        /// </summary>
        /// <param name="message">
        /// The message to trace.
        /// </param>
        /// <param name="category">
        /// The <see cref="Trace"/> category.
        /// </param>
        public static void Trace(string message, LogSeverity category)
        {
            if (message != null)
            {
                // Braces are removed so that the message text is not read as format placeholders.
                var formattedMessage = message.Replace("{", "").Replace("}", "");
                // "hh" is a 12-hour clock with no AM/PM marker, so morning and evening times look
                // the same.
                string tracemsg = String.Format(string.Format("{0:hh:mm:ss.fff} {1} - {2}", DateTime.Now, category.ToString(), formattedMessage));
                System.Diagnostics.Trace.WriteLine(tracemsg);
                Console.WriteLine(tracemsg);
            }
        }

        /// <summary>
        /// The handle exception policy name.
        /// </summary>
        private const string DefaultErrorLogPolicy = "DefaultErrorLogPolicy";

        /// <summary>
        /// Object used to synchronize the thread safe calls to the logger.
        /// </summary>
        private static object loggingLock = new object();

        private const string OriginatorKey = "originator";

        private static void WriteInternal(string message, string originator, LogSeverity severity, string category)
        {
            // multi-threaded handling
            var extendedProperties = new Dictionary<string, object>(1);
            // The originator travels as an extended property under the key "originator" for
            // formatters to read.
            extendedProperties.Add(OriginatorKey, originator);

            var entry = new LogEntry();
            // Braces become brackets so that logged text can't break brace-based formatting
            // further down.
            entry.Message = ReplaceSpecialCharacters(message);
            entry.Severity = TranslateSeverity(severity);
            entry.Categories.Add(category);
            entry.ExtendedProperties = extendedProperties;

            // One lock covers both Write and Dispose, so one thread can't dispose the writer while
            // another is writing.
            lock (loggingLock)
            {
                Logger.Write(entry);
                // The writer is disposed after every entry, so each write pays the cost of getting
                // a new writer.
                Logger.Writer.Dispose();
            }
        }

        private static TraceEventType TranslateSeverity(LogSeverity severity)
        {
            // Severities not listed below are logged as Information.
            TraceEventType translation = TraceEventType.Information;

            switch (severity)
            {
                case LogSeverity.Error:
                    translation = TraceEventType.Error;
                    break;

                case LogSeverity.Warning:
                    translation = TraceEventType.Warning;
                    break;

                case LogSeverity.Information:
                    translation = TraceEventType.Information;
                    break;

                case LogSeverity.Verbose:
                    translation = TraceEventType.Verbose;
                    break;
            }
            return translation;
        }

        private static string ReplaceSpecialCharacters(string message)
        {
            // A null message throws NullReferenceException here.
            string processedMessage = message.Replace('{', '[');
            processedMessage = processedMessage.Replace('}', ']');
            return processedMessage;
        }
    }
}
