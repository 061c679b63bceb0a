/*
 * Pairs a tag with a measured elapsed time for performance logging.
 */
using System;

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public class PerformanceLogEntry
    {
        public string Tag { get; set; }

        public TimeSpan ElapsedTime { get; set; }
    }
}
