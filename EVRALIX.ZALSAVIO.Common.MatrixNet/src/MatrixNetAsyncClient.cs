namespace EVRALIX.ZALSAVIO.Common.MatrixNet
{
    using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
    using EVRALIX.ZALSAVIO.Common.Framework.TCPIP;
    using System.Threading;

    /// <summary>
    /// Notification of a Matrix device found (isAdded) or lost by UPnP discovery.
    /// </summary>
    public delegate void UpnpDiscoveryChange(bool isAdded, DeviceDescription devDescription);

    /// <summary>
    /// Notification of a Matrix TCP connection made or lost.
    /// </summary>
    public delegate void ConnectionChange(bool connectionMade, uint connectionId, uint requestId, object detail);

    /// <summary>
    /// The TCP client MatrixNetController connects to Matrix devices with; MxMessage frames are cut
    /// by AsyncBase (length word first).
    /// </summary>
    public class MatrixNetAsyncClient : AsyncClient
    {
        public MatrixNetAsyncClient(ThreadExceptionEventHandler onThreadExceptionCallback) : base(onThreadExceptionCallback)
        {
        }
    }
}
