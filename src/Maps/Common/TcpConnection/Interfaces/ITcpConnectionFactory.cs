/*
 * Creates TCP connections to a host and port, optionally with a cancellation token and a timeout.
 */
using System;
using System.Threading;

namespace Maps.Common.TcpConnection.Interfaces
{
    public interface ITcpConnectionFactory
    {
        ITcpConnection CreateTcpConnection(string host, int port, CancellationToken token, TimeSpan timeout);
        ITcpConnection CreateTcpConnection(string host, int port);
    }
}
