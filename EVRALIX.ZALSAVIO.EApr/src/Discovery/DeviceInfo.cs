/*
 * Plain value holder for one device's identifiers, flags and payload bytes.
 */
using System;

namespace Discovery
{
    internal struct DeviceInfo
    {
        public uint DeviceId;
        public ushort VendorId;
        public ushort ProductId;
        public uint SerialNumber;
        public uint Flags;
        public byte[] Payload;
    }
}
