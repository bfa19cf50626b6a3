using System;
using System.Text;
using System.Runtime.InteropServices;

namespace PHPHelper
{
    /// <summary>
    /// Provides access to read and write to an INI file.
    /// </summary>
    class IniFile
    {
        /// <summary>
        /// The path of the INI file.
        /// </summary>
        string m_strPath;

        /// <summary>
        /// Windows API function to write a specific value.
        /// </summary>
        /// <param name="section">The section in the INI file that contains the key.</param>
        /// <param name="key">The key that contains the value.</param>
        /// <param name="val">The value to write.</param>
        /// <param name="filePath">The file path of the INI file.</param>
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Windows API function to retreive a specific value.
        /// </summary>
        /// <param name="section">The section in the INI file that contains the key.</param>
        /// <param name="key">The key that contains the value.</param>
        /// <param name="def">The default value returned if the key was not found.</param>
        /// <param name="retVal">The value found in the key.</param>
        /// <param name="size">The maxumim size allowed to return.</param>
        /// <param name="filePath">The file path of the INI file.</param>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, 
                                                        string key,
                                                        string def,
                                                        StringBuilder retVal,
                                                        int size,
                                                        string filePath);

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strIniPath">The path to the INI file.</param>
        public IniFile(string strIniPath)
        {
            // Windows resolves a path without a directory against the Windows directory, not the
            // process working directory.
            m_strPath = strIniPath;
        }

        /// <summary>
        /// The value is written through the Win32 profile API. Success is reported only when the
        /// call returns 1; any other result prints nothing.
        /// </summary>
        public void WriteIniValue(string strSection, string strKey, string strValue)
        {
            int retVal = WritePrivateProfileString(strSection, strKey, strValue, m_strPath);
            if (retVal == 1)
            {
                Console.WriteLine("Write {0}={1} in section {2} successfully!", strKey, strValue, strSection);
            }
        }
        public string ReadIniValue(string strSection, string strKey)
        {
            // Buffer and size are both 255, so at most 254 characters plus the terminating null
            // are copied. Longer values come back truncated.
            StringBuilder strBuilder = new StringBuilder(255);
            // A missing section or key yields the empty default, so callers cannot tell it from an
            // empty value. The returned count is ignored.
            GetPrivateProfileString(strSection, strKey, "", strBuilder, 255, m_strPath);
            return strBuilder.ToString();
        }
    }
}
