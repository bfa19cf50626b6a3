using System.IO;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public static class Constants
    {
        /// <summary>The server's SPCommon.xml in the install folder: the SMTP settings (SystemConfiguration's format).</summary>
        public static string SPCommonFilePath
        {
            get { return Path.Combine(CommonRegistry.GetCalledorInstallPath(), "SPCommon.xml"); }
        }
    }
}
