/*
 * Sends short ASCII text commands to a remote host and port, and takes one message per incoming
 * connection on a local listener. Each send or probe opens a new TcpClient in SendDataInternal.
 * That method starts an asynchronous connect and waits on a delay that the connect callback
 * cancels early. Receiving needs StartListening first, because it sets IsActive and the listener.
 * TryReceiveMessage then polls every 100 ms until a client connects, the time runs out or
 * cancellation is asked. Changes of State are published through StateChanged, and Dispose stops
 * listening if the connection is still active.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.Properties;
using Maps.Common.TcpConnection.Interfaces;

namespace Maps.Common.TcpConnection
{
    internal class TcpConnection : ITcpConnection, IDisposable
    {
        private readonly string host;
        private readonly int port;
        private readonly CancellationToken token;
        /// <summary>
        /// Serves two uses: the longest wait for a connect, and the default polling budget of
        /// TryReceiveMessage.
        /// </summary>
        private readonly TimeSpan timeoutDuration;
        private TcpListener tcpListener;
        private TcpClient tcpClient;
        private ConnectionState state;

        public event EventHandler<ConnectionState> StateChanged;

        public bool IsActive { get; private set; }
        public ConnectionState State
        {
            get => state;
            set
            {
                // Assigning the current value raises nothing, so repeated Faulted assignments
                // notify only once.
                if (value != state)
                {
                    state = value;
                    StateChanged?.Invoke(this, state);
                }
            }
        }

        public TcpConnection(string host, int port)
            : this(host, port, CancellationToken.None, TimeSpan.FromSeconds(5))
        {
        }

        public TcpConnection(string host, int port, CancellationToken token, TimeSpan timeout)
        {
            this.host = host;
            this.port = port;
            this.token = token;
            this.timeoutDuration = timeout;
            // Raised through the setter, but no handler can be attached yet during construction.
            State = ConnectionState.Created;
        }

        public void SendData(string cmd, params object[] data)
        {
            // cmd is used as the format string, so literal braces in it must be doubled or
            // string.Format throws before anything is sent.
            this.SendData(string.Format(cmd, data));
        }

        /// <summary>
        /// With a null or empty cmd the remote end is connected and closed with nothing written,
        /// the same probe that TryConnection does.
        /// </summary>
        public void SendData(string cmd = null)
        {
            try
            {
                SendDataInternal(token, host, port, timeoutDuration, cmd);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Exception thrown when sending command '{0}' to '{1}' on port '{2}'.", cmd, host, port), e);
                State = ConnectionState.Faulted;
                // The State is set to Faulted before the rethrow, so StateChanged handlers see the
                // fault before the caller's catch runs.
                throw;
            }
        }

        public int StartListening(TcpListener listener = null)
        {
            try
            {
                State = ConnectionState.Starting;
                // Port 0 lets the operating system pick a free port; the return value reports the
                // port that was actually bound.
                this.tcpListener = listener ?? new TcpListener(IPAddress.Any, 0);
                this.tcpListener.Start();
                IsActive = true;

                State = ConnectionState.Started;
                Log.Info(string.Format("Start successfully listening messages on port {0}.", ((IPEndPoint)this.tcpListener.LocalEndpoint).Port));
                return ((IPEndPoint)this.tcpListener.LocalEndpoint).Port;
            }
            catch (SocketException e)
            {
                State = ConnectionState.Faulted;
                Log.Error("Cannot start listening messages.", e);
                // Only a SocketException is wrapped here; any other exception propagates and
                // leaves State at Starting.
                throw new Exception("Maps cannot start listening messages", e);
            }
        }

        public void StopListening()
        {
            State = ConnectionState.Closing;

            //close and free resources
            IsActive = false;
            // Closes only the client accepted most recently by TryReceiveMessage, if there is one.
            tcpClient?.Close();

            //just in case it has not been set
            if (this.tcpListener != null)
            {
                //stop it
                this.tcpListener.Server.Close();
                this.tcpListener.Stop();
                Log.Info(string.Format("Stop listening message from '{0}' on port '{1}'.", host, port));
            }
            State = ConnectionState.Closed;
        }

        public bool TryConnection()
        {
            try
            {
                // No message is passed, so this only checks that a connect succeeds within the
                // timeout. A connect ended by cancellation raises no exception and also returns
                // true.
                SendDataInternal(token, host, port, timeoutDuration);
                Log.Info("Connection can be open with Avizo host.");
                return true;
            }
            catch (Exception e)
            {
                State = ConnectionState.Faulted;
                Log.Error(string.Format("Exception thrown when connection attempted to '{0}' on port '{1}'.", host, port), e);
                Log.Warning("Connection cannot be open with Avizo host.");
                return false;
            }
        }

        public bool TryReceiveMessage(out string msgReceived, TimeSpan? customTimeout = null, CancellationToken? customToken = null)
        {
            bool isMsgGood = false;
            msgReceived = null;

            //if not grabbing (nor x time passed) stop listening
            double duration = customTimeout?.TotalMilliseconds ?? timeoutDuration.TotalMilliseconds;

            var endtoken = customToken ?? token;

            //retrieve data until cancellation token n ask to cancel or finish grabbing
            while (endtoken.IsCancellationRequested == false && msgReceived == null && duration > 0 && IsActive)
            {
                // Pending does not block. The IsActive test in the loop condition keeps this from
                // running before StartListening has set the listener.
                if (this.tcpListener.Pending())
                {
                    //accept the data and create a stream
                    this.tcpClient = this.tcpListener.AcceptTcpClient();
                    using NetworkStream stream = tcpClient.GetStream();
                    using StreamReader reader = new StreamReader(stream);
                    // ReadToEnd blocks until the peer closes its side. A sender such as
                    // SendDataInternal closes right after writing, so the text arrives with its
                    // trailing "\r\n".
                    msgReceived = reader.ReadToEnd();
                    isMsgGood = true;
                    Log.Info($"Received message '{msgReceived}' from '{host}' on port '{port}'.");
                }
                else
                {
                    //otherwise wait
                    if (duration > 0)
                    {
                        duration -= 100;
                    }

                    Thread.Sleep(100);
                }
            }


            // Only running out of time marks the connection Faulted. Cancellation or StopListening
            // leaves State unchanged. A zero or negative timeout skips the loop and faults at
            // once.
            if (duration <= 0)
            {
                State = ConnectionState.Faulted;
            }

            return isMsgGood;
        }

        /// <summary>
        /// Runs on the thread that completes the connect. It writes its results into locals that
        /// TryConnectClient captured and reads after its wait.
        /// </summary>
        private static void CallBackConnectMethod(IAsyncResult asyncResult, CancellationTokenSource endConnectionCtSource, CancellationToken token, out bool isConnectionSuccessful, out string connectExceptionMessage)
        {
            connectExceptionMessage = null;
            isConnectionSuccessful = false;

            try
            {

                //asyncState is the connect tcpclient // endconnect force interruption
                var tcpClient = asyncResult.AsyncState as TcpClient;

                if (token.IsCancellationRequested == false)
                {
                    // A client without a socket counts as a failure with a message, and no
                    // EndConnect is tried.
                    if (tcpClient?.Client != null)
                    {
                        tcpClient.EndConnect(asyncResult);
                        isConnectionSuccessful = true;
                    }
                    else
                    {
                        connectExceptionMessage = "Could not connect to the remote machine. Please verify connection settings.";
                    }

                    //Marking all pending operations as completed synchronously on the main thread
                    endConnectionCtSource.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
                //Ignore if the object is disposed while we are calling EndConnect.
                isConnectionSuccessful = false;
            }
            catch (Exception e)
            {
                isConnectionSuccessful = false;
                // When EndConnect throws, for example on a refused connection, the Cancel above is
                // skipped. The wait then runs the full timeout before this message is read.
                connectExceptionMessage = e.Message;
            }
        }

        private static void SendDataInternal(CancellationToken cancelToken, string host, int port, TimeSpan timeoutDuration, string message = null)
        {
            // This source ends the wait in TryConnectClient. The connect callback cancels it, and
            // so does the caller's token through the registration below.
            using var endConnectionCt = new CancellationTokenSource();
            using var regToken = cancelToken.Register(() => endConnectionCt.Cancel());
            using var client = new TcpClient();
            if (TryConnectClient(client, host, port, endConnectionCt, cancelToken, timeoutDuration, out string innerEx))
            {
                if (string.IsNullOrEmpty(message) == false)
                {
                    //send the message
                    using (NetworkStream stream = client.GetStream())
                    {
                        using StreamWriter writer = new StreamWriter(stream, Encoding.ASCII);
                        // Encoding.ASCII turns non-ASCII characters into '?'. The CRLF is added
                        // after the text.
                        writer.Write(message + "\r\n");
                        writer.Flush(); //needed if autoflush is set to false, otherwise redundant
                    }

                    Log.Info($"Command '{message}' successfully sent to '{host}' on port '{port}'.");
                }
            }
            else
            {
                // A non-empty message comes from the callback, and only when the full timeout
                // elapsed.
                if (string.IsNullOrEmpty(innerEx) == false)
                {
                    throw new Exception(innerEx ?? "");
                }
                else
                {
                    // A failure with no message and no cancellation is reported as a timeout. A
                    // failure caused by cancellation returns without any exception.
                    if (cancelToken.IsCancellationRequested == false)
                    {
                        throw new TimeoutException("Could not connect to the remote machine during limited duration of "
                          + timeoutDuration + " because the machine actively refused it..");
                    }
                }
            }
        }

        private static bool TryConnectClient(TcpClient client, string host, int port, CancellationTokenSource endConnectionCt, CancellationToken cancelToken, TimeSpan timeoutDuration, out string innerException)
        {
            innerException = null;
            bool isConnectionSuccessful = false;
            try
            {
                string ie = null;

                // The client is passed as AsyncState, so the callback can call EndConnect on it.
                client.BeginConnect(host, port, (r) => CallBackConnectMethod(r, endConnectionCt, cancelToken, out isConnectionSuccessful, out ie), client);              //will be ended when calling run

                //Waiting for thread completion to either timeout or cancel...
                Task.Delay(timeoutDuration, endConnectionCt.Token).Wait(endConnectionCt.Token);
                // Reached only after a full timeout. On the early-cancel path the callback's
                // message is not copied, so a missing socket surfaces as a TimeoutException in
                // SendDataInternal.
                innerException = ie;
            }
            catch (OperationCanceledException)
            {
                //It finished before delay or operation was cancelled..
                if (cancelToken.IsCancellationRequested)
                {
                    isConnectionSuccessful = false;
                    Log.Info($"Connection to '{host}' on port '{port}' has been canceled.");
                }
                else
                {
                    // The early finish was caused by the callback, and isConnectionSuccessful
                    // already holds its result.
                    Log.Info("Connection to '" + host + "' on port '" + port + "' finished before timeout duration of " + timeoutDuration + ".");
                }
            }

            return isConnectionSuccessful;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposal acts only while listening; a connection that only sends holds no long-lived
            // resources here.
            if (disposing && IsActive)
            {
                StopListening();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
