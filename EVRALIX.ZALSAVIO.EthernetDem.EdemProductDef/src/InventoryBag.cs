namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.Xsl;
    using EVRALIX.Common;
    using EVRALIX.Common.SafeCollections;
    using EVRALIX.Common.Logging;
    using System.Globalization;

    /// <summary>
    /// Holds the implant list and its load, upgrade, validate, save and merge steps. Error and
    /// warning lists are rebuilt by every Validate call, so they reflect only the most recent
    /// check.
    /// </summary>
    public class InventoryBag : ConfigBase<InventoryBag>
    {
        private const string DefaultInventoryBagFilename = "InventoryBag.xml";

        /// <summary>
        /// Version to use in the upgrader scripts to determine which to apply
        /// </summary>
        public const UInt32 InventoryBagCodeVersion = 2;

        SafeObservableCollection<ConfigImplant> _implants;

        /// <summary>
        /// Stores the original filespec from the loaded file in case it is saved cleaned
        /// </summary>
        [NonSerialized]
        private String _loadedConfigFilespec;

        /// <summary>
        /// Resource name of an upgrade script, filled with the old file version and
        /// InventoryBagCodeVersion. A file at version 1 needs the resource ending in
        /// "configbag_version_1_to_2.xslt".
        /// </summary>
        const string _configBagLoadScriptFilespecFormat = "EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef.configbag_version_{0}_to_{1}.xslt";

        [NonSerialized]
        readonly List<string> _editableErrorList = new List<string>();
        [NonSerialized]
        readonly List<string> _editableWarningList = new List<string>();


        public InventoryBag()
        {
            CommonInit();
        }

        public SafeObservableCollection<ConfigImplant> Implants
        {
            get { return _implants; }
            private set { _implants = value; }
        }

        /// <summary>
        /// Starts at the code version so a new bag serializes with the current schema number and
        /// loads back without an upgrade.
        /// </summary>
        UInt32 _version = InventoryBagCodeVersion;

        /// <summary>
        /// Version attribute of the file schema.  This should correspond with the constant InventoryBagCodeVersion.
        /// </summary>
        [XmlAttribute]
        public UInt32 Version
        {
            get { return _version; }
            set { _version = value; }
        }

        private void CommonInit()
        {
            // Save() with no path writes here unless Load(string) later replaces it with the path
            // actually read.
            _loadedConfigFilespec = DefaultInventoryBagFilespec();

            Implants = new SafeObservableCollection<ConfigImplant>(true);
            CollectionInit(Implants);
        }

        public override object Clone()
        {
            InventoryBag clone = (InventoryBag)base.Clone();
            // CommonInit gives the clone its own collection and default filespec. Without it the
            // clone would share the source's implant collection, and AddRange would add into the
            // original.
            clone.CommonInit();
            clone.Implants.AddRange(CloneCollection(Implants));
            return clone;
        }

        /// <summary>
        /// Deep copy made by serializing to memory and loading back, so it also runs GetVersion and
        /// Validate. The save is uncleaned, so receivers and zero-serial implants are kept.
        /// </summary>
        public InventoryBag CloneMe()
        {
            InventoryBag clone;

            using( MemoryStream memstrm = new MemoryStream() )
            {
                Save(memstrm, false);
                // Load reads from the current position, so the stream must be rewound after
                // writing.
                memstrm.Position = 0;
                clone = Load(memstrm);
            }
            return clone;
        }

        /// <summary>
        /// Compare two InventoryBag instances and determine if they are identical.  This check is a one way check using the first argument's contents to verify the second.
        /// </summary>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public bool IsIdentical(InventoryBag rhs)
        {
            // One-way check: implants present only in rhs are not noticed. Implants match on model
            // and serial, so duplicate keys in rhs compare against the first match only.
            foreach (ConfigImplant implant in Implants)
            {
                //get a samek implant in rhs
                ConfigImplant rhsimplant = rhs.Implants.FirstOrDefault(rhsimp => rhsimp.Model == implant.Model && rhsimp.Serial == implant.Serial);
                if( rhsimplant == null )
                    return false;
                if (!implant.IsIdentical(rhsimplant, false))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compose the default filespec for this object to use.
        /// </summary>
        /// <returns></returns>
        private static String DefaultInventoryBagFilespec()
        {
            return SystemUtil.GetSystemDataFilespec(DefaultInventoryBagFilename);
        }

        /// <summary>
        /// Validate the object's values.  This checks the received values are appropriately constrained in their value and content.
        /// </summary>
        public bool Validate()
        {
            _editableErrorList.Clear();
            _editableWarningList.Clear();

            //perform a litlle "consistency check" on the defined channels
            foreach (var implant in Implants)
            {
                string errstr = implant.ValidatePropertyValue(nameof(implant.Serial), implant.Serial);
                if (!String.IsNullOrWhiteSpace(errstr))
                   _editableErrorList.Add(errstr);

                errstr = implant.ValidatePropertyValue(nameof(implant.Model), implant.Model);
                if (!String.IsNullOrWhiteSpace(errstr))
                    _editableErrorList.Add(errstr);

                // Each implant must be owned by this bag. An implant taken from another bag, as
                // UpsertImplant does when importing, still points at its old parent unless the
                // collection re-parents it on add.
                bool ownerShip_badparent = implant.Parent != this; ;
                if (ownerShip_badparent)
                    _editableErrorList.Add(String.Format("Implant \"{0}\" parent owershipping error", implant.Name));


                // Any channel whose SigTypeId fails validation adds its message; several channels
                // can add several entries.
                var badSigTypes = (from channel in implant.Channels
                                   let errstr2 = channel.ValidatePropertyValue(nameof(channel.SigTypeId), channel.SigTypeId)
                                   where !String.IsNullOrWhiteSpace(errstr2)
                                   select errstr2
                               ).ToList();

                if (badSigTypes.Count > 0)
                    foreach(string errstr2 in badSigTypes)
                        _editableErrorList.Add(errstr2);


            }

            // Warnings are cleared but never filled here, so only errors decide the result.
            return _editableErrorList.Count == 0;
        }

        public IEnumerable<String> Errors()
        {
            return _editableErrorList;
        }

        /// <summary>
        /// Return true if the error list is not empty
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return _editableErrorList.Count > 0;
            }
        }

        /// <summary>
        /// Return the error list prefixed by the text.
        /// </summary>
        /// <returns></returns>
        public string ErrorListText()
        {
            string text = string.Empty;
            foreach (string error in Errors())
            {
                if (text.Length > 0)
                    text += @"\n";
                text += error;
            }
            return text;
        }

        public IEnumerable<String> Warnings()
        {
            return _editableWarningList;
        }

        public bool HasWarnings
        {
            get
            {
                return _editableWarningList.Count > 0;
            }
        }

        /// <summary>
        /// Return the error list prefixed by the text.
        /// </summary>
        /// <returns></returns>
        public string WarningListText()
        {
            string text = string.Empty;
            foreach (string error in Warnings())
            {
                if (text.Length > 0)
                    text += @"\n";
                text += error;
            }
            return text;
        }


        public string ErrorsAndWarningsListText()
        {
            string text = ErrorListText();
            if (HasWarnings)
            {
                if (text.Length > 0)
                    text += @"\n";
                text += @"Warnings:\n";
                text += WarningListText();
            }
            return text;
        }

        /// <summary>
        /// Parse the loaded file and return the version number
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static UInt32 GetVersion(Stream stream)
        {
            // Any path out of the try without an assigned version throws, so the return only sees
            // a parsed value.
            UInt32 version;

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external entities and DTDs in the file are not fetched while
                // loading.
                doc.XmlResolver = null;
                doc.Load(stream);
                var versionNode = doc.SelectSingleNode("/InventoryBag/@Version");
                if (versionNode != null)
                {
                    if (!UInt32.TryParse(versionNode.Value, out version))
                        throw new DacssExceptionInvalidCondition("InventoryBag Version is not a valid number");
                }
                else
                    throw new DacssExceptionInvalidCondition("InventoryBag Version is not defined");
            }
            catch (XmlException exc)
            {
                SystemLogger.Instance.LogError("InventoryBag version could not be read due to an XML error");
                SystemLogger.Instance.LogError(exc);
                throw new DacssExceptionInvalidCondition("InventoryBag Version is not a valid number");
            }
            catch (System.Xml.XPath.XPathException exc)
            {
                SystemLogger.Instance.LogError("InventoryBag version could not be read due to an XPath misconfiguration");
                SystemLogger.Instance.LogError(exc);
                throw new DacssExceptionInvalidCondition("InventoryBag Version is not a valid number");
            }
            finally
            {
                // Rewound even on failure, because Load and the upgrader read the same stream
                // again from the start.
                stream.Position = 0;
            }

            return version;
        }

        /// <summary>
        /// Apply an Xslt that will upgrade the specified oldVersion of inventory to the current program version.
        /// Error conditions are logged.
        /// </summary>
        /// <param name="oldInventory"></param>
        /// <param name="oldVersion"></param>
        public static Stream UpgradeInventoryBagVersion(Stream oldInventory, UInt32 oldVersion)
        {
            Stream upgradedOutputStream = new MemoryStream();
            // The input is copied so the transform reads a private buffer at position zero instead
            // of the caller's stream.
            MemoryStream lockedNonSeekIn = new MemoryStream();

            //getting an Xml Reader from the resource that seems to want to read it "futher" than there is data
            oldInventory.Position = 0;
            oldInventory.CopyTo(lockedNonSeekIn); //this can no longer be touched

            try
            {
                //Get the transform
                string transformScriptResourceName = string.Format(_configBagLoadScriptFilespecFormat, oldVersion, InventoryBagCodeVersion);
                // Null when no script exists for this version pair, such as a file newer than the
                // code or a skipped version, and that becomes an upgrade error.
                Stream transformScriptResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(transformScriptResourceName);
                
                if( null == transformScriptResourceStream )
                    throw new DacssExceptionUpgradeError(String.Format("Unable to find \"{0}\" as an embedded resource for [{1}]", transformScriptResourceName, Assembly.GetExecutingAssembly().GetName()));

                //use it
                using (XmlReader loadTransformResource = XmlReader.Create(transformScriptResourceStream))
                {
                    XslCompiledTransform loadTransform = new XslCompiledTransform();
                    loadTransform.Load(loadTransformResource);
                    using (XmlWriter outputWriter = XmlWriter.Create(upgradedOutputStream))
                    {
                        lockedNonSeekIn.Seek(0, SeekOrigin.Begin);
                        var tr = new XmlTextReader(lockedNonSeekIn);
                        tr.XmlResolver = null;
                        loadTransform.Transform(tr, outputWriter);
                        tr.Close();
                    }
                }
            }
            catch (DacssExceptionResourceNotFound)
            {
                // Passed on unchanged; every other failure is logged as fatal and rethrown as an
                // upgrade error carrying both versions.
                throw;
            }
            catch (Exception exc)
            {
                var errmsg = string.Format("InventoryBag load upgrade transform failed to get old version '{0}' to the latest version '{1}'", oldVersion, InventoryBagCodeVersion);
                SystemLogger.Instance.LogFatal(errmsg);
                SystemLogger.Instance.LogFatal(exc);
                throw new DacssExceptionUpgradeError(errmsg);
            }

            // The writer leaves the position at the end, and the deserializer would otherwise read
            // nothing.
            upgradedOutputStream.Position = 0;  //reset the stream for the deserializer

            return upgradedOutputStream;
        }

        /// <summary>
        /// If the file exists, open it and load it as a InventoryBag.  DefaultInventoryBagFilespec returns an appropriate filespec for the current application environment.
        /// </summary>
        /// <returns></returns>
        public static InventoryBag Load()
        {
            var filespec = DefaultInventoryBagFilespec();
            if (!File.Exists(filespec))
            {
                // No file yet means an empty bag whose save path is the default location.
                return new InventoryBag();
            }
            else
            {
                return Load(filespec);
            }

        }

        /// <summary>
        /// Open the specified file and load it as a InventoryBag.
        /// </summary>
        /// <param name="filespec"></param>
        /// <returns></returns>
        public static InventoryBag Load(string filespec)
        {
            InventoryBag cfg;
            using (FileStream file = new FileStream(filespec, FileMode.Open, FileAccess.Read))
            {
                cfg = Load(file);
            }
            // Set after loading so Save() with no arguments writes back to the file that was read.
            cfg._loadedConfigFilespec = filespec;
            return cfg;
        }

        /// <summary>
        /// Read the specifed stream and deserialize the contents to an InventoryBag.
        /// Process any translations that may be needed for backward compatible support.
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static InventoryBag Load(Stream configuration)
        {
            // Reads the version and rewinds, so the same stream can then be deserialized or
            // upgraded.
            UInt32 loadedVersion = GetVersion(configuration);
            InventoryBag cfg;
            if (loadedVersion != InventoryBagCodeVersion)
            {
                //do load upgrade
                Stream upgradedStream = UpgradeInventoryBagVersion(configuration, loadedVersion);
                string msg = string.Format("Upgraded InventoryBag from version {0} to {1} for usage", loadedVersion, InventoryBagCodeVersion);
                SystemLogger.Instance.LogWarning(msg);
                // The upgraded stream is loaded recursively, so its version is checked again. A
                // script that does not produce InventoryBagCodeVersion leads to another lookup for
                // a script from that version.
                cfg = Load(upgradedStream);
            }
            else
                cfg = ObjectXmlSerializer<InventoryBag>.Load(configuration, SerializedFormat.Xml);


            // Result is not checked; callers read HasErrors or Errors, and an invalid file still
            // loads.
            cfg.Validate();

            return cfg;
        }

        /// <summary>
        /// Save configuration to a filespec dependent on the runtime environment.  This will save with a timestamp in the filename.
        /// </summary>
        public void SaveTimestampted(bool saveCleanedClone = true)
        {
            String filespec;
            var now = DateTime.Now;
            
            // Second-level invariant-culture stamp; two saves in the same second go to the same
            // file.
            filespec = SystemUtil.GetSystemDataFilespec(String.Format("InventoryBag_Dated_{0}.xml", now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)));

            Save(filespec, saveCleanedClone);
        }

        /// <summary>
        /// Save the configuration to the previously loaded filespec configuration
        /// </summary>
        public void Save(bool saveCleanedClone = true)
        {
            Save(_loadedConfigFilespec, saveCleanedClone);
        }

        /// <summary>
        /// Save the configuration to the indicated filespec
        /// </summary>
        /// <param name="filespec"></param>
        public void Save(String filespec, bool saveCleanedClone = true)
        {
            // Validation fills the error lists but never stops the save.
            Validate();
            InventoryBag bag = this;
            if (saveCleanedClone)
            {
                // Cleaning works on a copy so this bag's receivers and zero-serial implants stay
                // in memory.
                bag = CloneMe();
                bag.CleanForSave();
            }
            ObjectXmlSerializer<InventoryBag>.Save(bag, filespec, SerializedFormat.Xml);
        }

        /// <summary>
        /// Save the configuration object to a stream
        /// </summary>
        /// <param name="stream"></param>
        public void Save(System.IO.Stream stream, bool saveCleanedClone = true)
        {
            Validate();
            InventoryBag bag = this;
            if (saveCleanedClone)
            {
                bag = CloneMe();
                bag.CleanForSave();
            }
            ObjectXmlSerializer<InventoryBag>.Save(bag, stream, SerializedFormat.Xml);
        }


        /// <summary>
        /// Clear the receivers of every implant and drop the implants without a serial number
        /// </summary>
        private void CleanForSave()
        {
            foreach(var implant in Implants)
            {
                // Receivers are never written to the saved file.
                implant.Rxs.Clear();
            }

            // A serial of zero marks an unassigned implant, which is dropped from the saved copy.
            var implantsToRemove = Implants.Where(implant => implant.Serial == 0).ToList();
            Implants.RemoveRangeFast(implantsToRemove);
        }

        #region Get items

        /// <summary>
        /// Return an IEmumerable ordered list of implants
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ConfigImplant> EnumerateImplants()
        {
            // Returns a snapshot list, so callers can enumerate while the collection changes.
            return (from imp in Implants
                    select imp).ToList();
        }

        public ConfigImplant FindImplant(uint model, uint serial)
        {
            return Implants.FirstOrDefault(imp => imp.Model == model && imp.Serial == serial);
        }
        /// <summary>
        /// Matches on serial alone and returns the first hit, whatever its model.
        /// </summary>
        public ConfigImplant FindImplant(uint serial)
        {
            return Implants.FirstOrDefault(imp => imp.Serial == serial);
        }


        public int ImplantIndexOf(uint model, uint serial)
        {
            // Holds the lock so the index refers to the same implant found, barring changes made
            // without this lock.
            lock (Implants.SyncRoot)
            {
                ConfigImplant imp = FindImplant(model, serial);
                int idx = imp != null ? Implants.IndexOf(imp) : -1;
                return idx;
            }
        }

        #endregion

        #region Set items

        /// <summary>
        /// Matches on model and serial. With onlyUpdateIfNewer, equal or older dates keep the
        /// existing entry, and the incoming object replaces it outright rather than being merged.
        /// </summary>
        public void UpsertImplant(ConfigImplant implant, bool onlyUpdateIfNewer = true)
        {
            int idx = ImplantIndexOf(implant.Model, implant.Serial);

            if (idx < 0)
            {
                Implants.Add(implant);
            }
            else
            {
                if (onlyUpdateIfNewer)
                {
                    //only add if the imported one is newer
                    if (Implants[idx].LastModifiedDate < implant.LastModifiedDate)
                    {
                        Implants[idx] = implant;
                    }
                }
                else
                {
                    
                    Implants[idx] = implant;
                }
            }
        }

        /// <summary>
        /// Load an inventory from the stream and merge its implants into this bag, keeping the newer ones.
        /// </summary>
        /// <param name="newInventoryStream"></param>
        public void SimpleImportInventory(Stream newInventoryStream)
        {
            InventoryBag newBag = Load(newInventoryStream);
            // Load has already validated, so this repeat only turns errors into an exception
            // before anything merges.
            if (!newBag.Validate())
                throw new DacssExceptionInvalidCondition("Imported InventoryBag is not valid");

            foreach (ConfigImplant implant in newBag.Implants)
            {
                // Entries whose date is not strictly newer are skipped.
                UpsertImplant(implant, true);
            }
        }

        #endregion
    }

}
