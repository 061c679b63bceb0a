// Stand-in for the outside logging assembly Maps.LoggingService: entries go to the
// System.Diagnostics.Trace listeners, as the Enterprise Library stand-in writes them.
using System;
using System.Diagnostics;

namespace Maps.LoggingService
{
    public static class Log
    {
        public static void Error(object sender, string message, Exception exception)
        {
            string source = sender?.GetType().Name ?? string.Empty;
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.TraceEvent(new TraceEventCache(), source, TraceEventType.Error, 0, message + Environment.NewLine + exception);
                listener.Flush();
            }
        }
    }
}
