/*
 * Creates the XML document, elements and attributes of a widget's chart answer.
 */
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WFUtility
{
    /// <summary>Builds a widget's XML answer.</summary>
    public class WFXML
    {
        public XmlDocument CreateXMLDoc()
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, the document fetches no external entities or DTDs.
            document.XmlResolver = null;
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", ""));
            return document;
        }

        public XmlNode CreateXMLNode(ref XmlDocument document, string name)
        {
            // The element is created detached; the caller must append it to a parent or to the
            // document.
            return document.CreateNode(XmlNodeType.Element, name, "");
        }

        public void CreateAttribute(ref XmlDocument document, ref XmlNode node, string name, string value)
        {
            XmlAttribute attribute = document.CreateAttribute(name);
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }
    }
}
