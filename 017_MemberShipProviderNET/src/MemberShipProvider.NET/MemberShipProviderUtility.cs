/*
 * Reads the install path from the system configuration XML, derives the Web.Config location from
 * it and caches both in static fields. It also converts hex strings into byte arrays.
 */
using System;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.Globalization;
using System.Web.Configuration;


namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    public class MemberShipProviderUtility
    {
        private static string m_InstallPath = string.Empty;
        private static string m_LoggerLocation = string.Empty;

        private const string INSTALL_PATH = "m_strTMS_InstallPath";
        private static readonly string WEB_CONFIGURE_PATH = Path.Combine("WebUI", "WebApp", "Web.Config");

        public static string GetInstallPath()
        {
            // String.Empty means not yet loaded, so an empty configured value is read again on
            // every call.
            if (m_InstallPath == String.Empty)
            {
                SystemConfigurationXmlWrapper xmlUtil = new SystemConfigurationXmlWrapper();
                xmlUtil.LoadFromFile(String.Empty);
                m_InstallPath = xmlUtil.GetValueByParameterName(INSTALL_PATH);
            }
            return m_InstallPath;
        }

        public static string GetLoggerLocation()
        {
            if (m_LoggerLocation == String.Empty)
            {
                // Plain concatenation adds no separator, so the install path must end with one.
                // For example, C:\App\ gives C:\App\WebUI\WebApp\Web.Config.
                m_LoggerLocation = GetInstallPath() + WEB_CONFIGURE_PATH;
            }

            return m_LoggerLocation;
        }

        /// <summary> 
        /// convert hex string to byte array 
        /// </summary> 
        /// <param name="strHex">hex string to convert</param> 
        public static byte[] ConvertHexStringToByteArray(string strHex)
        {
            // Each byte uses two characters, and an odd trailing character is dropped, so 0A1F3
            // gives {0x0A, 0x1F}. A pair that is not valid hex throws FormatException.
            int iBLen = strHex.Length / 2;
            byte[] bArray = new byte[iBLen];
            for (int i = 0; i < iBLen; i++)
            {
                bArray[i] = byte.Parse(strHex.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return bArray;
        }
 
    }
}
