using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVRALIX.Common.Logging;
using EVRALIX.Common.Zalsavio;
using EVRALIX.ZALSAVIO.EApr;

namespace Discovery
{
    /// <summary>
    /// The instruments found by the search and the streaming connections of the sampled ones.
    /// A search runs on the monitor thread (started by StartSession); found instruments are
    /// handed to NotifySubscribers, and SearchComplete is set when the search is over. A source
    /// put in Sampling gets a streaming connection as soon as its instrument is known.
    /// </summary>
    internal static class DeviceRegistry
    {
        private static readonly object SyncRoot = new object();
        private static readonly List<AmbientDevice> Devices = new List<AmbientDevice>();
        private static readonly Dictionary<long, AmbientConnection> Connections = new Dictionary<long, AmbientConnection>();
        private static readonly HashSet<long> SamplingSources = new HashSet<long>();
        private static AmbientDeviceMonitor _monitor;

        /// <summary>Set when the last search has finished; reset by BeginSearch.</summary>
        public static readonly ManualResetEvent SearchComplete = new ManualResetEvent(false);

        public static void StartSession()
        {
            lock (SyncRoot)
            {
                if (_monitor == null)
                    _monitor = new AmbientDeviceMonitor();
                _monitor.Start();
            }
        }

        /// <summary>Queues a search; it runs once the session is started.</summary>
        public static EStatus BeginSearch()
        {
            SearchComplete.Reset();
            return Services.Events.TryEnqueue(new DeviceEvent(DateTime.UtcNow, null, AmbientEventType.AseventSearchBegin, AserrType.AserrNoError))
                       ? EStatus.EOk
                       : EStatus.EFailed;
        }

        public static IList<AmbientDevice> GetDevices()
        {
            lock (SyncRoot)
            {
                return Devices.Select(d => new AmbientDevice(d)).ToList();
            }
        }

        /// <summary>An instrument was found (again): record it and hand it to its connection.</summary>
        public static void NotifySubscribers(AmbientDevice device)
        {
            lock (SyncRoot)
            {
                Devices.RemoveAll(d => d.Equals(device));
                Devices.Add(new AmbientDevice(device));

                AmbientConnection connection;
                if (Connections.TryGetValue(device.SourceId, out connection))
                    connection.UpdateIpAddress(device);
                else if (SamplingSources.Contains(device.SourceId))
                    Connect(device);
            }
        }

        /// <summary>
        /// Sampling streams the source's instrument, Idle and LowPower stop it, CloudSelect asks it
        /// for its EEPROM data; false for a mode the instrument has not.
        /// </summary>
        public static bool ApplyPowerMode(PowerMode mode, long sourceId)
        {
            lock (SyncRoot)
            {
                AmbientConnection connection;
                Connections.TryGetValue(sourceId, out connection);
                switch (mode)
                {
                    case PowerMode.Sampling:
                        SamplingSources.Add(sourceId);
                        var device = Devices.FirstOrDefault(d => d.SourceId == sourceId);
                        if (connection == null && device != null)
                            Connect(device);
                        return true;
                    case PowerMode.Idle:
                    case PowerMode.LowPower:
                    case PowerMode.CloudDeselect:
                        SamplingSources.Remove(sourceId);
                        if (connection != null)
                        {
                            connection.StopWorker();
                            Connections.Remove(sourceId);
                        }
                        return true;
                    case PowerMode.CloudSelect:
                        return connection != null && connection.Wake() == AserrType.AserrNoError;
                    default:
                        return false;
                }
            }
        }

        /// <summary>The oldest queued reading and its source; false when none is queued.</summary>
        public static bool TryGetReading(out float reading, out long sourceId)
        {
            DeviceReading item;
            if (Services.Readings.TryDequeue(TimeSpan.Zero, out item))
            {
                reading = item.Value;
                sourceId = item.Device.SourceId;
                return true;
            }
            reading = 0;
            sourceId = 0;
            return false;
        }

        public static void StopAll()
        {
            AmbientDeviceMonitor monitor;
            lock (SyncRoot)
            {
                foreach (var connection in Connections.Values)
                    connection.StopWorker();
                Connections.Clear();
                SamplingSources.Clear();
                monitor = _monitor;
                _monitor = null;
            }
            // Outside the lock: the monitor thread may be waiting for it in NotifySubscribers.
            monitor?.Dispose();
        }

        private static void Connect(AmbientDevice device)
        {
            var connection = new AmbientConnection(device);
            Connections[device.SourceId] = connection;
            if (!connection.StartWorker())
                SystemLogger.Instance.LogError("{0}: streaming connection could not start", device.SerialNumber);
        }
    }
}
