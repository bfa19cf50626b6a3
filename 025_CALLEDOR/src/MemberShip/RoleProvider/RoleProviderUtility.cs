/*
 * Finds the install path in the system configuration XML once, keeps it in a static field, and
 * builds the Web.Config path by appending a fixed relative path to it.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager
{
    public class RoleProviderUtility
    {
        private static string m_InstallPath = string.Empty;
        private static string m_LoggerLocation = string.Empty;
        private const string INSTALL_PATH = "m_strTMS_InstallPath";
		private const string WEB_CONFIGURE_PATH = @"WebUI\WebApp\Web.Config";
		
		#region Var
        public static string GetInstallPath()
        {
            // An empty string means "not loaded". If the configuration yields an empty value, the
            // file is loaded again on every call.
            if (m_InstallPath == string.Empty)
            {
                AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.SystemConfigurationXmlWrapper systemConifClass = new AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.SystemConfigurationXmlWrapper();
                systemConifClass.LoadFromFile(string.Empty);
                m_InstallPath = systemConifClass.GetValueByParameterName(INSTALL_PATH);
            }

            return m_InstallPath;
        }

        public static string GetLoggerLocation()
        {
            if (m_LoggerLocation == string.Empty)
            {
                // Joined by plain concatenation, so the install path must end with a separator.
                // For example, "C:\App\" gives "C:\App\WebUI\WebApp\Web.Config".
                m_LoggerLocation = GetInstallPath() + WEB_CONFIGURE_PATH;
            }
            return m_LoggerLocation;
        }
		#endregion
    }
}
