namespace EVRALIX.ZALSAVIO.Common.MatrixNet
{
    using EVRALIX.Common;
    using EVRALIX.Common.Logging;
    using EVRALIX.Common.SafeCollections;
    using EVRALIX.ZALSAVIO.Common.Framework.TCPIP;
    using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
    using SimpleSsdp;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Threading;

    /// <summary>
    /// Manages a Matrix TCP client and the UPnP discovery of Matrix devices.
    /// </summary>
    public class MatrixNetController : IDisposable
    {
        /// <summary>
        /// The connection timeout in milliseconds.
        /// </summary>
        private const int ConnectionTimeoutValue = 45000;

        private readonly ISystemLogger _logger = SystemLogger.Instance;

        private readonly SafeDictionary<string, DeviceDescription> _deviceDescriptionDictionary = new SafeDictionary<string, DeviceDescription>();

        private MatrixDeviceDiscovery _matrixDiscovery = new MatrixDeviceDiscovery();

        /// <summary>
        /// Device description filter predicate.  Defaults to true for all matrix devices.
        /// </summary>
        private Predicate<DeviceDescription> _deviceDescriptionFilterPredicate = deviceDescription => true;

        /// <summary>
        /// The Matrix asynchronous TCP client.
        /// </summary>
        private MatrixNetAsyncClient _matrixNetAsyncClient;

        private List<NetworkInterface> _networkInterfaces;

        /// <summary>
        /// Initializes a new instance of the <see cref="MatrixNetController"/> 
        /// class and 
        /// defines a MatrixNetController.
        /// </summary>
        public MatrixNetController()
        {
            // The exception callback is passed at construction. The event handlers are wired only
            // in InitInstance, so no connection or message events are raised before it is called.
            _matrixNetAsyncClient = new MatrixNetAsyncClient(_matrixNetAsyncClient_ThreadException);
        }


        /// <summary>
        /// Event for external notification of UPnP discovery changes.
        /// </summary>
        public event UpnpDiscoveryChange UpnpDiscoveryChanged;

        /// <summary>
        /// Event for external notification of connection failures.
        /// </summary>
        public event ConnectionChange ConnectionChanged;

        /// <summary>
        /// Event for external notification of received messages.
        /// </summary>
        public event MessageInEvent MessageIn;

        /// <summary>
        /// Initially creates the objects needed by this object.
        /// </summary>
        public void InitInstance()
        {
            _matrixNetAsyncClient.Connected += MatrixNetAsyncClient_Connected;
            _matrixNetAsyncClient.Disconnected += MatrixNetAsyncClient_Disconnected;
            _matrixNetAsyncClient.MessageIn += MatrixNetAsyncClient_MessageIn;
            _matrixNetAsyncClient.ThreadStateChange += MatrixNetAsyncClient_ThreadStateChange;
            // The handlers are attached before the thread starts, so the earliest state changes
            // and messages are not missed.
            _matrixNetAsyncClient.LaunchThread("MatrixNetController", System.Threading.ApartmentState.MTA, false);

            if (LoadUpnpDeviceDescriptions)
                LoadSavedUpnpDevices();
        }

        private static void _matrixNetAsyncClient_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            SystemLogger.Instance.LogFatal("Encountered system exception", e.Exception);
        }

        private static bool LoadUpnpDeviceDescriptions
        {
            // The setting is read on every access, so a change made between start-up and Dispose
            // alters whether the devices are saved.
            get { return SettingsUtil.Factory().Get("LoadUpnpDevices", 0) != 0; }
        }

        private void LoadSavedUpnpDevices()
        {
            var filespec = DeviceDescriptionCollection.DefaultFilespec();
            if (File.Exists(filespec))
            {
                var deviceList = DeviceDescriptionCollection.Load(filespec).DevDescCollection;
                foreach (var deviceDescription in deviceList)
                {
                    // Reloaded descriptions go through the same filter and merge path as live
                    // discoveries, so the filter predicate must already be set when InitInstance
                    // runs.
                    _matrixDiscovery_OnAddedDevice(deviceDescription);
                }
            }
        }

