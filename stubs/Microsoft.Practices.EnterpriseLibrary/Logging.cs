// Stand-in for Microsoft Enterprise Library's Logging block (no registry serves it): Logger writes
// each entry, with its severity and categories, to the System.Diagnostics.Trace listeners as the
// TraceData of the entry itself, so a listener also sees its extended properties.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public string Message { get; set; }

        public TraceEventType Severity { get; set; } = TraceEventType.Information;

        public ICollection<string> Categories { get; set; } = new List<string>();

        public IDictionary<string, object> ExtendedProperties { get; set; } = new Dictionary<string, object>();

        public override string ToString()
        {
            return Message;
        }
    }

    public class LogWriter : IDisposable
    {
        public void Write(LogEntry entry)
        {
            string source = string.Join(",", entry.Categories);
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.TraceData(new TraceEventCache(), source, entry.Severity, 0, entry);
                listener.Flush();
            }
        }

        public void Dispose()
        {
        }
    }

    public static class Logger
    {
        public static LogWriter Writer { get; } = new LogWriter();

        public static void Write(LogEntry entry)
        {
            Writer.Write(entry);
        }
    }
}
