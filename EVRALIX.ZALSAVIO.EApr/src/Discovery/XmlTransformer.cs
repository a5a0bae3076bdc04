/*
 * Runs an XSLT stylesheet over an input XML stream after wrapping the input's root element in a
 * new root element. The stylesheet is loaded from a resource embedded in this assembly and
 * compiled once in the constructor. ApplyTransform can then be called repeatedly; each call builds
 * the wrapped document in memory before transforming it into the output stream.
 */
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Discovery
{
    internal class XmlTransformer
    {
        private readonly XslCompiledTransform transform = new XslCompiledTransform();

        /// <summary>
        /// The resource path is a fixed prefix plus resourceName. If the resource is missing,
        /// MissingManifestResourceException names the full path instead of letting Load fail later.
        /// </summary>
        public XmlTransformer(string resourceName)
        {
            string resourcePath = StringResolver.ReadString(7890) + resourceName;
            Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath);
            if (resourceStream == null)
                throw new MissingManifestResourceException(resourcePath);

            XmlReader stylesheetReader =
                new XmlTextReader(resourceStream);
            transform.Load(stylesheetReader);
        }

        /// <summary>
        /// Both streams must be seekable. Input is rewound before reading, so its current position
        /// is ignored. Output is rewound after writing, so the caller reads the result from the
        /// start.
        /// </summary>
        public void ApplyTransform(Stream input, Stream output)
        {
            MemoryStream buffer = new MemoryStream();

            XmlWriter bufferWriter = XmlWriter.Create(buffer);
            bufferWriter.WriteStartDocument();
            {
                bufferWriter.WriteStartElement(StringResolver.ReadString(7863));
                {
                    input.Seek(0, SeekOrigin.Begin);
                    XmlReader inputReader = XmlReader.Create(input);
                    // MoveToContent skips the XML declaration and leading comments. WriteNode then
                    // copies the root element and its subtree, including default attributes, as
                    // the only child of the wrapper element.
                    inputReader.MoveToContent();
                    bufferWriter.WriteNode(inputReader, true);
                }
                bufferWriter.WriteEndElement();
            }
            bufferWriter.WriteEndDocument();
            bufferWriter.Close();

            buffer.Seek(0, SeekOrigin.Begin);
            XPathDocument document =
                new XPathDocument(buffer);
            if (document == null)
                throw new System.Data.NoNullAllowedException(StringResolver.ReadString(7876));
           
            // A null encoding makes XmlTextWriter write UTF-8, with no encoding attribute in the
            // declaration.
            XmlTextWriter outputWriter = new XmlTextWriter(output, null);
            if (outputWriter == null)
                throw new System.Data.NoNullAllowedException(StringResolver.ReadString(7883));
           
            transform.Transform(document, outputWriter);

            output.Seek(0, SeekOrigin.Begin);
        }
    }
}
