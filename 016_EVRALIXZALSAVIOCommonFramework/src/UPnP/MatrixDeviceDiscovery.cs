using System;
using System.Windows;
using SimpleSsdp;

namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
    /// <summary>
    /// Wraps an SSDP scan and exposes its device events through weak handlers.
    /// </summary>
    public class MatrixDeviceDiscovery : IDisposable
    {
        #region Fields

        private SsdpDiscovery _mSsdpDiscovery;

        #endregion

        #region Constructors
        public MatrixDeviceDiscovery()
        {
            _mSsdpDiscovery = new SsdpDiscovery();
        }
        #endregion

        #region Events

        /// <summary>
        /// Weak subscriptions do not keep subscribers alive. A handler whose owner is only
        /// reachable through this event can be collected and stop firing.
        /// </summary>
        public event EventHandler<SsdpDiscovery.DeviceFoundEventArgs> OnAddedDevice
        {
            add { WeakEventManager<SsdpDiscovery, SsdpDiscovery.DeviceFoundEventArgs>.AddHandler(_mSsdpDiscovery, "OnAddedDevice", value); }
            remove { WeakEventManager<SsdpDiscovery, SsdpDiscovery.DeviceFoundEventArgs>.RemoveHandler(_mSsdpDiscovery, "OnAddedDevice", value); }
        }

        public event EventHandler<SsdpDiscovery.DeviceFoundEventArgs> OnRemovedDevice
        {
            add { WeakEventManager<SsdpDiscovery, SsdpDiscovery.DeviceFoundEventArgs>.AddHandler(_mSsdpDiscovery, "OnRemovedDevice", value); }
            remove { WeakEventManager<SsdpDiscovery, SsdpDiscovery.DeviceFoundEventArgs>.RemoveHandler(_mSsdpDiscovery, "OnRemovedDevice", value); }
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            _mSsdpDiscovery.Rescan();
        }

        /// <summary>
        /// Null or unknown devices are ignored.
        /// </summary>
        public void ForceDeviceRemoval(UPnPDevice rootDevice)
        {
            if (rootDevice == null) return;
            if (_mSsdpDiscovery.SsdpDevices.Contains(rootDevice))
            {
                var removed = _mSsdpDiscovery.SsdpDevices.Remove(rootDevice);
            }
        }
        /// <summary>
        /// After Dispose, every method that uses the scanner throws NullReferenceException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //managed resources :
                _mSsdpDiscovery = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public void Rescan()
        {
            _mSsdpDiscovery.Rescan();
        }
        #endregion

    }
}
