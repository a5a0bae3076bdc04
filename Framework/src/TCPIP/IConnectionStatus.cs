using System.Linq;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    /// <summary>
    /// Information object for threaded connections.
    /// </summary>
    public interface IConnectionStatus
    {
        /// <summary>
        /// Return the connection Id
        /// </summary>
        uint ConnectionId { get; }

        /// <summary>
        /// Return the IP Address of the connected device.
        /// </summary>
        string IpAddress { get; }

        /// <summary>
        /// Return the Implementation-specific context associated with 
        /// this connection.
        /// </summary>
        object Context { get; }

        /// <summary>
        /// Returns true if this is scheduled to be shutdown and cleaned up at its 
        /// earliest convenience. I.e., False if something happens asynchronously 
        /// for which we must return.  Recommend that this is set to true before returning
        /// to the thread loop from OnServerSocketDisconnect.
        /// </summary>
        bool Done { get; }

        /// <summary>
        /// Name of the thread serving this connection, useful in logs.
        /// </summary>
        string ThreadName { get; }

        /// <summary>
        /// If true, this thread will shutdown as soon as possible.
        /// </summary>
        bool IsShutdown { get; }

    }
}
