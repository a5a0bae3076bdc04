/*
 * Describes one discoverable device with its identity, model, version and network strings. The
 * constructor fills in defaults and looks up the host's first IPv4 address, which sets the local
 * address and yields a numeric serial number. Setters for identity strings turn null or whitespace
 * into an empty string, while URL and address setters store values as given. Copies come three
 * ways: a shallow clone, a small copy of the values a connection uses, and a reflection-based
 * member copy. Display text comes from a replaceable formatter delegate, which ToString restores
 * to its default whenever it is null.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
    [Serializable]
    public class DeviceDescription : ObjectXmlSerializable<DeviceDescription>, ICloneable, IObjectClone<DeviceDescription>
    {
        [NonSerialized]
        public const string FreeAddress = "0.0.0.0";
        [NonSerialized]
        public const string BusyAddress = "254.254.254.254";

        #region Fields

        private string _friendlyName;
        private string _manufacturer;
        private string _manufacturerUrl;
        private string _modelName;
        private string _modelDescription;
        private string _modelNumber;
        private string _serialNumber;
        private string _deviceUrn;
        private string _uniqueDeviceName;
        private string _ipAddressStr;
        private string _modelUrl;
        private int _versionMajor;
        private int _versionMinor;
        private string _upc;
        private string _localIpAddressStr;
        private string _localNicStr;
        private string _frequencyStr;
        private string _connectedIp;
        /// <summary>
        /// Fields marked NonSerialized are left out by binary serialization, so after such a round
        /// trip they hold their type defaults, and ToString reinstalls the formatter when it finds
        /// it null.
        /// </summary>
        [NonSerialized]
        private uint _mMessageSetCode;
        [NonSerialized]
        private string _urlBase;
        [NonSerialized]
        private string _presentationUrl;
        [NonSerialized]
        private object _tag;  // This is for the user to have an extra reference, this is purposely not serialized
        [NonSerialized]
        private ToStringExtensionDelegate _toStringExtension;

        #endregion

        #region Constructors

        /// <summary>
        /// Sets the defaults (VersionMinor stays 0) and gives each instance a fresh GUID as its
        /// unique device name, then resolves the host name through DNS, so every construction does
        /// a lookup.
        /// </summary>
        public DeviceDescription()
            : base(null)
        {
            _friendlyName = "EVRALIX Found: " + Environment.MachineName;
            _manufacturer = "Contoso Instruments";
            _manufacturerUrl = "http://www.maker.example";
            _modelName = "FastBack";
            _modelDescription = "EVRALIX FastBack (unit)";
            _modelNumber = "1";
            _serialNumber = string.Empty;
            _deviceUrn = "evralix:fastback";
            var tempGuid = Guid.NewGuid();
            _uniqueDeviceName = tempGuid.ToString();
            _ipAddressStr = string.Empty;
            _modelUrl = "http://www.maker.example";
            _versionMajor = 1;
            _upc = string.Empty;
            _localNicStr = "0.0.0.0";
            _frequencyStr = "0.0.0.0";
            _connectedIp = "0.0.0.0";
            _urlBase = string.Empty;
            _presentationUrl = string.Empty;

            IPAddress mostInterestingAddress;
            var hostAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            // Takes the first IPv4 entry in the order DNS returns it and skips IPv6 entries; First
            // throws InvalidOperationException when the host has no IPv4 address, so no instance
            // is created then.
            mostInterestingAddress = hostAddresses.First(address => address.AddressFamily == AddressFamily.InterNetwork);
            _localIpAddressStr = mostInterestingAddress.ToString();

            // Required - Default formatter
            _toStringExtension = device => string.Format("{0}", device.FriendlyName.Replace("EVRALIX Found:", string.Empty));

            //Must use the last 9 digits here, because we are limited to 
            //A UInt32 for the serial number.  It takes 10 digits to represent
            // thus I have removed the first digit
            var addressBytes = mostInterestingAddress.GetAddressBytes();
            // The decimal text of each byte is appended with no separator, so bytes 192, 168, 1,
            // 25 give "192168125" (nine digits, kept as is), while bytes 192, 168, 100, 200 give
            // "192168100200", which the trim below cuts to its last nine digits "168100200". At
            // most twelve digits come out, and nine digits stay below UInt32.MaxValue, so
            // SerialNumberAsUint can parse the result.
            foreach (var ipPart in addressBytes)
            {
                _serialNumber += ipPart.ToString();
            }
            if (_serialNumber.Count() > 9)
            {
                _serialNumber = _serialNumber.Substring(_serialNumber.Count() - 9);
            }

        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Shallow copy: reference members such as Tag and the formatter delegate are shared with
        /// the source, and the unique device name is the same.
        /// </summary>
        public DeviceDescription CloneMe()
        {
            return (DeviceDescription)Clone();
        }

        /// <summary>
        /// Clears Tag only on the copy, so the source keeps its Tag.
        /// </summary>
        public DeviceDescription CloneMeTagless()
        {
            var tempDescription = CloneMe();
            tempDescription.Tag = null;
            return tempDescription;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// This copys items used by an RDT connection
        /// </summary>
        /// <param name="destination"></param>
        public void CopySmall(DeviceDescription destination)
        {
            // Only these eight values move; SerialNumber, UniqueDeviceName and the model data keep
            // the destination's values. FriendlyName and Upc pass through their setters, so
            // whitespace-only text arrives as empty, and Tag is shared by reference.
            destination.FriendlyName = FriendlyName;
            destination.IpAddressStr = IpAddressStr;
            destination.Upc = Upc;
            destination.FrequencyStr = FrequencyStr;
			destination.VersionMajor = VersionMajor;
			destination.VersionMinor = VersionMinor;
            destination.Tag = Tag;
            destination.UrlBase = UrlBase;
        }

        /// <summary>
        /// Hands the work to ReflectionUtil, with the destination as the first argument and this
        /// instance as the second.
        /// </summary>
        public void MemberwiseCopy(DeviceDescription destination)
        {
            ReflectionUtil.MemberwiseCopy(destination, this);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Turns null, empty or whitespace-only input into string.Empty, so setters that use it
        /// never store null; other text is kept untrimmed, so " a " stays " a ".
        /// </summary>
        private static string cleanStringUtil(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                source = string.Empty;
            return source;
        }



        #endregion

        #region Properties

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                _friendlyName = cleanStringUtil(value);
            }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set
            {
                _manufacturer = cleanStringUtil(value);
            }
        }

        public string ManufacturerUrl
        {
            get { return _manufacturerUrl; }
            set
            {
                _manufacturerUrl = value;
            }
        }

        public string ModelName
        {
            get { return _modelName; }
            set
            {
                _modelName = cleanStringUtil(value);
            }
        }

        public string ModelDescription
        {
            get { return _modelDescription; }
            set
            {
                _modelDescription = value;
            }
        }

        public string ModelNumber
        {
            get { return _modelNumber; }
            set
            {
                _modelNumber = cleanStringUtil(value);
            }
        }
        /// <summary>
        /// UInt32.Parse throws FormatException on empty or non-numeric text and OverflowException
        /// above UInt32.MaxValue.
        /// </summary>
        public uint ModelNumberAsUint()
        {
            return UInt32.Parse(ModelNumber);
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                _serialNumber = cleanStringUtil(value);
            }
        }
        /// <summary>
        /// Throws FormatException when SerialNumber is empty, which a null or whitespace assignment
        /// produces; the value the constructor derives always parses.
        /// </summary>
        public uint SerialNumberAsUint()
        {
            return UInt32.Parse(SerialNumber);
        }

        public string DeviceUrn
        {
            get { return _deviceUrn; }
            set
            {
                _deviceUrn = value;
            }
        }

        public string ModelUrl
        {
            get { return _modelUrl; }
            set
            {
                _modelUrl = value;
            }
        }

        public int VersionMajor
        {
            get { return _versionMajor; }
            set
            {
                _versionMajor = value;
            }
        }


        public int VersionMinor
        {
            get { return _versionMinor; }
            set
            {
                _versionMinor = value;
            }
        }

        public string Upc
        {
            get { return _upc; }
            set
            {
                _upc = cleanStringUtil(value);
            }
        }

        /// <summary>
        /// Browsable(false) hides this property from property grids.
        /// </summary>
        [Browsable(false)]
        public string IpAddressStr
        {
            get { return _ipAddressStr; }
            set
            {
                _ipAddressStr = value;
            }
        }

        public string LocalIpAddressStr
        {
            get { return _localIpAddressStr; }
            set
            {
                _localIpAddressStr = value;
            }
        }

        public string LocalNicStr
        {
            get { return _localNicStr; }
            set
            {
                _localNicStr = value;
            }
        }

        public string FrequencyStr
        {
            get { return _frequencyStr; }
            set
            {
                _frequencyStr = value;
            }
        }

        /// <summary>
        /// Left out of XML output, though its backing field still takes part in binary
        /// serialization.
        /// </summary>
        [XmlIgnore]
        public string ConnectedIp
        {
            get { return _connectedIp; }
            set
            {
                _connectedIp = value;
            }
        }

        #region None Serialized

        public uint MessageSetCode
        {
            get { return _mMessageSetCode; }
            set { _mMessageSetCode = value; }
        }

        [XmlIgnore]
        public string UrlBase
        {
            get { return _urlBase; }
            set { _urlBase = value; }
        }

        [XmlIgnore]
        public string PresentationUrl
        {
            get { return _presentationUrl; }
            set { _presentationUrl = value; }
        }

        [XmlIgnore]
        public string UniqueDeviceName
        {
            get { return _uniqueDeviceName; }
            set
            {
                _uniqueDeviceName = value;
            }
        }

        [XmlIgnore]
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        #endregion

        /// <summary>
        /// Assigning null installs the default formatter instead, so after any set through this
        /// property the getter returns a delegate.
        /// </summary>
        [XmlIgnore]
        public ToStringExtensionDelegate ToStringExtension
        {
            set
            {
                // The default formatter drops the "EVRALIX Found:" text but keeps the space after
                // it, so "EVRALIX Found: LAB1" shows as " LAB1".
                _toStringExtension = value ??
                                     (device => string.Format("{0}", device.FriendlyName.Replace("EVRALIX Found:", string.Empty)));
            }
            get { return _toStringExtension; }
        }

        /// <summary>
        /// When the field is null, as after binary deserialization, it reinstalls the default
        /// through the setter and then formats this instance.
        /// </summary>
        public override string ToString()
        {
            if (_toStringExtension == null)
                ToStringExtension = null;
            return ToStringExtension(this);
        }

        #endregion

        #region Nested type: ToStringExtensionDelegate

        /// <summary>
        /// Receives the instance being displayed and returns its text; ToString passes the current
        /// instance.
        /// </summary>
        public delegate string ToStringExtensionDelegate(DeviceDescription devDesc);

        #endregion
    }
}
