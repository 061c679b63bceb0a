using System;
using System.Collections.Generic;

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    /// <summary>
    ///   Interface for a 'large' performance log entry. Gets automatically written upon dispose.
    /// </summary>
    public interface IPerformanceLog : IDisposable
    {
        /// <summary>
        /// Extra values written with the entry. They are not part of the tag that identifies it.
        /// </summary>
        List<string> Parameter { get; set; }
        /// <summary>
        /// Entries that take longer than this are written as warnings.
        /// </summary>
        TimeSpan LogAsWarningWhenLongerThan { get; set; }
        bool LogOnlyWarning { get; set; }
    }
    
}
