/*
 * Stores one WindowPlacement as a config section, turning it into XML text with
 * DataContractSerializer and back. SaveConfigSection serializes the current placement into a
 * string. LoadConfigSection parses such a string back into the property. If parsing fails for any
 * reason, the exception is logged and the placement is set to null, which is the same state
 * LoadDefaults produces.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Garrezo.Objects
{
    public class SamplingControlUiConfigSection : IExperimentConfigSection
    {
        private WindowPlacement _WindowPlacement;
        public SamplingControlUiConfigSection() { }

        public string SectionName => "SamplingControlUIConfigSection";

        public WindowPlacement WindowPlacement
        {
            get { return _WindowPlacement; }
            set { _WindowPlacement = value; }
        }
        public string SaveConfigSection()
        {
            using (StringWriter output = new StringWriter())
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(output))
                {
                    // The serializer is built for WindowPlacement, so LoadConfigSection must use
                    // the same type to read the text back.
                    DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(WindowPlacement));
                    dataContractSerializer.WriteObject(xmlWriter, WindowPlacement);
                    return output.ToString();
                }
            }
        }

        public void LoadConfigSection(string payload)
        {
            try
            {
                using (StringReader input = new StringReader(payload))
                {
                    using (XmlTextReader xmlReader = new XmlTextReader(input))
                    {
                        DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(WindowPlacement));
                        // The property is replaced only after ReadObject returns; any exception
                        // goes to the catch below instead.
                        WindowPlacement = (WindowPlacement)dataContractSerializer.ReadObject(xmlReader);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                Garrezo.Logger.GarrezoLogger.InfoFormat(ex.StackTrace);
                WindowPlacement = null;
            }
        }

        public void LoadDefaults()
        {
            WindowPlacement = null;
        }
    }
}
