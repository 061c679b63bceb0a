// Stand-in for Microsoft Enterprise Library's Exception Handling block (no registry serves it):
// every policy logs the exception through the Logging stand-in and asks for no rethrow.
using System;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    public static class ExceptionPolicy
    {
        public static bool HandleException(Exception exceptionToHandle, string policyName)
        {
            var entry = new LogEntry { Message = exceptionToHandle.ToString(), Severity = TraceEventType.Error };
            entry.Categories.Add(policyName);
            Logger.Write(entry);
            return false;
        }
    }
}
