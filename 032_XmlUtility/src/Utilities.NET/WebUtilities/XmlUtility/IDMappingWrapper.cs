using System;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// The ID-to-name tables of IDMapping.xml:
    /// &lt;IDMapping&gt;&lt;Product Type=".."&gt;&lt;Table Name=".."&gt;&lt;Item ID=".." Name=".."/&gt;...
    /// </summary>
    public class IDMappingWrapper : XmlWrapper
    {

        /// <summary>The name of the item with that ID; null when there is none.</summary>
        public string GetNamebyIDFromIDMappingTable(int id, string productType, string table)
        {
            XmlElement item = Find(productType, table, "ID", id.ToString());
            return item == null ? null : item.GetAttribute("Name");
        }

        /// <summary>The alias of the item with that ID (its Alias, else its name); null when there is none.</summary>
        public string GetAliasNamebyIDFromIDMappingTable(int id, string productType, string table)
        {
            XmlElement item = Find(productType, table, "ID", id.ToString());
            return item == null ? null : item.HasAttribute("Alias") ? item.GetAttribute("Alias") : item.GetAttribute("Name");
        }

        /// <summary>The ID of the item with that name; -1 when there is none.</summary>
        public int GetIDbyNameFromIDMappingTable(string name, string productType, string table)
        {
            int id;
            string stringId = GetStringIDbyNameFromIDMappingTable(name, productType, table);
            return int.TryParse(stringId, out id) ? id : -1;
        }

        /// <summary>The ID, as written, of the item with that name; null when there is none.</summary>
        public string GetStringIDbyNameFromIDMappingTable(string name, string productType, string table)
        {
            XmlElement item = Find(productType, table, "Name", name);
            return item == null ? null : item.GetAttribute("ID");
        }

        private XmlElement Find(string productType, string table, string attribute, string value)
        {
            foreach (XmlElement product in m_doc.DocumentElement.SelectNodes("Product"))
            {
                if (product.GetAttribute("Type") != productType) continue;
                foreach (XmlElement t in product.SelectNodes("Table"))
                {
                    if (t.GetAttribute("Name") != table) continue;
                    foreach (XmlElement item in t.SelectNodes("Item"))
                        if (string.Equals(item.GetAttribute(attribute), value, StringComparison.OrdinalIgnoreCase)) return item;
                }
            }
            return null;
        }
    }
}
