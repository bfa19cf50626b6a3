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

        public delegate void EvalString(string value);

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

        /// <summary>Calls back with the value of each node that the path selects.</summary>
        public void Select(string xpath, EvalString eval)
        {
            foreach (XPathNavigator node in m_navigator.Select(xpath))
                eval(node.Value);
        }

        /// <summary>Calls back with the value of each node that the path selects under each node of the context.</summary>
        public void Select(XPathNodeIterator context, string relativeXpath, EvalString eval)
        {
            while (context.MoveNext())
            {
                foreach (XPathNavigator node in context.Current.Select(relativeXpath))
                    eval(node.Value);
            }
        }
    }
}
