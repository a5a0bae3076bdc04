using EVRALIX.Common;
using EVRALIX.Common.Logging;
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// If there isn't a database file on the hard drive, install one from the
    /// embedded resource.
    ///
    /// If the version in the resource is newer than the file, update the file
    /// from the resource and archive the old file.
    ///
    /// If there is no version in the file, the file is treated as older than the resource.
    /// </summary>
    public class EDemProductDefinitionResource : Singleton<EDemProductDefinitionResource>
    {
        /// <summary>
        /// Load Edem Product Definition From Embed Resource
        /// </summary>
        EDemProductDefinition _productDefinitionResource;

        public EDemProductDefinitionResource()
        { }

        // This gets executed on the first call of EDemProductDefinitionResource.Instance
        protected override void InitInstance()
        {
            base.InitInstance();
            InstallProductDefinitionsIfNecessary();
        }

        /// <summary>
        /// Runs once per singleton instance, so a version bump takes effect at startup or after
        /// ReloadInstance.
        /// </summary>
        private void InstallProductDefinitionsIfNecessary()
        {
            var tResourceVersion = EDemProductDefinitionDatabase.Version();

            // Check if file already exists
            if (!File.Exists(EDemProductDefinition.DefaultLoadFilespec()))
            {
                // A first install stamps the file with the embedded version so later starts can
                // compare against it.
                _productDefinitionResource = EDemProductDefinition.Load(EDemProductDefinitionDatabase.GetProductDefinition());
                _productDefinitionResource.Version = tResourceVersion.ToString();
                _productDefinitionResource.Save(EDemProductDefinition.DefaultLoadFilespec());
            }
            else
            {
                Version tFileVersion = null;
                // The file's Version element may be missing; that is treated as older and forces a
                // replace.
                using (var tStream = new FileStream(EDemProductDefinition.DefaultLoadFilespec(), FileMode.Open, FileAccess.Read))
                {
                    var tDocument = new XmlDocument();
                    tDocument.Load(tStream);
                    var tNode = tDocument.SelectSingleNode("/ProductMetaTypes/Version");
                    if (null != tNode)
                    {
                        tFileVersion = new Version(tNode.InnerText);
                    }
                }
                // Only strictly older files are replaced; equal or newer local files are kept.
                if (null == tFileVersion ||
                     tFileVersion < tResourceVersion)
                {
                    SystemLogger.Instance.LogInfo("Version Local {0} is less than Resource {1}, updating file.", tFileVersion != null ? tFileVersion.ToString() : @"None", tResourceVersion.ToString());
                    // The old file goes to the Archive folder beside it; any earlier archive of
                    // that name is deleted first, so only one is kept.
                    var tArchiveDir = Path.Combine(Path.GetDirectoryName(EDemProductDefinition.DefaultLoadFilespec()), @"Archive");
                    Directory.CreateDirectory(tArchiveDir);
                    var tDir = Path.Combine(tArchiveDir, Path.GetFileName(EDemProductDefinition.DefaultLoadFilespec()));
                    if (File.Exists(tDir))
                    {
                        File.Delete(tDir);
                    }
                    // The existing file is moved before the new one is saved, so the save does not
                    // overwrite it.
                    File.Move(EDemProductDefinition.DefaultLoadFilespec(), tDir);
                    _productDefinitionResource = EDemProductDefinition.Load(EDemProductDefinitionDatabase.GetProductDefinition());
                    _productDefinitionResource.Version = tResourceVersion.ToString();
                    _productDefinitionResource.Save(EDemProductDefinition.DefaultLoadFilespec());
                }
                else
                {
                    SystemLogger.Instance.LogInfo("Version {0} exists.", tFileVersion.ToString());
                    // The on-disk copy is used as it stands, with its own version reapplied in
                    // memory.
                    _productDefinitionResource = EDemProductDefinition.Load();
                    _productDefinitionResource.Version = tFileVersion.ToString();
                }
            }
        }

        static public EDemProductDefinition Resource
        {
            get { return Instance._productDefinitionResource; }
        }

        /// <summary>
        /// Discards the current instance so the next Instance access runs InitInstance and the
        /// install check again.
        /// </summary>
        static public EDemProductDefinitionResource ReloadInstance()
        {
            Instance.DisposeOfSingleton();
            return Instance;
        }

    }
}
