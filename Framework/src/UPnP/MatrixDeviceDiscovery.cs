/*
 * Wraps an SsdpDiscovery instance and re-exposes its device-added and device-removed events. It
 * subscribes handlers through WeakEventManager so they do not keep subscribers alive, and falls
 * back to direct subscription where that generic manager type cannot load. Start and Rescan both
 * ask the inner discovery to rescan, and ForceDeviceRemoval drops a device from its collection.
 * Dispose releases the inner reference, so no member should be called after it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using SimpleSsdp;

namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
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

        public event EventHandler<SsdpDiscovery.DeviceFoundEventArgs> OnAddedDevice
        {
            // The name string must match the inner event's name, because the manager finds the
            // event by that name. When add falls back to a direct subscription, remove falls back
            // the same way, so each handler is removed the way it was added.
            add { try { AddWeakHandler("OnAddedDevice", value); } catch (TypeLoadException) { _mSsdpDiscovery.OnAddedDevice += value; } }
            remove { try { RemoveWeakHandler("OnAddedDevice", value); } catch (TypeLoadException) { _mSsdpDiscovery.OnAddedDevice -= value; } }
        }

        public event EventHandler<SsdpDiscovery.DeviceFoundEventArgs> OnRemovedDevice
        {
            add { try { AddWeakHandler("OnRemovedDevice", value); } catch (TypeLoadException) { _mSsdpDiscovery.OnRemovedDevice += value; } }
            remove { try { RemoveWeakHandler("OnRemovedDevice", value); } catch (TypeLoadException) { _mSsdpDiscovery.OnRemovedDevice -= value; } }
        }

        /// <summary>
        /// The weak subscription; where the runtime has no generic WeakEventManager (Mono) the
        /// events above subscribe directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddWeakHandler(string eventName, EventHandler<SsdpDiscovery.DeviceFoundEventArgs> handler)
        {
            WeakEventManager<SsdpDiscovery, SsdpDiscovery.DeviceFoundEventArgs>.AddHandler(_mSsdpDiscovery, eventName, handler);
        }

        /// <summary>
        /// NoInlining keeps the reference to the generic manager in a separate method, so a type
        /// load failure surfaces at the call inside the accessor's try block rather than when the
        /// accessor itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveWeakHandler(string eventName, EventHandler<SsdpDiscovery.DeviceFoundEventArgs> handler)
        {
            WeakEventManager<SsdpDiscovery, SsdpDiscovery.DeviceFoundEventArgs>.RemoveHandler(_mSsdpDiscovery, eventName, handler);
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            _mSsdpDiscovery.Rescan();
        }

        public void ForceDeviceRemoval(UPnPDevice rootDevice)
        {
            // A null device is ignored, and a device that is not in the collection leaves it
            // unchanged.
            if (rootDevice == null) return;
            if (_mSsdpDiscovery.SsdpDevices.Contains(rootDevice))
            {
                _mSsdpDiscovery.SsdpDevices.Remove(rootDevice);
            }
        }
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
