/*
 * Contract for a string-message TCP connection. It can connect out or listen, receive a message
 * with an optional timeout and cancellation token, and send commands with optional data. It
 * exposes its ConnectionState and raises StateChanged when that state changes.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Maps.Common.TcpConnection.Interfaces
{
    public interface ITcpConnection : IDisposable
    {
        bool IsActive { get; }
        bool TryConnection();
        int StartListening(TcpListener listener = null);
        bool TryReceiveMessage(out string msgReceived, TimeSpan? customTimeout = null, CancellationToken? customToken = null);
        void StopListening();
        void SendData(string cmd, params object[] data);
        void SendData(string cmd = null);

        ConnectionState State { get; }

        event EventHandler<ConnectionState> StateChanged; 
    }
}
