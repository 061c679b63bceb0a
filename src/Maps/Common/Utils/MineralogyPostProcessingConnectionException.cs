/*
 * Exception type that carries a message and, if given, an inner exception.
 */
using System;

namespace Maps.Common.Utils
{
    public class MineralogyPostProcessingConnectionException : Exception
    {
        public MineralogyPostProcessingConnectionException(string msg) : base(msg)
        {
        }

        public MineralogyPostProcessingConnectionException(string msg, Exception exception) : base(msg, exception)
        {
        }
    }
}
