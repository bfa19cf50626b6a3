/*
 * Finds elements in an XmlDocument by a path that is split into a parent path and a final element
 * name, and sets attributes on every match. When nothing matches, one new element is appended
 * under the first node that matches the parent path. XmlSectionByXPath edits the document instance
 * it is given, and XMLModifier loads that document in its constructor and later overwrites the
 * same file with it. When the root element has a namespace URI, the expressions bind the prefix
 * "ns" to that URI and place it before the parent path and before the section name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace XMLModify.NET
{
    /// <summary>
    /// Defines the contract for reading and setting a single attribute by key.
    /// </summary>
    abstract public class XmlSection
    {
        abstract public string GetValue(ref XmlNode xmlNode, string strKey);
        abstract public void SetValue(string strKey, string strValue);
    }

    public class XmlSectionByXPath : XmlSection
    {
        /// <summary>
        /// Holds the caller's document rather than a copy, so changes are visible to whoever loaded
        /// it.
        /// </summary>
        private XmlDocument m_xmlDoc;
        private string m_path = string.Empty;
        private string m_sectionName = string.Empty;
        // Constructor
        public XmlSectionByXPath(string strPath, ref XmlDocument xmlDoc)
        {
            this.m_xmlDoc = xmlDoc;

            // The path is split at its last '/': "ProductInfo/Product" gives m_path "ProductInfo"
            // and m_sectionName "Product". A path with no '/' leaves both empty.
            for (int i = strPath.Length - 1; i >= 0; --i)
            {
                if (strPath[i] == '/')
                {
                    m_sectionName = strPath.Substring(i + 1, strPath.Length - i - 1);
                    m_path = strPath.Substring(0, i);
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the named attribute from the given node, and returns null only when the node
        /// itself is null.
        /// </summary>
        override public string GetValue(ref XmlNode xmlNode, string strKey)
        {
            string strValue = null;

            if (xmlNode != null)
            {
                strValue = xmlNode.Attributes.GetNamedItem(strKey).Value;
            }

            return strValue;
        }

        /// <summary>
        /// Sets one attribute. The array overload below repeats the same search and create steps
        /// for several keys.
        /// </summary>
        override public void SetValue(string strKey, string strValue)
        {
            List<XmlNode> xmlNodeList = new List<XmlNode>();

            XmlNamespaceManager nm = new XmlNamespaceManager(this.m_xmlDoc.NameTable);
            nm.AddNamespace("ns", this.m_xmlDoc.DocumentElement.NamespaceURI);

            XPathNavigator nav = this.m_xmlDoc.CreateNavigator();

            XPathNodeIterator sectionIterator;

            // In XPath 1.0 an unprefixed name matches only elements with no namespace, so the
            // prefixed form is needed when the root declares one.
            if (String.IsNullOrEmpty(m_xmlDoc.DocumentElement.NamespaceURI)) {
                String xPathExpr1 = String.Format("//{0}/{1}", m_path, m_sectionName);
                sectionIterator = nav.Select(xPathExpr1);
            }
            else {
                String xPathExpr2 = String.Format("//ns:{0}/ns:{1}", m_path, m_sectionName);
                sectionIterator = nav.Select(xPathExpr2, nm);
            }

            // Matches are gathered into a list first, so the tree is not modified while the
            // iterator is still walking it.
            while (sectionIterator.MoveNext())
            {
                XmlNode xmlNode = ((IHasXmlNode)sectionIterator.Current).GetNode();

                xmlNodeList.Add(xmlNode);
            }

            // When there is no match, the first node matching the parent path receives a new
            // element. If the parent is missing too, an exception is thrown and nothing is
            // changed.
            if (xmlNodeList.Count <= 0) {
                XmlNode parentNode;
                // path does not exit
                if (String.IsNullOrEmpty(m_xmlDoc.DocumentElement.NamespaceURI))
                {
                    parentNode = m_xmlDoc.SelectSingleNode("//" + m_path);
                }
                else {
                    parentNode = m_xmlDoc.SelectSingleNode("//ns:" + m_path, nm);
                }

                if (parentNode == null)
                {
                    throw new System.InvalidOperationException(m_path + " section are not found");
                }
                
                // The new element is created with no namespace URI.
                XmlNode sectionNode = m_xmlDoc.CreateNode(XmlNodeType.Element, m_sectionName, null);

                parentNode.AppendChild(sectionNode);
                xmlNodeList.Add(sectionNode);
            }

            foreach (XmlNode xmlNode in xmlNodeList)
            {
                // An existing attribute has its value replaced, and a missing one is created.
                // SetNamedItem then adds the attribute or replaces the one with the same name.
                XmlNode attrNode = xmlNode.Attributes.GetNamedItem(strKey);

                if (attrNode == null)
                {
                    attrNode = m_xmlDoc.CreateNode(XmlNodeType.Attribute, strKey, null);
                    attrNode.Value = strValue;
                }
                else
                {
                    attrNode.Value = strValue;
                }

                xmlNode.Attributes.SetNamedItem(attrNode);
            }
        }

        /// <summary>
        /// This is the overload Main uses. aryKey and aryValue are parallel by index, and every
        /// pair is applied to each matched or newly created element.
        /// </summary>
        public void SetValue(string[] aryKey, string[] aryValue)
        {
            List<XmlNode> xmlNodeList = new List<XmlNode>();

            XmlNamespaceManager nm = new XmlNamespaceManager(this.m_xmlDoc.NameTable);
            nm.AddNamespace("ns", this.m_xmlDoc.DocumentElement.NamespaceURI);

            XPathNavigator nav = this.m_xmlDoc.CreateNavigator();

            XPathNodeIterator sectionIterator;

            if (String.IsNullOrEmpty(m_xmlDoc.DocumentElement.NamespaceURI))
            {
                String xPathExpr1 = String.Format("//{0}/{1}", m_path, m_sectionName);
                sectionIterator = nav.Select(xPathExpr1);
            }
            else
            {
                String xPathExpr2 = String.Format("//ns:{0}/ns:{1}", m_path, m_sectionName);
                sectionIterator = nav.Select(xPathExpr2, nm);
            }

            while (sectionIterator.MoveNext())
            {
                XmlNode xmlNode = ((IHasXmlNode)sectionIterator.Current).GetNode();

                xmlNodeList.Add(xmlNode);
            }

            if (xmlNodeList.Count <= 0)
            {
                XmlNode parentNode;
                // XML has no namespace

                if (this.m_xmlDoc.DocumentElement.NamespaceURI == string.Empty)
                {
                    parentNode = m_xmlDoc.SelectSingleNode("//" + m_path);
                }
                else
                {
                    parentNode = m_xmlDoc.SelectSingleNode("//ns:" + m_path, nm);
                }

                if (parentNode == null)
                {
                    throw new System.InvalidOperationException(m_path + " section are not found");
                }
                
                // The new element takes the root's namespace URI, so a later search using the "ns"
                // prefix can find it.
                XmlNode sectionNode = m_xmlDoc.CreateNode(XmlNodeType.Element, m_sectionName, m_xmlDoc.DocumentElement.NamespaceURI);

                parentNode.AppendChild(sectionNode);
                xmlNodeList.Add(sectionNode);
            }

            foreach (XmlNode xmlNode in xmlNodeList)
            {
                for (int i = 0; i < aryKey.Length; ++i)
                {
                    // Null or empty keys are skipped, and their values are ignored.
                    if ((aryKey[i] != "") && (aryKey[i] != null))
                    {
                        XmlNode attrNode = xmlNode.Attributes.GetNamedItem(aryKey[i]);

                        if (attrNode == null)
                        {
                            attrNode = m_xmlDoc.CreateNode(XmlNodeType.Attribute, aryKey[i], null);
                            attrNode.Value = aryValue[i];
                        }
                        else
                        {
                            attrNode.Value = aryValue[i];
                        }

                        xmlNode.Attributes.SetNamedItem(attrNode);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Owns the loaded document and the file name it is written back to.
    /// </summary>
    class XMLModifier
    {
        private string m_strFileName;
        private XmlDocument m_xmlDoc;

        public XMLModifier(string strFileName)
        {
            // A null file name leaves the document null; GetXmlDocument then returns null and
            // WriteToFile does nothing.
            if (strFileName != null)
            {
                m_xmlDoc = new XmlDocument();
                m_strFileName = strFileName;
                // Load throws if the file is missing or the XML is malformed; in Main that
                // exception is caught and logged.
                m_xmlDoc.Load(strFileName);
            }
            else {
                m_strFileName = null;
                m_xmlDoc = null;
            }
        }

        public XmlDocument GetXmlDocument()
        {
            return m_xmlDoc;
        }

        public void WriteToFile()
        {
            if (m_xmlDoc != null)
            {
                object writeLock = new Object();

                lock (writeLock)
                {
                    // The output goes to the same file that was loaded, replacing its contents
                    // with an indented version of the document.
                    XmlTextWriter xmlWriter = new XmlTextWriter(m_strFileName, null);
                    xmlWriter.Formatting = Formatting.Indented;
                    
                    m_xmlDoc.WriteTo(xmlWriter);

                    // Flushing and closing completes the write and releases the file.
                    xmlWriter.Flush();
                    xmlWriter.Close();
                }
            }
        }
    }
}
