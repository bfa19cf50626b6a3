/*
 * Loads an XML file, applies in-memory edits located by XPath, and writes the result back. The
 * first edit loads the document if Load was not called. Each successful edit sets a flag that Save
 * checks, so a run where no XPath matches writes nothing.
 */
using System;
using System.Xml;

namespace ConfigUpdateTool
{
    class ConfigUpdator
    {
        private string configFile_;
        private XmlDocument xmlDoc_;
        private bool modified_ = false;

        public string ConfigFile
        {
            get { return configFile_; }
            set { configFile_ = value; }
        }

        public bool IsModified { get { return modified_; } }

        public ConfigUpdator()
        {
        }

        public void Load()
        {
            if (ConfigFile != String.Empty)
            {
                xmlDoc_ = new XmlDocument();
                // External DTDs and entities are not fetched while loading.
                xmlDoc_.XmlResolver = null;
                xmlDoc_.Load(ConfigFile);
            }
        }

        public void FindAndReplace(string xpath, string value)
        {
            if (xmlDoc_ == null) Load();

            XmlNode node = xmlDoc_.SelectSingleNode(xpath);
            if (node != null)
            {
                // Replaces all child content of the matched node with a single text node.
                node.InnerText = value;
                modified_ = true;
            }
            else 
            {
                // A missing node is only reported: nothing is thrown and the modified flag stays
                // as it was.
                Console.WriteLine("XPath({0}) cannot be found.", xpath); 
            }
        }

        public void AddElement(string xpath, string addedElement)
        {
            if (xmlDoc_ == null) Load();

            XmlNode parentNode = xmlDoc_.SelectSingleNode(xpath);
            if (parentNode != null)
            {
                XmlDocument tmp = new XmlDocument();
                tmp.XmlResolver = null;
                tmp.LoadXml(addedElement);
                // The fragment must be imported, since a node owned by another document cannot be
                // appended directly.
                parentNode.AppendChild(xmlDoc_.ImportNode(tmp.DocumentElement, true));

                modified_ = true;
            }
        }

        public void Save()
        {
            if (xmlDoc_ != null && modified_)
            {
                xmlDoc_.Save(configFile_);
            }
        }

        public void Save(string outputFile)
        {
            if (xmlDoc_ != null && modified_ && outputFile != String.Empty)
            {
                xmlDoc_.Save(outputFile);
            }
        }
    }
}