        private void SaveUpnpDevices()
        {
            // Saved to the file LoadSavedUpnpDevices reads at the next start-up.
            var filespec = DeviceDescriptionCollection.DefaultFilespec();
            var deviceCollection = new DeviceDescriptionCollection();
            deviceCollection.DevDescCollection.AddRange(UpnpList());
            deviceCollection.Save(filespec);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Saving happens before discovery is disposed, so the snapshot still reflects what
            // discovery had collected.
            if (LoadUpnpDeviceDescriptions)
                SaveUpnpDevices();

            DisposeMatrixDiscovery();

            if (_matrixNetAsyncClient != null)
            {
                // Done is set before Dispose so the client's worker loop is told to stop before
                // its resources are released.
                _matrixNetAsyncClient.Done = true;
                _matrixNetAsyncClient.Dispose();
                _matrixNetAsyncClient = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// ThreadStateChange event handler.
        /// </summary>
        /// <param name="threadBase">The thread base.</param>
        /// <param name="state">The thread state.</param>
        /// <param name="context">The context.</param>
        private void MatrixNetAsyncClient_ThreadStateChange(IThreadable threadBase, Threadable.ThreadStates state, object context)
        {
            _logger.LogVerbose($"Matrix controller thread state change {state}");
        }

        /// <summary>
        /// Raises the MessageReceived (MessageIn) event.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="context">The connection-specific context.</param>
        /// <param name="data">The message.</param>
        private void MatrixNetAsyncClient_MessageIn(uint connectionId, object context, ByteVector data)
        {
            OnMessageIn(connectionId, context, data);
        }

        /// <summary>
        /// OnDisconnected event handler.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="requestId">The user-provided request ID.</param>
        /// <param name="context">The connection-specific context.</param>
        private void MatrixNetAsyncClient_Disconnected(uint connectionId, uint requestId, object context)
        {
            _logger.LogTrace($"Matrix disconnection of type {requestId} on connection {connectionId}");
            OnConnectionChanged(false, connectionId, requestId, context);
        }

        /// <summary>
        /// OnConnectedCompleted event handler.
        /// </summary>
        /// <param name="connectionId">
        /// The connection ID.
        /// </param>
        /// <param name="requestId">The user-provided request ID.</param>
        /// <param name="context">
        /// The connection-specific context.
        /// </param>
        private void MatrixNetAsyncClient_Connected(uint connectionId, uint requestId, object context)
        {
            _logger.LogTrace($"Matrix connection Id {requestId} on connection {connectionId}");
            _logger.LogTrace(context != null
                ? $"Matrix connection object {context} on connection {connectionId}"
                : $"Matrix connection without context object on connection {connectionId}");
            OnConnectionChanged(true, connectionId, requestId, context);
        }

        /// <summary>
        /// The outer wrapper event handlers for the object events.
        /// </summary>
        /// <param name="connectionMade">
        /// The connection state made/not.
        /// </param>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="requestId">The user-provided request ID.</param>
        /// <param name="detail">
        /// The connection-specific detail.
        /// </param>
        protected virtual void OnConnectionChanged(bool connectionMade, uint connectionId, uint requestId, object detail)
        {
            // The delegate is copied to a local first so that an unsubscribe on another thread
            // between the null check and the call cannot cause a null invocation.
            ConnectionChange handler = ConnectionChanged;

            if (null != handler)
            {
                handler(connectionMade, connectionId, requestId, detail);
            }
        }

        /// <summary>
        /// The outer wrapper event handlers for the object events.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="context">The connection-specific context.</param>
        /// <param name="data">The message.</param>
        protected virtual void OnMessageIn(uint connectionId, object context, ByteVector data)
        {
            if (MessageIn != null)
            {
                // Each subscriber is invoked separately so that one throwing handler is logged and
                // does not stop the remaining handlers from receiving the message.
                foreach (MessageInEvent handler in MessageIn.GetInvocationList())
                {
                    try
                    {
                        handler(connectionId, context, data);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex);
                        _logger.LogError("Exception for MessageIn event", connectionId, data.ToHexString());
                    }
                }
            }
        }

        public void RemoveDeviceFromUpnpList(DeviceDescription devDescription)
        {
            // The match uses the serial string only. The removal is delegated to discovery through
            // the stored Tag, which is null for devices reloaded from file, and the dictionary
            // itself is not changed here.
            var resultDevice = _deviceDescriptionDictionary.Values.FirstOrDefault(p => p.SerialNumber == devDescription.SerialNumber);
            if (resultDevice == null) return;
            _matrixDiscovery.ForceDeviceRemoval(resultDevice.Tag as UPnPDevice);
        }

        #region Connection Utilities

        public IList<IConnectionStatus> ConnectionStatuses()
        {
            return _matrixNetAsyncClient.ConnectionStatuses();
        }

        /// <summary>
        /// Does a non-blocking connect.  This results in an eventual 
        /// callback to OnConnectedCompleted.
        /// 
        /// Provides an request ID upon invoke and the user is notified 
        /// of the request ID in OnConnectedCompleted.
        /// </summary>
        /// <param name="localNic">The local NIC.</param>
        /// <param name="ipAddress">The remote IP address.</param>
        /// <param name="requestId">The request ID provided by the caller.</param>
        /// <param name="context">
        /// The connection-specific context.
        /// </param>
        public void BeginConnect(NetworkInterface localNic, IPAddress ipAddress, uint requestId, object context)
        {
            _matrixNetAsyncClient.BeginConnect(localNic, ipAddress, ConnectionTimeoutValue, requestId, context);
        }

        /// <summary>
        /// Blocking connect.  This method will block for the duration 
        /// of the connection process.
        /// 
        /// Provides an request ID upon invoke and the user is notified 
        /// of the request ID in OnConnectedCompleted.
        /// </summary>
        /// <param name="localNic">The local NIC.</param>
        /// <param name="ipAddress">The remote IP address.</param>
        /// <param name="requestId">The request ID provided by the caller.</param>
        /// <param name="context">
        /// The connection-specific context.
        /// </param>
        public void Connect(NetworkInterface localNic, IPAddress ipAddress, uint requestId, object context)
        {
            _matrixNetAsyncClient.Connect(localNic, ipAddress, ConnectionTimeoutValue, requestId, context);
        }

        /// <summary>
        /// Disconnects from an existing connection, all in identifier format.
        /// 
        /// Provides an request ID upon invoke and the user is notified 
        /// of the request ID in OnConnectedCompleted.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="requestId">The request ID provided by the caller.</param>
        public void Disconnect(uint connectionId, uint requestId)
        {
            _matrixNetAsyncClient.Disconnect(connectionId, requestId);
        }

        #endregion // ConnectionUtilities

        /// <summary>
        /// Sends the bytes.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="data">The message.</param>
        public void Send(uint connectionId, ByteVector data)
        {
            _matrixNetAsyncClient.Send(connectionId, data);
        }

        public DeviceDescription FindUpnpDeviceDescription(uint serialNumber)
        {
            lock (_deviceDescriptionDictionary.SyncRoot)
            {
                // The lookup is by the numeric value of the serial. An entry whose serial string
                // is empty is matched only if SerialNumberAsUint maps it to the requested number.
                var deviceDescription = _deviceDescriptionDictionary.Values.FirstOrDefault(p => p.SerialNumberAsUint() == serialNumber);

                if (deviceDescription == null) return null;

                // The connected host address is refreshed from the device on every lookup. This
                // UPnP call runs while the dictionary lock is held.
                UpdateDeviceConnectedToIpAddressStr(deviceDescription);
                return deviceDescription;
            }
        }
        public IList<DeviceDescription> UpnpList()
        {
            var returnList = new List<DeviceDescription>();
            lock (_deviceDescriptionDictionary.SyncRoot)
            {
                // Tagless clones are returned under the lock, so callers get a snapshot that is
                // not affected by later merges and holds no UPnP device reference.
                returnList.AddRange(_deviceDescriptionDictionary.Values.Select(p => p.CloneMeTagless()));
            }
            return returnList;
        }

        /// <summary>
        /// Finds the element in the NIC list which corresponds to the specified local IP address.
        /// </summary>
        /// <param name="localIpAddress">The local ip address.</param>
        /// <returns>System.Net.NetworkInformation.NetworkInterface.</returns>
        public NetworkInterface FindNic(string localIpAddress)
        {
            foreach (var networkInterface in NicList())
            {
                var unicastAddresses = networkInterface.GetIPProperties().UnicastAddresses;
                if (unicastAddresses != null)
                {
                    // The comparison is on the text form of the address, so the caller must pass
                    // the same format that IPAddress.ToString produces. An empty string matches
                    // nothing.
                    if (unicastAddresses.Any(unicastAddress => String.Compare(unicastAddress.Address.ToString(), localIpAddress, StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        return networkInterface;
                    }
                }
            }
            return null;
        }

        public IList<NetworkInterface> NicList()
        {
            return NicList(null);
        }

        public IList<NetworkInterface> NicList(string macAddress)
        {
            Predicate<NetworkInterface> predicate =
                (networkInterface) =>
                {
                    IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

                    // Connection status must be up, and must be IPv4 capable.
                    bool connected = !networkInterface.IsReceiveOnly && (networkInterface.OperationalStatus == OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) && networkInterface.Supports(NetworkInterfaceComponent.IPv4) && ipProperties != null && ipProperties.UnicastAddresses != null && ipProperties.UnicastAddresses.Count > 0;

                    if (connected)
                    {
                        // Only the first unicast address decides the address family. An interface
                        // whose first address is neither IPv4 nor IPv6 is excluded even if later
                        // addresses would qualify.
                        var firstUnicastAddress = ipProperties.UnicastAddresses[0];
                        connected = (firstUnicastAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) || (firstUnicastAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                    }
                    // A null or blank MAC means no MAC filtering. Otherwise the match is against
                    // the PhysicalAddress string form, which has no separators, with case ignored.
                    if (connected && !string.IsNullOrWhiteSpace(macAddress))
                    {
                        connected = String.Compare(networkInterface.GetPhysicalAddress().ToString(), macAddress, StringComparison.OrdinalIgnoreCase) == 0;
                    }

                    return (connected);
                };

            // The interface list is read once and cached for the controller's lifetime. NICs added
            // or removed later are not seen, although their status is still evaluated on every
            // call.
            if (_networkInterfaces == null)
            {
                _networkInterfaces = new List<NetworkInterface>(NetworkInterface.GetAllNetworkInterfaces());
            }

            return _networkInterfaces.FindAll(predicate);
        }

        /// <summary>
        /// Invokes UpnpDiscoveryChanged event with a tagless copy of the device description.
        /// </summary>
        /// <param name="isAdded">The is added.</param>
        /// <param name="devDescription">The dev description.</param>
        protected virtual void OnUpnpDiscoveryChanged(bool isAdded, DeviceDescription devDescription)
        {
            UpnpDiscoveryChange handler = UpnpDiscoveryChanged;
            if (handler == null) return;
            // Subscribers receive a tagless clone, so they cannot reach the underlying UPnP device
            // or alter the stored description.
            devDescription = devDescription.CloneMeTagless();
            handler(isAdded, devDescription);
        }

        #region Discovery

        public void InitMatrixDiscovery()
        {
            try
            {
                // This replaces the discovery instance created by the field initializer without
                // unsubscribing or disposing the old one. Calling it twice leaves the earlier
                // instance's handlers attached.
                _matrixDiscovery = new MatrixDeviceDiscovery();
                _matrixDiscovery.OnAddedDevice += _matrixDiscovery_OnAddedDevice;
                _matrixDiscovery.OnRemovedDevice += _matrixDiscovery_OnRemovedDevice;
                _matrixDiscovery.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error initializing Matrix device discovery", ex);
                throw;
            }
        }

        public void DisposeMatrixDiscovery()
        {
            if (_matrixDiscovery == null) return;
            _matrixDiscovery.OnAddedDevice -= _matrixDiscovery_OnAddedDevice;
            _matrixDiscovery.OnRemovedDevice -= _matrixDiscovery_OnRemovedDevice;
            _matrixDiscovery.Dispose();
            _matrixDiscovery = null;
        }

        public void RescanUpnp()
        {
            // This throws a null reference if discovery has been disposed and not initialised
            // again.
            _matrixDiscovery.Rescan();
        }

        /// <summary>
        /// A null predicate is accepted here, but the next add then fails through ThrowIfNull.
        /// </summary>
        public void SetDeviceDescriptionFilterPredicate(Predicate<DeviceDescription> deviceDescriptionFilterPredicate)
        {
            _deviceDescriptionFilterPredicate = deviceDescriptionFilterPredicate;
        }

        private void _matrixDiscovery_OnAddedDevice(MatrixDeviceDiscovery sender, UPnPDevice eventArgs)
        {
            try
            {
                DacssExceptionNullValue.ThrowIfNull(eventArgs, "Unexpected null device in device found event args");
                var converted = ConvertToDeviceDescription(eventArgs);
                // The UPnP device is kept as Tag so that the frequency and connected-address
                // queries can call its actions. Devices loaded from file have no Tag, so those
                // queries leave their defaults.
                converted.Tag = eventArgs;
                _matrixDiscovery_OnAddedDevice(converted);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception in MatrixDeviceDiscovery.OnAddedDevice", ex);
                throw;
            }

        }
        private void _matrixDiscovery_OnAddedDevice(object sender, SsdpDiscovery.DeviceFoundEventArgs eventArgs)
        {
            try
            {
                DacssExceptionNullValue.ThrowIfNull(eventArgs.Device, "Unexpected null device in device found event args");
                var converted = ConvertToDeviceDescription(eventArgs.Device);
                converted.Tag = eventArgs.Device;
                _matrixDiscovery_OnAddedDevice(converted);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception in MatrixDeviceDiscovery.OnAddedDevice", ex);
                throw;
            }
        }

        private void _matrixDiscovery_OnAddedDevice(DeviceDescription devDescription)
        {
            DacssExceptionNullValue.ThrowIfNull(devDescription, "Unexpected null device description");
            DacssExceptionNullValue.ThrowIfNull(_deviceDescriptionFilterPredicate, "Unexpected null device description filter predicate");

            if (_deviceDescriptionFilterPredicate(devDescription))
            {
                DacssExceptionNullValue.ThrowIfNull(_deviceDescriptionDictionary, "Unexpected null device description dictionary");

                // Both UPnP action calls run before the lock is taken, so the slow network round
                // trips do not block readers of the dictionary.
                UpdateDeviceFrequencyStr(devDescription);
                UpdateDeviceConnectedToIpAddressStr(devDescription);


                lock (_deviceDescriptionDictionary.SyncRoot)
                {
                    // The key is the serial number normalised by ConvertToDeviceDescription, so "007" and
                    // "7" map to the same entry. A non-numeric serial becomes an empty string, and
                    // all such devices then share one key.
                    var key = devDescription.SerialNumber;
                    if (_deviceDescriptionDictionary.ContainsKey(key))
                    {
                        var savedDevice = _deviceDescriptionDictionary[key];
                        // Only a description that differs from the stored one is copied in and
                        // announced, so repeated discovery of an unchanged device raises no event.
                        // The stored instance stays in the dictionary and keeps its identity; the
                        // new values are copied into it.
                        if (!ReflectionUtil.IsIdentical(savedDevice, devDescription))
                        {
                            devDescription.CopySmall(savedDevice);
                            OnUpnpDiscoveryChanged(true, savedDevice);
                        }
                    }
                    else
                    {
                        _deviceDescriptionDictionary.Add(key, devDescription);
                        OnUpnpDiscoveryChanged(true, devDescription);
                    }
                }
            }
            else
            {
                _logger.LogVerbose("Device description filter predicate rejecting upon add {@DeviceDescription}", devDescription);
            }
        }

        private void _matrixDiscovery_OnRemovedDevice(object sender, SsdpDiscovery.DeviceFoundEventArgs eventArgs)
        {
            try
            {
                // If the item does not pass our inclusion filter test then do not process it further at all.
                var devDescription = ConvertToDeviceDescription(eventArgs.Device);
                // Devices the filter rejects are ignored on removal as well, in line with how they
                // are skipped on add.
                if (_deviceDescriptionFilterPredicate(devDescription) == false)
                {
                    return;
                }

                lock (_deviceDescriptionDictionary.SyncRoot)
                {
                    // This event is for known and previously added devices
                    if (_deviceDescriptionDictionary.ContainsKey(devDescription.SerialNumber) == false)
                        return;

                    var savedDevice = _deviceDescriptionDictionary[devDescription.SerialNumber];
                    // A removal is reported only when the incoming description differs from the
                    // stored one. The entry is not taken out of the dictionary here, so UpnpList
                    // and FindUpnpDeviceDescription still return the device afterwards.
                    if (!ReflectionUtil.IsIdentical(savedDevice, devDescription))
                    {
                        devDescription.CopySmall(savedDevice);
                        OnUpnpDiscoveryChanged(false, savedDevice);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception in MatrixDeviceDiscovery.OnRemovedDevice", ex);
                throw;
            }
        }

        private DeviceDescription ConvertToDeviceDescription(UPnPDevice deviceToConvert)
        {
            try
            {
                var devDescription = new DeviceDescription();


                if (deviceToConvert == null)
                    throw new DacssExceptionNullValue("Unexpected null UPnP device");

                var hostIp = deviceToConvert.InterfaceToHost;
                devDescription.ConnectedIp = "";
                devDescription.LocalIpAddressStr = hostIp?.ToString() ?? "";
                devDescription.FriendlyName = deviceToConvert.FriendlyName;
                devDescription.Manufacturer = deviceToConvert.Manufacturer;
                devDescription.ManufacturerUrl = deviceToConvert.ManufacturerUrl;
                devDescription.ModelName = deviceToConvert.ModelName;
                devDescription.ModelDescription = deviceToConvert.ModelDescription;
                // Parsing and reformatting with the invariant culture normalises the serial, for
                // example "0042" becomes "42". Values that are not an unsigned 32-bit integer,
                // including negatives and overflow, become an empty string.
                devDescription.SerialNumber = uint.TryParse(deviceToConvert.SerialNumber, out var intValue) ? intValue.ToString(CultureInfo.InvariantCulture) : "";
                devDescription.ModelNumber = uint.TryParse(deviceToConvert.ModelNumber, out intValue) ? intValue.ToString(CultureInfo.InvariantCulture) : "";
                devDescription.DeviceUrn = deviceToConvert.DeviceType;
                devDescription.UniqueDeviceName = deviceToConvert.UDN;
                devDescription.IpAddressStr = deviceToConvert.RemoteEndPoint?.Address?.ToString() ?? string.Empty;
                devDescription.ModelUrl = deviceToConvert.ModelUrl ?? string.Empty;
                devDescription.VersionMajor = deviceToConvert.Major;
                devDescription.VersionMinor = deviceToConvert.Minor;
                // BaseUri is dereferenced without a null check. A device without one throws here,
                // and the exception is logged and rethrown.
                devDescription.UrlBase = deviceToConvert.BaseUri.ToString();
                devDescription.PresentationUrl = deviceToConvert.PresentationUrl;
                // LocalNicStr is set only when the host interface IP matches a cached NIC;
                // otherwise it keeps its default value.
                var networkInterface = FindNic(devDescription.LocalIpAddressStr);
                if (networkInterface != null)
                {
                    devDescription.LocalNicStr = networkInterface.GetPhysicalAddress().ToString();
                }
                return devDescription;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error converting to custom structure", deviceToConvert == null ? "MISSING DEVICE" : deviceToConvert.FriendlyName, ex);
                throw;
            }
        }

        private void UpdateDeviceFrequencyStr(DeviceDescription devDescription)
        {
            // Reset before the query so a failed or missing UPnP lookup leaves "00", not a stale
            // frequency from an earlier call.
            devDescription.FrequencyStr = "00";

            try
            {
                var upnpDevice = devDescription.Tag as UPnPDevice;
                if (upnpDevice == null) return;

                // The first service that exposes the action is used. The result is read back from
                // the action's argument list after the invoke, not from the return value.
                var service = upnpDevice.ServiceList.FirstOrDefault(s => (s.Actions.Count(action => action.Name == "GetDeviceFreq") > 0));
                if (service != null)
                {
                    var action = service.Actions.Find(a => a.Name == "GetDeviceFreq");
                    if (action != null)
                    {
                        service.InvokeAction(action);
                        var arg = action.Arguments.Find(argument => argument.Name == "CurrentFreq");
                        if (arg != null)
                        {
                            // A non-string argument value causes an invalid cast exception, which
                            // is logged and swallowed, leaving "00".
                            devDescription.FrequencyStr = (string)arg.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex);
                // We are going to ignore exceptions in here because of the nature of this request, 
                // it is asynchronous with no acknowledgment requirements.
            }
        }

        private void UpdateDeviceConnectedToIpAddressStr(DeviceDescription devDescription)
        {
            // Cleared first so that any early return or caught exception leaves an empty connected
            // address rather than a previous one.
            devDescription.ConnectedIp = "";

            try
            {
                var upnpDevice = devDescription.Tag as UPnPDevice;
                if (upnpDevice == null) return;

                var service = upnpDevice.ServiceList.FirstOrDefault(s => (s.Actions.Count(action => action.Name == "GetActiveMcssIp") > 0));
                if (service != null)
                {
                    var action = service.Actions.Find(a => a.Name == "GetActiveMcssIp");
                    if (action != null)
                    {
                        service.InvokeAction(action);
                        var arg = action.Arguments.Find(argument => argument.Name == "IPAddress");
                        if (arg != null)
                        {
                            devDescription.ConnectedIp = (string)arg.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error geting connected TCP address for {FriendlyName}", devDescription.FriendlyName, ex);
                // We are going to ignore exceptions in here because of the nature of this request, 
                // it is asynchronous with no acknowledgment requirements.
            }
        }

        #endregion
    }
}
