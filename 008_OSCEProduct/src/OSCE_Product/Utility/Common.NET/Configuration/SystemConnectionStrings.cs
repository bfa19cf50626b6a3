using System.Configuration;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.Web;

namespace AlmeZo.CALLEDOR.Utilities.Configuration
{
    /// <summary>
    /// The connectionStrings of the web console's Web.Config in the install folder, for programs
    /// outside the web console. virtualPath is a page of the console, e.g. "/WebApp/Login.aspx".
    /// </summary>
    public class SystemConnectionStrings : WebConnectionStrings
    {
        private string m_configFile;
        private ConnectionStringSettingsCollection m_connectionStrings;

        public SystemConnectionStrings(string virtualPath, string connStrKey) : base(connStrKey)
        {
            string folder = Path.GetDirectoryName(virtualPath.TrimStart('/', '\\')) ?? "";
            m_configFile = Path.Combine(CommonRegistry.GetCalledorInstallPath(), "WebUI", folder, "Web.Config");
        }

        protected override ConnectionStringSettingsCollection ConnectionStrings
        {
            get
            {
                if (m_connectionStrings == null)
                {
                    ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                    map.ExeConfigFilename = m_configFile;
                    m_connectionStrings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings;
                }
                return m_connectionStrings;
            }
        }
    }
}
