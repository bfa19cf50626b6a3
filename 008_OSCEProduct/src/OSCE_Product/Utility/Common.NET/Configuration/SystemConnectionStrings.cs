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

        public SystemConnectionStrings(string virtualPath, string connStrKey) : base(connStrKey)
        {
            string folder = Path.GetDirectoryName(virtualPath.TrimStart('/', '\\')) ?? "";
            m_configFile = Path.Combine(Path.Combine(Path.Combine(CommonRegistry.GetCalledorInstallPath(), "WebUI"), folder), "Web.Config");
        }

        protected override ConnectionStringSettingsCollection ConnectionStrings
        {
            get
            {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = m_configFile;
                return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings;
            }
        }
    }
}
