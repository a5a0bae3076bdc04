using System;
using System.Configuration;
using System.Net;

namespace Discovery
{
    /// <summary>
    /// Identity of the EApr plug-in, its network settings and its wait intervals. The search
    /// (broadcast) address and port and the instrument's probe port are settings: appSettings
    /// keys EApr.BroadcastAddress, EApr.BroadcastPort and EApr.ProbePort, or set here by the host.
    /// </summary>
    public static class DiscoveryConfig
    {
        public static readonly Guid ServiceId = new Guid("5f1c2b7e-93a4-4c0d-8e61-2a9d4b7c3e10");

        public const string ServiceName = "EApr";

        /// <summary>Name of the lock that lets one workstation drive the instruments.</summary>
        public const string ServiceHost = "EAprServiceHost";

        public static readonly TimeSpan ShortInterval = TimeSpan.FromMilliseconds(100);
        public static readonly TimeSpan OneSecondInterval = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan FiveSecondInterval = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan TenSecondInterval = TimeSpan.FromSeconds(10);

        static DiscoveryConfig()
        {
            BroadcastAddress = IPAddress.Broadcast;
            BroadcastPort = 0x12c0;
            ProbePort = 0x12c0;

            IPAddress address;
            int port;
            if (IPAddress.TryParse(ConfigurationManager.AppSettings["EApr.BroadcastAddress"], out address))
                BroadcastAddress = address;
            if (int.TryParse(ConfigurationManager.AppSettings["EApr.BroadcastPort"], out port))
                BroadcastPort = port;
            if (int.TryParse(ConfigurationManager.AppSettings["EApr.ProbePort"], out port))
                ProbePort = port;
        }

        /// <summary>Where the search request is sent (UDP).</summary>
        public static IPAddress BroadcastAddress { get; set; }

        public static int BroadcastPort { get; set; }

        /// <summary>The instrument's ASCII command port (TCP).</summary>
        public static int ProbePort { get; set; }
    }
}
