/*
 * Supplies the product definition XML embedded in this assembly, and the version number written
 * inside it. The configuration flag read in UseMx2InHouseDatabase picks one of two embedded
 * resources on every access. GetProductDefinition and Version therefore read the same resource
 * only while that setting stays unchanged. EDemProductDefinitionResource compares Version() with
 * the copy on disk and loads GetProductDefinition() when that copy must be written.
 */
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using System;
using System.IO;
using System.Reflection;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    public static class EDemProductDefinitionDatabase
    {
        private const string ResourceDatabaseFile = @"EDemProductDefinition.xml";
        /// <summary>
        /// True only when the configuration call succeeds and also reports the flag as set; a
        /// failed lookup falls back to the plain resource.
        /// </summary>
        static private bool UseMx2InHouseDatabase
        {
            get
            {
                bool mx2database;
                return DacssConfigurationManager.GetUseMx2InHouseDatabase(out mx2database) && mx2database;
            }
        }

        static private string ResourceName
        {
            get { return UseMx2InHouseDatabase ? @"EVRALIX.ZALSAVIO.EthernetDem.EDemProductDef.EDemProductDefinition.Mx2In.xml" : @"EVRALIX.ZALSAVIO.EthernetDem.EDemProductDef.EDemProductDefinition.xml"; }
        }

        static public string DatabaseFilename
        {
            // "EDemProductDefinition.Mx2In.xml" or "EDemProductDefinition.xml", the names of the embedded resources.
            get { return string.Format(@"{0}{1}{2}", Path.GetFileNameWithoutExtension(ResourceDatabaseFile), UseMx2InHouseDatabase ? @".Mx2In" : string.Empty, @".xml"); }
        }

        /// <summary>
        /// Returns a stream containing packet definition for ZALSAVIO signals.
        /// </summary>
        public static System.IO.Stream GetProductDefinition()
        {
            // Stays null when the resource is not found or loading throws. The caller owns any
            // non-null stream and must dispose it.
            System.IO.Stream productDefinition = null;
            try
            {
                // Load the stream.
                productDefinition = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(@"Cannot load resource {0} from dll {1}.", ResourceName, ex);
            }

            return productDefinition;
        }

        /// <summary>
        /// Parses the text of /ProductMetaTypes/Version, so "1.2.3" gives 1.2.3. A missing resource
        /// or node, or text that Version cannot parse (caught below), yields 0.0.0.0. No file
        /// version is lower than that, so a file on disk with a readable version is then kept.
        /// </summary>
        public static Version Version()
        {
            try
            {
                using (var tStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (null != tStream)
                    {
                        var tDocument = new System.Xml.XmlDocument();
                        tDocument.Load(tStream);
                        var tNode = tDocument.SelectSingleNode("/ProductMetaTypes/Version");
                        if (null != tNode)
                        {
                            return new Version(tNode.InnerText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SystemLogger.Instance.LogError(@"Cannot get versions from EdemProductDefinitionDatabase", ex);
            }
            return new Version(0, 0, 0, 0);
        }
    }
}
