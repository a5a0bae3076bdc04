/*
 * A string-keyed dictionary of terminal descriptions that can be searched by connection id, device
 * id or address, each search passing a predicate to the base Find.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
    [Serializable()]
    public class TermDeviceDescriptionList : SafeDictionary<string, TermDeviceDescription>
    {
        #region Public Methods

        public TermDeviceDescriptionList(){}

        // Deserialization Constructor
        protected TermDeviceDescriptionList(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }


        #endregion

        #region Private Methods
        public TermDeviceDescription FindByConnectionId(uint connectionId)
        {
            return Find(term => term.ConnectionId == connectionId);   
        }
        public TermDeviceDescription FindByDeviceId(uint deviceId)
        {
            // The id becomes invariant decimal text and is compared with the serial number as
            // strings, so a serial of "012345678" does not match id 12345678.
            return Find(term => term.DeviceDescr.SerialNumber == deviceId.ToString(CultureInfo.InvariantCulture));
        }
        public TermDeviceDescription FindByIpAddress(string ipAddress)
        {
            return Find(term => term.DeviceDescr.IpAddressStr == ipAddress);
        }
        #endregion
        
    }
}
