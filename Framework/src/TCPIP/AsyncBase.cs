/*
 * Keeps the set of TCP connections of a client or server thread and raises MessageIn, Connected
 * and Disconnected for them. Every change to or lookup in the connection collection happens under
 * ConnectionLock. Closing takes two steps: Disconnect marks a connection Done and stores the
 * request id, and ConnectionClosed later removes it and raises Disconnected with that id and the
 * connection's context. Incoming bytes are framed by a 32-bit length prefix, which ExtractMessage
 * uses to cut a message from an accumulator.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Annotations;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    public abstract class AsyncBase : ThreadableWait, IAsyncBase
    {
        /// <summary>
        /// Exposed through ConnectionLock so that derived classes and this class guard the same
        /// collection with one monitor.
        /// </summary>
        private readonly object _lockConnection = new object();
        private readonly AsyncConnectionCollection _connections = new AsyncConnectionCollection();
        private readonly ISystemLogger _logger = SystemLogger.Instance;

        public event MessageInEvent MessageIn;
        public event TcpConnectionChangeEvent Connected;
        public event TcpConnectionChangeEvent Disconnected;

        protected AsyncBase(ThreadExceptionEventHandler onThreadExceptionCallback) : base(onThreadExceptionCallback)
        {
        }

        [NotNull]
        protected object ConnectionLock => _lockConnection;

        protected override void ThreadShuttingDown()
        {
            lock (ConnectionLock)
            {
                // GetAllConnectionIds returns an array copy, so the loop is not affected if the
                // collection changes. The nested lock taken in Disconnect is allowed because C#
                // monitors are reentrant.
                foreach (uint c in Connections.GetAllConnectionIds())
                    Disconnect(c, 0);
            }
            base.ThreadShuttingDown();
        }

        protected override void Work(WorkContextInfo workContextInfo)
        {
        }

        public AsyncConnectionCollection Connections => _connections;

        /// <summary>
        /// The orientation is central, the main "thread" needs to know about status changes.
        /// </summary>
        /// <param name="connectionId">subordinate thread identification</param>
        public void ConnectionClosed(uint connectionId)
        {
            lock (ConnectionLock)
            {
                var con = Connections.Find(connectionId);
                if (con != null)
                {
                    // Done is set even when the close did not start with Disconnect.
                    con.Done = true;
                    if (!Connections.Remove(con))
                        SystemLogger.Instance.LogInfo("Unable to remove connection {0} from the inventory", connectionId);
                    // Disconnected is raised even when Remove failed. It is raised while
                    // ConnectionLock is held, so its subscribers run inside the lock.
                    OnDisconnected(connectionId, con.DisconnectRequestId, con.Context);
                    _logger.LogVerbose("Connection closed: {0}", connectionId);
                }
                else
                    _logger.LogError("Bad connection: {0}", connectionId);
            }
        }

        /// <summary>
        /// The port will be closed shortly after the purge operation has taken place.
        /// </summary>
        /// <param name="connectionId">Unique id that represents the socket handle. Zero means the first connection in the inventory.</param>
        /// <param name="requestId">unique id for this operation</param>
        public void Disconnect(uint connectionId, uint requestId)
        {
            lock (ConnectionLock)
            {
                // Id 0 picks the first connection when any exist. With an empty collection it
                // falls through to Find(0).
                AsyncConnection con = (connectionId == 0 && Connections.Count > 0) ? Connections[0] : Connections.Find(connectionId);
                if (con != null)
                {
                    con.DisconnectRequestId = requestId;
                    con.Done = true;
                }
                else
                    _logger.LogError("Bad connection: {0}", connectionId);
            }
        }

        /// <summary>
        /// Responsible for throwing the MessageIn event to all event subscribers
        /// </summary>
        /// <param name="connectionId">handle to the socket</param>
        /// <param name="context">extra content added by bridging layers (fumigation to infrastructure translations and such)</param>
        /// <param name="data">incoming data</param>
        public virtual void OnMessageIn(uint connectionId, object context, ByteVector data)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from nulling it between
            // the check and the loop. Handlers run in subscription order, and an exception from
            // one stops the rest.
            var handlers = MessageIn;
            if (handlers == null)
                return;

            foreach (MessageInEvent handler in handlers.GetInvocationList())
            {
                handler(connectionId, context, data);
            }
        }

        protected virtual void OnConnected(uint connectionId, uint requestId, object context)
        {
            Connected?.Invoke(connectionId, requestId, context);
        }

        protected virtual void OnDisconnected(uint connectionId, uint requestId, object context)
        {
            Disconnected?.Invoke(connectionId, requestId, context);
        }

        /// <summary>
        /// The message will appear on the destination EndPoint as an event.
        /// </summary>
        /// <param name="connectionId">destination EndPoint</param>
        /// <param name="data">data to send</param>
        public void Send(uint connectionId, ByteVector data)
        {
            lock (ConnectionLock)
            {
                var con = Connections.Find(connectionId);
                if (con != null)
                {
                    con.Send(data);
                }
                else
                {
                    // An unknown id throws here, unlike Disconnect, which only logs.
                    throw new DacssExceptionUnknownIpConnection(connectionId);
                }
            }
        }

        public virtual bool IsBufferWholeMessage(byte[] data, int length)
        {
            // Fewer than four bytes can't hold the length prefix, so the buffer is never whole in
            // that case.
            if (length >= sizeof(uint))
            {
                var bytes = ByteConverter.New.SetBytes(data, 4);
                return bytes.UInt32Value0 == (uint) length;
            }
            return false;
        }

        public virtual ByteVector ExtractMessage(ByteVector accumulator)
        {
            if (accumulator == null)
                throw new DacssExceptionNullValue("accumulator is null");

            if (accumulator.Length >= sizeof(uint))
            {
                // Example: with 20 bytes accumulated and a prefix of 16, the first 16 bytes are
                // taken. A prefix of 24 returns null until more bytes arrive. A prefix of 8
                // throws, because every message must be at least 12 bytes, counting the prefix.
                uint length = accumulator.PeekUInt32(0);
                if (length < 12)
                    throw new DacssExceptionInvalidValue("Missing Length", $"Size parameter {length} is not at least 12 bytes");
                if (accumulator.Length >= length)
                    return accumulator.Subtract(0, (int) length);
            }
            return null;
        }

        protected virtual AsyncConnection NewTcpipConnection(IAsyncBase main, Socket socket, object context)
        {
            // The connection gets this object's thread exception callback and is already in
            // Connections before the caller receives it.
            AsyncConnection x = new AsyncConnection(main, socket, context, BaseOnThreadExceptionCallback);
            AddConnection(x);
            return x;
        }

        protected void AddConnection(AsyncConnection asyncConnection)
        {
            lock (ConnectionLock)
            {
                Connections.Add(asyncConnection);
            }
        }
    }
}
