using System.Net;
using System.Threading;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EApr;

namespace Discovery
{
    /// <summary>
    /// Probes one unit that answered the search: connects to its command port, reads its type,
    /// serial number and dates, and reports it found. Completion is set when the probe is over.
    /// </summary>
    internal class ProbeTask : ProbeSessionBase
    {
        private readonly DeviceInfo _info;

        public ProbeTask(DeviceInfo info)
        {
            _info = info;
        }

        public ManualResetEvent Completion { get; } = new ManualResetEvent(false);

        public override void RunLoop()
        {
            // Flags holds the address the reply came from.
            var address = new IPAddress(_info.Flags);
            try
            {
                if (ConnectSocket(address, DiscoveryConfig.ProbePort) != AserrType.AserrNoError)
                {
                    SystemLogger.Instance.LogWarning("{0}: unit did not accept the probe connection", address);
                    return;
                }

                AmbientDevice device = ReadDeviceInfo(address);
                if (device != null)
                    Services.Events.TryEnqueue(new DeviceEvent(System.DateTime.UtcNow, device, AmbientEventType.AseventDeviceFound, AserrType.AserrNoError));
                else
                    SystemLogger.Instance.LogWarning("{0}: unit did not identify itself", address);
            }
            finally
            {
                CloseSocket();
                Completion.Set();
            }
        }
    }
}
