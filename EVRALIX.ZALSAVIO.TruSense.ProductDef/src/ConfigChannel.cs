/*
 * Holds the settings for one hardware channel: identity, enable and calibration flags, sample
 * rate, range bounds, gain, low-pass filter cutoff and signal type. These are stored as XML
 * attributes, and each public setter goes through SetNotifiableField. Validation runs in layers.
 * ValidateThisObject feeds Description, Filter, RangeLower and RangeUpper to ValidatePropertyValue
 * and collects the non-empty messages. ValidatePropertyValue records per-property errors through
 * SetItemError and hands Filter to ValidateFilter. FilterWarning is shared state: the SignalType
 * setter, both validators and ValidateThisObject each overwrite or clear it, so the last of them
 * to run decides what it shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Bootstrap;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    [Serializable]
    public class ConfigChannel : ConfigBase<ConfigChannel>, IConfigChannel, IValidateConfigItem
    {
        /// <summary>
        /// Upper bound for Filter, checked in ValidateFilter only while FilteringEnabled is true
        /// and also placed into the too-large message; 8192 itself passes because the check is
        /// strictly greater-than.
        /// </summary>
        public const ushort MaxFilterValue = 8192;

        #region Class Constructors

        public ConfigChannel() : base() { }

        #endregion

        #region Copy

        /// <summary>
        /// Assigns through the target's public setters, so the target raises its own change
        /// notifications. SignalTypeId is copied rather than SignalType, so the target's Filter is
        /// not re-derived and keeps the copied value. FilterWarning is not copied.
        /// </summary>
        public void CopyTo(ConfigChannel channel)
        {
            channel.ChannelId = ChannelId;
            channel.EnableChannel = EnableChannel;
            channel.Calibration = Calibration;
            channel.SampRateUser = SampRateUser;
            channel.RangeLower = RangeLower;
            channel.RangeUpper = RangeUpper;
            channel.Description = Description;
            channel.DataType = DataType;
            channel.SignalTypeId = SignalTypeId;
            channel.Filter = Filter;
            channel.FilteringEnabled = FilteringEnabled;
            channel.Gain = Gain;
        }


        #endregion

        #region Properties

        /// <summary>
        /// Parent Implant of this channel
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public ConfigImplant Implant
        {
            get
            {
                // A plain cast: a null Parent gives null, and a Parent of any other type throws
                // InvalidCastException.
                return ((ConfigImplant)Parent);
            }
        }

        #endregion

        #region Methods
        public override string ToString()
        {
            return ($"Channel:{ChannelId}  {Description}");
        }
        #endregion


        #region IConfigChannel interface implementation

        /// <summary>
        /// Static and unconditional, so every channel is reported as a hardware channel.
        /// </summary>
        public static bool IsHwChannel() { return (true); }


        #endregion


        #region Fields, Properties

        [XmlAttribute, Category("1 - Identity")]
        [Browsable(false)]
        [Description("ID number of the Channel")]
        public uint ChannelId
        {
            get { return _channelId; }
            set { SetNotifiableField(ref _channelId, value, "ChannelId"); }
        } uint _channelId;


        [XmlAttribute, Category("2 - Properties")]
        [Description("True if this channel is enabled")]
        public bool EnableChannel
        {
            get { return _enableChannel; }
            set { SetNotifiableField(ref _enableChannel, value, "EnableChannel"); }
        } bool _enableChannel;


        /// <summary>
        /// Calibration starts as true, while EnableChannel starts as false.
        /// </summary>
        [XmlAttribute, Category("2 - Properties")]
        [Description("True if this channel is to be calibrated")]
        public bool Calibration
        {
            get { return _calibration; }
            set { SetNotifiableField(ref _calibration, value, "Calibration"); }
        } bool _calibration = true;


        [XmlAttribute, Category("2 - Properties")]
        [Description("Low pass filter cutoff in HZ (zero for no filtering)")]
        public ushort Filter
        {
            get { return _filter; }
            set { SetNotifiableField(ref _filter, value, "Filter"); }
        } ushort _filter;

        [XmlAttribute, Category("2 - Properties")]
        [Description("Bio potential Gain: 0x01 – +/-   2mV, 0x02 – +/-   5mV, 0x03 – +/- 10mV (default), 0x04 – +/- 20mV, Unused for other channels")]
        public byte Gain
        {
            get { return _gain; }
            set { SetNotifiableField(ref _gain, value, "Gain"); }
        } byte _gain = 2;

        [XmlAttribute, Category("2 - Properties")]
        [Description("User sample rate in HZ")]
        public short SampRateUser
        {
            get { return _sampRateUser; }
            set { SetNotifiableField(ref _sampRateUser, value, "SampRateUser"); }
        } short _sampRateUser;


        [XmlAttribute, Category("2 - Properties")]
        [Description("Range - Lower range")]
        public float RangeLower
        {
            get { return _rangeLower; }
            set { SetNotifiableField(ref _rangeLower, value, "RangeLower"); }
        } float _rangeLower;

        /// <summary>Method for overwriting RangeLower withouth triggering validation, 
        ///  specifically for use by implant data migrator.</summary>
        /// <param name="value">new value for RangeLower.</param>
        public void SetRangeLowerSilent(float value)
        {
            // Writes the backing field directly, so no change notification is raised and no
            // validation runs; bound views keep the old value until something else notifies.
            _rangeLower = value;
        }


        /// <summary>
        /// The defaults of 0 for RangeLower and 4095 for RangeUpper already satisfy the strict
        /// lower-less-than-upper rule checked in ValidatePropertyValue.
        /// </summary>
        [XmlAttribute, Category("2 - Properties")]
        [Description("Range - Upper range")]
        public float RangeUpper
        {
            get { return _rangeUpper; }
            set { SetNotifiableField(ref _rangeUpper, value, "RangeUpper"); }
        } float _rangeUpper = 4095;

        /// <summary> Method for overwriting RangeUpper withouth triggering validation,
        ///  specifically for use by implant data migrator. </summary>
        /// <param name="value">new value for RangeUpper.</param>
        public void SetRangeUpperSilent(float value)
        {
            _rangeUpper = value;
        }

        [XmlAttribute, Category("1 - Identity")]
        [Description("Description of the Channel - user notes")]
        public string Description
        {
            get { return _description; }
            set
            {
                // Null is stored as empty, but the backing field has no initializer. Until this
                // setter runs, the getter returns null, and validating that null gives the
                // empty-value error.
                if (value == null)
                    value = string.Empty;
                SetNotifiableField(ref _description, value, "Description");
            }
        } string _description;

        [XmlAttribute, Category("2 - Properties")]
        [Description("Sensor type")]
        public ChannelDataTypes DataType
        {
            get { return _dataType; }
            set { SetNotifiableField(ref _dataType, value, "DataType"); }
        } ChannelDataTypes _dataType = ChannelDataTypes.Ecg;



        [XmlAttribute, Category("2 - Properties")]
        [Description("Signal type identifier (GUID)")]
        public Guid SignalTypeId
        {
            get { return _signalTypeId; }
            // Changes only the GUID and notifies under SignalTypeId; unlike SignalType it leaves
            // Filter and FilteringEnabled untouched, which keeps deserialized filter values as
            // they were.
            set
            {
                Guid localValue = value;
                SetNotifiableField(ref _signalTypeId, localValue, nameof(SignalTypeId));
            }
        } Guid _signalTypeId = new Guid(SignalTypeManager.GuidForEmg);

        /// <summary>
        /// Shares _signalTypeId with SignalTypeId but notifies under SignalType, and also derives
        /// the filter settings from the chosen signal type.
        /// </summary>
        [XmlIgnore]
        public Guid SignalType
        {
            get { return _signalTypeId; }
            set
            {
                SetNotifiableField(ref _signalTypeId, value, nameof(SignalType));

                // CheckList is matched against the lowercase string form of the GUID. Only listed
                // signal types get a cutoff from their definition; every other type turns
                // filtering off.
                if (SignalTypeManager.CheckList.Contains(_signalTypeId.ToString().ToLower()))
                {
                    var signalTypeDefinition =
                        SignalTypeDefinitionResource.Resource.FindOrDefault(_signalTypeId);

                    // By this point _signalTypeId has already been replaced, so the throw leaves
                    // the new GUID in place with the old filter settings.
                    if (signalTypeDefinition == null)
                        throw new DacssExceptionNullValue(_signalTypeId.ToString());

                    // FilteringEnabled is set first so that when Filter changes, the enabled state
                    // its validation depends on is already current.
                    FilteringEnabled = true;

                    Filter = (ushort)signalTypeDefinition.FilterCutoff;
                }
                else
                {
                    Filter = 0;
                    FilteringEnabled = false;
                }

                // Runs on both branches, discarding any warning left by earlier validation of the
                // previous signal type.
                FilterWarning = string.Empty;
            }
        }


        [XmlAttribute, Category("2 - Properties")]
        [Description("Low pass filter cutoff filtering is enabled")]
        public bool FilteringEnabled
        {
            get { return _filteringEnabled; }
            set
            {
                SetNotifiableField(ref _filteringEnabled, value, "FilteringEnabled");
                // Raised even when the value did not change, so anything bound to Filter re-reads
                // or re-validates it whenever the enable flag is set.
                OnPropertyChanged(nameof(Filter));
            }

        } bool _filteringEnabled;


        /// <summary>
        /// Not validated itself; it is written as a side effect of ValidatePropertyValue,
        /// ValidateFilter, the SignalType setter and ValidateThisObject.
        /// </summary>
        public string FilterWarning
        {
            get { return _filterWarning; }
            set { SetNotifiableField(ref _filterWarning, value, "FilterWarning"); }
        } string _filterWarning = String.Empty;

        #endregion



        #region Item Validation Methods

        /// <summary>
        /// Validate All Values in Object - Clear then Set Error Messages
        /// </summary>
        /// <returns></returns>
        public override IList<string> ValidateThisObject()
        {
            // RangeLower is checked before RangeUpper, and each cross-check is skipped while
            // IsItemInError reports the other bound. Whether the second check runs therefore
            // depends on what the first call recorded.
            var validationErrors = new List<string>();
            string validationError;


            // Description
            validationError = ValidatePropertyValue("Description", Description);
            // A Description still null or empty fails here with the message "Description cannot be
            // 0.", because ValidatePropertyValue treats an empty string as missing.
            if (!String.IsNullOrEmpty(validationError))
                validationErrors.Add(validationError);

            // Filter
            validationError = ValidatePropertyValue("Filter", Filter.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // A ushort always formats to at least one digit, so Filter never reaches the
            // empty-value branch. Only a null result clears the warning set during that call,
            // including any signal-specific advisory; an empty string leaves it.
            if (validationError == null)
            {
                FilterWarning = string.Empty;
            }
            if (!String.IsNullOrEmpty(validationError))
                validationErrors.Add(validationError);


            //Range Lower
            validationError = ValidatePropertyValue("RangeLower", RangeLower.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!String.IsNullOrEmpty(validationError))
                validationErrors.Add(validationError);


            //Range Upper
            validationError = ValidatePropertyValue("RangeUpper", RangeUpper.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!String.IsNullOrEmpty(validationError))
                validationErrors.Add(validationError);

            return validationErrors;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, and assigns through the normal
        /// setters so notifications still fire. For example "12.5" sets 12.5, while "12,5" fails to
        /// parse and leaves the value unchanged. Null or empty input and any other property name
        /// are ignored.
        /// </summary>
        public override void SetValueForComparisonValidatorsOnly(string propertyName, object inputValue)
        {
            string tempValue;
            {
                if (inputValue == null)
                    tempValue = String.Empty;
                else
                    tempValue = inputValue.ToString();
            }
            if (tempValue.Length == 0) return;

            switch (propertyName)
            {
                case "RangeLower":
                    if (Single.TryParse(tempValue, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float testValue1))
                    {
                        RangeLower = testValue1;
                    }

                    break;
                case "RangeUpper":
                    {
                        if (Single.TryParse(tempValue, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float testValue2))
                        {
                            RangeUpper = testValue2;
                        }

                        break;
                    }
            }
        }


        /// <summary>
        /// Validate Single Property Value
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="inputValue"></param>
        /// <returns>error message</returns>
        public override string ValidatePropertyValue(string propertyName, object inputValue)
        {
            // Every Filter or FilteringEnabled check starts by setting the general warning.
            // FilteringEnabled has no case in the switch below, so for it that warning stays and
            // the call ends with no error.
            if ((propertyName == "Filter") || (propertyName == "FilteringEnabled"))
            {
                FilterWarning = ResourceStrings.FilterCutoffGeneralWarning;
            }

            string tempValue;
            if (inputValue == null)
                tempValue = String.Empty;
            else
                tempValue = inputValue.ToString();

            // Null and empty input both land here; the message reads "cannot be 0" although the
            // value is empty, and for Filter it is also shown as the warning.
            if (tempValue.Length == 0)
            {
                string msg = $"{propertyName} cannot be 0.";

                if (propertyName == "Filter")
                {
                    FilterWarning = msg;
                }

                return (SetItemError(propertyName, tempValue, msg));
            }

            switch (propertyName)
            {
                case "Description":
                    // The length limit comes from ProductDefinitionResource. Over the limit, the
                    // error is returned before the character check runs.
                    if (tempValue.Length > ProductDefinitionResource.Resource.ChannelNameMaxLength)
                        return (SetItemError(propertyName, tempValue,
                            "A channel name cannot exceed {0} characters.",
                            ProductDefinitionResource.Resource.ChannelNameMaxLength));
                    {
                        bool invalidCharacters = false;
                        // Only the out flag is used; the returned string is discarded, so
                        // Description is never rewritten by validation.
                        ReplaceInvalidCharacters(tempValue, out invalidCharacters);

                        if (invalidCharacters)
                            return (SetItemError(propertyName, tempValue, "Invalid characters"));
                    }

                    break;

                case "Filter":
                    return ValidateFilter(propertyName, tempValue);

                case "RangeLower":
                    {
                        // The typed value is compared with the stored RangeUpper and must be
                        // strictly smaller: lower 5 with upper 5 fails.
                        if (!Single.TryParse(tempValue, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float testValue1))
                            return (SetItemError(propertyName, tempValue, "Range must be a numeric value."));
                        if (!IsItemInError("RangeUpper") && (RangeUpper <= testValue1))
                            return (SetItemError(propertyName, tempValue,
                                "Lower Range must be less than the Upper Range."));

                        break;
                    }

                case "RangeUpper":
                    {
                        if (!Single.TryParse(tempValue, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float testValue2))
                            return (SetItemError(propertyName, tempValue, "Range must be a numeric value."));
                        // Mirrors the RangeLower case, comparing the typed upper value with the
                        // stored RangeLower.
                        if (!IsItemInError("RangeLower") && (testValue2 <= RangeLower))
                            return (SetItemError(propertyName, tempValue,
                                "Lower Range must be less than the Upper Range."));

                        break;
                    }
            }

            // Reached by every property without an earlier return, including names not handled by
            // the switch, and records no error for that property.
            return SetItemError(propertyName, tempValue, null);
        }

        /// <summary>
        /// Validates filter property only for an accompanying signal.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="inputValue"></param>
        /// <returns></returns>
        private string ValidateFilter(string propertyName, string inputValue)
        {
            string errorMsg = string.Empty;

            // int.TryParse uses the current culture here, unlike the range checks, and rejects
            // decimals such as "10.5".
            if (!int.TryParse(inputValue, out int filterResult))
            {
                errorMsg = ResourceStrings.IllegalCharErrorMsg;
                FilterWarning = errorMsg;
            }
            else
            {
                // Bounds apply only while filtering is enabled. Enabled with 0 gives the
                // cannot-be-negative message, and 9000 exceeds 8192. When disabled, any integer,
                // even a negative one, passes.
                if (FilteringEnabled && filterResult <= 0)
                {
                    errorMsg = ResourceStrings.FilterCutoffCannotBeNegativeErrMsg;
                    FilterWarning = errorMsg;
                }
                else if (FilteringEnabled && filterResult > MaxFilterValue)
                {
                    errorMsg =
                        string.Format(ResourceStrings.FilterCutoffTooLargeErrMsg, MaxFilterValue);
                    FilterWarning = errorMsg;
                }
            }

            // Hard errors return at once and skip the signal-type advisories below.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                return SetItemError(propertyName, inputValue, errorMsg);
            }

            // Advisories only set FilterWarning and never produce an error. They also run when
            // filtering is disabled: an ECG channel with cutoff 0 still gets the ECG warning
            // because 0 is below 100.
            switch (_signalTypeId.ToString().ToLower())
            {
                case SignalTypeManager.GuidForPressure:
                    // Pressure signals warn below 30.
                    if (filterResult < 30)
                        FilterWarning =
                            ResourceStrings.FilterCutoffPressureSignalWarning;
                    break;
                case SignalTypeManager.GuidForLowerVenousPressure:
                    // Lower venous pressure warns below 150, the highest threshold here.
                    if (filterResult < 150)
                        FilterWarning =
                            ResourceStrings.FilterCutoffLvPressureSignalWarning;
                    break;
                case SignalTypeManager.GuidForEcg:
                    if (filterResult < 100)
                        FilterWarning =
                            ResourceStrings.FilterCutoffEcgSignalWarning;
                    break;
                case SignalTypeManager.GuidForEeg:
                case SignalTypeManager.GuidForEmg:
                case SignalTypeManager.GuidForEog:
                    if (filterResult < 100)
                        FilterWarning = ResourceStrings
                            .FilterCutoffEegEmgAndEogSignalWarnings;
                    break;
            }

            // Reached after a valid cutoff, with or without an advisory, and records no error for
            // Filter.
            return SetItemError(propertyName, inputValue, null);
        }

        #endregion
    }
}
