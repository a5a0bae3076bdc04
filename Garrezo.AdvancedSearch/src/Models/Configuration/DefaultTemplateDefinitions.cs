using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Garrezo.AdvancedSearch.Resources;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.Configuration
{
    /// <summary>
    /// Holds one shared table from template GUID to display name, filled once from the settings
    /// file beside the executable or from the built-in defaults.
    /// </summary>
    class DefaultTemplateDefinitions
    {
        // Used to find our template names based on a Guid.
        public Dictionary<Guid, string> TemplateDictionary;

        public const String DefaultTemplateFile = "TemplateTags.XML";
        static DefaultTemplateDefinitions _defaultTemplateDefs;

        DefaultTemplateDefinitions()
        {
            TemplateDictionary = new Dictionary<Guid, string>();
        }

        /// <summary>
        /// Lazy singleton with no locking, so two threads calling this before the first load
        /// finishes could each build and load an instance.
        /// </summary>
        public static DefaultTemplateDefinitions GetInstance()
        {
            if (_defaultTemplateDefs == null)
            {
                _defaultTemplateDefs = new DefaultTemplateDefinitions();
                // The instance is stored before it is loaded, so a failed load still leaves a
                // cached, possibly empty table that later calls reuse.
                _defaultTemplateDefs.LoadTemplateDefinitions();
            }
            return _defaultTemplateDefs;
        }

        // For initializing for testing purposes
        public static void ClearDefaultTemplateDefinitions()
        {
            // The next GetInstance call builds a fresh table and reads the file again.
            _defaultTemplateDefs = null;
        }

        void LoadTemplateDefinitions()
        {
            // if the template names file already exists, read it in. Otherwise write
            // out a default version of that file.
            string templateFilePath = AppDomain.CurrentDomain.BaseDirectory + DefaultTemplateFile;
            if (File.Exists(templateFilePath) == true)
            {
                LoadTemplateNamesFromXmlFile();
            }
            else
            {
                // When no file exists, the defaults are used for this run and also written out, so
                // later runs read the file instead.
                LoadTemplateNamesFromString(Resource1.DefaultTemplateNames);
                WriteTemplateNamesToFile();
            }
        }

        void LoadTemplateNamesFromXmlFile()
        {
            string tempString = null;
            string filePath = AppDomain.CurrentDomain.BaseDirectory + DefaultTemplateFile;
            try
            {
                using (StreamReader file = new StreamReader(filePath))
                {
                    tempString = file.ReadToEnd();
                }
            }
            catch (IOException e)
            {
                GarrezoLogger.WarningFormat("AdvancedSearchConfig : LoadTemplateNamesFromXmlFile() Unable to read {1} ({0}) ", e.Message, DefaultTemplateFile);
            }
            catch (Exception e) // for misc expceptions. 
            {
                GarrezoLogger.WarningFormat("AdvancedSearchConfig : LoadTemplateNamesFromXmlFile() Unable to read {1} ({0}) ", e.Message, DefaultTemplateFile);
            }

            // After a read failure tempString is still null, so parsing fails, a warning is logged
            // and the table stays empty.
            LoadTemplateNamesFromString(tempString);
        }

        /// <summary>
        /// Adds entries only when missing; an existing GUID is never overwritten, so earlier loads
        /// take precedence.
        /// </summary>
        void LoadTemplateNamesFromString(string xmlString)
        {
            // If we error out of reading the file for some reason, the default name will
            // become the template name.
            string templateName = "Unknown Search";
            Guid templateGuid;
            XDocument loaded;
            try
            {
                loaded = XDocument.Parse(xmlString);
            }
            catch (XmlException e)
            {
                GarrezoLogger.Warning(string.Format("AdvancedSearchConfig : LoadTemplateNamesFromString() : Error parsing XML: {0} ", e.Message));
                // On a parse failure nothing is added and no defaults are loaded in its place.
                return;
            }
            catch (Exception e) // for misc expceptions. 
            {
                GarrezoLogger.Warning(string.Format("AdvancedSearchConfig : LoadTemplateNamesFromString() : Error parsing XML: {0} ", e.Message));
                return;
            }
            string xmlKeyString;

            // Read in only the Template elements found anywhere in the document.
            var templates = loaded.Descendants("Template");

            // Go through elements. 
            foreach (var element in templates)
            {
                try
                {
                    // default name is UnknownName
                    templateName = "Unknown Search";

                    // read in the valid XML.
                    // Read in a name.

                    xmlKeyString = "Name";
                    if (element.Attribute(xmlKeyString) == null)
                        throw new InvalidDataException(
                            string.Format("Attribute={0}", xmlKeyString));
                    templateName = element.Attribute(xmlKeyString).Value;

                    xmlKeyString = "GUID";
                    if (element.Attribute(xmlKeyString) == null)
                        throw new InvalidDataException(
                            string.Format("Attribute={0}", xmlKeyString));
                    var templateGuidString = element.Attribute(xmlKeyString).Value;
                    // Throws FormatException for text that is not a GUID; the handlers below log
                    // it and skip only this element.
                    templateGuid = new Guid(templateGuidString);

                    // Truncate name to 30 characters before this point so that  dictionary contains the correct name.
                    if (templateName.Length > 30)
                    {
                         // For example, a 45-character name keeps its first 30 characters, and
                         // that shortened form is what GetTemplateName returns.
                         templateName = templateName.Substring(0, 30);
                    }

                    // Don't add templates we couldn't name
                    if (templateName.StartsWith("Unknown"))
                    {
                        // Names starting with "Unknown" are reserved for the generated Unknown_N
                        // entries, so a file entry like that is dropped rather than taking part in
                        // their count.
                        continue;
                    }

                    // The same GUID may appear more than once; only the first entry is kept.
                    string currentName;
                    // Keeps the first entry for a repeated GUID, in document order.
                    if(!TemplateDictionary.TryGetValue(templateGuid, out currentName))
                        TemplateDictionary.Add(templateGuid, templateName);
                }
                catch (InvalidDataException e)
                {
                    string exceptionMessage = string.Format("AdvancedSearchConfig : LoadTemplateNamesFromString() : Error parsing XML: {0} (Template Name={1})", e.Message, templateName);
                    GarrezoLogger.Warning(exceptionMessage);
                    continue;
                }
                catch (FormatException e)
                {
                    string exceptionMessage = string.Format("AdvancedSearchConfig : LoadTemplateNamesFromString() : Error parsing XML: {0} (Template Name={1})", e.Message, templateName);
                    GarrezoLogger.Warning(exceptionMessage);
                    continue;
                }
                catch (OverflowException e)
                {
                    string exceptionMessage = string.Format("AdvancedSearchConfig : LoadTemplateNamesFromString() : Error parsing XML: {0} (Template Name={1})", e.Message, templateName);
                    GarrezoLogger.Warning(exceptionMessage);
                    continue;
                }
                catch (Exception e)
                {
                    string exceptionMessage = string.Format("AdvancedSearchConfig : LoadTemplateNamesFromString() : Error parsing XML: {0} (Template Name={1})", e.Message, templateName);
                    GarrezoLogger.Warning(exceptionMessage);
                    continue;
                }
            }
        }

        static void WriteTemplateNamesToFile()
        {
            string templateFilePath = AppDomain.CurrentDomain.BaseDirectory + DefaultTemplateFile;
            try
            {
                using (StreamWriter sw = new StreamWriter(templateFilePath))
                {
                    sw.Write(Resource1.DefaultTemplateNames);
                }
            }
            catch (Exception e) // for misc expceptions. 
            {
                GarrezoLogger.WarningFormat("AdvancedSearchConfig : WriteDefaultTemplateNamesToFile() Unable to write {0} ({1}) ", DefaultTemplateFile, e.Message);
            }
        }

        public string GetTemplateName(Guid guid)
        {
            string templateName;
            if (!TemplateDictionary.TryGetValue(guid, out templateName))
            {
                // We failed to find the name, so a new Unknown entry is added to the collection.
                // Count the template names that carry the 'unknown' prefix (e.g. Unknown_1, Unknown_2).
                int unknownCount = TemplateDictionary.Where(template => template.Value.StartsWith("Unknown")).ToList().Count;

                // Our unknown template numbering begins at 1.
                templateName = string.Format("Unknown_{0}", unknownCount + 1);

                // add the new unknown name to the dictionary and return it
                TemplateDictionary.Add(guid, templateName);
            }

            return templateName;
        }
    }
}
