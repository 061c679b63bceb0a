using System.Collections.Generic;
using System.Diagnostics;
using Maps.Common.Properties;
using Xunit;

namespace Maps.Common.Tests
{
    public class LoggingTests
    {
        private class Recorder : TraceListener
        {
            public readonly List<string> Events = new List<string>();

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                lock (Events) Events.Add(eventType + "|" + message);
            }

            public override void Write(string message) { }

            public override void WriteLine(string message) { }
        }

        [Fact]
        public void PropertiesLogReachesATraceListenerWithItsSeverity()
        {
            var recorder = new Recorder();
            Trace.Listeners.Add(recorder);
            try
            {
                Log.Warning("disk {almost} full");
                Assert.Contains("Warning|disk [almost] full", recorder.Events);
            }
            finally
            {
                Trace.Listeners.Remove(recorder);
            }
        }
    }
}
