using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;

using System.IO;
using System.Reflection;

using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Contains all configuration information for a Edem system.
    /// </summary>
    [Serializable]
    public class EdemConfigBag : ConfigBase<EdemConfigBag>, ZALSAVIO.Common.Framework.Configuration.IConfigBag
	{
        private const string _DefaultFilename = @"EdemConfigBag.xml";
        private const string _UpgradeResourceFormat = @"EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef.configbag_version_{0}_to_{1}.xslt";

        // When this object's (or derivative) content is sealed by publication or other schema changing activity,
        // this version must be incremented.
        public const uint ConfigBagCodeVersion = 2;
        [NonSerialized]
        private string _filespec;

        [NonSerialized]
        private readonly List<string> _errors = new List<string>();
        [NonSerialized]
        private readonly List<string> _warnings = new List<string>();

        public static readonly List<Int16> SampleRates = new List<Int16> { 1, 10, 50, 100, 500, 1000, 2000, 4000 };

        #region Serialized Properties
        private SafeObservableCollection<ConfigEdem> _edems;

        private UInt32 _version = ConfigBagCodeVersion;

        [XmlAttribute]
        public UInt32 Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }
        #endregion

        #region Constructors

        public EdemConfigBag()
        {
            _Initialize();
        }

        void _Initialize()
        {
            _filespec = DefaultFilespec();

            _edems = new SafeObservableCollection<ConfigEdem>(requireThreadSafety: true);
            CollectionInit(_edems);
        }
        #endregion

        #region Clones, Loading, and Saving
        /// <summary>
        /// Defines normal "shallow" copy. Use CloneMe for deep copy 
        /// (A new Bag object with new collections, with all objects in collections cloned.)
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            EdemConfigBag o = (EdemConfigBag)base.Clone();
            o._Initialize();                                    // Create new event list object and collection views

            o._edems.AddRange(CloneCollection(_edems));         // Add clones of these objects to the new collection.

            return o;
        }

        public EdemConfigBag CloneMe()
        {
            EdemConfigBag result;

            using (MemoryStream ms = new MemoryStream())
            {

                Save(ms);
                ms.Position = 0;
                result = Load(ms);
            }

            return result;
        }

        /// <summary>
        /// True when both bags save to the same XML (Configure tells from this whether the editor changed anything).
        /// </summary>
        public bool IsIdentical(EdemConfigBag rhs)
        {
            if (rhs == null)
            {
                return false;
            }

            var mine = new MemoryStream();
            var theirs = new MemoryStream();
            Save(mine);
            rhs.Save(theirs);
            return mine.ToArray().SequenceEqual(theirs.ToArray());
        }

        /// <summary>
        /// Defines the Bag configuration storage in the Windows C:\ProgramData\EVRALIX\SystemConfiguration\resources\AIGBA3100\configs directory.
        /// </summary>
        /// <returns></returns>
        public static string DefaultFilespec()
        {
            return SystemUtil.GetSystemDataFilespec(@"resources"
                                                         #if X86
                                                             + @"\AIGBA3100"
                                                         #endif
                                                         + @"\configs" + @"\" + _DefaultFilename);
        }
        public bool Validate()
        {
            return _Validate();
        }

        public bool ConfigValidate()
        {
            return _Validate();
        }
        #region Error and Warning list generation
        bool _Validate()
        {
            _errors.Clear();
            _warnings.Clear();

            foreach (ConfigEdem edem in Edems)
            {
                _ValidationStore($"EDEM '{edem.Name}'", edem.ValidateThisObject());

                if (String.IsNullOrWhiteSpace(edem.Name))
                {
                    edem.Name = edem.DefaultName();
                }

                if (edem.Bag != this)
                    _errors.Add(String.Format(@"EDEM '{0}' : Bag is not the correct config bag.", edem.Name));

                if (edem.IsIgnored)
                {
                    _warnings.Add(String.Format(@"EDEM '{0}' : was not probed and therefore ignored.", edem.Name));
                }
                else
                {
                    if (edem.Implants != null)
                    {
                        if (edem.Implants.Count == 0)
                        {
                            _warnings.Add(String.Format(@"EDEM '{0}' : has no active implants.", edem.Name));
                        }

                        foreach (ConfigImplant implant in edem.Implants)
                        {
                            if (!implant.IsIgnored)
                            {
                                _ValidationStore($@"Implant '{implant.ModelSerialNameString}'", implant.ValidateThisObject());

                                if (implant.Edem != edem)
                                    _errors.Add(String.Format(@"Implant '{0}' : Not contained in EDEM.", implant.ModelSerialNameString));

                                ImplantInfo info = EDemProductDefinitionResource.Resource.FindImplantInfo(implant.Model);

                                if (info != null)
                                {
                                    if (implant.Channels != null)
                                    {
                                        if (implant.Channels == null || implant.Channels.Count == 0)
                                        {
                                            _errors.Add(String.Format(@"Implant '{0}' : Has no channels.", implant.ModelSerialNameString));
                                        }
                                        else
                                        {
                                            ConfigChannel anyChannel = implant.Channels.FirstOrDefault(c => c.EnableChannel);

                                            if ((!SystemIntraClassMessaging.Instance.IsP3PSystem) && (anyChannel == null))
                                            {
                                                _errors.Add(String.Format(@"Implant '{0}' : Has no enabled channels.", implant.ModelSerialNameString));
                                            }

                                            if (info.Channels.Count == implant.Channels.Count)
                                            {
                                                // Find max sample rate 
                                                short maxSampleRate = 0;
                                                foreach (ConfigChannel ch in implant.Channels)
                                                {
                                                    if (ch.SampRateUser > maxSampleRate)
                                                        maxSampleRate = ch.SampRateUser;
                                                }

                                                for (int chIndex = 0; chIndex < info.Channels.Count; chIndex++)
                                                {
                                                    ConfigChannel theChannel = implant.Channels[chIndex];

                                                    if (theChannel.EnableChannel)
                                                    {
                                                        if ((maxSampleRate % theChannel.SampRateUser) != 0)
                                                            _errors.Add(String.Format(@"Implant '{0}' : Channel {1} rate is not an integer multiple.",
                                                                                          implant.ModelSerialNameString, theChannel));

                                                        _ValidationStore(
                                                               String.Format(
                                                                   "Implant '{0}' : Channel {1} - ",
                                                                   implant.ModelSerialNameString, theChannel.ChannelIndex),
                                                               theChannel.ValidateThisObject());

                                                        if (theChannel.Implant != implant)
                                                            _errors.Add(
                                                                String.Format(
                                                                    @"Implant '{0}' : Channel {1} in wrong implant.",
                                                                    implant.ModelSerialNameString,
                                                                    theChannel.ChannelIndex));

                                                        if (theChannel.ChannelIndex != chIndex + 1) // this requires first to be channel 1
                                                            _errors.Add(
                                                                String.Format(
                                                                    @"Implant '{0}' : Channel {1} has invalid Channel descriptor.",
                                                                    implant.ModelSerialNameString,
                                                                    theChannel.ChannelIndex));

                                                        // Get cal values and texts
                                                        ConfigChannelCalsDisplay[] display =
                                                            ConfigChannelCalsDisplay.NewArray(5);
                                                        float[] calValues = new float[10];
                                                        List<ConfigChannelCalConstant> calConstants =
                                                            new List<ConfigChannelCalConstant>();
                                                        EDemProductDefinition.GetChannelCalibrations(theChannel, display,
                                                                                                     calValues, calConstants);

                                                        int calIndex = 1;
                                                        int calsDisplayed = 0, calsValidated = 0;
                                                        foreach (ConfigChannelCalsDisplay cal in display)
                                                        {
                                                            if (cal.IsCalDisplayed)
                                                            {
                                                                calsDisplayed++;

                                                                if (Math.Abs(calValues[cal.CalIndex] -
                                                                             theChannel.Calibrations[cal.CalIndex]) >
                                                                    float.Epsilon)
                                                                {
                                                                    if (
                                                                        cal.HasValidationParam(
                                                                            ConfigChannelCalsDisplay
                                                                                .ValidationRangeNegPosParam))
                                                                    {
                                                                        calsValidated++;
                                                                    }
                                                                    else
                                                                    {
                                                                        _warnings.Add(
                                                                            String.Format(
                                                                                @"Implant '{0}' : Channel {1} has modified cal #{2}.",
                                                                                implant.ModelSerialNameString,
                                                                                theChannel.ChannelIndex,
                                                                                calIndex));
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    calsValidated++;
                                                                }
                                                            }

                                                            calIndex++;
                                                        }

                                                        if ((calsDisplayed > 0) && (calsValidated == 0))
                                                            _errors.Add(
                                                                String.Format(
                                                                    "Implant '{0}' : Channel {1} has 0 validated calibrations; is it correct (?).",
                                                                    implant.ModelSerialNameString,
                                                                    theChannel.ChannelIndex));

                                                        // Check for errant data this.
                                                        foreach (ConfigChannelCalConstant calC in calConstants)
                                                        {
                                                            if (
                                                                Math.Abs(
                                                                    theChannel.Calibrations[calC.CalIndex] - calC.Value) >
                                                                float.Epsilon)
                                                                _warnings.Add(
                                                                    String.Format(
                                                                        "Implant '{0}' : Channel {1} has non-default, non-displayed cal value {2} - value = {3}.",
                                                                        implant.ModelSerialNameString,
                                                                        theChannel.ChannelIndex, calC.Value,
                                                                        theChannel.Calibrations[calC.CalIndex]));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                if (implant.Rxs != null)
                                {
                                    if (implant.Rxs.Count == 0)
                                        _errors.Add(String.Format(@"Implant '{0}' : Has no RXs.", implant.ModelSerialNameString));

                                    foreach (ConfigRx rx in implant.Rxs)
                                    {
                                        _ValidationStore(@"RX '" + rx.DefaultName() + @"' - ", rx.ValidateThisObject());

                                        if (rx.Implant != implant)
                                            _errors.Add(@"RX '" + rx.DefaultName() + @"' is in the wrong implant.");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return _errors.Count == 0;
        }

        private void _ValidationStore(string description, IEnumerable<string> errors)
        {
            foreach (string error in errors)
            {
                _errors.Add($"{description} {error}");
            }
        }

        public IEnumerable<string> Errors()
        {
            return _errors;
        }
        public string ErrorListText()
        {
            return ErrorListText(Errors());
        }
        public static string ErrorListText(IEnumerable<string> errors)
        {
            string result = String.Empty;
            foreach (string error in errors)
            {
                if (result.Length > 0)
                    result += BagExtensions.ErrorListNN;
                result += error;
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
            string result = String.Empty;
            foreach (string warning in Warnings())
            {
                if (result.Length > 0)
                    result += BagExtensions.ErrorListNN;
                result += warning;
            }

            return result;
        }

        public string ErrorsAndWarningsListText()
        {
            string result = this.ErrorListText();

            if (HasWarnings)
            {
                if (result.Length > 0)
                    result += BagExtensions.ErrorListNN;

                result += BagExtensions.WarningListType +  BagExtensions.ErrorListNN;
                result += WarningListText();
            }
            return result;
        }
        #endregion
        #region Loading and Upgrading
        /// <summary>
        /// Retrieves the configuration bag's version info without destroying the stream position.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static uint GetVersion(Stream stream)
        {
            uint result;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(stream);

                XmlNode node = doc.SelectSingleNode(@"/EdemConfigBag/@Version");

                if (node != null)
                {
                    if (!UInt32.TryParse(node.Value, out result))
                        throw new DacssExceptionInvalidCondition(@"The configuration file is corrupt. It must be replaced.");
                }
                else
                    throw new DacssExceptionInvalidCondition(@"The configuration file is corrupt or is not a configuration of " + EdemConstants.ZalsavioName);
            }
            catch (XmlException xx)
            {
                SystemLogger.Instance.LogError(@"Failed to load EDEM Bag from stream");
                SystemLogger.Instance.LogError(xx);
                throw new DacssExceptionInvalidCondition(@"The configuration file is corrupt. It must be replaced.");
            }
            catch (XPathException xx)
            {
                SystemLogger.Instance.LogError(@"Failed to select node in EDEM Bag");
                SystemLogger.Instance.LogError(xx);
                throw new DacssExceptionInvalidCondition(@"The configuration file is corrupt. It must be replaced.");
            }
            finally
            {
                stream.Position = 0;
            }

            return result;
        }

        /// <summary>
        /// Converts the configuration currently in oldConfiguration to the current version.
        /// 
        /// Note: implementation is strictly based on using translations acresss single versions. No bypassing used.
        /// </summary>
        /// <param name="oldConfiguration">The configuration stream with the old information</param>
        /// <param name="oldVersion">The version of the given stream</param>
        /// <returns>The new upgraded version of the configuration</returns>
        public static Stream UpgradeConfigBagVersion(Stream oldConfiguration, uint oldVersion)
        {
            MemoryStream result = new MemoryStream();

            MemoryStream oldStream = new MemoryStream();
            oldConfiguration.Position = 0;
            oldConfiguration.CopyTo(oldStream);

            try
            {
                string resourceString = String.Format(_UpgradeResourceFormat, oldVersion, ConfigBagCodeVersion);
                Stream xsltStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceString);
                if (xsltStream == null)
                    throw new DacssExceptionUpgradeError(string.Format($"Error finding configuration update file {resourceString} for assembly {System.Reflection.Assembly.GetExecutingAssembly().GetName()}."));

                using (XmlReader xslReader = XmlReader.Create(xsltStream))
                {
                    XslCompiledTransform transform = new XslCompiledTransform();
                    transform.Load(xslReader);

                    using (XmlWriter writer = XmlWriter.Create(result))
                    {
                        oldStream.Seek(0, SeekOrigin.Begin);
                        var xmlReader = new XmlTextReader(oldStream);
                        xmlReader.XmlResolver = null;
                        transform.Transform(xmlReader, writer);
                        xmlReader.Close();
                    }
                }
            }
            catch (DacssExceptionResourceNotFound)
            {
                throw;
            }
            catch (Exception exc)
            {
                string error = $"Error while loading eDEM configuration file from version {oldVersion} to {ConfigBagCodeVersion}.";
                SystemLogger.Instance.LogFatal(error);
                SystemLogger.Instance.LogFatal(exc);

                throw new DacssExceptionUpgradeError(error);
            }

            result.Position = 0;
            return result;
        }
        #endregion
        /// <summary>
        /// Loads a new instance from the given file.
        /// </summary>
        /// <param name="filespec"></param>
        /// <returns></returns>
        public ZALSAVIO.Common.Framework.Configuration.IConfigBag LoadNew(string filespec)
        {
            return Load(filespec);
        }
        public static EdemConfigBag Load(string filespec)
        {
            EdemConfigBag result;

            using (FileStream fs = new FileStream(filespec, FileMode.Open, FileAccess.Read))
            {
                result = Load(fs);
            }

            result._filespec = filespec;

            return result;
        }

        public static EdemConfigBag Load(Stream configuration)
        {
            uint version = GetVersion(configuration);
            if (version != EdemConfigBag.ConfigBagCodeVersion)
            {
                throw new DacssExceptionUpgradeError(@"Config Bag version was not current. Upgrade of file in streams in memory is not supported " +
                    @"in this version of the EDEM EVRALIX object. Client implementor must handle externally."
                    , new object[] { version });
            }

            EdemConfigBag mBag = ObjectXmlSerializer<EdemConfigBag>.Load(configuration, SerializedFormat.Document);

            mBag.Validate();

            return mBag;
        }


        public void SaveTimestampted()
        {
            string filespec = SystemUtil.GetSystemDataFilespec(string.Format(@"resources\EdemConfigBag_{0}.xml", DateTime.Now.ToString(@"yyyy-MM-dd_HH_mm_ss", System.Globalization.CultureInfo.InvariantCulture)));
            Save(filespec);
        }
        public void Save()
        {
            Save(_filespec);
        }
        public void Save(string filespec)
        {
            this.Validate();

            ObjectXmlSerializer<EdemConfigBag>.Save(this, filespec, SerializedFormat.Document);
        }

        public void Save(Stream stream)
        {
            this.Validate();

            ObjectXmlSerializer<EdemConfigBag>.Save(this, stream, SerializedFormat.Document);
        }
        #endregion

        [Description("Edit the collection")]
        [Category("Edems")]
        public SafeObservableCollection<ConfigEdem> Edems
        {
            get { return _edems; }
            set { SetNotifiableField(ref _edems, value); }
        }

        #region Configuration Object queries
        public IEnumerable<ConfigRx> EnumerateRxs()
        {
            var rxsForAnyImplant = from implant in EnumerateImplants()
                                   from rx in implant.Rxs
                                   select new { implant, rx };

            return from a in rxsForAnyImplant
                   let parent = a.rx.Parent = a.implant
                   select a.rx;
        }
        public IEnumerable<ConfigEdem> EnumerateEdems()
        {
            return from edem in Edems
                   let parent = edem.Parent = this
                   select edem;
        }
        public IEnumerable<ConfigImplant> EnumerateImplants()
        {
            var implantsForAnyEdem = from edem in EnumerateEdems()
                                     from implant in edem.Implants
                                     select new { edem, implant };

            return from a in implantsForAnyEdem
                   let parent = a.implant.Parent = a.edem
                   select a.implant;
        }

        public IEnumerable<ConfigChannel> EnumerateChannels()
        {
            var channelsForAnyImplant = from implant in EnumerateImplants()
                                        from ch in implant.Channels
                                        select new { implant, channel = ch };

            return from a in channelsForAnyImplant
                   let parent = a.channel.Parent = a.implant
                   select a.channel;
        }
        public ConfigImplant FindImplant(UInt32 model, UInt32 serial)
        {
            return EnumerateImplants().FirstOrDefault(sr => sr.Model == model && sr.Serial == serial);
        }

        public ConfigRx FindRx(UInt32 model, UInt32 serial)
        {
            return EnumerateRxs().FirstOrDefault(sr => sr.Model == model && sr.Serial == serial);
        }

        public IList<ConfigRx> GetRxs()
        {
            return EnumerateRxs().ToList();
        }

        public ConfigEdem GetEdemFromImplantSn(UInt32 implantModel, UInt32 implantSn)
        {
            var implant = FindImplant(implantModel, implantSn);
            if (implant == null)
                return null;

            return implant.Edem;
        }

        public IList<UInt32> GetEdemSerials()
        {
            return Edems.Select(ec => ec.Serial).ToList();
        }

        public int GetTotalImplants()
        {
            return EnumerateImplants().Count();
        }

        public ConfigEdem FindEdem(UInt32 serial)
        {
            return Edems.Find(sr => sr.Serial == serial);   
        }

        public bool ContainsEdem(UInt32 serial)
        {
            return FindEdem(serial) != null;
        }

        public void RemoveInactiveImplants()
        {
            foreach (ConfigEdem edem in Edems)
            {
                edem.RemoveInactiveImplants();
            }
        }
        #endregion
    }
}
