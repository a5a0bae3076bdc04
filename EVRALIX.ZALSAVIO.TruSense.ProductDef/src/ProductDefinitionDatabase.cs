using EVRALIX.Common.Logging;
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// -- Provides access to the Product definition database embedded in an assembly
    /// </summary>
    public static class ProductDefinitionDatabase
    {
        #region Private Constants

        /// <summary>
        /// Combined with the namespace and an optional "P3P" suffix to form both the resource name
        /// and the file name, so renaming it changes which embedded resource is found.
        /// </summary>
        private const string DatabaseName = "ProductDefinition";
        private const string P3PSuffix = "P3P";

        #endregion

        #region Private Properites

        /// <summary>
        /// The manifest resource name is the namespace plus the file name, e.g.
        /// "EVRALIX.ZALSAVIO.TruSense.ProductDef.ProductDefinitionP3P.xml" on a P3P system.
        /// </summary>
        private static string ResourceName
        {
            get
            {
                return string.Format(
                    "{0}.{1}",
                    typeof(ProductDefinitionDatabase).Namespace,
                    DatabaseFilename);
            }
        }

        #endregion

        #region Public Properites

        /// <summary>
        /// Gets: The file name of the product definition database
        /// </summary>
        public static string DatabaseFilename
        {
            get
            {
                string format = "{0}{1}.xml";
                string name = DatabaseName;
                string suffix;

                // Evaluated on every read, so the result follows the current IsP3PSystem value
                // rather than the value at first use.
                suffix =
                    EVRALIX.Common.SystemIntraClassMessaging.Instance.IsP3PSystem
                        ? P3PSuffix : string.Empty;

                return string.Format(
                    format,
                    name,
                    suffix);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// -- get the compiled product definition into a stream object
        /// </summary>
        /// <returns></returns>
        public static Stream GetProductDefinition()
        {
            // Stays null when the resource is not found or the lookup throws; callers must cope
            // with a null stream.
            Stream definitionStream = null;

            try
            {
                // The returned stream is owned and disposed by the caller.
                definitionStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    ResourceName);
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogError(
                    "failed to unzip the product definition embedded resource '{0}': '{1}'",
                        ResourceName, e);
            }
            return definitionStream;
        }

        /// <summary>
        /// -- gets the schema version of the product definition data from the product definition database file
        /// </summary>
        public static Version Version()
        {
            // the default return value will be all zeros
            try
            {
                // Reads the embedded copy, not the file on disk, so the result is the version
                // shipped in this assembly.
                using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    ResourceName))
                {
                    if (resourceStream != null)
                    {
                        // open the stream as text
                        XmlDocument document = new XmlDocument();

                        document.Load(resourceStream);

                        // Same XPath as the file check in ProductDefinitionResource; both must
                        // change together or the versions will not compare.
                        XmlNode versionNode = document.SelectSingleNode(
                            "/ProductDefinition/Version");

                        if (versionNode != null)
                        {
                            // create a 'version' object from the value
                            return new Version(versionNode.InnerText);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogError(
                    @"the product definitionn version could not be determined from the loaded definintion: '{0}'", e);
            }

            return new Version(0, 0, 0, 0);
        }
        #endregion
    }
}
