/*
 * Lifecycle stages of a TCP connection, from creation through closing, plus a faulted state.
 */
namespace Maps.Common.TcpConnection
{
    public enum ConnectionState
    {
        Created,
        Starting,
        Started,
        Closing,
        Closed,
        Faulted
    }
}
