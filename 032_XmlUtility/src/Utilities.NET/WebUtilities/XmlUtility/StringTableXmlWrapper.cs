/*
 * Looks up display names in a string table document by product type, category and string ID, for a
 * code page chosen at construction or given per call. The search matches product Type and category
 * Name exactly and case-sensitively, then compares string IDs and code pages without regard to
 * case. A matching string with no text in the requested code page falls back to en_US; if it has
 * neither, the search goes on to later strings with the same ID. When nothing is found, the ID
 * itself is returned.
 */
using System;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// The console's display names: StringTable.xml,
    /// &lt;StringTable&gt;&lt;Product Type=".."&gt;&lt;Category Name=".."&gt;&lt;String ID=".."&gt;&lt;Text CodePage="en_US"&gt;name&lt;/Text&gt;...
    /// A name missing in a code page is taken from en_US; an ID missing altogether is its own name.
    /// </summary>
    public class StringTableXmlWrapper : XmlWrapper
    {
        public const string DEFAULT_CODE_PAGE = "en_US";
        private string m_codePage;

        public StringTableXmlWrapper(string codePage)
        {
            // A null or empty code page becomes en_US.
            m_codePage = string.IsNullOrEmpty(codePage) ? DEFAULT_CODE_PAGE : codePage;
        }

        public string GetDisplayNameByID(string id, string productType, string category)
        {
            return GetDisplayNameByID(id, productType, category, m_codePage);
        }

        public string GetDisplayNameByID(string id, string productType, string category, string codePage)
        {
            foreach (XmlElement product in m_doc.DocumentElement.SelectNodes("Product"))
            {
                if (product.GetAttribute("Type") != productType) continue;
                foreach (XmlElement cat in product.SelectNodes("Category"))
                {
                    if (cat.GetAttribute("Name") != category) continue;
                    foreach (XmlElement str in cat.SelectNodes("String"))
                    {
                        if (!string.Equals(str.GetAttribute("ID"), id, StringComparison.OrdinalIgnoreCase)) continue;
                        string text = Text(str, codePage) ?? Text(str, DEFAULT_CODE_PAGE);
                        // A null here does not end the search; a later String with the same ID can
                        // still answer.
                        if (text != null) return text;
                    }
                }
            }
            // An unknown ID comes back unchanged, so it shows as its own name.
            return id;
        }

        private static string Text(XmlElement str, string codePage)
        {
            foreach (XmlElement text in str.SelectNodes("Text"))
                if (string.Equals(text.GetAttribute("CodePage"), codePage, StringComparison.OrdinalIgnoreCase)) return text.InnerText;
            return null;
        }
    }
}
