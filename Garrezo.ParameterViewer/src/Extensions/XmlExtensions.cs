/*
 * Helpers for reading, writing and building XML nodes that tolerate a null node or missing
 * attributes. A missing attribute reads as an empty string, while the child-text lookups return
 * null, so callers must test each result differently. Child lookup scans only direct children, and
 * element creation leaves out the text node when the text is empty.
 */
using System.Xml;

namespace Garrezo.ParameterViewer.Extensions {
    public static class XmlExtensions {
        public static bool HasAttribute(this XmlNode node, string name) {
            if (node == null || node.Attributes == null) return false;
            return node.Attributes[name] != null;
        }

        public static string GetAttribute(this XmlNode node, string name) {
            if (node == null || node.Attributes == null) return string.Empty;
            XmlAttribute attr = node.Attributes[name];
            if (attr != null) return attr.Value;
            return string.Empty;
        }

        /// <summary>
        /// Updates an existing attribute in place; otherwise creates it through the owner document.
        /// Does nothing when the node has no attribute collection or no owner document.
        /// </summary>
        public static void SetAttribute(this XmlNode node, string name, string value) {
            if (node.Attributes == null) return;
            XmlAttribute attr = node.Attributes[name];
            if (attr == null) {
                if (node.OwnerDocument == null) return;
                attr = node.OwnerDocument.CreateAttribute(name);
                attr.Value = value;
                node.Attributes.Append(attr);
            }
            else attr.Value = value;
        }

        public static XmlNode FindChild(this XmlNode node, string name) {
            XmlNode child = node == null ? null : node.FirstChild;
            // Compares names exactly and case-sensitively; returns null when the node is null or
            // no child matches.
            while (child != null && !child.Name.Equals(name)) { child = child.NextSibling; }
            return child;
        }

        public static string GetChildInnerText(this XmlNode node, string name) {
            // A null node also yields null, because FindChild accepts null.
            XmlNode child = node.FindChild(name);
            if (child != null) return child.InnerText;
            return null;
        }

        public static string SelectSingleNodeInnerText(this XmlNode node, string xpath) {
            XmlNode child = node.SelectSingleNode(xpath);
            if (child != null) return child.InnerText;
            return null;
        }

        public static XmlElement CreateElementWithText(this XmlDocument doc, string name, string text) {
            XmlElement xmlElement = doc.CreateElement(name);
            // Null or empty text gives an element with no children.
            if (!string.IsNullOrEmpty(text)) {
                xmlElement.AppendChild(doc.CreateTextNode(text));
            }

            return xmlElement;
        }

        public static XmlElement CreateElementWithText(this XmlDocument doc, string name, int number) {
            return doc.CreateElementWithText(name, System.Convert.ToString(number));
        }
    }
}
