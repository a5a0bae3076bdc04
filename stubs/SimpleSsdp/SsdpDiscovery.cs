// Stand-in for SimpleSsdp.SsdpDiscovery (package not served): the members MatrixDeviceDiscovery and
// MatrixNetController call. Rescan sends a real SSDP M-SEARCH over UDP and fetches each answering
// device's description over HTTP. The search goes to the address of the app setting
// "SsdpSearchAddress" (default 127.0.0.1) and port "SsdpSearchPort" (default 1900); only a loopback
// address is used, never a multicast, broadcast or other address.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimpleSsdp
{
    public class SsdpDiscovery
    {
        public const string SearchTarget = "upnp:rootdevice";

        private readonly object _lock = new object();
        private readonly List<UPnPDevice> _ssdpDevices = new List<UPnPDevice>();

        public event EventHandler<DeviceFoundEventArgs> OnAddedDevice;
        public event EventHandler<DeviceFoundEventArgs> OnRemovedDevice;

        /// <summary>
        /// Devices found by the searches so far (by their unique device name).
        /// </summary>
        public List<UPnPDevice> SsdpDevices
        {
            get { return _ssdpDevices; }
        }

        public static IPEndPoint SearchEndPoint
        {
            get
            {
                IPAddress address = IPAddress.Parse(Setting("SsdpSearchAddress", "127.0.0.1"));
                if (!IPAddress.IsLoopback(address))
                {
                    throw new InvalidOperationException("SSDP search address must be a loopback address: " + address);
                }
                return new IPEndPoint(address, int.Parse(Setting("SsdpSearchPort", "1900")));
            }
        }

        /// <summary>
        /// Seconds the search waits for answers (the M-SEARCH MX value).
        /// </summary>
        public static int SearchSeconds
        {
            get { return int.Parse(Setting("SsdpSearchSeconds", "1")); }
        }

        /// <summary>
        /// Starts a search in the background: new devices raise OnAddedDevice, known devices that no
        /// longer answer are dropped and raise OnRemovedDevice.
        /// </summary>
        public void Rescan()
        {
            IPEndPoint target = SearchEndPoint;
            Thread thread = new Thread(() => Search(target)) { IsBackground = true, Name = "SsdpDiscovery" };
            thread.Start();
        }

        private void Search(IPEndPoint target)
        {
            List<UPnPDevice> found = new List<UPnPDevice>();
            using (UdpClient udp = new UdpClient(new IPEndPoint(target.Address, 0)))
            {
                string request = "M-SEARCH * HTTP/1.1\r\n" +
                                 "HOST: " + target + "\r\n" +
                                 "MAN: \"ssdp:discover\"\r\n" +
                                 "MX: " + SearchSeconds + "\r\n" +
                                 "ST: " + SearchTarget + "\r\n\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                udp.Send(bytes, bytes.Length, target);

                DateTime end = DateTime.UtcNow.AddSeconds(SearchSeconds);
                while (DateTime.UtcNow < end)
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] answer;
                    try
                    {
                        answer = udp.Receive(ref remote);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    Dictionary<string, string> headers = ParseHeaders(Encoding.ASCII.GetString(answer));
                    string location;
                    if (!headers.TryGetValue("LOCATION", out location) || found.Any(d => d.Location == location))
                    {
                        continue;
                    }
                    try
                    {
                        found.Add(UPnPDevice.FromDescription(new Uri(location), remote,
                           ((IPEndPoint)udp.Client.LocalEndPoint).Address));
                    }
                    catch (Exception)
                    {
                        // A device whose description can't be read is not listed.
                    }
                }
            }

            List<UPnPDevice> added = new List<UPnPDevice>();
            List<UPnPDevice> removed;
            lock (_lock)
            {
                foreach (UPnPDevice device in found)
                {
                    if (!_ssdpDevices.Any(d => d.UDN == device.UDN))
                    {
                        _ssdpDevices.Add(device);
                        added.Add(device);
                    }
                }
                removed = _ssdpDevices.Where(d => !found.Any(f => f.UDN == d.UDN)).ToList();
                foreach (UPnPDevice device in removed)
                {
                    _ssdpDevices.Remove(device);
                }
            }
            foreach (UPnPDevice device in added)
            {
                OnAddedDevice?.Invoke(this, new DeviceFoundEventArgs(device));
            }
            foreach (UPnPDevice device in removed)
            {
                OnRemovedDevice?.Invoke(this, new DeviceFoundEventArgs(device));
            }
        }

        internal static Dictionary<string, string> ParseHeaders(string message)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            return headers;
        }

        private static string Setting(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public class DeviceFoundEventArgs : EventArgs
        {
            public DeviceFoundEventArgs(UPnPDevice device)
            {
                Device = device;
            }

            public UPnPDevice Device { get; private set; }
        }
    }
}
