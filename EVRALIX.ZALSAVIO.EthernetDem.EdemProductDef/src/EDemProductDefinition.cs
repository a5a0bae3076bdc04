/*
 * Holds a product definition of EDems, receivers, implants, signal types and channel types, with
 * XML load, save and validation, and helpers that map stored calibration floats to display slots.
 * Load deserializes a file or stream and then calls Validate, which fills the shared errorList
 * that Errors and ErrorListText report from. Clone and the constructor both run Init, so every
 * instance starts with fresh, empty collections before any copying or loading. The static
 * calibration helpers and RfTypeIsCompatible read the shared
 * EDemProductDefinitionResource.Resource instance, not the instance they are called on.
 */
using System;
using System.IO;

using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;

using EVRALIX.Common.SafeCollections;

using System.Xml.Serialization;
using EVRALIX.Common.Logging;
using System.Linq;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Class holding everything needed to manage defining Edem types.
    /// </summary>
    [Serializable]
    public partial class EDemProductDefinition : ConfigBase<EDemProductDefinition>
    {
        /// <summary>
        /// Name of the file holding the data being edited.
        /// </summary>
        [NonSerialized]
        string _filePath;

        /// <summary>
        /// The five collections are created only in Init, so Clone and the constructor always start
        /// from new, empty instances. The properties below hand out these same instances, not
        /// copies.
        /// </summary>
        SafeObservableCollection<EDemInfo> _eDems;
        SafeObservableCollection<ReceiverInfo> _receivers;
        SafeObservableCollection<ImplantInfo> _implants;
        SafeObservableCollection<EDemSignalTypeInfo> _eDemSignalTypes;
        SafeObservableCollection<EDemChannelTypeInfo> _eDemChannelTypes;

        /// <summary>
        /// Text defaults that a loaded file can replace through the XmlElement properties below.
        /// </summary>
        string _name = "Unknown";
        string _description = "Unknown";
        string _version = "Unknown";
        /// <summary>
        /// Each length limit starts at 50, the upper end of the 5 to 50 range that Validate
        /// accepts.
        /// </summary>
        int _edemNameMaxLength = 50;
        int _implantNameMaxLength = 50;
        int _implantNameMaxLengthP3P = 50;
        int _channelNameMaxLength = 50;
        int _receiverNameMaxLength = 50;


        /// <summary>
        /// Init sets the default file path and the empty collections, so even an unloaded instance
        /// has usable collections and a FilePath.
        /// </summary>
        public EDemProductDefinition() 
        {
            Init();
        }

        /// <summary>
        /// Shared by the constructor and Clone. Calling it again discards whatever the collections
        /// held and resets _filePath to the default filespec.
        /// </summary>
        void Init()
        {
            _filePath = DefaultLoadFilespec();

            // Each collection gets its own new instance, so no two definitions share a list.
            _eDems = new SafeObservableCollection<EDemInfo>(true);
            _receivers = new SafeObservableCollection<ReceiverInfo>(true);
            _implants = new SafeObservableCollection<ImplantInfo>(true);
            _eDemSignalTypes = new SafeObservableCollection<EDemSignalTypeInfo>(true);
            _eDemChannelTypes = new SafeObservableCollection<EDemChannelTypeInfo>(true);

            CollectionInit(_eDems);
            CollectionInit(_receivers);
            CollectionInit(_implants);
            CollectionInit(_eDemSignalTypes);
            CollectionInit(_eDemChannelTypes);
        }


        /// <summary>
        /// Override ConfigBase.Clone(), to deep-copy the collections into the clone.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            EDemProductDefinition clone = (EDemProductDefinition)base.Clone();
            // Without Init, the clone would keep whatever collection references base.Clone gave
            // it. Init also resets the clone's _filePath to DefaultLoadFilespec, so a clone does
            // not keep the source's path.
            clone.Init();

            // Copy into temp collections needed by Reference Pointer Remapping stage of cloning.
            clone._eDems.AddRange(CloneCollection(_eDems));
            clone._receivers.AddRange(CloneCollection(_receivers));
            clone._implants.AddRange(CloneCollection(_implants));
            clone._eDemSignalTypes.AddRange(CloneCollection(_eDemSignalTypes));
            clone._eDemChannelTypes.AddRange(CloneCollection(_eDemChannelTypes));
            // The clone's collections hold the CloneCollection copies; the source collections are
            // left unchanged.
            return clone;
        }


        /// <summary>VERY IMPORTANT!
        /// Every GUI-editable browsable value that can be edited must also be persisted by [XmlElement] attribute. 
        /// Otherwise it will not be included in a Load/Save round trip.
        /// </summary>
        


        /// <summary>
        /// Name of the file holding the data being edited.
        /// </summary>
        public string FilePath { get { return _filePath; } }


        #region Browsable Editable Properties

        [XmlElement]
        [Description("Name of this file.")]
        [Category("2 - Properties")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlElement]
        [Description("Description of this file.")]
        [Category("2 - Properties")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Hidden from the property grid by Browsable(false), yet still written and read through
        /// XmlElement.
        /// </summary>
        [Browsable(false)]
        [XmlElement]
        [Category("2 - Properties")]
        [Description("Version of this file - maintained automatically by the system")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Validate reports an error when this is outside 5 to 50; the setter itself takes any int.
        /// </summary>
        [XmlElement]
        [Description("Edem name max length.")]
        [Category("2 - Properties")]
        public int EDemNameMaxLength
        {
            get { return _edemNameMaxLength; }
            set { _edemNameMaxLength = value; }
        }

        [XmlElement]
        [Description("Implant name max length.")]
        [Category("2 - Properties")]
        public int ImplantNameMaxLength
        {
            get { return _implantNameMaxLength; }
            set { _implantNameMaxLength = value; }
        }

        [XmlElement]
        [Description("Implant name max length (for P3P)")]
        [Category("2 - Properties")]
        public int ImplantNameMaxLengthP3P
        {
            get { return _implantNameMaxLengthP3P; }
            set { _implantNameMaxLengthP3P = value; }
        }

        [XmlElement]
        [Description("Channel name max length.")]
        [Category("2 - Properties")]
        public int ChannelNameMaxLength
        {
            get { return _channelNameMaxLength; }
            set { _channelNameMaxLength = value; }
        }

        [XmlElement]
        [Description("Receiver name max length.")]
        [Category("2 - Properties")]
        public int ReceiverNameMaxLength
        {
            get { return _receiverNameMaxLength; }
            set { _receiverNameMaxLength = value; }
        }

        /// <summary>
        /// Returns the live collection, so editors that add or remove items change this definition
        /// directly.
        /// </summary>
        [Description("Edit the collection")]
        [Category("EDems")]
        public SafeObservableCollection<EDemInfo> EDems { get { return _eDems; } }

        [Description("Edit the collection")]
        [Category("Receivers")]
        public SafeObservableCollection<ReceiverInfo> Receivers { get { return _receivers; } }

        [Description("Edit the collection")]
        [Category("Implants")]
        public SafeObservableCollection<ImplantInfo> Implants { get { return _implants; } }

        [Description("Edit the collection")]
        [Category("EDemSignalTypes")]
        public SafeObservableCollection<EDemSignalTypeInfo> EDemSignalTypes { get { return _eDemSignalTypes; } }

        [Description("Edit the collection")]
        [Category("EDemChannelTypes")]
        public SafeObservableCollection<EDemChannelTypeInfo> EDemChannelTypes { get { return _eDemChannelTypes; } }

        #endregion Browsable Editable Properties



        /// <summary>
        /// Shared by Validate and its helpers and read by Errors and ErrorListText. It holds only
        /// the results of the latest Validate call.
        /// </summary>
        [NonSerialized]
        readonly List<string> errorList = new List<string>();

        /// <summary>
        /// Validate all content.
        /// </summary>
        /// <returns>true if ok, false if error</returns>
        public bool Validate()
        {
            // Clearing first means each call reports only the current state; errors from an
            // earlier run are lost.
            errorList.Clear();
            // Any exception from the checks or from object-level validation is caught below and
            // recorded as an error, so Validate returns false rather than throwing.
            try
            {
                if ((_edemNameMaxLength < 5) || (_edemNameMaxLength > 50))
                {
                    errorList.Add("EdemNameMaxLength must be between 5 and 50 chars");
                }

                if ((_implantNameMaxLength < 5) || (_implantNameMaxLength > 50))
                {
                    errorList.Add("ImplantNameMaxLength must be between 5 and 50 chars");
                }

                if ((_channelNameMaxLength < 5) || (_channelNameMaxLength > 50))
                {
                    errorList.Add("ChannelNameMaxLength must be between 5 and 50 chars");
                }

                if ((_receiverNameMaxLength < 5) || (_receiverNameMaxLength > 50))
                {
                    errorList.Add("ReceiverNameMaxLength must be between 5 and 50 chars");
                }

                // EDems, receivers and implants must be unique on both IdentityProperty1 names;
                // signal types on both IdentityProperty2 names.
                ValidateCollection(_eDems, IdentityProperty1Model, IdentityProperty1Value);
                ValidateCollection(_receivers, IdentityProperty1Model, IdentityProperty1Value);
                ValidateCollection(_implants, IdentityProperty1Model, IdentityProperty1Value);
                ValidateCollection(_eDemSignalTypes, IdentityProperty2Model, IdentityProperty2Value);
                // Channel types are checked for uniqueness on IdentityProperty2Model only.
                ValidateCollection(_eDemChannelTypes, IdentityProperty2Model);
            }
            catch (Exception ex)
            {
                errorList.Add("Exception in Validate. " + ex);
            }
            // True only when no check above added a message.
            return errorList.Count == 0;
        }



        void ValidateCollection<ConfigClass>(SafeObservableCollection<ConfigClass> collection,
                                             string identityProperty1,
                                             string identityProperty2 = null)
            where ConfigClass : ConfigBase<ConfigClass>
        {
            // The count taken here is compared below against the number of distinct identity
            // values.
            int numObjects = collection.Count;

            // An empty collection gets this one error. The uniqueness checks below then see zero
            // values against zero objects and add nothing.
            if (numObjects == 0)
            {
                errorList.Add(string.Format("Missing '{0}'s", collection.CollectionName));
            }

            foreach (ConfigClass o in collection)
            {
                // Each object's own ValidateThisObject messages are prefixed with its runtime type
                // name, e.g. "EDemInfo: <message>".
                ValidateOneTypePerCollection(o.GetType().Name, o.ValidateThisObject());
            }

            // When the second identity name is omitted, only the first property is checked.
            string[] identityProperties = identityProperty2 != null
                                              ? new[] { identityProperty1, identityProperty2 }
                                              : new[] { identityProperty1 };
            foreach (string identityProperty in identityProperties)
            {
                // A fresh dictionary per property, keyed by the value's ToString(), so values with
                // the same text count as one.
                IDictionary<string, object> uniqueProps = new Dictionary<string, object>();
                foreach (object property in collection.Select(o => ReflectionUtil.GetPropertyValue(o, identityProperty)))
                {
                    // A null identity value adds its own error and is not counted, so it also
                    // causes the count mismatch below.
                    if (property == null)
                    {
                        errorList.Add(string.Format("{0} not specified", identityProperty));
                    }
                    else
                    {
                        // Indexer assignment rather than Add, so a duplicate value overwrites
                        // instead of throwing. For Model values 1, 1 and 2 the dictionary ends
                        // with 2 keys against 3 objects.
                        uniqueProps[property.ToString()] = property;
                    }
                }
                // Catches duplicates and nulls alike: any collection whose distinct non-null count
                // differs from its object count fails.
                if (uniqueProps.Count != numObjects)
                {
                    errorList.Add(string.Format("At least one {0} is missing a unique id, property {1}",
                                                collection.CollectionName, identityProperty));
                }
            }
        }

        /// <summary>
        /// Adds each message from one object's validation to errorList, prefixed with typeName.
        /// </summary>
        void ValidateOneTypePerCollection(string typeName, IEnumerable<string> errorStrings)
        {
            foreach (string s in errorStrings)
            {
                errorList.Add(string.Format("{0}: {1}", typeName, s));
            }
        }




        /// <summary>
        /// Returns the live errorList, so a later Validate call changes what an earlier caller
        /// sees.
        /// </summary>
        public IEnumerable<string> Errors()
        {
            return errorList;
        }

        /// <summary>
        /// Converts the errorList into a multiline string.
        /// </summary>
        /// <returns></returns>
        public string ErrorListText()
        {
            // Starts empty, so with no errors the result is an empty string.
            string result = string.Empty;

            foreach (string s in Errors())
            {
                // A newline goes only between entries, so the text has no leading or trailing
                // newline. Two errors give "a" + NewLine + "b".
                if (result.Length > 0)
                {
                    result += Environment.NewLine;
                }
                result += s;
            }
            return result;
        }

        /// <summary>
        /// Converts this object into an Xml-formatted string.
        /// </summary>
        /// <returns></returns>
        public String XmlString()
        {
            string result;
            using (MemoryStream stream = new MemoryStream())
            {
                // Writes the same XML that Save(Stream) produces. The reader below reads a copy of
                // those bytes as UTF-8, and a byte order mark, if present, can override that
                // encoding.
                Save(stream);

                // Get the text
                using (StreamReader reader = new StreamReader(new MemoryStream(stream.ToArray()), Encoding.UTF8, true))
                {
                    result = reader.ReadToEnd();
                }
            }
            return result;
        }
        
        


        /// <summary>
        /// Default location: the system root data folder joined with the database file name. Init
        /// uses it as the starting FilePath.
        /// </summary>
        public static string DefaultLoadFilespec()
        {
            return Path.Combine(SystemUtil.GetSystemRootDataFolder(), EDemProductDefinitionDatabase.DatabaseFilename);
        }

        /// <summary>
        /// Load the default definition file.
        /// </summary>
        /// <returns></returns>
        public static EDemProductDefinition Load()
        {
            return Load(DefaultLoadFilespec());
        }

        /// <summary>
        /// Load the specified definition file.
        /// </summary>
        /// <param name="filespec"></param>
        /// <returns></returns>
        public static EDemProductDefinition Load(string filespec)
        {
            // Deserialization goes through ObjectXmlSerializer in XML format; only members marked
            // for XML are read back.
            EDemProductDefinition def = ObjectXmlSerializer<EDemProductDefinition>.Load(filespec, SerializedFormat.Xml);

            // _filePath is NonSerialized, so it is set after loading; a later Save() then writes
            // back to this same file.
            def._filePath = filespec;

            // A file that fails validation is not returned; the exception text lists every error,
            // one per line.
            if (!def.Validate())
            {
                throw new DacssExceptionFail("The config file failed validation checks! :\n{0}", def.ErrorListText());
            }
            return def;
        }

        public static EDemProductDefinition Load(Stream stream)
        {
            // Unlike the filespec overload, this overload does not set _filePath, so Save() will
            // not target the stream's source.
            EDemProductDefinition def = ObjectXmlSerializer<EDemProductDefinition>.Load(stream, SerializedFormat.Xml);
            if (!def.Validate())
            {
                throw new DacssExceptionFail("The config file failed validation checks! :\n{0}", def.ErrorListText());
            }
            return def;
        }

        /// <summary>
        /// Writes to the current FilePath: the loaded file, the last path given to Save(string), or
        /// the default.
        /// </summary>
        public void Save()
        {
            Save(_filePath);
        }

        public void Save(string filespec)
        {
            // _filePath is updated only after the serializer returns, so if the write throws, the
            // old path is kept. Saving does not call Validate.
            ObjectXmlSerializer<EDemProductDefinition>.Save(this, filespec, SerializedFormat.Xml);
            _filePath = filespec;
        }

        /// <summary>
        /// Writes to the stream without changing FilePath.
        /// </summary>
        public void Save(Stream stream)
        {
            ObjectXmlSerializer<EDemProductDefinition>.Save(this, stream, SerializedFormat.Xml);
        }



        /// <summary>
        /// Returns the first EDem with the given model, or null when none matches, as FindEDem's
        /// null check shows.
        /// </summary>
        public EDemInfo FindEDemOrDefault(uint model)
        {
            return EDems.Find(o => o.Model == model);
        }

        /// <summary>
        /// Throwing variant for callers that need the model to exist; lookups that tolerate a
        /// missing model use FindEDemOrDefault.
        /// </summary>
        public EDemInfo FindEDem(uint model)
        {
            EDemInfo found = FindEDemOrDefault(model);

            if (found == null)
            {
                throw new DacssExceptionRequestedItemNotFound("model not found", model);
            }
            return found;
        }

        /// <summary>
        /// Returns the first match by model or null; the Get…ModelName helpers below turn null into
        /// "Unknown".
        /// </summary>
        public ReceiverInfo FindReceiverInfo(uint model)
        {
            return Receivers.FirstOrDefault(o => o.Model == model);
        }

        public ImplantInfo FindImplantInfo(uint model)
        {
            return Implants.FirstOrDefault(o => o.Model == model);
        }



        public string GetEDemModelName(uint model)
        {
            EDemInfo eDemInfo = FindEDemOrDefault(model);
            return eDemInfo != null ? eDemInfo.ModelName : "Unknown";
        }

        /// <summary>
        /// Any exception from the lookup is turned into an empty string, the same result as an
        /// unknown model.
        /// </summary>
        public string GetUserId(uint model)
        {
            EDemInfo eDemInfo;
            try
            {
                eDemInfo = FindEDemOrDefault(model);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return eDemInfo != null ? eDemInfo.UserId : string.Empty;
        }

        public string GetPassword(uint model)
        {
            EDemInfo eDemInfo = FindEDemOrDefault(model);
            return eDemInfo != null ? eDemInfo.Password : string.Empty;
        }

        public string GetImplantModelName(uint model)
        {
            ImplantInfo implantInfo = FindImplantInfo(model);
            return implantInfo != null ? implantInfo.ModelName : "Unknown";
        }

        /// <summary>
        /// Models are returned in collection order, including any duplicates that Validate would
        /// report.
        /// </summary>
        public IList<uint> GetEDemModels()
        {
            return EDems.Select(o => o.Model).ToList();
        }

        public string GetReceiverModelName(uint model)
        {
            ReceiverInfo rInfo = FindReceiverInfo(model);
            return rInfo != null ? rInfo.ModelName : "Unknown";
        }

        public IList<uint> GetReceiverModels()
        {
            return Receivers.Select(o => o.Model).ToList();
        }

        public IList<uint> GetImplantModels()
        {
            return Implants.Select(o => o.Model).ToList();
        }




        /// <summary>
        /// families is read into a list once, so it is enumerated once rather than once per signal
        /// type. An empty sequence gives an empty result, and the result keeps collection order.
        /// </summary>
        public IList<EDemSignalTypeInfo> SelectSignalTypesByFamily(IEnumerable<SignalFamily> families)
        {
            List<SignalFamily> famList = families.ToList();
            return _eDemSignalTypes.Where(o => famList.Any(f => f == o.Family)).ToList();
        }

        public EDemSignalTypeInfo GetSignalTypeByTypeId(Guid id)
        {
            return _eDemSignalTypes.FirstOrDefault(o => o.SignalTypeId == id);
        }

        public EDemSignalTypeInfo GetSignalTypeByDesc(string desc)
        {
            // First signal type whose Description contains desc, ignoring case in the current
            // culture; e.g. "temp" matches "Temperature".
            return _eDemSignalTypes.FirstOrDefault(o => o.Description.IndexOf(desc, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }


        public void ReplaceSignalTypes(IEnumerable<EDemSignalTypeInfo> signalTypeCollection)
        {
            // Clears before the null check, so passing null leaves the collection empty rather
            // than unchanged.
            _eDemSignalTypes.Clear();
            if (signalTypeCollection == null)
            {
                return;
            }
            foreach (EDemSignalTypeInfo type in signalTypeCollection)
            {
                _eDemSignalTypes.Add(type);
            }
        }




        /// <summary>
        /// Builds the default calibration values for a channel and copies them over
        /// configChannel.Calibrations.
        /// </summary>
        public static void InitializeChannelCalibrationsToDefault(ConfigChannel configChannel)
        {
            // A new float array is all zeros, so GetChannelCalibrations sees no non-zero values
            // and fills in the mapping defaults.
            float[] arrayCalValues = new float[configChannel.Calibrations.Length];
            // Five display slots only to satisfy the call; they are discarded when this method
            // returns.
            ConfigChannelCalsDisplay[] arrayCalsDisplay = ConfigChannelCalsDisplay.NewArray(5);
            GetChannelCalibrations(configChannel, arrayCalsDisplay, arrayCalValues); // only arrayCalValues will be copied into configChannel
            // Copies exactly Calibrations.Length values, since arrayCalValues was sized from that
            // array.
            Array.Copy(arrayCalValues, configChannel.Calibrations, arrayCalValues.Length);
        }


        /// <summary>
        /// Updates controls and their content with the current cals.
        /// </summary>
        public static void GetChannelCalibrations(ConfigChannel configChannel, ConfigChannelCalsDisplay[] cals, float[] calibrations, IList<ConfigChannelCalConstant> constants = null)
        {
            // 'constants' can be null.

            bool hasNonZeroValues = calibrations.Any(o => Math.Abs(o - 0) > float.Epsilon);
            // hasNonZeroValues is taken before any writes, so only the incoming values decide
            // whether defaults apply. The signal type comes from the shared Resource instance; an
            // unknown SigTypeId leaves only blank display slots.
            EDemSignalTypeInfo signalTypeInfo = EDemProductDefinitionResource.Resource.GetSignalTypeByTypeId(configChannel.SigTypeId);
            // Every slot is replaced with a new display object, so nothing from earlier calls
            // stays in cals.
            for (int i = 0; i < cals.Length; ++i)
            {
                cals[i] = new ConfigChannelCalsDisplay();
            }
            if (signalTypeInfo != null)
            {
                // index is the display slot being filled. Only CalValue advances it, so RefValue
                // or RefText entries label the slot that the next CalValue fills.
                int index = 0;
                foreach (EdemCalFloatsMappingInfo info in signalTypeInfo.CalFloatMappings)
                {
                    uint calFloatArrayIndex = info.ChannelCalFloatArrayIndex;
                    // Each mapping's target index is checked against the calibrations array before
                    // any write.
                    if (calFloatArrayIndex >= calibrations.Length)
                    {
                        throw new DacssExceptionOverflow("Index out of bounds");
                    }
                    switch (info.CalFloatType)
                    {
                        case EdemCalFloatsMappingInfo.CalFloatTypes.Constant:
                            // Constants always overwrite the stored value, even when the channel
                            // already holds non-zero values.
                            calibrations[calFloatArrayIndex] = info.Value;
                            if (constants != null)
                            {
                                constants.Add(new ConfigChannelCalConstant { CalIndex = calFloatArrayIndex, Value = info.Value });
                            }                            
                            break;

                        case EdemCalFloatsMappingInfo.CalFloatTypes.RefValue: // Convert Calibration Reference into an editable text field
                            if (index >= cals.Length)
                            {
                                throw new DacssExceptionOverflow("Index out of bounds");
                            }
                            // Defaults are written only when every incoming value was zero, so
                            // existing calibrations are kept.
                            if (!hasNonZeroValues)
                            {
                                calibrations[calFloatArrayIndex] = info.Value;
                            }
                            if (constants != null)
                            {
                                constants.Add(new ConfigChannelCalConstant { CalIndex = calFloatArrayIndex, Value = info.Value });
                            }
                            // The label shows the value now stored, either kept or just defaulted;
                            // e.g. a stored 2.5 gives "CR: 2.5".
                            cals[index].CalLabel = string.Format("CR: {0}", calibrations[calFloatArrayIndex]);
                            cals[index].CalRefIndex = calFloatArrayIndex;
                            cals[index].IsCalRefEditable = true;
                            break;

                        case EdemCalFloatsMappingInfo.CalFloatTypes.RefText: // Make this Calibration Reference a text field
                            if (index >= cals.Length)
                            {
                                throw new DacssExceptionOverflow("Index out of bounds");
                            }
                            // A fixed description label with no editable value, for the current
                            // slot.
                            cals[index].CalLabel = info.Description;
                            cals[index].IsCalRefEditable = false;
                            break;

                        // With mappings [RefValue at 2, CalValue at 3], slot 0 gets label "CR: x"
                        // and CalRefIndex 2, then is marked displayed with CalIndex 3, and index
                        // becomes 1.
                        case EdemCalFloatsMappingInfo.CalFloatTypes.CalValue:   // Convert Calibration value into an indexable text field
                            if (index >= cals.Length)
                            {
                                throw new DacssExceptionOverflow("Index out of bounds");
                            }
                            cals[index].IsCalDisplayed = true;
                            cals[index].CalHoverText = info.Description;
                            cals[index].ValidationParams = info.ValidationParams;
                            cals[index++].CalIndex = calFloatArrayIndex;
                            if (!hasNonZeroValues)
                            {
                                calibrations[calFloatArrayIndex] = info.Value;
                            }
                            break;
                    }
                }

                // Apply constant overrides, if any
                ConfigImplant implant = configChannel.Implant;
                // Without an implant, the channel-specific overrides cannot be found, so the
                // method returns after the signal-type defaults and logs a warning.
                if (implant == null)
                {
                    SystemLogger.Instance.LogWarning("ConfigChannel.Implant not set (Serial number not valid?)");
                    return;
                }
                // The channel entry is looked up by ChannelIndex under the implant's model in the
                // shared Resource definition.
                EDemChannelInfo channelInfo = EDemProductDefinitionResource.Resource.FindImplantInfo(implant.Model).Channels
                                                .FirstOrDefault(o => o.ChannelIndex == configChannel.ChannelIndex);
                if (channelInfo == null)
                {
                    throw new DacssExceptionRequestedItemNotFound(
                        string.Format("EDemProductDefinitionResource.Resource.ImplantInfo channelIndex {0} not found",
                                      configChannel.ChannelIndex));
                }
                // Only Constant overrides apply. They run after the signal-type pass, so they take
                // precedence over its values.
                foreach (EdemCalFloatsMappingInfo info in
                    channelInfo.CalFloatMappingOverrides.Where(o => o.CalFloatType == EdemCalFloatsMappingInfo.CalFloatTypes.Constant))
                {
                    // Set configChannel.Calibrations[] entries
                    calibrations[info.ChannelCalFloatArrayIndex] = info.Value;

                    // Set all constants[] entries
                    if (constants != null)
                    {
                        // An override updates any existing constant for the same index in place
                        // and adds a new one only if none exists, so each index appears once.
                        ConfigChannelCalConstant constant = constants.FirstOrDefault(o => o.CalIndex == info.ChannelCalFloatArrayIndex);
                        if (constant != null)
                        {
                            constant.Value = info.Value;
                        }
                        else
                        {
                            constants.Add(new ConfigChannelCalConstant { CalIndex = info.ChannelCalFloatArrayIndex, Value = info.Value });
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Verifies that the specified receiver and implant model numbers are compatible in terms of RF Type.
        /// </summary>
        /// <param name="implantModel">Implant model number</param>
        /// <param name="receiverModel">Receiver model number</param>
        /// <returns></returns>
        public bool RfTypeIsCompatible(uint implantModel, uint receiverModel)
        {
            // Uses the shared Resource definition, not this instance. An unknown receiver model is
            // never compatible.
            ReceiverInfo receiverInfo = EDemProductDefinitionResource.Resource.Receivers.FirstOrDefault(o => receiverModel == o.Model);
            if (receiverInfo == null)
            {
                return false;
            }
            // An RfType whose int value is -1 matches any implant, so the implant is not looked up
            // at all.
            if (-1 == (int)receiverInfo.RfType)
            {
                return true; // receiver is model-independent
            }
            // An unknown implant model is never compatible with a receiver that needs a specific
            // RfType.
            ImplantInfo implantInfo = EDemProductDefinitionResource.Resource.Implants.FirstOrDefault(o => implantModel == o.Model);
            if (implantInfo == null)
            {
                return false;
            }
            // Otherwise the two RfType values must be exactly equal.
            return implantInfo.RfType == receiverInfo.RfType;
        }
    }
}
