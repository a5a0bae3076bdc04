/*
 * Renders an XSLT stylesheet, loaded once from an embedded resource, over a combined XML document.
 * ApplyTransform wraps four documents under one TwoDocs root: the caller's configuration data,
 * freshly saved signal type and product definitions, and the embedded definitions resource. It
 * then runs the compiled stylesheet over that wrapper into the caller's output stream and rewinds
 * it. The stylesheet therefore sees these four as sibling children of TwoDocs, in that order.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.UI.Common;

namespace AssemblyMetadata {
    internal class XmlTransformer {
        private readonly XslCompiledTransform mTransform = new XslCompiledTransform();

        /// <summary>
        /// Resolves the stylesheet by appending xslResourceName to the shared XSL resource prefix;
        /// a missing resource raises DacssExceptionResourceNotFound instead of loading a null
        /// stream.
        /// </summary>
        public XmlTransformer(string xslResourceName) {
            String manifestXslResourcePath = EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer.ZalsavioTransformer.XSL_RESOURCE_BASE_NAME + xslResourceName;
            Stream xslStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestXslResourcePath);

            if (xslStream == null) {
                throw new DacssExceptionResourceNotFound(manifestXslResourcePath);
            }

            XmlReader xmlReader = new XmlTextReader(xslStream);
            mTransform.Load(xmlReader);
        }

	    /// <param name="configurationData">XData (Configuration data)</param>
	    /// <param name="output">Output document (HTML)</param>
	    public void ApplyTransform(Stream configurationData, Stream output) {
		    MemoryStream combinedStream = new MemoryStream();
		    XmlWriter combinedWriter = XmlWriter.Create(combinedStream);
		    combinedWriter.WriteStartDocument();
		    combinedWriter.WriteStartElement("TwoDocs");
		    //---
		    // Copy in the static configuration data
		    //---
		    configurationData.Seek(0, SeekOrigin.Begin);
		    // Rewinding first lets a caller pass a stream it has just written, so
		    // configurationData must be seekable. MoveToContent skips the declaration so WriteNode
		    // copies the root element and its subtree.
		    XmlReader reader = XmlReader.Create(configurationData);
		    reader.MoveToContent();
		    combinedWriter.WriteNode(reader, true);
		    //---
		    // Ensure we got the latest/greatest code definitions
		    //---
		    MemoryStream signalTypeStream = new MemoryStream();
		    DacssExceptionNullValue.ThrowIfNull(signalTypeStream, "Unable_To_Allocate_Stream");
		    SignalTypeDefinitionResource.Resource.Save(signalTypeStream);
		    // Save leaves the memory stream positioned at its end, so it is rewound before being
		    // read back.
		    signalTypeStream.Seek(0, SeekOrigin.Begin);
		    reader = XmlReader.Create(signalTypeStream);
		    reader.MoveToContent();
		    combinedWriter.WriteNode(reader, true);
		    MemoryStream productDefinitionStream = new MemoryStream();
		    DacssExceptionNullValue.ThrowIfNull(productDefinitionStream, "Unable_To_Allocate_Stream");
		    ProductDefinitionResource.Resource.Save(productDefinitionStream);
		    productDefinitionStream.Seek(0, SeekOrigin.Begin);
		    reader = XmlReader.Create(productDefinitionStream);
		    reader.MoveToContent();
		    combinedWriter.WriteNode(reader, true);
		    //---
		    // Copy in the definitions (this seems potentially dangerous and maybe we could do more consistency
		    // checking)
		    //---
		    Stream definitionsStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ZalsavioPlugin.MANIFEST_DEFINITIONS_RESOURCE_NAME);
		    if (definitionsStream == null) {
			    throw new DacssExceptionResourceNotFound(ZalsavioPlugin.MANIFEST_DEFINITIONS_RESOURCE_NAME);
		    }
		    reader = XmlReader.Create(definitionsStream);
		    reader.MoveToContent();
		    combinedWriter.WriteNode(reader, true);

		    //---
		    // Close the big XddocC
		    //---
		    combinedWriter.WriteEndElement();
		    combinedWriter.WriteEndDocument();
		    // Closing the writer ends the combined document in combinedStream, and it has to
		    // happen before the stream is rewound and parsed.
		    combinedWriter.Close();
		    combinedStream.Seek(0, SeekOrigin.Begin);
		    XPathDocument inputDocument = new XPathDocument(combinedStream);
		    DacssExceptionNullValue.ThrowIfNull(inputDocument, "Unable_To_Allocate_Document");
		    XmlTextWriter outputWriter = new XmlTextWriter(output, null);
		    DacssExceptionNullValue.ThrowIfNull(outputWriter, "Unable_To_Allocate_HTML_Document");
		    mTransform.Transform(inputDocument, outputWriter);
		    // The output is rewound so the caller can read it from the start, so it must be
		    // seekable too.
		    output.Seek(0, SeekOrigin.Begin);
	    }
    }
}
