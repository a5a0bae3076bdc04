/*
 * Holds a configuration made of CLCs, each with transceivers, implants, channels and soft
 * channels, stored as XML and checked against limits from ProductDefinitionResource. Load(Stream)
 * reads the root Version attribute first and rejects any value other than ConfigBagCodeVersion. It
 * then deserializes the bag and validates it; UpgradeConfigBagVersion can turn an older document
 * into the current format with an embedded XSLT before it is loaded. Every validation clears and
 * refills _errors and _warnings, so Errors, Warnings and the text helpers report only the most
 * recent Validate, ConfigValidate, Load or Save. Validation also corrects some values in place,
 * such as clamping RF power and disabling unimplemented channels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// Serializable, with the file path and the validation lists marked NonSerialized; cloning,
    /// change notification and collection setup come from ConfigBase&lt;ConfigBag&gt;.
    /// </summary>
    [Serializable]
    public class ConfigBag : ConfigBase<ConfigBag>, IConfigBag
    {
        /// <summary>
        /// Bare file name; DefaultFilespec resolves it into the system data folder.
        /// </summary>
        private const string XmlFileName = @"ConfigBag.xml";

        /// <summary>
        /// The only Version that Load accepts, and the target version in the upgrade stylesheet
        /// resource name.
        /// </summary>
        public const uint ConfigBagCodeVersion = 6;
        /// <summary>
        /// Limits the CLC count, and doubled (4 * 2 = 8) it also limits the transceivers per CLC in
        /// TrxsValidate.
        /// </summary>
        public const uint MaxClcs = 4;

        /// <summary>
        /// RF power levels above this are clamped back to it during validation, with a warning
        /// rather than an error; 63 fits in the byte the clamp casts to.
        /// </summary>
        public const uint MaxRfPowerLevel = 63;

        /// <summary>
        /// Not serialized; PrivateInit sets it to the default path, Load(string) replaces it with
        /// the loaded path, and the parameterless Save writes to it.
        /// </summary>
        [NonSerialized]
        private string _filespec;

        private SafeObservableCollection<ConfigClc> _clcs;

        /// <summary>
        /// {0} is the old version and {1} is ConfigBagCodeVersion, so upgrading from version 5
        /// looks for a resource ending in configbag_version_5_to_6.xslt.
        /// </summary>
        private const string UpgradeResourceNameFormat = @"EVRALIX.ZALSAVIO.TruSense.ProductDef.configbag_version_{0}_to_{1}.xslt";

        /// <summary>
        /// Refilled from empty by each validation run; holds all messages from AddStrings as well
        /// as the checks made here.
        /// </summary>
        [NonSerialized]
        private readonly List<string> _errors = new List<string>();

        [NonSerialized]
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// Starts at the code version, so a newly built bag serializes with a Version that Load
        /// will accept.
        /// </summary>
        private uint _version = ConfigBagCodeVersion;

        public ConfigBag()
            : base()
        {
            PrivateInit();
        }

        /// <summary>
        /// The allowed SampRateUser values for an enabled channel; short matches the type of
        /// SampRateUser that Contains compares against.
        /// </summary>
        public static readonly short[] SampleRates = new[] { (short)1, (short)10, (short)50, (short)100, (short)500, (short)1000 };

        [XmlAttribute]
        public uint Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Shared by the constructor and Clone: it resets the path to the default and gives the
        /// object a new, empty CLC collection.
        /// </summary>
        private void PrivateInit()
        {
            _filespec = DefaultFilespec();
            _clcs = new SafeObservableCollection<ConfigClc>(true);
            CollectionInit(_clcs);
        }

        /// <summary>
        /// Serializes to memory without validating first, unlike the Save overloads.
        /// </summary>
        public string OutputAsString()
        {
            string result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                ObjectXmlSerializer<ConfigBag>.Save(this, memoryStream, SerializedFormat.XmlFormat);
                using (StreamReader streamReader = new StreamReader(memoryStream))
                {
                    // The serializer leaves the stream at its end, so it is rewound here; without
                    // that, ReadToEnd would return an empty string.
                    memoryStream.Position = 0;
                    result = streamReader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// PrivateInit swaps the CLC collection from the base clone for a new one, then fills it
        /// with the copies from CloneCollection, so the clone and the source do not share the
        /// collection object.
        /// </summary>
        public override object Clone()
        {
            ConfigBag result = (ConfigBag)base.Clone();
            result.PrivateInit();
            result._clcs.AddRange(CloneCollection(_clcs));

            return result;
        }

        /// <summary>
        /// Deep copy through an XML round trip: Save validates, and Load checks the Version and
        /// validates again. A bag whose Version differs from ConfigBagCodeVersion therefore throws
        /// here, and the copy's path is the default, not this bag's path.
        /// </summary>
        public ConfigBag CloneMe()
        {
            ConfigBag result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                Save(memoryStream);
                // Rewinds the stream so Load reads the bytes just written.
                memoryStream.Position = 0;
                result = ConfigBag.Load(memoryStream);
            }
            return result;
        }

        public static string DefaultFilespec()
        {
            return SystemUtil.GetSystemDataFilespec(XmlFileName);
        }

        /// <summary>
        /// Full validation; returns true when no errors were recorded, whatever warnings exist.
        /// </summary>
        public bool Validate()
        {
            return InternalValidate(false);
        }

        /// <summary>
        /// Config-only validation: on P3P systems it skips the sample-rate checks, and on every
        /// system it skips the HBR hardware and user-rate minimums.
        /// </summary>
        public bool ConfigValidate()
        {
            return InternalValidate(true);
        }

        /// <summary>
        /// True only when the configuration manager call succeeds and also sets allow to true; a
        /// failed call counts as not allowed.
        /// </summary>
        public bool AllowPrimaryAndSecondaryFrequencies
        {
            get
            {
                bool allow;
                
                return DacssConfigurationManager.GetAllowPrimaryAndSecondaryFrequencies(out allow) && allow;
            }
        }

        /// <summary>
        /// Model 0 counts as no model; with no CLCs or no implants, All returns true.
        /// </summary>
        public bool AllImplantsInConfigurationHaveModels
        {
            get
            {
                return Clcs.SelectMany(c => c.Implants).All(i => i.Model != 0);
            }
        }

        /// <summary>
        /// Checks each CLC in order and its children through the helpers below, collecting messages
        /// instead of stopping at the first problem.
        /// </summary>
        private bool InternalValidate(bool isOnlyValidatingConfig)
        {
            // An empty product definition is a setup failure, so it throws instead of adding a
            // validation error.
            if (ProductDefinitionResource.Resource.Clcs.Count == 0)
            {
                throw new DacssExceptionInvalidCondition(MethodInfo.GetCurrentMethod().Name + " no CLCs exist in ProductDefinitionResource Resource");
            }

            _errors.Clear();
            _warnings.Clear();

            // Too many CLCs is recorded, but the loop still checks every CLC.
            if (Clcs.Count > MaxClcs)
            {
                _errors.Add(String.Format("The number of CLCs must be less than or equal to {0}.", MaxClcs));
            }

            for (int j = 0; j < Clcs.Count; j++)
            {
                var clc = Clcs[j];

                // Each message from the CLC's own check is prefixed with its name and recorded as
                // an error.
                AddStrings(String.Format("{0}", clc.Name), clc.ValidateThisObject());

                // An unknown frequency skips the group and region comparisons for this CLC.
                if (clc.Frequency.IsUnknownFrequency())
                {
                    _errors.Add(String.Format("The frequency of \"{0}\" is not valid.", clc.Name));
                }
                else if (j > 0)
                {
                    // Each CLC is compared only with the one before it. With groups A, A, B, the
                    // third CLC gets the error; when primary and secondary frequencies are
                    // allowed, groups are not compared at all.
                    if (!AllowPrimaryAndSecondaryFrequencies)
                    {
                        if (clc.Frequency.Group != Clcs[j - 1].Frequency.Group)
                        {
                            _errors.Add(String.Format("\"{0}\" has a frequency group of {1}, but all CLCs' frequency groups must be the same.",
                                                      clc.Name, clc.Frequency.Group));
                        }
                    }

                    if (clc.Frequency.Region != Clcs[j - 1].Frequency.Region)
                    {
                        _errors.Add(String.Format("\"{0}\" has a frequency region of {1}, but all CLCs' frequency regions must be the same.",
                                                  clc.Name, clc.Frequency.Region));
                    }
                }

                // The CLC matches itself, so a count of 1 means the channel pair is unique. When
                // two CLCs share a hex value, each of them records an error.
                if (Clcs.FindAll(c => c.Frequency.HexValue == clc.Frequency.HexValue).Count != 1)
                {
                    _errors.Add(String.Format("\"{0}\" has a duplicate channel pair \"{1}\".", clc.Name, clc.Frequency.Description));
                }

                var serial = clc.Serial;
                // Counts over the serials of every CLC; each CLC holding a duplicated serial adds
                // its own error.
                if (EnumerableUtil.Count(GetClcSerials(), s => s == serial) > 1)
                {
                    _errors.Add(String.Format("CLC \"{0}\" has duplicated Serial Numbers.", serial));
                }

                // Clamped with a warning only, so this alone does not make validation fail.
                if (clc.RfPowerLevel > MaxRfPowerLevel)
                {
                    _warnings.Add(String.Format("CLC \"{0}\" has an RF power level greater than {1}. The maximum value was set.",
                        serial, MaxRfPowerLevel));
                    clc.RfPowerLevel = (byte)MaxRfPowerLevel;
                }

                TrxsValidate(clc);

                ImplantsValidate(isOnlyValidatingConfig, clc);

                if (clc.Parent == null)
                {
                    _errors.Add(String.Format("CLC {0} does not have a parent.", clc.Name));
                }
            }

            // Only errors decide the result; warnings never do.
            return _errors.Count == 0;
        }

        /// <summary>
        /// The duplicate check uses only this CLC's transceiver serials, and each duplicated
        /// transceiver adds its own error.
        /// </summary>
        private void TrxsValidate(ConfigClc clc)
        {
            foreach (var trx in clc.Trxs)
            {
                var trxSerial = trx.Serial;
                if (clc.GetTrxSerials().Count(s => s == trxSerial) > 1)
                {
                    _errors.Add(String.Format("Transciever Serial Number {0} is a duplicate.", trxSerial));
                }
            }

            // 8 transceivers per CLC are allowed; 9 or more is an error.
            if (clc.Trxs.Count > MaxClcs * 2)
            {
                _errors.Add(String.Format("CLC \"{0}\" has more than {1} Transcievers.",
                    clc.Name, MaxClcs * 2));
            }

            foreach (var trx in clc.Trxs)
            {
                AddStrings(String.Format("CLC {0} Transceiver {1}", clc.Name, trx.Serial), trx.ValidateThisObject());

                if (trx.Parent == null)
                {
                    // Identifies the transceiver by jack number rather than serial.
                    _errors.Add(String.Format("Transceiver {0} does not have a parent.", trx.JackNumber));
                }
            }
        }

        /// <summary>
        /// Ignored implants are skipped entirely. An implant whose model has no ImplantInfo gets
        /// one error, and its duplicate, parent and channel checks are skipped.
        /// </summary>
        private void ImplantsValidate(bool isOnlyValidatingConfig, ConfigClc clc)
        {
            foreach (var implant in clc.Implants)
            {
                if (!implant.IsIgnored)
                {
                    AddStrings(String.Format("CLC {0} Implant {1}", clc.Name, implant.Name), implant.ValidateThisObject());

                    var serialIn = implant.Serial;

                    var ii = ProductDefinitionResource.Resource.FindImplantInfo(implant.Model);
                    if (ii == null)
                    {
                        _errors.Add(String.Format("\"{0}\" has a model of {1} but there is not an ImplantInfo for this model in the ProductDefinitionResource.",
                                                  implant.Name, implant.Model));
                    }
                    else
                    {
                        // Duplicate implant serials are checked only within the same CLC.
                        if (EnumerableUtil.Count(clc.GetImplantSerials(), s => s == serialIn) > 1)
                        {
                            _errors.Add(String.Format("CLC has an Implant \"{0}\" that is a duplicate.", serialIn));
                        }

                        if (implant.Parent == null)
                        {
                            _errors.Add(String.Format("Implant {0} does not have a parent.", implant.Name));
                        }

                        ChannelsValidate(isOnlyValidatingConfig, clc, implant, ii);

                        SoftChannelValidate(isOnlyValidatingConfig, implant);

                        SoftChannelsValidate(clc, implant);
                    }
                }
            }
        }

        /// <summary>
        /// Checks each channel against the ImplantInfo channel at the same index, then compares the
        /// summed user sample rate with the CLC model's limit.
        /// </summary>
        private void ChannelsValidate(bool isOnlyValidatingConfig, ConfigClc clc, ConfigImplant implant, ImplantInfo ii)
        {
            if (ii == null)
            {
                return;
            }

            if (implant.Channels.Count == 0)
            {
                _errors.Add(String.Format("Implant {0} does not have any channels.", implant.Name));
            }

            // Outside P3P systems, an implant must have at least one enabled channel.
            var myRawSampleRateNotIgnoreChan4 = implant.Channels.FirstOrDefault(c => c.EnableChannel);
            if (!SystemIntraClassMessaging.Instance.IsP3PSystem && myRawSampleRateNotIgnoreChan4 == null)
            {
                _errors.Add(String.Format("Implant {0} has something in its SampRateUser that isn't one of 1, 10, 50, 100, 500, or 1000.",
                    implant.Name));
            }

            // Sums SampRateUser only over enabled channels that are implemented, because
            // unimplemented ones are disabled below before they are counted.
            short samplingRateInHzTotal = 0;
            for (int i = 0; i < implant.Channels.Count; i++)
            {
                var ci = implant.Channels[i];

                AddStrings(String.Format("CLC {0} Implant {1} Channel {2}",
                    clc.Name, implant.Name, ci.Description),
                           ci.ValidateThisObject());

                _errors.AddRange(ci.ValidateThisObject());

                // Matched by position, so the implant's channels must be in the same order as the
                // ImplantInfo channels; an implant with more channels than ImplantInfo makes this
                // index throw.
                var chanInfo = ii.Channels[i];

                if (ci.EnableChannel)
                {
                    // An enabled but unimplemented channel is disabled in place with a warning,
                    // and all later checks on it are skipped.
                    if (!chanInfo.IsImplemented)
                    {
                        _warnings.Add(String.Format("{0} Channel {1} is not implemented and will be disabled.", implant.Name, ci.Description));
                        ci.EnableChannel = false;
                    }
                    else
                    {
                        samplingRateInHzTotal += ci.SampRateUser;


                        // Skipped only on a P3P system during a config-only validation.
                        if (!(SystemIntraClassMessaging.Instance.IsP3PSystem && isOnlyValidatingConfig))
                        {
                            if (!SampleRates.Contains(ci.SampRateUser))
                            {
                                _errors.Add(String.Format("Implant {0} Channel {1} has a SampRateUser of {2}; it needs to be one of 1, 10, 50, 100, 500, or 1000.",
                                                          implant.Name, ci, ci.SampRateUser));
                            }
                            // Hardware slower than 10 caps the user rate at 10; for example, a
                            // user rate of 50 is an error here.
                            if (chanInfo.SampRateHardware < 10)
                            {
                                if (ci.SampRateUser > 10)
                                {
                                    _errors.Add(String.Format("Implant {0} Channel {1} has a SampRateUser of {2} which is larger than the maximum of 10.",
                                        implant.Name, ci, ci.SampRateUser));
                                }
                            }
                        }

                        // FilteringEnabled is what the messages call HBR; it needs both rates at
                        // 50 or above. The user rate is checked only when the hardware rate
                        // passes.
                        if (ci.FilteringEnabled)
                        {
                            if (!isOnlyValidatingConfig)
                            {
                                if (chanInfo.SampRateHardware < 50)
                                {
                                    _errors.Add(String.Format("Implant {0} Channel {1} has HBR enabled but ImplantInfo.SampRateHardware is {2} and must be 50 Hz or above.",
                                        implant.Name, ci, chanInfo.SampRateHardware));
                                }
                                else if (ci.SampRateUser < 50)
                                {
                                    _errors.Add(String.Format("Implant {0} Channel {1} has HBR enabled but SampRateUser is {2} and must be 50 Hz or above.",
                                                              implant.Name, ci, ci.SampRateUser));
                                }
                            }

                            // 8192 is the largest Filter value accepted when HBR is on.
                            if (ci.Filter > 8192)
                            {
                                _errors.Add(String.Format("Implant {0} Channel {1} has HBR enabled and the Filter was over the maximum. Has been limited to {2}.", implant.Name, ci.Description, (ushort)8192));
                            }
                        }

                        if (ci.Parent == null)
                        {
                            _errors.Add(String.Format("Implant {0} Channel {1} does not have a parent.", implant.Name, ci.Description));
                        }

                        // Gain values 0 to 3 are accepted.
                        if (ci.Gain > 3)
                        {
                            _errors.Add(String.Format("Implant {0} Channel {1} has a gain of {2} which is larger than the maximum of 3.",
                                                      implant.Name, ci.Description, ci.Gain));
                        }

                        if (ci.FilteringEnabled)
                        {
                            if (ci.Filter <= 0)
                            {
                                _errors.Add(String.Format("Implant {0} Channel {1} must have the Filter parameter set to a value greater than 0 when HBR is enabled.",
                                                          implant.Name, ci.Description, ci.Filter));
                            }
                        }

                        // Equal bounds pass; only an upper bound below the lower bound is an
                        // error.
                        if (ci.RangeUpper < ci.RangeLower)
                        {
                            _errors.Add(String.Format("Implant {0} Channel {1} has a RangeUpper ({2}) that is less than the RangeLower ({3}); they need to be swapped.",
                                                 implant.Name, ci.Description, ci.RangeUpper, ci.RangeLower));
                        }
                    }
                }

            }

            // When the CLC model is not in the product definition, the limit falls back to 3500.
            // For example, three channels at 1000 give 3000 and pass, while a fourth at 1000 gives
            // 4000 and fails.
            if (!(SystemIntraClassMessaging.Instance.IsP3PSystem && isOnlyValidatingConfig))
            {
                var clcInfo = ProductDefinitionResource.Resource.FindClc(clc.Model);
                ushort aggregateMaxSampleRate = clcInfo == null ? (ushort)3500 : clcInfo.MaxAggregateUserSampleRatePerImplant;

                if (samplingRateInHzTotal > aggregateMaxSampleRate)
                {
                    _errors.Add(String.Format("Implant {0} has a channel INSTANTANEOUS_SAMPLE_RATE total that is greater than {1} Hz.",
                                              implant.Name, aggregateMaxSampleRate));
                }
            }
        }

        /// <summary>
        /// Looks only at the first Activity soft channel. When it is enabled, the first channel of
        /// each of the three activity data types must exist, share one enabled state, and have
        /// equal sample rates.
        /// </summary>
        private void SoftChannelValidate(bool isOnlyValidatingConfig, ConfigImplant implant)
        {
            var firstActivity = implant.SoftChannels.FirstOrDefault(c => c.SoftChannelSource == SoftChannelSources.Activity);
             
            if (firstActivity != null)
            {
                if (firstActivity.EnableChannel)
                {
                    var first = implant.Channels.FirstOrDefault(c => c.DataType == ChannelDataTypes.ACTIVITY_STATE);
                    var second = implant.Channels.FirstOrDefault(c => c.DataType == ChannelDataTypes.ACTIVITY_STEPS);
                    var third = implant.Channels.FirstOrDefault(c => c.DataType == ChannelDataTypes.ACTIVITY_ENERGY);

                    // Missing raw activity channels give only a warning, and the remaining
                    // activity checks are skipped.
                    if (first == null || second == null || third == null)
                    {
                        _warnings.Add("Unable to find expected activity channels.");
                    }
                    else
                    {
                        if ((first.EnableChannel != second.EnableChannel) || (first.EnableChannel != third.EnableChannel))
                        {
                            _errors.Add("The activity channels are not enabled and would not operate as expected.");
                        }

                        if (!(SystemIntraClassMessaging.Instance.IsP3PSystem && isOnlyValidatingConfig))
                        {
                            // The soft channel rate may not be above any raw rate; for example, a
                            // soft rate of 100 with raw rates of 50 is an error.
                            if ((firstActivity.SampRateUser > first.SampRateUser) ||
                                (firstActivity.SampRateUser > second.SampRateUser) ||
                                (firstActivity.SampRateUser > third.SampRateUser))
                            {
                                _errors.Add(string.Format("The {0} Activity Analysis sampling rate is not greater than the three activity raw channel sampling rates and would not operate as expected.", firstActivity.SampRateUser));
                            }

                            if ((first.SampRateUser != second.SampRateUser) || (first.SampRateUser != third.SampRateUser))
                            {
                                _errors.Add("The three activity raw channel sampling rates are not the same and would not operate as expected.");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates each soft channel and requires each SoftChannelSource to appear at most once
        /// per implant.
        /// </summary>
        private void SoftChannelsValidate(ConfigClc clc, ConfigImplant implant)
        {
            foreach (var softChannel in implant.SoftChannels)
            {
                AddStrings(String.Format("CLC {0} Implant {1} Channel {2}",
                    clc.Name, implant.Name, softChannel.Description),
                           softChannel.ValidateThisObject());
                
                if (softChannel.Parent == null)
                {
                    _errors.Add(String.Format("SoftChannel {0} does not have a parent.", softChannel.Description));
                }

                var sourceChannel = softChannel;

                // Ensure we do not have more than one copy of a soft channel source
                var softChannelSources = EnumerableUtil.FindAll(implant.SoftChannels, s => s.SoftChannelSource == sourceChannel.SoftChannelSource);
                // The channel matches itself, so each of two channels sharing a source records its
                // own error.
                if (softChannelSources.Count > 1)
                {
                    _errors.Add(String.Format("More than one item with the source type {0} has been found in soft channel {1}", softChannel.Description, softChannel.SoftChannelSource));
                }
            }
        }

        /// <summary>
        /// Every message passed in becomes an error, never a warning, prefixed as "start: message".
        /// </summary>
        private void AddStrings(string startString, IEnumerable<string> stringsToAdd)
        {
            foreach (var s in stringsToAdd)
            {
                _errors.Add(String.Format("{0}: {1}", startString, s));
            }
        }

        /// <summary>
        /// Returns the live list, so its contents change when the bag is next validated.
        /// </summary>
        public IEnumerable<string> Errors()
        {
            return _errors;
        }

        /// <summary>
        /// Joins the errors with ", ", so ["a", "b"] becomes "a, b"; with no errors it returns an
        /// empty string.
        /// </summary>
        public string ErrorListText()
        {
            var result = string.Empty;
            foreach (var s in Errors())
            {
                if (result.Length > 0)
                {
                    result += ", ";
                }

                result += s;
            }

            return result;
        }

        public IEnumerable<string> Warnings()
        {
            return _warnings;
        }

        public bool HasErrors { get { return _errors.Count > 0; } }

        public bool HasWarnings { get { return _warnings.Count > 0; } }

        public string WarningListText()
        {
            var result = string.Empty;
            foreach (var s in Warnings())
            {
                if (result.Length > 0)
                {
                    result += ", ";
                }

                result += s;
            }

            return result;
        }

        /// <summary>
        /// Error text, then, only if warnings exist, a separator, the " Warnings: " label and the
        /// warning text; with no errors the result begins with the label.
        /// </summary>
        public string ErrorsAndWarningsListText()
        {
            var result = ErrorListText();
            if (HasWarnings)
            {
                if (result.Length > 0)
                {
                    result += ", ";
                }
                result += " Warnings: ";
                result += WarningListText();
            }

            return result;
        }

        /// <summary>
        /// Parses the whole stream into an XmlDocument just to read the root Version attribute. A
        /// missing or non-numeric value, or XML that cannot be parsed, ends in
        /// DacssExceptionInvalidCondition.
        /// </summary>
        public static uint GetVersion(Stream stream)
        {   //attempt to load the XML into memory and then extract the Version node

            uint version;

            try
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(stream);

                //get the version node from the document
                var node = xmlDocument.SelectSingleNode(@"ConfigBag/@Version");
                if (node != null)
                {
                    if (!UInt32.TryParse(node.Value, out version))
                    {
                        //could not parse the 'Version' value as a uint
                        throw new DacssExceptionInvalidCondition("Unable to load a valid version from the Config Bag XML");
                    }
                }
                else
                {
                    // Thrown when the root element is not ConfigBag or has no Version attribute.
                    throw new DacssExceptionInvalidCondition("Unable to read the configuration: The Config Bag XML document is missing the version node \"ConfigBag/Version\". Application: " + TruSenseConstants.ZalsavioName);
                }
            }
            catch (XmlException exc)
            {
                SystemLogger.Instance.LogError("Verify configuration xml: could not load config version");
                SystemLogger.Instance.LogError(exc);
                throw new DacssExceptionInvalidCondition("Unable to load a valid version from the Config Bag XML");
            }

            catch (System.Xml.XPath.XPathException xpathException)
            {
                SystemLogger.Instance.LogError("Verify configuration XML: Error retrieving XML node while running XPath expression on the node.");
                SystemLogger.Instance.LogError(xpathException);
                throw new DacssExceptionInvalidCondition("Unable to load a valid version from the Config Bag XML");
            }
            finally
            {
                //always make sure to restore the stream position
                stream.Position = 0;
            }

            return version;
        }

        /// <summary>
        /// Transforms from oldVersion straight to ConfigBagCodeVersion in one step, using one
        /// embedded stylesheet per version pair. Returns a new MemoryStream positioned at 0, which
        /// the caller then owns.
        /// </summary>
        public static Stream UpgradeConfigBagVersion(Stream oldConfiguration, uint oldVersion)
        {
            var resultStream = new MemoryStream();
            var oldConsBagStream = new MemoryStream();

            oldConfiguration.Position = 0;
            // The input is copied from its start into memory, so its own position does not affect
            // the transform.
            oldConfiguration.CopyTo(oldConsBagStream);

            try
            {
                //open xslt configbag version upgrade resource
                var resourceName = string.Format(UpgradeResourceNameFormat, oldVersion, ConfigBagCodeVersion);

                using (Stream executingAssemblyStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (executingAssemblyStream == null)
                    {
                        // No stylesheet is embedded for this pair of versions.
                        throw new DacssExceptionUpgradeError(
                            String.Format("Unable to upgrade Config Bag version. The version-upgrade template {0} could not load from the assembly {1}.",
                                          resourceName,
                                          Assembly.GetExecutingAssembly().GetName()));
                    }
                    using (XmlReader xmlReader = XmlReader.Create(executingAssemblyStream))
                    {
                        var xslCompiledTransform = new System.Xml.Xsl.XslCompiledTransform();

                        xslCompiledTransform.Load(xmlReader);
                        using (XmlWriter writer = XmlWriter.Create(resultStream))
                        {
                            //transform the ConfigBag using the XSL and put the output back into the ConfigBag stream
                            oldConsBagStream.Seek(0, SeekOrigin.Begin);
                            var module = new System.Xml.XmlTextReader(oldConsBagStream);
                            // With no resolver, external references in the old document are not
                            // fetched during the transform.
                            module.XmlResolver = null;
                            xslCompiledTransform.Transform(module, writer);
                            module.Close();
                        }
                    }
                }
            }
            catch (DacssExceptionResourceNotFound)
            {
                // Rethrown unchanged, so the generic handler below does not rewrap it.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged as fatal and replaced by an upgrade error that names
                // both versions.
                var msg = String.Format("Unable to upgrade Config Bag version. ConfigBagCodeVersion has changed from {0} to {1}. Contact support.", oldVersion, ConfigBagCodeVersion);
                SystemLogger.Instance.LogFatal(msg);
                SystemLogger.Instance.LogFatal(e);
                throw new DacssExceptionUpgradeError(msg);
            }

            resultStream.Position = 0;

            return resultStream;
        }

        /// <summary>
        /// Interface entry point; it returns a new bag from the file and leaves this instance
        /// untouched.
        /// </summary>
        public IConfigBag LoadNew(string filespec)
        {
            return ConfigBag.Load(filespec);
        }

        public static ConfigBag Load(string filespec)
        {
            ConfigBag result;
            using (var fs = new FileStream(filespec, FileMode.Open, FileAccess.Read))
            {
                result = Load(fs);
            }
            // Remembers the source path so the parameterless Save writes back to the same file.
            result._filespec = filespec;
            return result;
        }

        /// <summary>
        /// Does not upgrade; callers must run UpgradeConfigBagVersion first for older documents.
        /// The Validate result is ignored here, but its messages stay readable through Errors and
        /// Warnings.
        /// </summary>
        public static ConfigBag Load(Stream configuration)
        {
            // GetVersion rewinds the stream afterwards, so deserialization starts from the
            // beginning.
            var configBagVersion = GetVersion(configuration);

            //checks to ensure that the configuration is upgraded to the latest version
            if (configBagVersion != ConfigBagCodeVersion)
            {
                throw new DacssExceptionUpgradeError("The configuration version {0} could not be converted to the new format.", configBagVersion);
            }

            var bag = ObjectXmlSerializer<ConfigBag>.Load(configuration, SerializedFormat.XmlFormat);

            bag.Validate();
            return bag;
        }

        public void SaveTimestampted()
        {
            const string format = @"ConfigBag_{0}.xml";

            // The name uses local time to the second with invariant formatting, so two saves in
            // the same second use the same file name.
            var filespec = SystemUtil.GetSystemDataFilespec(String.Format(format, DateTime.Now.ToString(@"yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)));

            Save(filespec);
        }

        public void Save()
        {
            Save(_filespec);
        }

        public void Save(string filespec)
        {
            // Refreshes the error and warning lists first, but the result is not checked, so the
            // bag is written either way.
            Validate();
            ObjectXmlSerializer<ConfigBag>.Save(this, filespec, SerializedFormat.XmlFormat);
        }

        public void Save(Stream stream)
        {
            Validate();
            ObjectXmlSerializer<ConfigBag>.Save(this, stream, SerializedFormat.XmlFormat);
        }

        [Category("CLCs")]
        [Description("Edit the collection")]
        public SafeObservableCollection<ConfigClc> Clcs
        {
            get
            {
                return _clcs;
            }
            set
            {
                // Raises change notification through the base class rather than assigning the
                // field directly.
                SetNotifiableField(ref _clcs, value, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Lazy enumeration in CLC order, so it reflects the collections as they are when
        /// enumerated; the two methods below work the same way.
        /// </summary>
        public IEnumerable<ConfigTrx> EnumerateTrxs()
        {
            foreach (var clc in Clcs)
            {
                foreach (var trx in clc.Trxs)
                {
                    yield return trx;
                }
            }
        }

        public IEnumerable<ConfigImplant> EnumerateImplants()
        {
            foreach (var clc in Clcs)
            {
                foreach (var implant in clc.Implants)
                {
                    yield return implant;
                }
            }
        }

        public IEnumerable<ConfigChannel> EnumerateChannels()
        {
            foreach (var clc in Clcs)
            {
                foreach (var implant in clc.Implants)
                {
                    foreach (var channel in implant.Channels)
                    {
                        yield return channel;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first implant with this serial, searching CLCs in order; GetClcFromImplantSn
        /// below handles a null result.
        /// </summary>
        public ConfigImplant FindImplant(uint serial)
        {
            return EnumerableUtil.Find(EnumerateImplants(), i => i.Serial == serial);
        }

        public ConfigTrx FindTrx(uint serial)
        {
            return EnumerableUtil.Find(EnumerateTrxs(), t => t.Serial == serial);
        }

        /// <summary>
        /// Gets a list of trx serial numbers.
        /// </summary>
        public IList<uint> GetTrxSerials()
        {
            // Serials from all CLCs in order, duplicates kept.
            return EnumerateTrxs().Select(t => t.Serial).ToList();
        }

        /// <summary>
        /// Gets the clc from Implant S/N.
        /// </summary>
        /// <param name="implantSn">The implant S/N.</param>
        public ConfigClc GetClcFromImplantSn(uint implantSn)
        {
            var i = FindImplant(implantSn);

            // Null when no implant has this serial.
            return i == null ? null : i.Clc;
        }

        /// <summary>
        /// Gets a list of clc serial numbers.
        /// </summary>
        public IList<uint> GetClcSerials()
        {
            // Kept in CLC order, duplicates included; InternalValidate counts matches in this list
            // to find duplicated CLC serials.
            return Clcs.Select(c => c.Serial).ToList();
        }

        /// <summary>
        /// Gets a list of the implant serial numbers.
        /// </summary>
        public IList<uint> GetImplantSerials()
        {
            return EnumerateImplants().Select(i => i.Serial).ToList();
        }

        /// <summary>
        /// Finds the clc with the serial number from the config bag.
        /// </summary>
        /// <param name="serial">The serial.</param>
        public ConfigClc FindClc(uint serial)
        {
            return EnumerableUtil.Find(Clcs, c => c.Serial == serial);
        }

        /// <summary>
        /// Gets whether the config bag contains a clc with the serial number the config bag.
        /// </summary>
        /// <param name="serial">The serial.</param>
        public bool ContainsClc(uint serial)
        {
            return FindClc(serial) != null;
        }

        /// <summary>
        /// Each CLC decides for itself which implants are inactive.
        /// </summary>
        public void RemoveInactiveImplants()
        {
            foreach (var clc in Clcs)
            {
                clc.RemoveInactiveImplants();
            }
        }
    }
}
