using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Drawing.Printing;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;

using EVRALIX.Common.Logging;
using EVRALIX.Common;
using EVRALIX.Common.Security;

using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;

namespace DemXmlTransforms
{
    /// <summary>
    /// Applies an XSLT stylesheet, embedded in this assembly, to a document that wraps the unit
    /// data together with the product definition.
    /// </summary>
    class ResourceXslTransformer
    {
        private XslCompiledTransform parameterTransform = new XslCompiledTransform();
        public ResourceXslTransformer(string transformFile)
        {
            // Read the transform resource and compile the transform.
            const string nameSpaceResourceLocation = "EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer.";
            // Embedded resource names are the default namespace plus the file name, so the
            // transform file must be embedded under this namespace.
            string fileLocation = nameSpaceResourceLocation + transformFile;
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileLocation);
            if (stream == null)
            {
                throw new DacssExceptionResourceNotFound(fileLocation);
            }
            XmlReader xmlReader = new XmlTextReader(stream);
            this.parameterTransform.Load(xmlReader);
        }

        public void TransformXml(Stream input, Stream output)
        {
            // Create the params document with root element and param-pair node type
            MemoryStream ms = new MemoryStream();
            // The combined document has the shape <param><unit data/><product
            // definition/></param>; the stylesheet must match that layout.
            XmlWriter paramDoc = XmlWriter.Create(ms);
            paramDoc.WriteStartDocument();
            paramDoc.WriteStartElement("param");

            // First - get the Input Stream into the Params file.
            // This contains metrics for the unit to be added into the download file
            input.Seek(0, SeekOrigin.Begin);
            XmlReader xmlDoc = XmlReader.Create(input);
            // This skips the XML declaration and leading whitespace so WriteNode copies the root
            // element; a second declaration inside <param> would be invalid.
            xmlDoc.MoveToContent();
            paramDoc.WriteNode(xmlDoc, true);

            // Second - get the templates from the EDem product definition resource
            MemoryStream tempStream = new MemoryStream();
            DacssExceptionNullValue.ThrowIfNull(tempStream, "tempStream");
            EDemProductDefinitionResource.Resource.Save(tempStream);
            // Rewinding is required because Save leaves the position at the end of the written
            // data.
            tempStream.Seek(0, SeekOrigin.Begin);
            xmlDoc = XmlReader.Create(tempStream);
            xmlDoc.MoveToContent();
            paramDoc.WriteNode(xmlDoc, true);

            //Close off the root element
            paramDoc.WriteEndElement();
            paramDoc.WriteEndDocument();
            // Closing flushes the writer; without this the memory stream may be incomplete when it
            // is parsed.
            paramDoc.Close();

            // Load the param document
            ms.Seek(0, SeekOrigin.Begin);
            XPathDocument paramTransDoc = new XPathDocument(ms);
            DacssExceptionNullValue.ThrowIfNull(paramTransDoc, "paramTransDoc");

            // Set up the output file
            XmlTextWriter outputWriter = new XmlTextWriter(output, null);
            DacssExceptionNullValue.ThrowIfNull(outputWriter, "outputWriter");

            // Perform the transform
            this.parameterTransform.Transform(paramTransDoc, outputWriter);
            // The output is rewound so the caller can read the result straight away; the writer is
            // not closed, so the output stream stays open.
            output.Seek(0, SeekOrigin.Begin);
        }

    }
}
