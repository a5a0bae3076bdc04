namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    using EVRALIX.Common;
    using EVRALIX.Common.SafeCollections;
    using EVRALIX.Common.Logging;


    /// <summary>
    /// ProductDefinition defines the configuration elements which identify and interpret configuration data from the CLCs and Implant.
    /// </summary>
    [Serializable]
    public class ProductDefinition: ConfigBase<ProductDefinition>
    {
        #region Fields

        /// <summary>
        /// The filespec this definition was loaded from or saved to.
        /// </summary>
        [NonSerialized] string _thisFileFilespec = null;

        /// <summary>
        /// The frequencies.
        /// </summary>
        SafeObservableCollection<FrequencyInfo> _frequencies;

        /// <summary>
        /// The clcs.
        /// </summary>
        SafeObservableCollection<ClcInfo> _clcs;

        /// <summary>
        /// The trxs.
        /// </summary>
        SafeObservableCollection<TrxInfo> _trxs;

        /// <summary>
        /// The implants.
        /// </summary>
        SafeObservableCollection<ImplantInfo> _implants;

        /// <summary>
        /// The implant templates.
        /// </summary>
        SafeObservableCollection<ConfigImplant> _implantTemplates;

        /// <summary>
        /// The name.
        /// </summary>
        string _name = "No Name";

        /// <summary>
        /// The description.
        /// </summary>
        string _description = "No Description";

        /// <summary>
        /// The version.
        /// </summary>
        string _version = "No Version";

        /// <summary>
        /// The clc name max length.
        /// </summary>
        int _clcNameMaxLength = 50;

        /// <summary>
        /// The implant name max length.
        /// </summary>
        int _implantNameMaxLength = 50;

        /// <summary>
        /// The channel name max length.
        /// </summary>
        int _channelNameMaxLength = 50;

        int _trxNameMaxLength = 50;

        [NonSerialized] 
        private readonly List<string> _validationErrors = new List<string>();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ProductDefinition class.
        /// </summary>
        public ProductDefinition()
        {
           Init();
        }

        private void Init()
        {
            // The default filespec is the system root data folder combined with the database file
            // name.
            _thisFileFilespec = DefaultLoadFilespec();

            // Every collection is created thread-safe, because the properties below hand the live
            // instances to callers.
            _frequencies = new SafeObservableCollection<FrequencyInfo>(isThreadSafe:true);
            _clcs = new SafeObservableCollection<ClcInfo>(isThreadSafe: true);
            _trxs = new SafeObservableCollection<TrxInfo>(isThreadSafe: true);
            _implants = new SafeObservableCollection<ImplantInfo>(isThreadSafe: true);
            _implantTemplates = new SafeObservableCollection<ConfigImplant>(isThreadSafe: true);

            CollectionInit(_frequencies);
            CollectionInit(_clcs);
            CollectionInit(_trxs);
            CollectionInit(_implants);
            CollectionInit(_implantTemplates);
        }

        public override object Clone()
        {
            ProductDefinition copy = (ProductDefinition) base.Clone();
            // Init gives the copy its own new empty collections, so the copy never shares list
            // instances with this object. The default filespec is also set on the copy by Init.
            copy.Init();

            // Each element is cloned before it is added, so editing an entry in the copy does not
            // change this definition.
            copy._frequencies.AddRange(CloneCollection(_frequencies));
            copy._clcs.AddRange(CloneCollection(_clcs));
            copy._trxs.AddRange(CloneCollection(_trxs));
            copy._implants.AddRange(CloneCollection(_implants));
            copy._implantTemplates.AddRange(CloneCollection(_implantTemplates));

            return copy;
        }
        #endregion Constructors

        #region Properties
        public string FilePath
        {
            get { return _thisFileFilespec; }
        }

        [Category("2 - Properties")]
        [Description("Name of this file.")]
        [XmlElement]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [Category("2 - Properties")]
        [Description("Description of this file.")]
        [XmlElement]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [Browsable(false)]
        [XmlElement]
        [Description("Version of this file - maintained automatically by the system")]
        [Category("2 - Properties")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        [Category("2 - Properties")]
        [Description("Clc name max length.")]
        [XmlElement]
        public int ClcNameMaxLength
        {
            get { return _clcNameMaxLength; }
            set { _clcNameMaxLength = value; }
        }

        [Category("2 - Properties")]
        [Description("Implant name max length.")]
        [XmlElement]
        public int ImplantNameMaxLength
        {
            get { return _implantNameMaxLength; }
            set { _implantNameMaxLength = value; }
        }

        [Category("2 - Properties")]
        [Description("Channel name max length.")]
        [XmlElement]
        public int ChannelNameMaxLength
        {
            get { return _channelNameMaxLength; }
            set { _channelNameMaxLength = value; }
        }

        [Category("2 - Properties")]
        [Description("TRX name max length.")]
        [XmlElement]
        public int TrxNameMaxLength
        {
            get { return _trxNameMaxLength; }
            set { _trxNameMaxLength = value; }
        }

        /// <summary>
        /// Gets the collection of frequencies.
        /// </summary>
        [Category("Frequencies")]
        [Description("Edit the collection")]
        public SafeObservableCollection<FrequencyInfo> Frequencies
        {
            get { return _frequencies; }
        }

        /// <summary>
        /// Gets the collection of clc module definitions.
        /// </summary>
        [Category("CLCs")]
        [Description("Edit the collection")]
        public SafeObservableCollection<ClcInfo> Clcs
        {
            get { return _clcs; }
        }

        /// <summary>
        /// Gets the collection of trx module definitions.
        /// </summary>
        [Category("TRXs")]
        [Description("Edit the collection")]
        public SafeObservableCollection<TrxInfo> Trxs
        {
            get { return _trxs; }
        }

        /// <summary>
        /// Gets the collection of implant module definitions.
        /// </summary>
        [Category("Implants")]
        [Description("Edit the collection")]
        public SafeObservableCollection<ImplantInfo> Implants
        {
            get { return _implants; }
        }

        /// <summary>
        /// Gets the collection of implant configuration templates.
        /// </summary>
        [Category("Implants")]
        [Description("Edit the template collection")]
        public SafeObservableCollection<ConfigImplant> ImplantTemplates
        {
            get { return _implantTemplates; }
        }

        #endregion Properties

        #region Methods

        public IEnumerable<string> Errors()
        {
            return _validationErrors;
        }

        public bool Validate()
        {
            // Validate clears the error list on each call. Errors() returns that same live list,
            // so a caller sees it change after later validations.
            _validationErrors.Clear();

            // IsValid.
            return (_validationErrors.Count == 0);
        }

        public string XmlString()
        {
            string rc;
            // Convert the object to a string using memory stream.
            using (var stream = new MemoryStream())
            {
                Save(stream);
                // Decodes the bytes as ASCII, so any non-ASCII byte in the saved XML becomes '?'
                // in the returned string.
                rc = Encoding.ASCII.GetString(stream.ToArray());
            }
            return rc;
        }

        #endregion Methods

        #region Singleton Class
        
        /// <summary>
        /// Gets the default filespec of the configuration file.
        /// </summary>
        /// <returns>The default filespec.</returns>
        public static string DefaultLoadFilespec()
        {
            return Path.Combine(SystemUtil.GetSystemRootDataFolder(), ProductDefinitionDatabase.DatabaseFilename);
        }


        public static ProductDefinition Load()
        {
            return Load(DefaultLoadFilespec());
        }

        /// <summary>
        /// Load the configuration from the specified filespec.
        /// </summary>
        /// <param name="filespec"></param>
        /// <returns></returns>
        public static ProductDefinition Load(string filespec)
        {
            // The file path is recorded only after the load succeeds. If the serializer throws, no
            // object is returned.
            ProductDefinition rc = ObjectXmlSerializer<ProductDefinition>.Load(filespec, SerializedFormat.Document);

            // Update the file path after loading.
            rc._thisFileFilespec = filespec;

            return rc;
        }

        /// <summary>
        /// Load the object from the given stream.
        /// This is used primarily when the configuration is uploaded.
        /// </summary>
        /// <param name="stream">The stream to load from.</param>
        /// <returns>The loaded object.</returns>
        public static ProductDefinition Load(Stream stream)
        {
            // A definition loaded from a stream keeps the default filespec that Init set, so a
            // later Save() writes to the default location.
            return ObjectXmlSerializer<ProductDefinition>.Load(stream, SerializedFormat.Document);
        }

        /// <summary>
        /// Save the configuration in the current filespec.
        /// </summary>
        public void Save()
        {
            // Writes to the path of the last load or save, or to the default filespec when neither
            // has happened.
            Save(_thisFileFilespec);
        }

        /// <summary>
        /// Save the configuration in the given filespec.
        /// </summary>
        public void Save(string filespec)
        {
            // The stored path changes only after the save returns, so a failed save leaves the
            // previous path in place.
            ObjectXmlSerializer<ProductDefinition>.Save(this, filespec, SerializedFormat.Document);
            // Update the file path after saving.
            _thisFileFilespec = filespec;
        }

        /// <summary>
        /// Save the contents to the given stream.
        /// This is used primarily to download the configuration.
        /// </summary>
        /// <param name="stream">The stream to save to.</param>
        public void Save(Stream stream)
        {
            ObjectXmlSerializer<ProductDefinition>.Save(this, stream, SerializedFormat.Document);
        }

        #endregion // Singleton Class


        #region Module Definitions
        const string NameOfUnknownClc = "Unknown Clc";

        #region ClcDefs
        /// <summary>
        /// Returns null for an unknown model. FindClc throws in that case instead.
        /// </summary>
        public ClcInfo FindClcOrDefault(uint model)
        {
            return Clcs.FirstOrDefault(c => c.Model == model);
        }

        public ClcInfo FindClc(uint model)
        {
            var clc = Clcs.FirstOrDefault(c => c.Model == model);
            if (clc == null) throw new DacssExceptionRequestedItemNotFound("Missing clinic control module product definition for: ", model);
            return clc;
        }
        #endregion ClcDefs

        #region TrxDefs
        public TrxInfo FindTrx(uint model)
        {
            // Returns the first TRX with this model, or null if there is none.
            return Trxs.FirstOrDefault(c => c.Model == model);
        }
        #endregion TrxDefs

        #region ImplantDefs

        public ImplantInfo FindImplantInfo(uint model)
        {
            // Returns the first implant with this model, or null if there is none.
            return Implants.FirstOrDefault(c => c.Model == model);
        }

        public string GetClcModelName(uint model)
        {
            // FindClc throws for an unknown model and never returns null, so the fallback name
            // below is not reached through this call.
            ClcInfo clcInfo = FindClc(model);
            if (clcInfo != null)
            {
                return clcInfo.ModelName;
            }
            // No matching module found.

            return NameOfUnknownClc;
        }

        public string GetUserId(uint model)
        {
            ClcInfo clcInfo;
            try
            {
                // FindClc throws when the model is not found. Catching the exception here makes an
                // unknown model return an empty string instead of throwing.
                clcInfo = FindClc(model);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            if (clcInfo != null)
            {
                return clcInfo.UserId;
            }
            // No matching module found.

            return string.Empty;
        }

        public string GetPassword(uint model)
        {
            // An unknown model throws from FindClc here. Unlike GetUserId, this method does not
            // turn the failure into an empty result.
            ClcInfo clcInfo = FindClc(model);
            if (clcInfo != null)
            {
                return clcInfo.Password;
            }
            // No matching module found.

            return "";
        }


        public string GetImplantModelName(uint model)
        {
            ImplantInfo implantInfo = FindImplantInfo(model);
            if (implantInfo != null)
            {
                return implantInfo.ModelName;
            }
            // No matching module found.

            return NameOfUnknownClc;
        }

        public ConfigImplant FindImplantTemplate(uint model)
        {
            // Returns the first template with this model, or null if there is none.
            return ImplantTemplates.FirstOrDefault(c => c.Model == model);
        }

        public static ConfigSoftChannel FindSoftChannelTemplate(SoftChannelSources chanId)
        {
            ConfigSoftChannel firstChannel = null;
            // Always reads the template with model 0 from the shared resource instance, not from
            // this object. This is why the method can be static. It returns null when that
            // template or a matching soft channel is absent.
            ConfigImplant implantTemplate = ProductDefinitionResource.Resource.FindImplantTemplate(0);
            if (implantTemplate != null)
            {
                firstChannel = implantTemplate.SoftChannels.FirstOrDefault(c => c.SoftChannelSource == chanId);
            }

            return firstChannel;
        }
        #endregion ImplantDefs

        #region Module Model List

        public IList<uint> GetClcModels()
        {
            // The list is built fresh on each call and keeps collection order, including any
            // duplicate models.
            return Clcs.Select(cm => cm.Model).ToList();
        }
        public IList<uint> GetTrxModels()
        {
            return Trxs.Select(cm => cm.Model).ToList();
        }
        public IList<uint> GetImplantModels()
        {
            return Implants.Select(im => im.Model).ToList();
        }
        #endregion
        #endregion // Module Definitions

        #region Signal Type Info


        /// <summary>
        /// Links every channel of every implant template to its signal type definition and derives
        /// the user sample rate from it. Running it again simply recomputes the same values.
        /// </summary>
        public void UpdateWithSignalTypesInfo()
        {
            // For each implant define the signal characteristics of the channels.
            // The descriptions should match the channels but may be in different order.
            foreach (ConfigImplant implant in ImplantTemplates)
            {
                // Process regular channels.
                foreach (var chan in implant.Channels)
                {
                    // Find the signal and make the relationship.
                    bool foundSignal = false;
                    // Channels and signal types are matched by SignalTypeId, not by position, so
                    // the two lists may be in any order. The first signal type with a matching id
                    // wins.
                    foreach (var signalType in SignalTypeDefinitionResource.Resource.SignalTypeCollection)
                    {
                        if (chan.SignalTypeId == signalType.SignalTypeId)
                        {
                            // A zero sample rate is skipped, and in that case the channel keeps
                            // its existing SampRateUser value.
                            if (signalType.SampleRate != 0)
                            {
                                // Both values are in Hz, so the signal's rate is taken as it is.
                                chan.SampRateUser = (short)signalType.SampleRate;
                            }
                            foundSignal = true;
                            break;
                        }
                    }
                    if (!foundSignal)
                    {
                        // A channel with no matching signal type is logged and left unchanged, and
                        // processing goes on with the next channel.
                        SystemLogger.Instance.LogError("No corresponding signal found for channel with description: ", chan.SignalTypeId);
                    }
                }
                // Process soft channels.
                foreach (var chan in implant.SoftChannels)
                {
                    // Find the signal.
                    bool foundSignal = false;
                    // Soft channels are only checked for a matching signal type. Nothing on them
                    // is assigned.
                    foreach (var signalType in SignalTypeDefinitionResource.Resource.SignalTypeCollection)
                    {
                        if (chan.SignalTypeId == signalType.SignalTypeId)
                        {
                            foundSignal = true;
                            break;
                        }
                    }
                    if (!foundSignal)
                    {
                        SystemLogger.Instance.LogError("No corresponding signal found for channel with description: ", chan.SignalTypeId);
                    }
                }
            }
        }
        #endregion

        public FrequencyInfo FreqToObj(string value)
        {
            FrequencyInfo rc = FrequencyInfo.UnknownFrequency;
            // Null, blank, or longer than five characters returns the unknown frequency without
            // searching the collection.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 5)
            {
                return rc;
            }

            // Matches on Description by exact, case-sensitive comparison. If nothing matches, the
            // unknown frequency is returned rather than null.
            return Frequencies.FirstOrDefault(f => f.Description == value) ?? rc;
        }
    }
}
