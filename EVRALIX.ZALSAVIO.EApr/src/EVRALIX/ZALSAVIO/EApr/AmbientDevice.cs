using System;
using System.Net;

namespace EVRALIX.ZALSAVIO.EApr
{
    /// <summary>
    /// An EApr instrument found on the network: its type code and serial number (read by the
    /// probe), its dates and its current address. Two devices are the same instrument when type
    /// and serial number match, whatever their address.
    /// </summary>
    public class AmbientDevice
    {
        public AmbientDevice(ushort typeCode, uint serialNumber, IPAddress ipAddress)
        {
            TypeCode = typeCode;
            SerialNumber = serialNumber;
            IpAddress = ipAddress ?? IPAddress.None;
            ManufactureDate = DateTime.MinValue;
            CalibrationDate = DateTime.MinValue;
        }

        public AmbientDevice(AmbientDevice other)
            : this(other.TypeCode, other.SerialNumber, other.IpAddress)
        {
            ManufactureDate = other.ManufactureDate;
            CalibrationDate = other.CalibrationDate;
        }

        public ushort TypeCode { get; private set; }

        public uint SerialNumber { get; private set; }

        public IPAddress IpAddress { get; set; }

        public DateTime ManufactureDate { get; set; }

        public DateTime CalibrationDate { get; set; }

        /// <summary>The data source id of the instrument: type code and serial number.</summary>
        public long SourceId
        {
            get { return ((long)TypeCode << 32) | SerialNumber; }
        }

        public string ModelString
        {
            get { return string.Format("EApr {0:X4}", TypeCode); }
        }

        public override bool Equals(object obj)
        {
            var other = obj as AmbientDevice;
            return other != null && other.TypeCode == TypeCode && other.SerialNumber == SerialNumber;
        }

        public override int GetHashCode()
        {
            return SourceId.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", ModelString, SerialNumber, IpAddress);
        }
    }
}
