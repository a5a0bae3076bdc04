/*
 * Holds the configuration of one implant: its identity (model, serial, name), settings, receivers
 * and hardware channels. It also works out whether the implant counts as connected and validates
 * each property against the product definition resource. Init creates both collections and
 * subscribes to each item added, so changes in a channel or receiver are raised again as changes
 * of this implant. The collection setters never swap the collection instances; they empty them and
 * fill them with clones parented to this object, so existing bindings keep working. Validation
 * runs through doValidatePropertyValue, and the Connected getter calls it on every read to choose
 * its hover text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    [Serializable]
    public partial class ConfigImplant : ConfigBase<ConfigImplant>
    {
        #region Fields

        /// <summary>
        /// Model and serial together form AggregateImplantId, with the model in the high 32 bits
        /// and the serial in the low 32 bits.
        /// </summary>
        private uint _serial;
        private uint _model;
        private bool _isIgnored;
        private uint _batteryAlarmDays;
        /// <summary>
        /// Set to the UTC time at construction; after that it changes only through the
        /// LastModifiedDate setter.
        /// </summary>
        private DateTime _lastModifiedDate = DateTime.UtcNow;
        /// <summary>
        /// Created only in Init; the Channels and Rxs setters change the contents in place and
        /// never replace these instances.
        /// </summary>
        private SafeObservableCollection<ConfigChannel> _channels;
        private SafeObservableCollection<ConfigRx> _rxs;
        private string _name = string.Empty;
        private string _modelName;
        /// <summary>
        /// Starts at the OK reason text and is overwritten each time the Connected getter is read.
        /// </summary>
        private string _connectedHoverText = EdemConstants.EdemConfigModelConfigValidationsReason.OK;

        #endregion

        #region Constructors

        /// <summary>
        /// All setup is in Init so that Clone can run the same steps on a copied object.
        /// </summary>
        public ConfigImplant()
        {
            Init();
        }

        private void Init()
        {
            // Clears any listeners so that a memberwise copy made in Clone does not go on
            // notifying the source object's subscribers.
            ClearPropertyChangedListeners();
            _channels = new SafeObservableCollection<ConfigChannel>(true);
            _rxs = new SafeObservableCollection<ConfigRx>(true);
            // CollectionInit runs on the new instances, which the Rxs and Channels getters return
            // at this point.
            CollectionInit(Rxs);
            CollectionInit(Channels);

            // Tracks membership so that every channel in the collection has ChannelPropertyChanged
            // attached and a removed channel has it detached. A change inside any channel is then
            // raised as a change of the channel list.
            Channels.CollectionChanged += (sender, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (
                        var channel in
                            e.NewItems.Cast<ConfigChannel>())
                    {
                        channel.PropertyChanged += ChannelPropertyChanged;
                    }
                }

                // Detaching removed items matters because the Channels setter removes items one by
                // one; without this, a channel that had been replaced would keep raising events on
                // this implant.
                if (e.OldItems != null)
                {
                    foreach (
                        var channel in
                            e.OldItems.Cast<ConfigChannel>())
                    {
                        channel.PropertyChanged -= ChannelPropertyChanged;
                    }
                }
            };

            // Uses the same subscribe and unsubscribe pattern as for channels. A receiver being
            // added or removed also raises Connected, because Connected depends on how many
            // receivers there are and on their states.
            Rxs.CollectionChanged += (sender, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (
                        var rx in
                            e.NewItems.Cast<ConfigRx>())
                    {
                        rx.PropertyChanged += RxPropertyChanged;
                    }
                }

                if (e.OldItems != null)
                {
                    foreach (
                        var rx in
                            e.OldItems.Cast<ConfigRx>())
                    {
                        rx.PropertyChanged -= RxPropertyChanged;
                    }
                }


                OnPropertyChanged(CONFIG_IMPLANT_PROP_NAME_CONNECTED);
            };
        }

        /// <summary>
        /// Passes on only the receiver's own Connected change, since that is the only receiver
        /// property that Connected reads.
        /// </summary>
        private void RxPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == CONFIG_IMPLANT_PROP_NAME_CONNECTED)
            {
                OnPropertyChanged(CONFIG_IMPLANT_PROP_NAME_CONNECTED);
            }
        }

        /// <summary>
        /// Any change in a channel is treated as a change of the whole channel list, whichever
        /// property changed.
        /// </summary>
        private void ChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(CONFIG_IMPLANT_PROP_NAME_LIST_CHANNELS);
        }

        #endregion

        #region Public Helpers

        /// <summary>
        /// The copy has no parent, fresh collections and handlers, and cloned receivers and
        /// channels, so editing the copy does not touch this instance's items.
        /// </summary>
        public override object Clone()
        {
            var obj = (ConfigImplant)base.Clone();
            obj.Parent = null;
            // Init has to run before the AddRange calls so that the collection handlers it
            // installs are in place when the cloned items arrive.
            obj.Init(); // Need to basically construct the object.  Override of the normal copy constructor basically.

            obj.Rxs.AddRange(CloneCollection(Rxs));
            obj.Channels.AddRange(CloneCollection(_channels));
            return obj;
        }
        /// <summary>
        /// Compares name, model, serial, ignore flag and alarm days, then the channel settings;
        /// LastModifiedDate is not compared. Receivers are compared only when checkReceivers is
        /// true.
        /// </summary>
        public bool IsIdentical(ConfigImplant rhs, bool checkReceivers = false)
        {
            if (rhs == null)
            {
                return false;
            }

            if (Name != rhs.Name)
            {
                return false;
            }

            if (Model != rhs.Model)
            {
                return false;
            }

            if (Serial != rhs.Serial)
            {
                return false;
            }

            if (IsIgnored != rhs.IsIgnored)
            {
                return false;
            }

            if (BatteryAlarmDays != rhs.BatteryAlarmDays)
            {
                return false;
            }

            if (checkReceivers)
            {
                // Checks in one direction only: each receiver here must have a receiver in rhs
                // with the same model and serial. An extra receiver in rhs does not make the
                // result false.
                if (Rxs.Select(c => rhs.Rxs.FirstOrDefault(ch => ch.Model == c.Model && ch.Serial == c.Serial)).Any(c => { return c == null; }))
                {
                    return false;
                }
            }
            // Channels are paired by ChannelIndex, not by their position in the list. As with
            // receivers, only channels that exist on this side are checked.
            foreach (var left in Channels)
            {
                var right = rhs.Channels.FirstOrDefault(ch => ch.ChannelIndex == left.ChannelIndex);
                if (right == null)
                {
                    return false;
                }

                if (left.EnableChannel != right.EnableChannel)
                {
                    return false;
                }

                if (left.FilterCutoff != right.FilterCutoff)
                {
                    return false;
                }

                if (left.SampRateUser != right.SampRateUser)
                {
                    return false;
                }

                if (left.SigTypeId != right.SigTypeId)
                {
                    return false;
                }
                // Calibrations are matched by array position, and the difference has to stay
                // within float.Epsilon. For example, 1.0 and 1.0001 count as different.
                if (left.Calibrations.Where((c, i) => Math.Abs(c - right.Calibrations[i]) > float.Epsilon).Any())
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this implant should be ignored by BDX/BDXD
        /// </summary>
        /// <value><c>true</c> if this instance is ignored; otherwise, <c>false</c>.</value>
        [Description("True if the Implant is to be ignored")]
        [Category("2 - Properties")]
        [XmlAttribute]
        public bool IsIgnored
        {
            get { return _isIgnored; }
            // Checked by doValidatePropertyValue, which accepts any value that parses as a bool.
            set { SetNotifiableField(ref _isIgnored, value, CONFIG_IMPLANT_PROP_NAME_ISIGNORED); }
        }

        /// <summary>
        /// Gets or sets the Name of the implant
        /// </summary>
        /// <value>The name displayed.</value>
        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Name of the Implant")]
        public string Name { get { return _name; } set { if (value == null) { value = string.Empty; } SetNotifiableField(ref _name, value, CONFIG_IMPLANT_PROP_NAME_STR_NAME); } }

        /// <summary>
        /// Gets or sets the name of the implant model
        /// </summary>
        /// <value>The name of the model.</value>
        [XmlIgnore]
        public string ModelName
        {
            get { return _modelName; }
            // The setter is private; the only place that sets it is the Model setter, which
            // derives it from the resource.
            private set { SetNotifiableField(ref _modelName, value, CONFIG_IMPLANT_PROP_NAME_STR_MODEL_NAME); }
        }

        /// <summary>
        /// Gets or sets the serial.
        /// </summary>
        /// <value>The serial number of the implant</value>
        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Serial number of the Implant")]
        public uint Serial { get { return _serial; } set { SetNotifiableField(ref _serial, value, CONFIG_IMPLANT_PROP_NAME_UINT_SERIAL); } }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>
        /// The model number of the implant.
        /// </value>
        [Category("1 - Identity")]
        [XmlAttribute]
        [Description("Model number of the Implant")]
        public uint Model { get { return _model; } set { SetNotifiableField(ref _model, value, CONFIG_IMPLANT_PROP_NAME_UINT_MODEL); ModelName = EDemProductDefinitionResource.Resource.GetImplantModelName(Model); } }

        /// <summary>
        /// Gets or sets the number days of warrantied battery life.
        /// </summary>
        /// <value>
        /// The battery alarm days.
        /// </value>
        [Category("2 - Properties")]
        [XmlAttribute]
        [Description("Number of days for alarm before warranted battery life expires")]
        public uint BatteryAlarmDays
        {
            get { return _batteryAlarmDays; }
            // Validation rejects values above the resource's BatteryAlarmDaysMax; a value equal to
            // that maximum passes.
            set { SetNotifiableField(ref _batteryAlarmDays, value, CONFIG_IMPLANT_PROP_NAME_UINT_BATTERY_ALARM_DAYS); }
        }
        /// <summary>
        /// Gets or sets the last modified date.
        /// </summary>
        /// <value>
        /// The last modified date.
        /// </value>
        [XmlAttribute]
        [Category("2 - Properties")]
        [Description("Date the Implant config was last modified")]
        public DateTime LastModifiedDate { get { return _lastModifiedDate; } set { SetNotifiableField(ref _lastModifiedDate, value, CONFIG_IMPLANT_PROP_NAME_CLASS_LAST_MODIFIED_DATE); } }

        /// <summary>
        /// Gets or sets the observable collection of "Rxs" (Configuration nodes with own POD IDs)
        /// </summary>
        /// <value>
        /// The rxs.
        /// </value>
        [Category("3 - Collections")]
        [Description("Edit the Rx properties")]
        public SafeObservableCollection<ConfigRx> Rxs
        {
            get { return _rxs; }
            set
            {
                // The incoming items are copied before Clear because value may be _rxs itself;
                // clearing first would empty it before it is read.
                var items = value == null ? null : new List<ConfigRx>(value);
                _rxs.Clear();
                if (items != null)
                {
                    foreach (var rx in items)
                    {
                        // Stores clones rather than the caller's objects, so the caller's
                        // receivers are never parented to or changed by this implant.
                        var clone = rx.CloneMe();
                        _rxs.Add(clone);
                        clone.Parent = this;
                    }
                }
                // Raises Connected as well, because replacing the receivers can change the
                // connection result.
                OnPropertyChanged(new[] { CONFIG_IMPLANT_PROP_NAME_LIST_RXS, CONFIG_IMPLANT_PROP_NAME_CONNECTED });
            }
        }
        /// <summary>
        /// Gets a value indicating whether this <see cref="ConfigImplant"/> is connected.  Will be set to True if no 
        /// validations fail and there is at least one connected RX.
        /// </summary>
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        [Browsable(false)]
        [XmlIgnore]
        public bool Connected
        {
            get
            {
                // Checks run in a fixed order: validation errors first, then having no receivers,
                // then any receiver not connected. The first check that fails sets the hover text
                // and ends the getter. Each read runs the full validation.
                var errorList = doValidateThisObject();
                if (errorList.Count > 0)
                {
                    ConnectedHoverText = EdemConfigBag.ErrorListText(errorList);
                    return false;
                }
                if (Rxs.Count == 0)
                {
                    ConnectedHoverText = EdemConstants.EdemConfigModelConfigValidationsReason.NOT_CONNECTED_NO_RXS;
                    return false;
                }
                // A single disconnected receiver makes the whole implant not connected.
                if (Rxs.Any(r => { return !r.Connected; }))
                {
                    ConnectedHoverText =
                        EdemConstants.EdemConfigModelConfigValidationsReason.NOT_CONNECTED_RX_NOT_CONNECTED;
                    return false;
                }
                ConnectedHoverText = EdemConstants.EdemConfigModelConfigValidationsReason.ALL_CONNECTED;
                return true;
            }
            // The setter only logs and changes no state; Connected is always computed.
            set { SystemLogger.Instance.LogVerbose("{0} set should NOT be called", value); }
        }
        /// <summary>
        /// Gets the text that would go into a tool tip if you were to hover over the <see cref="Connected"/>
        /// property (within the UI) where it shows a little red 'x'
        /// </summary>
        /// <value>
        /// The connected hover text.
        /// </value>
        [XmlIgnore]
        [Browsable(false)]
        public string ConnectedHoverText
        {
            get { return _connectedHoverText; }
            // Written as a side effect of reading Connected, not by callers.
            set { SetNotifiableField(ref _connectedHoverText, value, CONFIG_IMPLANT_PROP_NAME_CONNECTED_HOVER_TEXT); }
        }

        /// <summary>
        /// Gets or sets the model serial string - used for indexing.
        /// </summary>
        /// <value>
        /// The model serial string.
        /// </value>
        public string ModelSerialString
        {
            // Yields "[model name],[serial]"; for serial 42 that is "[<model name>],[42]". The
            // model name is looked up on each read, not taken from ModelName.
            get { return string.Format("[{0}],[{1}]", EDemProductDefinitionResource.Resource.GetImplantModelName(Model), Serial); }
        }

        /// <summary>
        /// Gets or sets the model serial name string - used for indexing.
        /// </summary>
        /// <value>
        /// The model serial name string.
        /// </value>
        public string ModelSerialNameString
        {
            // Adds the name as a third bracketed part after the model name and serial.
            get { return string.Format("[{0}],[{1}],[{2}]", EDemProductDefinitionResource.Resource.GetImplantModelName(Model), Serial, Name); }
        }
        /// <summary>
        /// Gets all channels.
        /// </summary>
        /// <value>
        /// All channels.
        /// </value>
        [XmlIgnore]
        [Browsable(false)]
        public IEnumerable<ConfigChannel> AllHardwareChannels
        {
            get
            {
                // Returns a snapshot list, so adding or removing items in the result does not
                // change Channels.
                return Channels.ToList();
            }
        }

        /// <summary>
        /// Gets all inactive channels.
        /// </summary>
        /// <value>
        /// All inactive channels.
        /// </value>
        [Browsable(false)]
        [XmlIgnore]
        public SafeObservableCollection<IConfigChannel> AllInactiveChannels
        {
            get
            {
                // Builds a new collection on each read, so it does not follow later changes to
                // Channels; callers have to read it again after a change.
                return new SafeObservableCollection<IConfigChannel>(AllHardwareChannels.Where(c => !c.EnableChannel), true);
            }
        }
        /// <summary>
        /// Gets all active channels.
        /// </summary>
        /// <value>
        /// All active channels.
        /// </value>
        [Browsable(false)]
        [XmlIgnore]
        public SafeObservableCollection<IConfigChannel> AllActiveChannels
        {
            get
            {
                // Same as AllInactiveChannels but with the enabled channels.
                return new SafeObservableCollection<IConfigChannel>(AllHardwareChannels.Where(c => c.EnableChannel), true);
            }
        }
        /// <summary>
        /// Re-initializes the channels.
        /// </summary>
        /// <remarks>
        /// Use this method when the model number changes, or the channel collection
        /// needs to be updated to match the existing implant model.
        /// </remarks>
        public void ReInitChannels()
        {
            // If the model is unknown to the resource, the existing channels are left as they are.
            var implantInfo = EDemProductDefinitionResource.Resource.FindImplantInfo(Model);
            if (implantInfo == null)
            {
                return;
            }
            var defaultChannels = implantInfo.Channels.Select(MakeChannel).ToList();

            uint channelIndex = 0;
            foreach (var channel in defaultChannels)
            {
                // Numbers the channels 1, 2, 3 … in the order the resource lists them, overwriting
                // the index that MakeChannel copied from the channel info.
                channel.ChannelIndex = ++channelIndex;
                channel.Parent = this;
            }
            // The Channels setter clones these objects, so the stored channels are copies; the
            // setter sets Parent on the copies too.
            Channels = new SafeObservableCollection<ConfigChannel>(defaultChannels, true);
        }

        /// <summary>
        /// Takes the defaults for one channel from the resource's channel info.
        /// </summary>
        private static ConfigChannel MakeChannel(EDemChannelInfo channelInfo)
        {
            return new ConfigChannel
            {
                SigTypeId = channelInfo.SignalTypeIdDefault,
                EnableChannel = channelInfo.EnableChannel,
                FilterCutoff = channelInfo.FilterCutoff,
                SampRateUser = channelInfo.SampleRate,
                ChannelIndex = channelInfo.ChannelIndex
            };
        }

        #endregion

        #region Validations

        /// <summary>
        /// Verifies that this entire object has valid properties and calibrations
        /// </summary>
        /// <returns></returns>
        public override IList<string> ValidateThisObject()
        {
            // The parameterless override always notifies listeners that Connected has changed.
            return ValidateThisObject(true);
        }

        /// <summary>
        /// Verifies that this entire object has valid properties and calibrations
        /// </summary>
        /// <returns></returns>
        public IList<string> ValidateThisObject(bool notify)
        {
            // Validation itself raises no notifications; the notify flag decides whether a single
            // Connected change is raised once all checks are done.
            var errorList = doValidateThisObject();
            if (notify)
            {
                OnPropertyChanged(CONFIG_IMPLANT_PROP_NAME_CONNECTED);
            }
            return errorList;
        }

        /// <summary>
        /// Runs each property check without notifying and gathers every non-empty message, so one
        /// call can report several errors. The Channels and Rxs checks take an empty value because
        /// they read the collections directly.
        /// </summary>
        private List<string> doValidateThisObject()
        {
            var errorList = new List<string>();

            // Name
            var error = ValidatePropertyValue("Model", Model.ToString(CultureInfo.InvariantCulture), false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }

            // Name is already a string; the culture argument has no effect on it.
            error = ValidatePropertyValue("Name", Name.ToString(CultureInfo.InvariantCulture), false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }

            error = ValidatePropertyValue("Serial", Serial.ToString(CultureInfo.InvariantCulture), false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }

            error = ValidatePropertyValue("IsIgnored", IsIgnored.ToString(CultureInfo.InvariantCulture), false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }

            error = ValidatePropertyValue("BatteryAlarmDays", BatteryAlarmDays.ToString(CultureInfo.InvariantCulture), false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }

            error = ValidatePropertyValue(CONFIG_IMPLANT_PROP_NAME_LIST_CHANNELS, string.Empty, false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }

            error = ValidatePropertyValue(CONFIG_IMPLANT_PROP_NAME_LIST_RXS, string.Empty, false);
            if (!String.IsNullOrEmpty(error))
            {
                errorList.Add(error);
            }
            return errorList;
        }

        /// <summary>
        /// Validates the specified property value.  This method will search for the properties name in propertyName and
        /// attempt to validate the new value against it.  It will set the errors and raise property changed if there is a
        /// change in the errors.
        /// </summary>
        /// <param name="propertyName">Name of the property name.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override string ValidatePropertyValue(string propertyName, object value)
        {
            // The override notifies listeners of Connected after each check.
            return ValidatePropertyValue(propertyName, value, true);
        }
        /// <summary>
        /// Validates the specified property value.  This method will search for the properties name in propertyName and
        /// attempt to validate the new value against it.  It will set the errors and raise property changed if there is a
        /// change in the errors.
        /// </summary>
        /// <param name="propertyName">Name of the property name.</param>
        /// <param name="value">The value.</param>
        /// <param name="notify">if set to <c>true</c> [notify].</param>
        /// <returns></returns>
        public string ValidatePropertyValue(string propertyName, object value, bool notify)
        {
            // Whatever the check returns, Connected is raised when notify is true, because a
            // change in the error state can change the connection result.
            var result = doValidatePropertyValue(propertyName, value);
            if (notify)
            {
                OnPropertyChanged(CONFIG_IMPLANT_PROP_NAME_CONNECTED);
            }
            return result;
        }

        /// <summary>
        /// Returns an error message, or the result of SetItemError called without a message when
        /// the property passes. Names that start with the channel prefix are passed on to the
        /// matching channel; any other name is checked in the switch.
        /// </summary>
        private string doValidatePropertyValue(string propertyName, object value)
        {
            const string CHANNEL_NAME_PREFIX = "Channels[";

            if (propertyName.StartsWith(CHANNEL_NAME_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                // Need to split the channel and recall ourselves...
                // e.g. Channel[32].CalFloats[0]
                var channelIndexStr = propertyName.Substring(CHANNEL_NAME_PREFIX.Length);
                string channelIndex;
                // The out value names the channel and is compared with each channel's ToString.
                // The returned remainder is the part given to that channel's own validator.
                channelIndexStr = ConfigBagValidationRule.ParseTry(channelIndexStr, out channelIndex);
                if (string.IsNullOrWhiteSpace(channelIndex))
                {
                    return SetItemError(propertyName, value, "Channel is not Parseable");
                }

                var channel = Channels.FirstOrDefault(c => channelIndex == c.ToString());

                if (channel == null)
                {
                    return SetItemError(propertyName, value, "Channel Does Not Exist");
                }

                // A non-empty channel error is returned as it stands; otherwise control falls
                // through to the success call at the end.
                var channelError = channel.ValidatePropertyValue(channelIndexStr, value);
                if (!String.IsNullOrEmpty(channelError))
                {
                    return channelError;
                }
            }
            else
            {
                switch (propertyName)
                {
                    case CONFIG_IMPLANT_PROP_NAME_STR_NAME:
                        var name = value == null ? string.Empty : value.ToString();
                        if (string.IsNullOrEmpty(name))
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNameBlankError, GetConfigNameString());
                        }
                        // The maximum length depends on whether the system is a P3P system; the
                        // same limit is passed into the error message.
                        if (name.Length > (SystemIntraClassMessaging.Instance.IsP3PSystem ? EDemProductDefinitionResource.Resource.ImplantNameMaxLengthP3P : EDemProductDefinitionResource.Resource.ImplantNameMaxLength))
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNameLengthError, SystemIntraClassMessaging.Instance.IsP3PSystem ? EDemProductDefinitionResource.Resource.ImplantNameMaxLengthP3P : EDemProductDefinitionResource.Resource.ImplantNameMaxLength);
                        }
                        bool invalid;
                        // Only the invalid flag is used; the string with the characters replaced
                        // is discarded.
                        ReplaceInvalidCharacters(name, out invalid);
                        if (invalid)
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNameInvalidCharError);
                        }
                        break;
                    case CONFIG_IMPLANT_PROP_NAME_UINT_MODEL:
                        uint model;
                        // The value has to parse as an unsigned integer and also be a model that
                        // the resource knows.
                        if (!uint.TryParse(value.ToString(), out model))
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameModelInvalidCharError);
                        }

                        // The lookup of a known model runs on every validation.
                        var modelImplantInfo = EDemProductDefinitionResource.Resource.FindImplantInfo(model);
                        if (modelImplantInfo == null)
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameModelUnknownError);
                        }
                        break;
                    case CONFIG_IMPLANT_PROP_NAME_UINT_SERIAL:
                        uint serial;
                        if (!uint.TryParse(value.ToString(), out serial))
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameSerialInvalidError);
                        }

                        // Zero parses as a valid uint but is rejected here.
                        if (serial == 0)
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameSerialZeroError);
                        }
                        break;
                    case CONFIG_IMPLANT_PROP_NAME_BOOL_ISIGNORED:
                        bool isIgnored;
                        if (!bool.TryParse(value.ToString(), out isIgnored))
                        {
                            return SetItemError(propertyName, value,
                                EDemConfigValidationErrors.PropNameIsIgnoredInvalidError);
                        }
                        break;
                    case CONFIG_IMPLANT_PROP_NAME_UINT_BATTERY_ALARM_DAYS:
                        uint batteryAlarmDays;
                        if (!uint.TryParse(value.ToString(), out batteryAlarmDays))
                        {
                            return SetItemError(propertyName, value,
                                EDemConfigValidationErrors.PropNameBatteryAlarmDaysInvalidError);
                        }
                        // The limit is inclusive: a value equal to BatteryAlarmDaysMax passes and
                        // one more fails.
                        if (batteryAlarmDays > EDemProductDefinitionResource.Resource.BatteryAlarmDaysMax)
                        {
                            return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameBatteryAlarmDaysSizeError);
                        }
                        break;
                    case CONFIG_IMPLANT_PROP_NAME_LIST_CHANNELS:
                        var implantInfo = EDemProductDefinitionResource.Resource.FindImplantInfo(Model);
                        // With an unknown model the channel checks are skipped; the Model check
                        // reports that case instead.
                        if (implantInfo != null)
                        {
                            if (implantInfo.Channels.Count != Channels.Count)
                            {
                                return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameChannelsNumChanError);
                            }

                            // Channels are paired with the resource's channel list by position,
                            // not by ChannelIndex, so their order has to match the model
                            // definition.
                            for (var channelIndex = 0; channelIndex < Channels.Count; channelIndex++)
                            {
                                var confHardwareChannel = Channels[channelIndex];
                                var implantChWare = implantInfo.Channels[channelIndex];

                                // Check the signal types are correct per the family.
                                var signalType = EDemProductDefinitionResource.Resource.GetSignalTypeByTypeId(confHardwareChannel.SigTypeId);
                                // A signal type that cannot be found fails here, before its
                                // calibration mappings are read.
                                if (signalType == null || !implantChWare.IsFamily(signalType.Family))
                                {
                                    return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameChannelsFamilyError);
                                }

                                // Check the calibrations:
                                var calFloats = new List<float>();
                                // Set to the position in calFloats of the last calibration value
                                // flagged for the between check; -1 means none.
                                var valIndex = -1;
                                foreach (
                                    var calFloatsMapping in
                                        signalType.CalFloatMappings)
                                {
                                    switch (calFloatsMapping.CalFloatType)
                                    {
                                        // Constant calibrations have to match the signal type's
                                        // value, or the override for the same array index if the
                                        // channel has one, within float.Epsilon.
                                        case EdemCalFloatsMappingInfo.CalFloatTypes.Constant:
                                            var constantValue = calFloatsMapping.Value;

                                            // Check for overrides.

                                            var edemCalFloatsMappingInfo =
                                                implantChWare.CalFloatMappingOverrides.FirstOrDefault(
                                                    v => v.ChannelCalFloatArrayIndex == calFloatsMapping.ChannelCalFloatArrayIndex);

                                            if (edemCalFloatsMappingInfo != null)
                                            {
                                                constantValue = edemCalFloatsMappingInfo.Value;
                                            }

                                            if (Math.Abs(
                                                confHardwareChannel.Calibrations[calFloatsMapping.ChannelCalFloatArrayIndex] -
                                                    constantValue) > float.Epsilon)
                                            {
                                                return SetItemError(propertyName, value, string.Format(EDemConfigValidationErrors.PropNameChannelsConstantError, confHardwareChannel.ChannelIndex));
                                            }

                                            break;
                                        case EdemCalFloatsMappingInfo.CalFloatTypes.CalValue:
                                            calFloats.Add(confHardwareChannel.Calibrations[calFloatsMapping.ChannelCalFloatArrayIndex]);
                                            if (calFloatsMapping.HasValidationParam(EdemConstants.EdemCalFloatsMappingValidationParams.ValidationParamBetween))
                                            {
                                                valIndex = calFloats.Count - 1;
                                            }
                                            break;
                                    }
                                }
                                // The between check needs one value before and one after the
                                // flagged value. If the flagged value is first or last in
                                // calFloats, nothing is checked.
                                if (valIndex > 0)
                                {
                                    // these should be between
                                    if (calFloats.Count > (valIndex + 1))
                                    {
                                        var a = calFloats[valIndex - 1];
                                        var b = calFloats[valIndex];
                                        var c = calFloats[valIndex + 1];
                                        // b has to lie strictly between a and c, in either
                                        // direction. With a=1, c=10: b=5 passes and b=10 fails.
                                        // With a=10, c=1: b=5 passes. If a equals c, neither
                                        // branch matches and the check passes.
                                        if (((a < c) && ((a >= b) || (b >= c))) || ((a > c) && ((a <= b) || (b <= c))))
                                        {
                                            return SetItemError(propertyName, value, string.Format(EDemConfigValidationErrors.PropNameChannelsBetweenError, confHardwareChannel.ChannelIndex));
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case CONFIG_IMPLANT_PROP_NAME_LIST_RXS:
                        // An empty receiver list passes here; Connected reports that case
                        // separately.
                        if (Rxs.Count > 0)
                        {
                            // all RXs must belong to the same family.
                            // all Rxs must be in the same family.
                            var family = Rxs[0].Model;
                            // Every receiver's Model has to equal the first receiver's Model.
                            if (Rxs.Any(rx => rx.Model != family))
                            {
                                return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameRxsModelsError);
                            }
                        }
                        break;
                    default:
                        // Any property name not listed above is reported as an error instead of
                        // being passed.
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNone);
                }
            }

            // Reached only when every check passed; SetItemError without a message is the success
            // result.
            return SetItemError(propertyName, value);
        }

        private string GetConfigNameString()
        {
            // Used in the blank-name error message; it uses the cached ModelName, not a fresh
            // lookup.
            return string.Format("implant '{0}' Serial# '{1}'", ModelName, Serial);
        }
        #endregion
        #region Calculated Properties


        /// <summary>
        /// Gets the implant id.
        /// </summary>
        /// <value>
        /// The implant id.
        /// </value>
        [Browsable(false)]
        [XmlIgnore]
        public ulong AggregateImplantId
        {
            // Example: Model 3 and Serial 5 give 3 × 4294967296 + 5 = 12884901893. The serial
            // always fits in the low 32 bits, so each model and serial pair gives a distinct
            // value.
            get { return (((ulong)Model) << 32) + Serial; }
        }
        /// <summary>
        /// Gets the config edem.
        /// </summary>
        /// <value>
        /// The config edem.
        /// </value>
        [Browsable(false)]
        [XmlIgnore]
        public ConfigEdem Edem
        {
            // Null when there is no parent or the parent is not a ConfigEdem.
            get { return Parent as ConfigEdem; }
        }

        /// <summary>
        /// Gets a value indicating whether or not we are in a ConfigBag
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is configuration bag implant; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        [Browsable(false)]
        public bool IsConfigBagImplant
        {
            // True exactly when Edem is not null.
            get { return Parent != null && Parent is ConfigEdem; }
        }
        #endregion

        #region Find Methods

        /// <summary>
        /// Finds the channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns></returns>
        public ConfigChannel FindChannel(uint channel)
        {
            // Looks a channel up by its ChannelIndex value, not by its position in the list.
            return EnumerableUtil.Find(Channels, c => c.ChannelIndex == channel);
        }

        /// <summary>
        /// Finds the RX.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="serial">The serial.</param>
        /// <returns></returns>
        public ConfigRx FindRx(uint model, uint serial)
        {
            // Returns the first receiver with that model and serial, or null if there is none.
            return Rxs.FirstOrDefault(rx => (rx.Model == model && rx.Serial == serial));
        }
        /// <summary>
        /// Gets the rxs.
        /// </summary>
        /// <returns></returns>
        public IList<ConfigRx> GetRxs()
        {
            // Returns a new list, so callers can change it without affecting Rxs.
            var configRxs = new List<ConfigRx>();
            configRxs.AddRange(Rxs);
            return configRxs;
        }
        #endregion
        #region Abstract Fields

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        [XmlIgnore]
        public string DisplayName
        {
            // Mirrors Name; the setter below only logs, so the display name has to be changed
            // through Name.
            get { return Name; }
            set { SystemLogger.Instance.LogVerbose("{0} set should NOT be called", value); }
        }

        /// <summary>
        /// Gets or sets all channels.
        /// </summary>
        /// <value>
        /// The channels.
        /// </value>
        [Category("3 - Collections")]
        [Description("ObservableCollection of all the channels of the Implant")]
        public SafeObservableCollection<ConfigChannel> Channels
        {
            get { return _channels; }
            // The collection instance is kept so that bindings to it stay valid. Items are removed
            // from the end one at a time, and the collection handler detaches each removed
            // channel.
            set
            {
                // Not setting the reference, because we don't want to break the back-binding
                for (var i = _channels.Count - 1; i >= 0; i--)
                {
                    _channels.RemoveAt(i);
                }
                if (value != null)
                {
                    foreach (var channel in value)
                    {
                        // Each incoming channel is cloned and parented to this implant, so the
                        // caller's channel objects are left as they were.
                        var clone = channel.CloneMe();
                        _channels.Add(clone);
                        clone.Parent = this;
                    }
                }
                // Raises the active and inactive views as well, because those are rebuilt from
                // Channels on each read.
                OnPropertyChanged(new[] { CONFIG_IMPLANT_PROP_NAME_LIST_CHANNELS, CONFIG_IMPLANT_PROP_NAME_CONNECTED, CONFIG_IMPLANT_PROP_NAME_ARR_ACTIVE, CONFIG_IMPLANT_PROP_NAME_ARR_INACTIVE });
            }
        }


        #endregion
    }
}
