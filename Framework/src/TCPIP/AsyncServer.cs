using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    /// <summary>
    /// This is the vanilla implementation of the protocol based on BSD style sockets.  This
    /// is asynchronous and wraps the state necessary to provide the functionality.  The
    /// instance of the class provides a single server endpoint for a multiplex of connections.
    /// </summary>
    public class AsyncServer : AsyncBase
    {
        /// <summary>
        /// This field contains the IAsyncResult returned by the asynchronous
        /// accept below.  It is used to terminate the asynchronous accept on closure. 
        /// </summary>
        private IAsyncResult _acceptResult;

        /// <summary>
        /// The TcpListener object.
        /// </summary>
        private TcpListener _tcpListener;
        /// <summary>
        /// The upper bound on connections; a value of 1 enables replacing a connection from the
        /// same address.
        /// </summary>
        private readonly int _maxConnections;

        /// <summary>
        /// A generic signalling lock which is used to prevent duplicate accept loops (internal to the acceptAvailableConnection method),
        /// duplicate acceptSocket Callbacks when not in 'quickStart' mode, and the signallingThread.
        /// </summary>
        private readonly ManualResetEvent _acceptConnectionsSignal = new ManualResetEvent(false);

        /// <summary>
        /// Defaults used until the constructor sets the address and port.
        /// </summary>
        private int _portNumber = 45000;
        private IPAddress _ipAddress = IPAddress.Any;

        public AsyncServer(IPAddress ipAddress, int portNumber, ThreadExceptionEventHandler onThreadExceptionCallback, int maxConnections = 1000)
            : base(onThreadExceptionCallback)
        {
            _maxConnections = maxConnections;
            IpAddress = ipAddress;
            PortNumber = portNumber;
        }

        #region Overrides of Threadable

        /// <summary>
        /// This method is called just before the thread enters its main loop.
        /// </summary>
        protected override void Run()
        {
            // The signal starts cleared so Work runs only after AcceptSocketCallback reports a
            // pending connection.
            var _ = _acceptConnectionsSignal.Reset();
            AddWaitHandle(_acceptConnectionsSignal);

            try
            {
                _tcpListener = new TcpListener(_ipAddress, _portNumber);
                _tcpListener.Start();
                // Only one accept is outstanding at a time; the next one is started from Work
                // after each accepted socket is handled.
                _acceptResult = _tcpListener.BeginAcceptSocket(AcceptSocketCallback, this);
                SystemLogger.Instance.LogTrace("AsyncTcpipServer is listening on '{0}' port {1}", _ipAddress.ToString(), _portNumber);
            }
            catch (SocketException e)
            {
                SystemLogger.Instance.LogError(e);
                throw;
            }
            base.Run();
        }

        /// <summary>
        /// Called when the thread is shutting down to output a message.
        /// </summary>
        protected override void ThreadShuttingDown()
        {
            if (_tcpListener != null)
            {
                // Stopping the listener ends the outstanding accept.
                _tcpListener.Stop();
                _tcpListener = null;
            }
            base.ThreadShuttingDown();
        }
        #endregion


        public uint? GetFirstConnectedConnection()
        {
            lock (ConnectionLock)
            {
                // Returns null when no connection is currently connected.
                var connectionInfo = Connections.FirstOrDefault(c => c.IsConnected);
                return connectionInfo != null ? connectionInfo.ConnectionId : null;
            }
        }

        public static string ConvertEndPointToIpAddress(EndPoint endPoint)
        {
            var ipEndPoint = endPoint as IPEndPoint;

            if (ipEndPoint == null)
            {
                throw new DacssExceptionInvalidParameter("Error resolving the IP address for the endpoint", "endPoint");
            }

            return ipEndPoint.Address.ToString();
        }

        protected override void Work(WorkContextInfo workContextInfo)
        {
            try
            {
                SystemLogger.Instance.LogInfo("Server AcceptSocketCallback acquired. Getting connection");
                // Completes the accept that was started by Run or by the previous Work call.
                var socket = _tcpListener.EndAcceptSocket(_acceptResult);
                var ipAddress = ConvertEndPointToIpAddress(socket.RemoteEndPoint);

                lock (ConnectionLock)
                {
                    if (Connections.Count >= _maxConnections)
                    {
                        // With a single allowed connection, an incoming socket from the same
                        // address replaces the existing one; any other address is refused.
                        var existingConnection = Connections.FirstOrDefault(c => c.IsConnected) ?? Connections.First();
                        if (_maxConnections == 1)
                        {
                            if (existingConnection.IpAddressOnly == ipAddress)
                            {
                                SystemLogger.Instance.LogError("About to drop connection from: {0} due to connecting from the same IP address", existingConnection.IpAddressOnly);
                                Disconnect(existingConnection.ConnectionId, 1);
                            }
                            else
                            {
                                SystemLogger.Instance.LogError("Reject connection from {0}. There are already {1} maximum connections", ipAddress, _maxConnections);
                                // A refused socket is disposed here because no connection object
                                // takes ownership of it.
                                socket.Dispose();
                                return;
                            }
                        }
                        else
                        {
                            SystemLogger.Instance.LogError("Reject connection from {0}. There are already {1} maximum connections", ipAddress, _maxConnections);
                            socket.Dispose();
                            return;
                        }
                    }

                    SystemLogger.Instance.LogInfo("Creating TCP/IP Connection handler to service the new connection from {0}", ipAddress);
                    var conn = NewTcpipConnection(this, socket, null);
                    var id = conn.ConnectionId;
                    // Created and launched under ConnectionLock so the count check and the
                    // addition cannot interleave with another accept.
                    conn.LaunchThread(string.Format("AsyncTcpipServerConn(ID={0})", id), ApartmentState.MTA, false);
                    OnConnected(id, 0, null);
                }
            }
            catch (SocketException e)
            {
                SystemLogger.Instance.LogError(e);
            }
            finally
            {
                // In finally, so every pass clears the signal and queues the next accept, even
                // when a connection was refused or an exception was caught.
                _acceptConnectionsSignal.Reset();
                _acceptResult = _tcpListener.BeginAcceptSocket(AcceptSocketCallback, this);
            }
        }

        /// <summary>
        /// Sets the accept available connections flag to true.
        /// </summary>
        public static void AcceptSocketCallback(IAsyncResult ar)
        {
            var server = (AsyncServer)ar.AsyncState;
            SystemLogger.Instance.LogInfo("Server AcceptSocketCallback invoked.");
            // Runs on an I/O thread and only wakes the server thread; the socket itself is taken
            // in Work.
            server._acceptConnectionsSignal.Set();
        }

        public int PortNumber
        {
            get { return _portNumber; }
            private set { _portNumber = value; }
        }

        public IPAddress IpAddress
        {
            get { return _ipAddress; }
            private set { _ipAddress = value; }
        }
    }
}
