/*
 * Lists four log severity levels in the same order as LogHelperSeverity.
 */
using Maps.Common.Services.LoggingService;

namespace Maps.Common.Utils.Logging
{
    public enum LogSeverity
    {
        Error,
        Warning,
        Information,
        Verbose
    };
}
