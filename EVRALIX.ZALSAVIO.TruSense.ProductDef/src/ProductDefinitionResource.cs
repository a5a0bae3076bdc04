using System;
using System.IO;
using System.Xml;
using EVRALIX.Common;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// provides access to the most current product definition, stored in the 
    /// production resource folder for this executable session.
    /// </summary>
    public class ProductDefinitionResource : Singleton<ProductDefinitionResource>
    {
        private ProductDefinition productDefinition;

        public ProductDefinitionResource()
        {
        }

        /// <summary>
        /// Runs when the singleton is first created or recreated, so the definition file on disk is
        /// checked before Resource is read.
        /// </summary>
        protected override void InitInstance()
        {
            base.InitInstance();

            // write the product definition to the resource folder, if 
            // it does not exist, or replace it if it does not match the 
            // loaded version
            SynchronizeDefinitionFile();
        }

        private void SynchronizeDefinitionFile()
        {
            Version loadedVersion = ProductDefinitionDatabase.Version();

            // First run: write the embedded definition out so later sessions have a file to
            // compare against.
            if (!File.Exists(ProductDefinition.DefaultLoadFilespec()))
            {
                productDefinition = ProductDefinition.Load(ProductDefinitionDatabase.GetProductDefinition());

                // Stamped with the embedded version so the next start sees equal versions and
                // keeps this file.
                productDefinition.Version = loadedVersion.ToString();

                productDefinition.Save(ProductDefinition.DefaultLoadFilespec());

                return;
            }

            // see if the version is more recent than the file version
            Version fileVersion = null;

            // FileMode.Open throws if the file vanished after the exists check; nothing here
            // catches it, so the exception leaves initialisation.
            using (FileStream fileStream = new FileStream(
                ProductDefinition.DefaultLoadFilespec(), FileMode.Open, FileAccess.Read))
            {
                XmlDocument document = new XmlDocument();

                document.Load(fileStream);

                XmlNode versionNode = document.SelectSingleNode(
                    "/ProductDefinition/Version");

                if (versionNode != null)
                {
                    fileVersion = new Version(versionNode.InnerText);
                }
            }

            // A file without a version node, or one older than the embedded copy, is replaced; a
            // newer or equal file is kept, so local edits survive until a later build raises the
            // version.
            if ((fileVersion == null) ||
                (fileVersion < loadedVersion))
            {
                SystemLogger.Instance.LogInfo(
                    "replacing the file product definition version '{0}' with the loaded version '{1}'",
                    (fileVersion != null) ?
                    fileVersion.ToString() : "None",
                    loadedVersion.ToString());

                // archive the current file
                string archiveFilespec = string.Format(
                    "{0}.{1}",
                    ProductDefinition.DefaultLoadFilespec(),
                    DateTime.Now.ToString(@"MMddyyyyhhmmss"));

                // File.Move throws if the target exists, so a clashing archive is deleted first.
                if (File.Exists(archiveFilespec))
                {
                    File.Delete(archiveFilespec);
                }
                // Moved before the save below so the old content survives as an archive rather
                // than being overwritten.
                File.Move(ProductDefinition.DefaultLoadFilespec(), archiveFilespec);

                productDefinition = ProductDefinition.Load(ProductDefinitionDatabase.GetProductDefinition());

                productDefinition.Version = loadedVersion.ToString();

                productDefinition.Save(ProductDefinition.DefaultLoadFilespec());

                return;
            }

            SystemLogger.Instance.LogInfo(
                "the file product definition version '{0}' will be used by the system",
                fileVersion.ToString());

            // Loads from the default file path, which is the file just checked.
            productDefinition = ProductDefinition.Load();

            productDefinition.Version = fileVersion.ToString();
        }

        #region static accessors

        public static ProductDefinition Resource
        {
            get
            {
                return Instance.productDefinition;
            }
        }

        /// <summary>
        /// used to clear the current instance, and then return a newly initialized instance
        /// </summary>
        /// <returns></returns>
        public static ProductDefinitionResource ReloadInstance()
        {
            // Dropping the singleton makes the next Instance access run InitInstance again and
            // re-sync the file.
            Instance.DisposeOfSingleton();

            return Instance;
        }
        #endregion
    }
}
