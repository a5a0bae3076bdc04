/*
 * Holds the configuration for one CLC model as an XML-serializable ConfigBase object. This covers
 * identity, latest firmware version text, timeouts in seconds for hunting, frequency changes,
 * joining and configuration, a per-implant cap on aggregate user sample rate, diagnostic page
 * credentials, and the list of supported implant model numbers. Scalar settings are XML
 * attributes, while the list is created in Init, which the constructor and Clone both call so a
 * copy gets its own list. ToString formats the model name and number through a resource format
 * string.
 */
using EVRALIX.Common;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    [Serializable]
    public class ClcInfo : ConfigBase<ClcInfo>
    {
        /// <summary>
        /// Class-level constants, not per-instance settings; XmlIgnore keeps them out of the XML.
        /// </summary>
        [XmlIgnore]
        public const uint NumberOfJacks = 8u;

        /// <summary>
        /// Same value as the default of _maxAggregateUserSampleRatePerImplant, so a new instance
        /// starts equal to this constant.
        /// </summary>
        [XmlIgnore]
        public const ushort OldMaxAggregateUserSampleRatePerImplant = 3500;

        private uint _model;

        /// <summary>
        /// Starts as a resource string rather than null.
        /// </summary>
        private string _modelname = Bootstrap.StringResources.GetString(58);

        /// <summary>
        /// The hunt, frequency change and join timeouts all default to 45 seconds; being uint, they
        /// cannot be negative, and 0 is accepted.
        /// </summary>
        private uint _huntTimeoutSeconds = 45u;

        private uint _freqChangeTimeoutSeconds = 45u;

        private uint _joinTimeoutSeconds = 45u;

        /// <summary>
        /// UserId and Password have no initializer, so they are null until set or read from XML.
        /// </summary>
        private string _userId;

        private string _password;

        /// <summary>
        /// Defaults to 15 seconds.
        /// </summary>
        private uint _configurationTimeSeconds = 15u;

        /// <summary>
        /// Assigned only in Init; the property has no setter, so the list is filled in place and
        /// duplicates are not prevented.
        /// </summary>
        private ObservableCollection<uint> _supportedImplantModels;

        private string _latestKnownFirmwareVersion = Bootstrap.StringResources.GetString(108);

        /// <summary>
        /// As a ushort this setting ranges from 0 to 65535; the default 3500 matches
        /// OldMaxAggregateUserSampleRatePerImplant.
        /// </summary>
        private ushort _maxAggregateUserSampleRatePerImplant = 3500;

        [Category("1 - Identity"), XmlAttribute, Description("Model number of the CLC")]
        public uint Model
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
            }
        }

        [Category("1 - Identity"), Description("Model Name of the CLC - 15 characters max"), XmlAttribute]
        public string ModelName
        {
            get
            {
                return _modelname;
            }
            set
            {
                _modelname = value;
            }
        }

        [Category("2 - Property"), Description("Most Recent CLC Firmware Version"), XmlAttribute]
        public string LatestKnownFirmwareVersion
        {
            get
            {
                return _latestKnownFirmwareVersion;
            }
            set
            {
                _latestKnownFirmwareVersion = value;
            }
        }

        [Category("2 - Property"), XmlAttribute, Description("When hunting, how many seconds before moving to next frequency")]
        public uint HuntTimeoutSeconds
        {
            get
            {
                return _huntTimeoutSeconds;
            }
            set
            {
                _huntTimeoutSeconds = value;
            }
        }

        [Category("2 - Property"), XmlAttribute, Description("When changing implant frequencies, how many seconds to wait for an implant to join")]
        public uint FreqChangeTimeoutSeconds
        {
            get
            {
                return _freqChangeTimeoutSeconds;
            }
            set
            {
                _freqChangeTimeoutSeconds = value;
            }
        }

        [Category("2 - Property"), XmlAttribute, Description("Number of seconds to wait for an implant to complete the join process once it has begun to join")]
        public uint JoinTimeoutSeconds
        {
            get
            {
                return _joinTimeoutSeconds;
            }
            set
            {
                _joinTimeoutSeconds = value;
            }
        }

        [XmlAttribute, Category("2 - Property"), Description("Total allowable user sample rate bandwidth per implant (due to CLC buffer restriction)")]
        public ushort MaxAggregateUserSampleRatePerImplant
        {
            get
            {
                return _maxAggregateUserSampleRatePerImplant;
            }
            set
            {
                _maxAggregateUserSampleRatePerImplant = value;
            }
        }

        [Category("2 - Property"), XmlAttribute, Description("User Id used to access the Diagnostic web pages of the CLCs for this CLC model")]
        public string UserId
        {
            get
            {
                return _userId;
            }
            set
            {
                _userId = value;
            }
        }

        [Description("Password used to access the Diagnostic web pages of the CLCs for this CLC model"), Category("2 - Property"), XmlAttribute]
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

        [Category("2 - Property"), Description("List of supported implant models")]
        public ObservableCollection<uint> SupportedImplantModels
        {
            get
            {
                return _supportedImplantModels;
            }
        }

        [Category("2 - Property"), Description("When configuring the CLC, how many seconds does it take to complate"), XmlAttribute]
        public uint ConfigurationTimeSeconds
        {
            get
            {
                return _configurationTimeSeconds;
            }
            set
            {
                _configurationTimeSeconds = value;
            }
        }

        /// <summary>
        /// Runs Init so SupportedImplantModels is never null once an instance exists.
        /// </summary>
        public ClcInfo()
        {
            Init();
        }

        public override string ToString()
        {
            // Arguments go in the order ModelName then Model, so the format string's {0} and {1}
            // refer to those.
            return string.Format(Bootstrap.StringResources.GetString(77), ModelName, Model);
        }

        /// <summary>
        /// Creates the list and registers it with ConfigBase through CollectionInit.
        /// </summary>
        private void Init()
        {
            _supportedImplantModels = new ObservableCollection<uint>();
            CollectionInit(_supportedImplantModels);
        }

        public override object Clone()
        {
            // Init gives the clone a fresh empty list before the loop. Without it, the loop would
            // add into whatever list object the clone holds after base.Clone. Values are added
            // straight to the field; each uint is copied by value.
            ClcInfo clcInfo = (ClcInfo)base.Clone();
            clcInfo.Init();
            foreach (uint current in _supportedImplantModels)
            {
                clcInfo._supportedImplantModels.Add(current);
            }
            return clcInfo;
        }
    }
}
