/*
 * Pairs a device description, fixed at construction, with a connection id that starts at 0 and is
 * set by callers.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
    public class TermDeviceDescription
    {
        #region Fields

        private DeviceDescription _mDeviceDescription;
        private uint _mConnectionId;
        #endregion

        #region Constructors
        public TermDeviceDescription(DeviceDescription deviceDescription)
        {
            DeviceDescr = deviceDescription;
        }
        #endregion

        #region Properties
        
        public uint ConnectionId
        {
            get { return _mConnectionId; }
            set
            {
                _mConnectionId = value;
            }
        }

        public DeviceDescription DeviceDescr
        {
            get { return _mDeviceDescription; }
            private set
            {
                _mDeviceDescription = value;
            }
        }
        #endregion

        /// <summary>
        /// Shows the description's own formatted text and then its address, so " LAB1 - " results
        /// when IpAddressStr is empty; this needs a non-null description.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1}", _mDeviceDescription,
                _mDeviceDescription.IpAddressStr);
        }
    }
}
