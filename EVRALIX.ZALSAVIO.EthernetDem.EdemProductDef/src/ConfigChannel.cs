/*
 * Represents one channel's configuration: its index, enable flag, filter cutoff, sampling rate,
 * signal type Guid and a fixed array of ten calibration floats. Each scalar is written through
 * SetNotifiableField, and the array raises OnPropertyChanged. Clone and CopyTo produce an
 * independent copy that is detached from its parent, and Implant exposes the parent when it is a
 * ConfigImplant. Validation works on text: ValidateThisObject turns each scalar into a string and
 * passes it to ValidatePropertyValue. That method may instead read the live text of a WPF-bound
 * TextBox, then checks for emptiness and parsing, and for sampling rate and signal type checks
 * membership in the known values, reporting through SetItemError.
 */
using EVRALIX.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    [Serializable]
    public class ConfigChannel : ConfigBase<ConfigChannel>, IConfigChannel, IValidateConfigItem
    {
        #region Constants

        /// <summary>
        /// These property names are also the keys that ValidatePropertyValue switches on and the
        /// names sent with change notifications, so renaming a property means updating its constant
        /// too.
        /// </summary>
        public const string PropNameChannelIndex = "ChannelIndex";
        public const string PropNameEnableChannel = "EnableChannel";
        public const string PropNameFilterCutoff = "FilterCutoff";
        public const string PropNameSampRateUser = "SampRateUser";
        public const string PropNameSigTypeId = "SigTypeId";

        /// <summary>
        /// Property name for the list of calibrations
        /// </summary>
        public const string PropNameCals = "Calibrations";

        /// <summary>
        /// The number of elements in the Calibrations array
        /// </summary>
        public const int CalibrationsArraySize = 10;

        #endregion

        #region Fields

        private uint _channelIndex;
        private bool _enableChannel;
        private ushort _filterCutoff;
        /// <summary>
        /// Defaults to 10; ValidatePropertyValue accepts a rate only if it is listed in
        /// EdemConfigBag.SampleRates.
        /// </summary>
        private short _sampleRateUser = 10;
        private Guid _sigTypeId = Guid.Empty;

        /// <summary>
        /// Allocated once at CalibrationsArraySize; the Calibrations setter copies into this array
        /// rather than replacing it, so its length stays at ten for the object's life.
        /// </summary>
        private float[] _calibrations = new float[CalibrationsArraySize];

        #endregion

        #region Constructor

        public ConfigChannel() : base()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// deep copies this object
        /// </summary>
        /// <returns>new independent copy of the parameter</returns>
        public override object Clone()
        {
            // Whatever base.Clone carries over, CopyTo then overwrites each field of this class,
            // including a fresh calibration array, and Parent is cleared so the copy is not
            // attached to the original's implant.
            var retVal = (ConfigChannel)base.Clone();
            CopyTo(retVal);
            retVal.Parent = null;
            return retVal;
        }

        public void CopyTo(ConfigChannel channel)
        {
            channel.ChannelIndex = ChannelIndex;
            channel.EnableChannel = EnableChannel;
            channel.FilterCutoff = FilterCutoff;
            channel.SampRateUser = SampRateUser;
            channel.SigTypeId = SigTypeId;
            // Select plus ToArray builds a new array, so the target no longer shares calibration
            // storage with the source; assigning the field directly also bypasses the length check
            // and change notification of the Calibrations setter.
            channel._calibrations = Calibrations.Select(f => f).ToArray();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the ConfigImplant that this object is a child of.  (Parent may be undefined during serialization, 
        /// so this property won't be serialized).
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public ConfigImplant Implant { get { return Parent as ConfigImplant; } }

        public override string ToString()
        {
            return string.Format("Channel {0}", ChannelIndex);
        }

        [Browsable(false)]
        [Category("1 - Identity")]
        [XmlAttribute()]
        [Description("Index of the Channel")]
        public uint ChannelIndex
        {
            get
            {
                return _channelIndex;
            }
            set
            {
                SetNotifiableField(ref _channelIndex, value, PropNameChannelIndex);
            }
        }

        [Category("2 - Properties")]
        [XmlAttribute()]
        [Description("True if this channel is enabled")]
        public bool EnableChannel
        {
            get
            {
                return _enableChannel;
            }
            set
            {
                SetNotifiableField(ref _enableChannel, value, PropNameEnableChannel);
            }
        }

        [XmlAttribute()]
        [Category("2 - Properties")]
        [Description("Low pass filter cutoff in HZ (zero for no filtering)")]
        public ushort FilterCutoff
        {
            get
            {
                return _filterCutoff;
            }
            set
            {
                SetNotifiableField(ref _filterCutoff, value, PropNameFilterCutoff);
            }
        }

        [Category("1 - Identity")]
        [Description("Sampling rate of the channel")]
        [XmlAttribute]
        public short SampRateUser
        {
            get
            {
                return _sampleRateUser;
            }
            set
            {
                SetNotifiableField(ref _sampleRateUser, value, PropNameSampRateUser);
            }
        }

        [XmlAttribute()]
        [Category("1 - Identity")]
        [Description("Calibration values for the channel")]
        public float[] Calibrations
        {
            get
            {
                return _calibrations;
            }
            set
            {
                // Only an array of exactly CalibrationsArraySize elements is accepted; a 5-element
                // array throws DacssExceptionInvalidValue and leaves the stored values untouched.
                if (value.Length != _calibrations.Length)
                {
                    throw new DacssExceptionInvalidValue("The value.Length is not the same as the _calibrations.Length", "value");
                }

                // Values are copied into the existing array, so later changes to the caller's
                // array do not reach this object, and a single notification covers all ten
                // elements.
                Array.Copy(value, _calibrations, value.Length);
                OnPropertyChanged(PropNameCals);
            }
        }

        /// <summary>
        /// Reads and writes single calibrations by position; only 0 through Length - 1 (0 to 9) are
        /// allowed, and any other index throws DacssExceptionInvalidParameter.
        /// </summary>
        public float this[int calibrationIndex]
        {
            get
            {
                if (calibrationIndex < 0 || calibrationIndex >= Calibrations.Length)
                {
                    throw new DacssExceptionInvalidParameter("The calibrationIndex is not in the range of 0 to ", "calibrationIndex");
                }

                return Calibrations[calibrationIndex];
            }
            set
            {
                if (calibrationIndex < 0 || calibrationIndex >= Calibrations.Length)
                {
                    throw new DacssExceptionInvalidParameter("The calibrationIndex is not in the range of 0 to ", "calibrationIndex");
                }

                Calibrations[calibrationIndex] = value;
            }
        }

        [XmlAttribute()]
        [Description("Signal type Guid of the channel")]
        [Category("1 - Identity")]
        public Guid SigTypeId
        {
            get
            {
                return _sigTypeId;
            }
            set
            {
                SetNotifiableField(ref _sigTypeId, value, PropNameSigTypeId);
            }
        }

        #endregion Properties


        #region IValidateConfigItem Members

        /// <summary>
        /// Returns true only when the input is a WPF BindingExpression, then yields the text of its
        /// target TextBox, or an empty string if the target is some other control; any other input
        /// returns false with formValue null.
        /// </summary>
        private static bool BoundText(object inputValue, out string formValue)
        {
            formValue = null;
            var textBinding = inputValue as System.Windows.Data.BindingExpression;
            if (textBinding == null)
            {
                return false;
            }
            var textBox = textBinding.Target as System.Windows.Controls.TextBox;
            formValue = textBox == null ? string.Empty : textBox.Text;
            return true;
        }

        public override IList<string> ValidateThisObject()
        {
            // Calibrations are not checked here; each scalar is turned into text and run through
            // ValidatePropertyValue, and each non-empty message is collected, so an empty list
            // means every scalar passed.
            IList<string> invalidMsgs = new List<string>();
            
            // The invariant culture keeps the text in the same form the parsers in
            // ValidatePropertyValue read it, independent of the user's locale.
            string msg = ValidatePropertyValue(PropNameChannelIndex, ChannelIndex.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(msg))
            {
                invalidMsgs.Add(msg);
            }

            msg = ValidatePropertyValue(PropNameEnableChannel, EnableChannel.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(msg))
            {
                invalidMsgs.Add(msg);
            }
            
            msg = ValidatePropertyValue(PropNameFilterCutoff, FilterCutoff.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(msg))
            {
                invalidMsgs.Add(msg);
            }

            msg = ValidatePropertyValue(PropNameSampRateUser, SampRateUser.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(msg))
            {
                invalidMsgs.Add(msg);
            }

            msg = ValidatePropertyValue(PropNameSigTypeId, SigTypeId.ToString());
            if (!string.IsNullOrEmpty(msg))
            {
                invalidMsgs.Add(msg);
            }

            return invalidMsgs;
        }

        /// <summary>
        /// Validate to see if a given property name has a valid value
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="inputValue"></param>
        /// <returns></returns>
        public override string ValidatePropertyValue(string propertyName, object inputValue)
        {
            string formValue;
            // With a WPF binding the text is read from the bound TextBox, so unparsed user input
            // is checked rather than the stored property value.
            // (The WPF types are touched in BoundText only, so plain values are checked where WPF
            // is not installed.)
            if (!(inputValue is string || inputValue is ValueType) && inputValue != null && BoundText(inputValue, out formValue))
            {
            }
            else
            {
                // Strings, numbers, bools, Guids and null land here; null becomes the empty string
                // and so is reported as an empty field below.
                formValue = inputValue == null ? string.Empty : inputValue.ToString();
            }

            // The empty check runs before the switch, so no parser sees empty text; the message
            // names the property, e.g. Field 'FilterCutoff' is empty.
            if (formValue.Length == 0)
            {
                string message = string.Format("Field '{0}' is empty", propertyName);
                return SetItemError(propertyName, formValue, message);
            }

            switch (propertyName)
            {
                case PropNameChannelIndex:
                    uint channelIndex;
                    // uint parsing rejects negative text such as -1 and anything above 4294967295.
                    if (!uint.TryParse(formValue, out channelIndex))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationStringNotInteger);
                    }
                    break;

                case PropNameEnableChannel:
                    bool enableChannel;
                    if (!bool.TryParse(formValue, out enableChannel))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationStringNotInteger);
                    }
                    break;

                case PropNameFilterCutoff:
                    UInt16 filterCutoff;
                    // UInt16 limits the cutoff to 0 through 65535, so 70000 is rejected while 0 is
                    // accepted.
                    if (!UInt16.TryParse(formValue, out filterCutoff))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationStringNotInteger);
                    }
                    break;

                case PropNameSampRateUser:
                    short sampRateUser;
                    // short parsing alone rejects 40000, since the maximum is 32767; a value that
                    // parses must also appear in EdemConfigBag.SampleRates.
                    if (!short.TryParse(formValue, out sampRateUser))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationStringNotInteger);
                    }
                    // The range check runs on every parsed value.
                    if (EdemConfigBag.SampleRates.All(sr => sr != sampRateUser))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationSampleRateInvalidSampleRate);
                    }
                    break;

                case PropNameSigTypeId:
                    Guid sigTypeId;
                    if (!Guid.TryParse(formValue, out sigTypeId))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationStringNotInteger);
                    }

                    // The signal type lookup runs on every parsed value; an
                    // unknown Guid is rejected even when it parses.
                    //check the signal type
                    var signalTypeInfo = EDemProductDefinitionResource.Resource.GetSignalTypeByTypeId(sigTypeId);
                    if (signalTypeInfo == null)
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationSigTypeIdInvalidSignalType);
                    }

                    break;

                case PropNameCals:
                    // formValue is already non-empty here, so this catches text made only of
                    // whitespace, such as three spaces.
                    if (string.IsNullOrWhiteSpace(formValue))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationSigCalsValueEmpty);
                    }

                    float calValue;
                    // Float style with the invariant culture accepts 1.5 and 2e-3 but not 1,5,
                    // because the comma is not a decimal separator there and thousands separators
                    // are not allowed.
                    if (!float.TryParse(formValue, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out calValue))
                    {
                        return SetItemError(propertyName, formValue, Resources.msgValidationStringNotInteger);
                    }
                    break;
                default:
                    // Any name not listed above, including a misspelled constant, is reported as
                    // an invalid property name.
                    return SetItemError(propertyName, formValue, Resources.msgValidationInvalidPropertyName);
            }

            // A value that passed its checks also goes through SetItemError, with a null message,
            // and its return value is what the caller gets.
            return SetItemError(propertyName, formValue, null);
        }

        #endregion
    }
}
