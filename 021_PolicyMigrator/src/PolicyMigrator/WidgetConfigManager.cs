/*
 * Loads the product-name translations for the installed language and looks names up by product
 * type. Initialize must run before GetTranslatedProductName. It reads the widget pool config.php
 * as plain text, pulls the quoted value of WP_WEBROOT_NO_SLASH and keeps the part from its first
 * "wp". It then builds that folder's lang directory and loads the XML file named after the
 * Language registry value. XML and IO failures are printed, logged and rethrown.
 */
using Microsoft.Win32;
using System;
using System.Xml;
using System.IO;

namespace PolicyMigrator
{
    /* To get the translation data for localization */
    public class WidgetConfigManager
    {
        /// <summary>
        /// Null until Initialize succeeds; GetTranslatedProductName iterates it directly.
        /// </summary>
        private XmlNodeList m_translationItems;

        public WidgetConfigManager()
        {
        }

        public void Initialize()
        {
            try
            {
                string wpFolder = GetWidgetPoolFolder();
                string langFileLocation = GetLanguageFileLocation(wpFolder);
                // The file name is the registry Language value plus ".xml", so an empty value
                // gives just ".xml".
                string translationXML = GetCalledorLanguage() + ".xml";
                XmlDocument xmlLanguageDoc = new XmlDocument();
                xmlLanguageDoc.Load(langFileLocation + translationXML);
                m_translationItems = xmlLanguageDoc.SelectNodes("/translations/string");
            }
            catch (XmlException e)
            {
                Console.WriteLine(e.Message);
                Logger.Instance.Error(e.ToString());
                throw;
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
                Logger.Instance.Error(e.ToString());
                throw;
            }
        }

        public string GetTranslatedProductName(string productType)
        {           
            foreach (XmlNode translationItem in m_translationItems)
            {
                // Product type 15.4 is matched against id "product_15.4". The first matching
                // node's text is returned, and no match gives an empty string. Every string node
                // must carry an id attribute.
                string expectedID = "product_" + productType;

                if (translationItem.Attributes["id"].Value == expectedID)
                {
                    return translationItem.InnerText;
                }
            }
            return string.Empty;
        }

        private string GetWidgetPoolFolder()
        {
            string fileContent = ReadWFConfigFile();
            string val = GetValueOfSpecificKey(fileContent, "\"WP_WEBROOT_NO_SLASH\"");

            // The value must contain "wp"; e.g. /a/b/wp1 keeps "wp1". Without it, IndexOf returns
            // -1 and Substring throws.
            return val.Substring(val.IndexOf("wp"));
        }

        private string ReadWFConfigFile()
        {
            using (StreamReader sr = new StreamReader(GetWFWidgetPoolConfig()))
            {
                return sr.ReadToEnd();
            }
        }

        private string GetValueOfSpecificKey(string content, string key)
        {
            // Takes the text between the first two single quotes after the key, e.g. "KEY",
            // '/path/wp1' gives /path/wp1. A missing key makes startIndex -1, so the search starts
            // at the beginning and the first quoted value in the file is taken.
            int startIndex = content.IndexOf(key);
            int valueStartIndex = content.IndexOf("'", startIndex + 1);
            int valueEndIndex = content.IndexOf("'", valueStartIndex + 1);
            string val = content.Substring(valueStartIndex, valueEndIndex - valueStartIndex + 1);
            // The substring keeps both enclosing quotes, and Replace removes them.
            val = val.Replace("'", "");

            return val;
        }

        private string GetLanguageFileLocation(string wpFolder)
        {
            // The widget pool path begins with a slash and is appended to the home directory. The
            // result ends in a slash so that the language file name can be added directly.
            return string.Format("{0}{1}/{2}/widgetBase/modProduct/lang/", Global.GetCalledorHomeDirectory(),
                                                                "/WebUI/WebApp/widget/repository/widgetPool",
                                                                wpFolder);
        }

        private string GetCalledorLanguage()
        {
            /* To get the language setting of calledor */
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\TVCS", "Language", string.Empty).ToString();
        }

        private string GetWFWidgetPoolConfig()
        {
            return Global.GetCalledorHomeDirectory() + "/WebUI/WebApp/widget/repository/widgetPool/config.php";
        }
    }   
}
