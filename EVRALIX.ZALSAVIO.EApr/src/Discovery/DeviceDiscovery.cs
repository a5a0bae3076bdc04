/*
 * Finds devices on the local IPv4 networks by UDP broadcast. RefreshDevices takes each usable
 * interface, picks an IPv4 address on it and runs ProbeAsync from that address, with the
 * interfaces handled in parallel. ProbeAsync broadcasts a fixed request and collects 24-byte
 * replies until one second passes with no reply. Results merge into the static Devices list under
 * its lock, with at most one entry per sender address. RefreshDevices returns that same shared
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Discovery
{
    internal class DeviceDiscovery
    {
        private const ushort ExpectedVendorId = 0x4109;
        /// <summary>
        /// Length of each wait for the next reply in ProbeAsync. A probe ends once this many
        /// milliseconds pass with no datagram, so every probe lasts at least this long.
        /// </summary>
        private const int ReceiveTimeoutMs = 1000;

        /// <summary>
        /// Each probe sends this datagram unchanged to the broadcast endpoint.
        /// </summary>
        private static readonly byte[] DiscoveryRequest = new byte[] { 1, 0, 0, 8, 0, 0, 0, 0 };

        /// <summary>
        /// Static and shared by all callers. Every access in RefreshDevices locks this list,
        /// because the per-interface workers add to it at the same time.
        /// </summary>
        private static readonly List<DeviceInfo> Devices =
            new List<DeviceInfo>();

        /// <summary>
        /// Keeps interfaces that are up, not receive-only, support IPv4 and have at least one
        /// unicast address. A non-blank macAddress also limits the result to interfaces whose
        /// physical address string matches it, ignoring case. RefreshDevices passes no argument, so
        /// no MAC filter applies there.
        /// </summary>
        private static IList<NetworkInterface> GetInterfaces(string macAddress = null)
        {
            Predicate<NetworkInterface> isUsable = delegate(NetworkInterface networkInterface)
            {
                IPInterfaceProperties properties =
                    networkInterface.GetIPProperties();
                return !networkInterface.IsReceiveOnly && networkInterface.OperationalStatus ==
                       OperationalStatus.Up
                       && networkInterface.Supports(NetworkInterfaceComponent.IPv4)
                       && properties != null
                       && properties.UnicastAddresses != null
                       && properties.UnicastAddresses.Count > 0
                       &&
                       (string.IsNullOrWhiteSpace(macAddress) ||
                        String.Compare(networkInterface.GetPhysicalAddress().ToString(),
                            macAddress, StringComparison.OrdinalIgnoreCase) == 0);
            };

            List<NetworkInterface> interfaces =
                new List<NetworkInterface>(NetworkInterface.GetAllNetworkInterfaces());
            return interfaces.FindAll(isUsable);
        }

        /// <summary>
        /// Clears the shared list, probes the usable interfaces in parallel and blocks until every
        /// probe ends, so the call takes at least ReceiveTimeoutMs. A failure on one interface is
        /// logged and rethrown, and Parallel.ForEach surfaces it wrapped in an AggregateException.
        /// </summary>
        public static List<DeviceInfo> RefreshDevices()
        {
            lock (Devices)
            {
                Devices.Clear();
            }

            Parallel.ForEach(GetInterfaces(),
                delegate(NetworkInterface networkInterface)
                {
                    try
                    {
                        IPAddress localAddress = null;
                        // The last non-loopback IPv4 address in the list wins. An interface with
                        // only IPv6 or loopback addresses is skipped by the return below.
                        foreach (UnicastIPAddressInformation unicastAddress in
                            networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork
                                && !IPAddress.IsLoopback(unicastAddress.Address))
                                localAddress = unicastAddress.Address;
                        }

                        if (localAddress == null)
                            return;

                        // Blocks this parallel worker on the async probe. Wait rethrows a probe
                        // failure as an AggregateException, which the catch below logs.
                        Task<List<DeviceInfo>> probeTask = ProbeAsync(localAddress);
                        probeTask.Wait();
                        List<DeviceInfo> found = probeTask.Result;

                        lock (Devices)
                        {
                            // Where runs lazily while adding, so it also drops a reply whose
                            // sender was already added, whether by another interface or earlier in
                            // this same list. Because Flags holds the sender address, two
                            // interfaces hearing one device yield one entry.
                            foreach (DeviceInfo device in found.Where(
                                delegate(DeviceInfo target)
                                {
                                    return
                                        Devices.All(
                                            delegate(DeviceInfo existing)
                                            {
                                                return
                                                    existing.Flags !=
                                                    target.Flags;
                                            });
                                }))
                                Devices.Add(device);
                        }
                    }
                    catch (Exception ex)
                    {
                        EVRALIX.Common.Logging.SystemLogger.Instance.LogError(
                            StringResolver.ReadString(9579), ex);
                        throw;
                    }
                });

            return Devices;
        }

        public static async Task<List<DeviceInfo>> ProbeAsync(IPAddress localAddress)
        {
            // Port 0 lets the OS pick a free port. Binding to the interface's address sends the
            // broadcast from that address and brings replies back to this socket.
            IPEndPoint localEndPoint = new IPEndPoint(localAddress, 0);
            IPEndPoint broadcastEndPoint = new IPEndPoint(DiscoveryConfig.BroadcastAddress, DiscoveryConfig.BroadcastPort);
            List<DeviceInfo> devices = new List<DeviceInfo>();
            using (UdpClient client = new UdpClient(localEndPoint))
            {
                client.EnableBroadcast = true;
                client.Send(DiscoveryRequest, DiscoveryRequest.Length,
                    broadcastEndPoint);
                Task<UdpReceiveResult> receiveTask = client.ReceiveAsync();
                Task timeoutTask = Task.Delay(ReceiveTimeoutMs);
                // WhenAny does not throw here. The loop below checks whether the receive finished
                // inside the window.
                await Task.WhenAny(receiveTask, timeoutTask);
                // Each pass handles one datagram, then starts a new receive with a fresh timer.
                // Collection stops at the first gap of ReceiveTimeoutMs with no reply.
                while (receiveTask.IsCompleted)
                {
                    byte[] buffer = receiveTask.Result.Buffer;
                    IPEndPoint remoteEndPoint = receiveTask.Result.RemoteEndPoint;

                    // Replies of any other length are ignored. Fields are read from the 24 bytes
                    // as follows: bytes 8–11 hold the device id, 12–13 the vendor id, 14–19 the
                    // payload and 20–23 the serial number. BitConverter reads each in the
                    // machine's byte order, and bytes 0–7 are not read.
                    if (buffer.Length == 24)
                    {
                        DeviceInfo device = new DeviceInfo
                        {
                            DeviceId = BitConverter.ToUInt32(buffer, 8),
                            VendorId = BitConverter.ToUInt16(buffer, 12),
                            Payload = new byte[6]
                        };
                        Buffer.BlockCopy(buffer, 14, device.Payload,
                            0, 6);
                        device.SerialNumber = BitConverter.ToUInt32(buffer, 20);
                        device.Flags =
                            BitConverter.ToUInt32(remoteEndPoint.Address.GetAddressBytes(), 0);

                        // Only replies carrying this vendor id are kept.
                        if (device.VendorId == 0x4109)
                            devices.Add(device);
                    }

                    receiveTask = client.ReceiveAsync();
                    timeoutTask = Task.Delay(ReceiveTimeoutMs);
                    await Task.WhenAny(receiveTask, timeoutTask);
                }

                client.Close();
            }

            return devices;
        }
    }
}
