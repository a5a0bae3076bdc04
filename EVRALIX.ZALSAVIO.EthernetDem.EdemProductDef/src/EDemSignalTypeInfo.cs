/*
 * Describes one signal type of the product definition: its identity, family, calibration type,
 * units, sampling, filter and limits, plus a list of calibration float mappings. Each settable
 * property is written as an XML attribute. SampleRate is computed from SampleRateTicks and left
 * out of the XML. ValidateThisObject checks the id, description and sample rate and returns a list
 * of messages, which stays empty when all three pass.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.SafeCollections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    [Serializable]
    public class EDemSignalTypeInfo : ConfigBase<EDemSignalTypeInfo>
    {
        private System.Guid _signalTypeId;
        private SignalFamily _family;
        private EDemChannelCalibrationType _calibrationType;
        /// <summary>
        /// Non-blank default, so the description check in ValidateThisObject fails only when a
        /// blank value is assigned.
        /// </summary>
        private string _description = @"Description";
        private string _units;
        /// <summary>
        /// Backs SampleRateTicks, which is the sample period in TimeSpan ticks of 100 ns each, not
        /// a rate in hertz.
        /// </summary>
        private long _sampleRate;
        private ushort _filterCutoff;
        private float _lowerLimit;
        private float _upperLimit;

        private UnitType _xtcUnitType;
       
        /// <summary>
        /// Created once and never replaced; callers change its contents through the getter-only
        /// CalFloatMappings.
        /// </summary>
        private readonly SafeObservableCollection<EdemCalFloatsMappingInfo> _calFloatMappings
            = new SafeObservableCollection<EdemCalFloatsMappingInfo>(@"CalFloatMappings", true);

        /// <summary>
        /// Starting trace range of -5 to 5, used until the value is set or read from XML.
        /// </summary>
        private float _defaultTraceUpperLimit = 5;
        private float _defaultTraceLowerLimit = -5.0f;

        public EDemSignalTypeInfo() {

        }
        
        /// <summary>
        /// Appended to each ValidateThisObject message, so every message names the failing signal
        /// type by its id and description.
        /// </summary>
        public override string ToString()
        {
            return string.Format(@"{0} {1}", SignalTypeId, Description);
        }

        #region Identity

        /// <summary>
        /// The numbered category prefixes keep Identity above Properties in a property grid, which
        /// sorts categories by name.
        /// </summary>
        [XmlAttribute]
        [DescriptionAttribute("SignalType guid")]
        [CategoryAttribute("1 - Identity")]
        public System.Guid SignalTypeId
        {
            get { return _signalTypeId; }
            set { _signalTypeId = value; }
        }

        #endregion //Identity

        #region Properties

        /// <summary>
        /// A user friendly description of the Signal Type
        /// </summary>
        [XmlAttribute]
        [DescriptionAttribute("SignalType Description")]
        [CategoryAttribute("2 - Properties")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType Family")]
        [CategoryAttribute("2 - Properties")]
        public SignalFamily Family
        {
            get { return _family; }
            set { _family = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("Calibration Type")]
        [CategoryAttribute("2 - Properties")]
        public EDemChannelCalibrationType CalibrationType
        {
            get { return _calibrationType; }
            set { _calibrationType = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType Units")]
        [CategoryAttribute("2 - Properties")]
        public string Units
        {
            get { return _units; }
            set { _units = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType SampleRateTicks")]
        [CategoryAttribute("2 - Properties")]
        public long SampleRateTicks
        {
            get { return _sampleRate; }
            set { _sampleRate = value; }
        }

        /// <summary>
        /// Not serialized, because it has no setter and is derived entirely from SampleRateTicks.
        /// </summary>
        [XmlIgnore]
        [DescriptionAttribute("SignalType SampleRate in Hz")]
        [CategoryAttribute("2 - Properties")]
        public uint SampleRate
        {
          // Integer division of 10,000,000 ticks per second by the period, truncated. For example,
          // 10,000 ticks gives 1000 Hz, 3,333 gives 3000, and any period over 10,000,000 gives 0.
          // A period of zero throws DivideByZeroException.
          get { return (uint)(TimeSpan.TicksPerSecond / SampleRateTicks); }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType FilterCutoff")]
        [CategoryAttribute("2 - Properties")]
        public ushort FilterCutoff
        {
            get { return _filterCutoff; }
            set { _filterCutoff = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType LowerLimit")]
        [CategoryAttribute("2 - Properties")]
        public float LowerLimit
        {
            get { return _lowerLimit; }
            set { _lowerLimit = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType UpperLimit")]
        [CategoryAttribute("2 - Properties")]
        public float UpperLimit
        {
            get { return _upperLimit; }
            set { _upperLimit = value; }
        }

        [XmlAttribute]
        [DescriptionAttribute("SignalType XtcUnitType")]
        [CategoryAttribute("2 - Properties")]
        public UnitType XtcUnitType
        {
            get { return _xtcUnitType; }
            set { _xtcUnitType = value; }
        }

        [XmlAttribute]
        [CategoryAttribute("2 - Properties")]
        [DescriptionAttribute("Default Trace Upper Limit")]
        public float DefaultTraceUpperLimit
        {
            get { return _defaultTraceUpperLimit; }
            set { _defaultTraceUpperLimit = value; }
        }

        [XmlAttribute]
        [CategoryAttribute("2 - Properties")]
        [DescriptionAttribute("Default Trace Lower Limit")]
        public float DefaultTraceLowerLimit
        {
            get { return _defaultTraceLowerLimit; }
            set { _defaultTraceLowerLimit = value; }
        }

        #endregion

        public SafeObservableCollection<EdemCalFloatsMappingInfo> CalFloatMappings
        {
            get { return _calFloatMappings; }
        }

        /// <summary>
        /// Each failed check adds one message; an empty list means the object passed.
        /// </summary>
        public override IList<string> ValidateThisObject()
        {
            var resultList = new List<string>();

            // An id that was never assigned is Guid.Empty, the field's default, and is reported
            // here.
            if (SignalTypeId == System.Guid.Empty)
            {
                resultList.Add(@"SignalId must not be null: " + ToString());
            }

            if (string.IsNullOrWhiteSpace(Description))
            {
                resultList.Add(@"Description must not be null: " + ToString());
            }

            // The rate must exactly equal one of EdemConfigBag.SampleRates. A truncated value,
            // such as 3000 from 3,333 ticks, passes only if 3000 is listed.
            uint fSamplePeriod = SampleRate;
            if (EdemConfigBag.SampleRates.All(c => c != fSamplePeriod))
            {
                resultList.Add(@"SampleRate is not acceptable: " + ToString());
            }

            return resultList;
        }
    }
}
