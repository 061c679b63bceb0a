/*
 * Tests check that log calls reach System.Diagnostics trace listeners with the expected severity,
 * category and text. Recorder turns every TraceData call into "severity|category|data" and keeps
 * the LogEntry objects. RecordWith attaches it to the global Trace.Listeners for one action and
 * detaches it afterwards. Record returns just the event strings and is also used by MachineTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Maps.Common.Properties;
using Maps.Common.Utils.LogHelper;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Xunit;

namespace Maps.Common.Tests
{
    public class LoggingTests
    {
        private class Recorder : TraceListener
        {
            public readonly List<string> Events = new List<string>();

            public readonly List<LogEntry> Entries = new List<LogEntry>();

            public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
            {
                // The data is cast to LogEntry, so the recorder expects every traced payload to be
                // a log entry.
                lock (Events) Events.Add(eventType + "|" + source + "|" + data);
                lock (Entries) Entries.Add((LogEntry)data);
            }

            /// <summary>
            /// Plain text writes are ignored; only structured TraceData calls are recorded.
            /// </summary>
            public override void Write(string message) { }

            public override void WriteLine(string message) { }
        }

        internal static List<string> Record(Action action)
        {
            return RecordWith(action).Events;
        }

        private static Recorder RecordWith(Action action)
        {
            var recorder = new Recorder();
            Trace.Listeners.Add(recorder);
            try
            {
                action();
                return recorder;
            }
            finally
            {
                // Removing the recorder in finally stops it from collecting output of later tests
                // even when the action throws.
                Trace.Listeners.Remove(recorder);
            }
        }

        [Fact]
        public void PropertiesLogReachesATraceListenerWithItsSeverity()
        {
            var events = Record(() => Log.Warning("disk {almost} full"));
            // The braces in the message come out as square brackets, under the General category.
            Assert.Contains("Warning|General|disk [almost] full", events);
        }

        [Fact]
        public void AnErrorWithAnExceptionLogsEveryNestedException()
        {
            var events = Record(() => Log.Error("load failed", new InvalidOperationException("outer", new ArgumentException("inner"))));
            // An exception with one inner exception logs under InternalError and announces 2
            // nested errors. Without an exception, the message goes to General.
            Assert.Contains(events, e => e.StartsWith("Error|InternalError|The following 2 errors are nested exceptions from: load failed"));
            Assert.Contains("Error|General|no exception", Record(() => Log.Error("no exception", null)));
        }

        [Fact]
        public void LogHelperWritesUnderItsSeverityCategoryAndRejectsABlankOriginator()
        {
            var recorder = RecordWith(() => LogHelper.GetLogger("Stage").Write("moved", LogHelperSeverity.Verbose));
            // The severity also names the category. The originator travels in the entry's extended
            // properties, and a blank originator is rejected.
            Assert.Contains("Verbose|Verbose|moved", recorder.Events);
            Assert.Equal("Stage", recorder.Entries[0].ExtendedProperties["originator"]);
            Assert.Throws<ArgumentNullException>(() => LogHelper.GetLogger(" "));
        }
    }
}
