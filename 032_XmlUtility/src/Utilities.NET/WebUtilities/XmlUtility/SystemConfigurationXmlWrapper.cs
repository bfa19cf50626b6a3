using System.IO;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// The server's SystemConfiguration.xml: &lt;SystemConfiguration&gt;&lt;Parameter Name=".." Value=".."/&gt;...
    /// </summary>
    public class SystemConfigurationXmlWrapper : XmlWrapper
    {
        /// <summary>The default file: SystemConfiguration.xml in the install folder.</summary>
        public static string xpath
        {
            get { return Path.Combine(CommonRegistry.GetCalledorInstallPath(), "SystemConfiguration.xml"); }
        }

        public SystemConfigurationXmlWrapper()
        {
        }

        public SystemConfigurationXmlWrapper(bool loadDefaultFile)
        {
            if (loadDefaultFile) LoadFromFile("");
        }

        /// <summary>Loads the file; "" loads the default file.</summary>
        public override bool LoadFromFile(string fileName)
        {
            return base.LoadFromFile(string.IsNullOrEmpty(fileName) ? xpath : fileName);
        }

        /// <summary>The value of the named parameter; null when there is none.</summary>
        public string GetValueByParameterName(string name)
        {
            if (m_doc == null) throw new XmlWrapperException("Error: SystemConfiguration is not loaded.");
            foreach (XmlElement parameter in m_doc.SelectNodes("/SystemConfiguration/Parameter"))
                if (parameter.GetAttribute("Name") == name) return parameter.GetAttribute("Value");
            return null;
        }
    }
}
