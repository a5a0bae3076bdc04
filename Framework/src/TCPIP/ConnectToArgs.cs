/*
 * Carries the parameters of one outgoing connection attempt, including whether the caller waits,
 * and the request id and context that are handed back in events.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    public sealed class ConnectToArgs
    {
        public ConnectToArgs(NetworkInterface localNic, IPAddress ipAddress, int portNumber, bool isAsync, uint requestId, object context)
        {
            LocalNic = localNic;
            IpAddress = ipAddress;
            PortNumber = portNumber;
            Async = isAsync;
            RequestId = requestId;
            Context = context;
        }

        /// <summary>
        /// The setters are private and only the constructor assigns them, so the values don't
        /// change after creation.
        /// </summary>
        public NetworkInterface LocalNic { get; private set; }
        public IPAddress IpAddress { get; private set; }
        public int PortNumber { get; private set; }
        public bool Async { get; private set; }
        public uint RequestId { get; private set; }
        public object Context { get; private set; }

        public override string ToString()
        {
            // A null context gives an empty string.
            return Context?.ToString() ?? string.Empty;
        }
    }
}
