using System;
using Maps.Common.Utils.Logging;

namespace Maps.Common.Properties
{
    /// <summary>
    /// The library's short logging calls; each hands its message to the Utils.Logging facade with
    /// the matching severity.
    /// </summary>
    public static class Log
    {
        public static void Info(string message)
        {
            Utils.Logging.Log.Write(message, LogSeverity.Information);
        }

        public static void Warning(string message)
        {
            Utils.Logging.Log.Write(message, LogSeverity.Warning);
        }

        public static void Error(string message, Exception exception)
        {
            if (exception == null)
            {
                Utils.Logging.Log.Write(message, LogSeverity.Error);
            }
            else
            {
                Utils.Logging.Log.WriteException(message, Categories.InternalError, typeof(Log).Assembly.GetName().Name, exception);
            }
        }
    }
}
