using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    /// <summary>
    /// Class is used to manage an asynchronous socket connection.
    /// </summary>
    public class AsyncConnection : ThreadableWait, IConnectionStatus
    {
        /// <summary>
        /// Shared by all instances and advanced only from field initializers through
        /// NextConnectionId; zero is never handed out as an identifier.
        /// </summary>
        private static uint _assignedConnectionId;

        private readonly IAsyncBase _main;
        /// <summary>
        /// Assigned once per instance at construction, so the identifier stays fixed for the life
        /// of the connection.
        /// </summary>
        private readonly uint _id = NextConnectionId();
        private readonly Socket _socket;

        private uint _disconnectRequestId;
        private int _waitCount;

        private readonly object _context;

        /// <summary>
        /// Outgoing messages wait here until sent; the head stays queued until its send completes
        /// in full, so a partial send resumes from the same entry.
        /// </summary>
        private readonly SafeQueue<ByteVector> _sendQueue = new SafeQueue<ByteVector>();
        /// <summary>
        /// Signalled when the queue holds data and no send is in flight; Work calls StartSend when
        /// this handle satisfies the wait.
        /// </summary>
        private readonly ManualResetEvent _pendingSend = new ManualResetEvent(false);
        private ByteVector _dataBuffer = ByteVector.Factory();
        /// <summary>
        /// Receive buffer reused for every BeginReceive; it holds at most 8192 bytes per read and
        /// is set to null once Run exits.
        /// </summary>
        private byte[] _inboundBuffer = new byte[8192];

        /// <summary>
        /// The internal system logger.
        /// </summary>
        private readonly ISystemLogger _systemLogger = SystemLogger.Instance;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="main">
        /// The AsyncTcpip class that created this instance.
        /// </param>
        /// <param name="clientSocket">
        /// The socket that was created for communications with the device on the other end of the connection.
        /// </param>
        /// <param name="context">
        /// This is a context parameter that will be applied to all messages passed from this connection.
        /// </param>
        /// <param name="onThreadExceptionCallback">
        /// The callback to invoke for exceptions.
        /// </param>
        public AsyncConnection(IAsyncBase main, Socket clientSocket, object context, ThreadExceptionEventHandler onThreadExceptionCallback)
            : base(onThreadExceptionCallback)
        {
            DacssExceptionNullValue.ThrowIfNull(main, "Parameter Main cannot be null for TCP/IP connection");
            DacssExceptionNullValue.ThrowIfNull(clientSocket, "Parameter clientSocket cannot be null for TCP/IP connection");

            // Socket buffer sizes are logged only for diagnostics.
            SystemLogger.Instance.LogVerbose("Configuration TCPIP port with RecvBufSize, SendBufSize: {0}, {1}", clientSocket.ReceiveBufferSize, clientSocket.SendBufferSize);

            _main = main;
            _socket = clientSocket;
            _context = context;
        }

        /// <summary>
        /// Returns the next connection identifier, skipping zero when the counter wraps around.
        /// </summary>
        private static uint NextConnectionId()
        {
            // Loops so that after wrapping from uint.MaxValue the next value is 1 rather than 0,
            // for example 4294967295 is followed by 1.
            do
            {
                ++_assignedConnectionId;
            } while (_assignedConnectionId == 0);

            return _assignedConnectionId;
        }

        /// <summary>
        /// The unique identifier of this TCP/IP connection.
        /// </summary>
        public uint ConnectionId
        {
            get { return _id; }
        }

        public override string ThreadName
        {
            get
            {
                // With no context the base name is used; otherwise the context, identifier and
                // remote endpoint form the thread name.
                return _context == null ? base.ThreadName : string.Format("{0}: ID{1}  IP:{2}", _context, _id, IpAddress);
            }
            set
            {
                base.ThreadName = value;
            }
        }

        /// <summary>
        /// The IP address of this connection.
        /// </summary>
        public string IpAddressOnly
        {
            get
            {
                if (_socket == null || _socket.RemoteEndPoint == null)
                {
                    // A missing socket or remote endpoint reports the unspecified address instead
                    // of throwing.
                    return "0.0.0.0";
                }

                var ipEndpoint = _socket.RemoteEndPoint as System.Net.IPEndPoint;

                if (ipEndpoint == null)
                {
                    // Only IP endpoints are accepted here, because only they expose an address
                    // without the port.
                    throw new DacssExceptionInvalidParameter("_socket.RemoteEndPoint is not an IPEndPoint", "_socket.RemoteEndPoint");
                }

                return ipEndpoint.Address.ToString();
            }
        }

        /// <summary>
        /// The IP address of this connection.
        /// </summary>
        public string IpAddress
        {
            get
            {
                if (_socket == null || _socket.RemoteEndPoint == null)
                {
                    return "0.0.0.0";
                }

                return _socket.RemoteEndPoint.ToString();
            }
        }

        /// <summary>
        /// True if the connection to the remote end is connected.
        /// </summary>
        public bool IsConnected
        {
            get { return _socket != null && _socket.Connected; }
        }

        /// <summary>
        /// The disconnect request identifier from the main.
        /// </summary>
        public uint DisconnectRequestId
        {
            get { return _disconnectRequestId; }
            set { _disconnectRequestId = value; }
        }

        /// <summary>
        /// The context for this object.
        /// </summary>
        public object Context
        {
            get { return _context; }
        }

        /// <summary>
        /// Runs the init thread that starts the remaining threads.
        /// </summary>
        protected override void Run()
        {
            try
            {
                // The handler must be attached before any Send can signal _pendingSend, or an
                // element added before now would never trigger a send.
                _sendQueue.ElementAdded += sendQueue_ElementAdded;

                // The returned identifier lets Work tell the send signal apart from other wait
                // handles.
                _waitCount = AddWaitHandle(_pendingSend);

                // The receive starts before the first send so incoming data is read even when
                // nothing is queued.
                StartReceive();
                StartSend();

                // Run the threadable.
                base.Run();
            }
            catch (SocketException e)
            {
                ThreadException = e;
                // A socket failure during startup marks the thread stopped and not recoverable
                // rather than retrying.
                ThreadState = ThreadStates.STOPPED | ThreadStates.NON_RECOVERABLE_BIT;
                return;
            }
            finally
            {
                // The data buffer is released on every exit path, including after a socket failure
                // during startup.
                PoolableObject<ByteVector>.Recycle(ref _dataBuffer); // Release the data buffer.
                _inboundBuffer = null;
            }
        }

        /// <summary>
        /// Called when the thread is shutting down to output a message.
        /// </summary>
        protected override void ThreadShuttingDown()
        {
            base.ThreadShuttingDown();

            // The socket is closed before the owner is told, so ConnectionClosed never sees a live
            // socket for this identifier.
            SafeClose(_socket); // Close the socket

            try
            {
                _main.ConnectionClosed(ConnectionId);
            }
            catch (Exception e)
            {
                // A failure in the owner's handler is logged so it cannot interrupt thread
                // shutdown.
                _systemLogger.LogError(e);
            }
        }

        /// <summary>
        /// Safely closes the socket provided
        /// </summary>
        private void SafeClose(Socket socket)
        {
            if (socket == null)
            {
                return;
            }

            try
            {
                if (socket.Connected)
                {
                    // Each step has its own try so a failure in Disconnect or Shutdown still lets
                    // Dispose run.
                    socket.Disconnect(false);
                }
            }
            catch (ObjectDisposedException)
            {
                // This is okay, we want to close it regardless.
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
            }

            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (ObjectDisposedException)
            {
                // ok nothing to do.
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
            }

            try
            {
                socket.Dispose();
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
            }
        }

        /// <summary>
        /// Adds the input objects for pending sends must be atomatic.
        /// </summary>
        protected override void Work(WorkContextInfo workContextInfo)
        {
            if (workContextInfo == null)
            {
                throw new DacssExceptionNullValue("Internal failure. Cannot present null context info to the AsyncConnection::Work method.");
            }

            // Only the send signal triggers a send; other satisfied handles are ignored.
            if (workContextInfo.SatisfyingIdentifier == _waitCount)
            {
                StartSend();
            }
        }

        /// <summary>
        /// Starts an asynchronous received on the socket.
        /// </summary>
        private void StartReceive()
        {
            try
            {
                if (_socket == null)
                {
                    throw new DacssExceptionNullValue("The socket object is null.");
                }

                // The socket is passed as the state so the callback uses the same instance that
                // started the read.
                DacssExceptionNullValue.ThrowIfNull(_socket.BeginReceive(_inboundBuffer, 0, _inboundBuffer.Length, SocketFlags.None, ReceiveCallback, _socket), "Unable to start an asynchronous read on the TCP/IP connection.");
                _systemLogger.LogVerbose("StartReceived async");
            }
            catch (SocketException e)
            {
                _systemLogger.LogError(e);
                throw;
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// This callback is invoked when we complete receipt of a packet.  We
        /// should always get called and recieve either data or an EOF.
        /// </summary>
        /// <param name="ar">the result of the async operation</param> 
        private void ReceiveCallback(IAsyncResult ar)
        {
            var bytesRead = 0;
            var end = true;
            var socket = (Socket)ar.AsyncState;

            _systemLogger.LogVerbose("ReceiveCallback");

            try
            {
                DacssExceptionNullValue.ThrowIfNull(socket, "Local error, null socket object passed to async callback function in Receive");

                SocketError socketError;
                bytesRead = socket.EndReceive(ar, out socketError);

                // Perform processing.
                end = bytesRead <= 0;
                // When bytes arrived, this return defers processing to the finally block, which
                // forwards them and starts the next read.
                if (!end)
                {
                    return;
                }

                // A read of zero bytes still counts as live only when the socket polls readable
                // and writable with no error and reports success.
                var isSelectedForRead = socket.Poll(100, SelectMode.SelectRead) && !socket.Poll(100, SelectMode.SelectError);
                var isSelectedForWrite = socket.Poll(100, SelectMode.SelectWrite) && !socket.Poll(100, SelectMode.SelectError);
                end = !(socketError == SocketError.Success && socket.Connected && isSelectedForRead && isSelectedForWrite);

                if (end)
                {
                    _systemLogger.LogError("Zero bytes received, shutting down in the receive callback. Bytes received=> {0}", bytesRead);
                    _systemLogger.LogError("Socket Error: {0}, Poll for read: {1}, Poll for Writing {2}", socketError, isSelectedForRead, isSelectedForWrite);
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                // Disposal while the socket is still connected is logged as an error; after a
                // normal close it is expected.
                if (socket != null && socket.Connected) // If the socket is closed because we are shutting down, it is normal for us to get here.  If this is another closing, we made a programming error.
                {
                    _systemLogger.LogError(objectDisposedException);
                }
                else
                {
                    _systemLogger.LogVerbose("Socket as disposed but was also NOT connected which is okay.");
                }
            }
            catch (SocketException e)
            {
                _systemLogger.LogError(e);
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
            }
            finally
            {
                // When the connection is still treated as live, data is forwarded and the read is
                // requested again; any failure there ends the thread.
                if (!end) // If there was data sent to us, life is data, so process what we got.
                {
                    try
                    {
                        if (bytesRead > 0)
                        {
                            DataIn(_inboundBuffer, bytesRead);      // Forward the processed bytes.
                            // The next read is queued only after DataIn returns, so only one
                            // receive is outstanding at a time and _inboundBuffer is not
                            // overwritten mid-processing.
                            StartReceive();                         // Re-queue request to receive for the next data.
                        }
                        else  // EOF
                        {
                            SafeClose(socket);
                            _systemLogger.LogError("Zero bytes received, shutting down in the receive callback. Bytes received=> {0}", bytesRead);
                            Done = true;
                        }
                    }
                    catch (Exception e)
                    {
                        _systemLogger.LogError(e);
                        Done = true;
                    }
                }
                else
                {
                    _systemLogger.LogTrace("Async Connection: Socked Disconnected, shutting down thread");
                    Done = true;
                }
                _systemLogger.LogVerbose("Receive Callback Exit");
            }
        }

        private void StartSend()
        {
            try
            {
                ByteVector performAsync = null;
                // Let see if we have stuff to send, and send from the head of the queue.
                lock (_sendQueue.SyncRoot)
                {
                    // Reset under the lock so a concurrent enqueue cannot lose its signal:
                    // ElementAdded also takes this lock before setting it.
                    var _ = _pendingSend.Reset();

                    if (_sendQueue.HasEntries)
                    {
                        // The head is peeked rather than dequeued; SendCallback removes it only
                        // after the whole buffer has been sent.
                        performAsync = _sendQueue.Peek(); // Get a copy without dequeuing so we don't loose it if the send fails.
                        if (_systemLogger.IsLoggingVerbose)
                        {
                            _systemLogger.LogVerbose("StartSend Preparted performasync {0}{1}", performAsync.ToHexString(), _sendQueue.Count);
                        }

                        var error = _socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                        if (_systemLogger.IsLoggingVerbose)
                        {
                            _systemLogger.LogVerbose("Socketlvl {0} error {1}", _socket.Connected, error);
                        }
                    }
                }

                if (performAsync != null) // We want to do the send outside the lock, otherwise we may be blocking the queue addition
                {
                    // The buffer itself is the state, so SendCallback can compare the byte count
                    // with the length it tried to send.
                    DacssExceptionNullValue.ThrowIfNull(_socket.BeginSend(performAsync.Buffer, 0, performAsync.Length, SocketFlags.None, SendCallback, performAsync), "Unable to start an asynchronous read on the TCP/IP connection.");
                }
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
                // Any failure while starting a send ends the connection.
                Done = true;
            }
        }

        /// <summary>
        /// This callback is invoked when the send completes
        /// </summary>
        /// <param name="ar">the result of the async operation</param>
        private void SendCallback(IAsyncResult ar)
        {
            var exit = true;
            _systemLogger.LogVerbose("SendCallback");

            try
            {
                var sentBuffer = (ByteVector)ar.AsyncState;
                DacssExceptionNullValue.ThrowIfNull(sentBuffer, "Local error, null ByteVector object passed to async callback function in Send");
                var sent = _socket.EndSend(ar);

                // A send that reports zero or fewer bytes is treated as a closed peer and ends the
                // connection.
                if (sent <= 0)  // Peer EOF
                {
                    throw new DacssException("Error sending data on a socket connection. Sent {3} characters.", sent);
                }

                lock (_sendQueue.SyncRoot) // We need to make sure we don't add while we are time checking this stuff.
                {
                    // Example: a 100-byte head with 100 sent is dequeued and recycled; with 60
                    // sent, the first 60 bytes are removed and the remaining 40 go out on the next
                    // StartSend.
                    if (sent == sentBuffer.Length)
                    {
                        sentBuffer = _sendQueue.Dequeue();
                        PoolableObject<ByteVector>.Recycle(ref sentBuffer);
                    }
                    else // Here we only sent part of the data which means we should move it up to the front of the vector and move out the outgoing data from the buffer.
                    {
                        sentBuffer.Remove(0, sent);
                    }

                    // The signal is set again only while entries remain, which starts the next
                    // send through Work.
                    if (_sendQueue.HasEntries)
                    {
                        var _ = _pendingSend.Set(); // Restart the _pendingSend after the earlier call to StartSend disabled it.
                    }
                    else
                    {
                        _pendingSend.Reset();
                    }
                }

                exit = false;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                _systemLogger.LogError(objectDisposedException);
            }
            catch (SocketException e)
            {
                _systemLogger.LogError(e);
            }
            catch (Exception e)
            {
                _systemLogger.LogError(e);
            }
            finally
            {
                if (exit)
                {
                    _systemLogger.LogTrace("Send function failed, and we are closing the connection");
                    Done = true;
                }
            }

            _systemLogger.LogVerbose("Send Callback Exit");
        }

        private void sendQueue_ElementAdded(object obj, EventArgs e)
        {
            lock (_sendQueue.SyncRoot)
            {
                // Only the transition from empty to one entry signals, because while entries exist
                // SendCallback keeps the signal set.
                if (_sendQueue.Count == 1)  // Since count is 1, the queue was empty, so we need to deliver the new data installed in the queue.
                {
                    var _ = _pendingSend.Set();  // Restart if the thread was previously shut down becasue we were empty.
                }
            }
        }

        /// <summary>
        /// Adds a message to the outgoing queue.  The message is collected and sent asynchronously.
        /// </summary>
        /// <param name="data">The data to send.</param>
        public void Send(ByteVector data)
        {
            // A copy is queued, so the caller keeps ownership of its own buffer.
            _sendQueue.Enqueue(ByteVector.Factory(data));
        }

        /// <summary>
        /// Derived classes are notified when data is received.
        /// </summary>
        /// <param name="data">The data received.</param>
        /// <param name="length">The length of the data received.</param>
        protected virtual void DataIn(Byte[] data, int length)
        {
            // Receive callbacks and reassembly share _dataBuffer, so they are serialised on it.
            lock (_dataBuffer)
            {
                ByteVector package;
                // The fast path applies only when no partial message is pending; otherwise the
                // bytes must join the earlier fragment to keep the stream in order.
                if (_dataBuffer.Length == 0 && _main.IsBufferWholeMessage(data, length))
                {
                    package = ByteVector.Factory();
                    package.Append(data, 0, length);
                }
                else
                {
                    _dataBuffer.Append(data, 0, length);
                    package = _main.ExtractMessage(_dataBuffer);
                }
                // One read may hold several messages; extraction repeats until the owner returns
                // null because no complete message remains.
                while (package != null)
                {
                    if (_systemLogger.IsLoggingVerbose)
                    {
                        // Verbose output is capped at the first 512 bytes of a message.
                        if (package.Length < 512)
                        {
                            _systemLogger.LogVerbose("Getting bytestream data to return (package (length={0}): {1}", package.Length, package.ToHexString());
                        }
                        else
                        {
                            _systemLogger.LogVerbose("Getting bytestream data to return (package (length={0}): {1}", package.Length, package.ToHexString(0, 512));
                        }
                    }
                    _main.OnMessageIn(_id, _context, package);
                    package = _main.ExtractMessage(_dataBuffer);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // The event is disposed only on explicit disposal, after the base class has
                // released its own resources.
                _pendingSend.Dispose();
            }
        }
    }
}
