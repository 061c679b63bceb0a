/*
 * Joins the message of an exception and the message of each inner exception below it into one
 * string, separated by blank lines and optionally preceded by a preamble.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Maps.Common.Utils
{
    public static class ExceptionExtensions
    {
        public static string UnknownError = "Unknown error";

        public static string GetNestedExceptionMessages(this Exception ex, string preamble = null)
        {
            // A null exception yields UnknownError, which is still prefixed by any preamble.
            string errorMessage = UnknownError;

            // ex should never be null but let's play it safe
            if (ex != null)
            {
                errorMessage = ex.Message;
                var nestedException = ex.InnerException;
                while (nestedException != null)
                {
                    // Example: for an outer exception "A" that wraps "B", the result is A, a blank
                    // line, then B.
                    errorMessage = errorMessage + Environment.NewLine + Environment.NewLine + nestedException.Message;
                    nestedException = nestedException.InnerException;
                }
            }

            // A null or empty preamble adds nothing.
            var message = String.IsNullOrEmpty(preamble) ? errorMessage : preamble + Environment.NewLine + Environment.NewLine + errorMessage;
            return message;
        }
    }
}
