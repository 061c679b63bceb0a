/*
 * Creates TcpConnection objects behind ITcpConnectionFactory. The two-argument overload gives a
 * connection with no cancellation and the constructor's five-second default timeout.
 */
using System;
using System.Threading;
using Maps.Common.TcpConnection.Interfaces;

namespace Maps.Common.TcpConnection.Factories
{
    public class TcpConnectionFactory : ITcpConnectionFactory
    {
        public ITcpConnection CreateTcpConnection(string host, int port, CancellationToken token, TimeSpan timeout)
        {
            return new TcpConnection(host, port, token, timeout);
        }

        public ITcpConnection CreateTcpConnection(string host, int port)
        {
            return new TcpConnection(host, port);
        }
    }
}
