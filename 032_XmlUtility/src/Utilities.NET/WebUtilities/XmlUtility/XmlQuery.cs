using System.IO;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.Utilities.XmlUtility
{
    /// <summary>
    /// XPath queries over one XML document.
    /// </summary>
    public class XmlQuery
    {
        public delegate void EvalNodeIterator(XPathNodeIterator nodeIt);

        private XPathNavigator m_navigator;

        public XmlQuery(string file)
        {
            m_navigator = new XPathDocument(file).CreateNavigator();
        }

        public XmlQuery(TextReader reader)
        {
            m_navigator = new XPathDocument(reader).CreateNavigator();
        }

        public XPathNodeIterator Select(string xpath)
        {
            return m_navigator.Select(xpath);
        }
    }
}
