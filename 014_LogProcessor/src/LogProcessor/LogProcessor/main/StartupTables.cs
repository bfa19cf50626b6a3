/*
 * Loads XML configuration files and writes their contents into database tables. System parameters
 * are set one by one with an update-or-insert. The localization, DLP compliance template and
 * severity tables are rebuilt through TableRows.Replace, which deletes every row and inserts the
 * new ones in one transaction. Each class holds only file paths, and the caller passes an open
 * SqlConnection to Update or to the Sync methods. Replace starts its own transaction on that
 * connection, so no other transaction may be pending on it. The menu builder instead reads
 * MenuList.xml from the working directory and writes through a data wrapper on an IAutoConn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>SystemConfiguration.xml's parameters (&lt;Parameter Name Value/&gt;) in tb_SystemConfiguration (Name, Value).</summary>
    public class SystemConfigTable
    {
        readonly string m_xmlFile;

        public SystemConfigTable(string xmlFile)
        {
            m_xmlFile = xmlFile;
        }

        public void Update(SqlConnection conn)
        {
            XmlDocument doc = new XmlDocument();
            // Load throws if the file is missing or malformed, and then no parameter is written;
            // the rows already in the table stay.
            doc.Load(m_xmlFile);
            // Only Parameter elements directly under the SystemConfiguration root are taken;
            // GetAttribute gives an empty string for an absent Name or Value, so such a parameter
            // is stored with an empty name or value.
            foreach (XmlElement parameter in doc.SelectNodes("/SystemConfiguration/Parameter"))
                InsertIntoSystemConfigTable(conn, parameter.GetAttribute("Name"), parameter.GetAttribute("Value"));
            Logger.Instance.InfoFormat("{0} put to tb_SystemConfiguration", m_xmlFile);
        }

        /// <summary>Sets one parameter, adding it when absent.</summary>
        public static void InsertIntoSystemConfigTable(SqlConnection conn, string name, string value)
        {
            // The update runs first and the insert only when it matched nothing, because
            // @@ROWCOUNT reflects the UPDATE; so running the sync twice leaves one row per name
            // rather than duplicates.
            SqlCommand cmd = new SqlCommand("UPDATE tb_SystemConfiguration SET Value = @Value WHERE Name = @Name;"
                + " IF @@ROWCOUNT = 0 INSERT INTO tb_SystemConfiguration (Name, Value) VALUES (@Name, @Value)", conn);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@Value", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The display names of the ID mapping's items in tb_L10nCALLEDOR (TableName, ID, Name, CodePage, Text): for each
    /// item of idmapping.xml, the texts of the string table's string of the item's name in each code page; an item with
    /// no string keeps its name, in the default code page.
    /// </summary>
    public class L10nTable
    {
        readonly string m_idMappingXml, m_stringTableXml;

        public L10nTable(string idMappingXml, string stringTableXml)
        {
            m_idMappingXml = idMappingXml;
            m_stringTableXml = stringTableXml;
        }

        public void Update(SqlConnection conn)
        {
            XmlDocument idMapping = new XmlDocument(), strings = new XmlDocument();
            idMapping.Load(m_idMappingXml);
            strings.Load(m_stringTableXml);
            List<object[]> rows = new List<object[]>();
            foreach (XmlElement item in idMapping.SelectNodes("/IDMapping/Product/Table/Item"))
            {
                // The table name comes from the item's parent Table element, which the loop's
                // XPath guarantees is an XmlElement.
                string table = ((XmlElement)item.ParentNode).GetAttribute("Name"), id = item.GetAttribute("ID"), name = item.GetAttribute("Name");
                // The search spans the whole string table (//String), so every String element with
                // that ID, at any depth, contributes its Text children; e.g. a name with texts in
                // two code pages yields two rows.
                XmlNodeList texts = strings.SelectNodes("//String[@ID=" + XPathLiteral(name) + "]/Text");
                foreach (XmlElement text in texts)
                    rows.Add(new object[] { table, id, name, text.GetAttribute("CodePage"), text.InnerText });
                // An item without any text still gets one row, so each ID mapping item appears at
                // least once in tb_L10nCALLEDOR.
                if (texts.Count == 0)
                    rows.Add(new object[] { table, id, name, StringTableXmlWrapper.DEFAULT_CODE_PAGE, name });
            }
            TableRows.Replace(conn, "tb_L10nCALLEDOR", "TableName, ID, Name, CodePage, Text", rows);
        }

        static string XPathLiteral(string value)
        {
            // An XPath 1.0 literal cannot escape its own delimiter, so the value is wrapped in
            // single quotes, or in double quotes when it holds an apostrophe; e.g. O'Neil becomes
            // "O'Neil".
            return value.Contains("'") ? "\"" + value + "\"" : "'" + value + "'";
        }
    }

    /// <summary>
    /// The DLP compliance templates: DlpClc.xml (&lt;DlpClc&gt;&lt;ComplianceTemplate ID Name Severity Description/&gt;)
    /// into tb_DataLossPreventionComplianceTemplate, the names of the severities per language
    /// (ComplianceTemplateSeverityLocalizationMapping.xml: &lt;Severity Value&gt;&lt;Text Language/&gt;) into
    /// tb_DLPComplianceTemplateSeverityL10n, and each language's template names (&lt;dir&gt;/&lt;language&gt;/&lt;file&gt;:
    /// &lt;ComplianceTemplates&gt;&lt;ComplianceTemplate ID Name Description/&gt;) into tb_DataLossPreventionComplianceTemplateL10n.
    /// Each sync replaces its table's rows.
    /// </summary>
    public class DlpComplianceTemplateTable
    {
        readonly string m_dlpClcPath;

        public DlpComplianceTemplateTable(string path)
        {
            m_dlpClcPath = path;
        }

        public void SyncComplianceTemplateSeverityLocalizationMapping(SqlConnection conn, string mappingFile)
        {
            XmlDocument doc = Load(mappingFile);
            // The row sequence is lazy and is enumerated inside Replace after the DELETE, so a
            // non-numeric Value makes int.Parse throw inside the uncommitted transaction.
            TableRows.Replace(conn, "tb_DLPComplianceTemplateSeverityL10n", "Severity, Language, Name", doc.SelectNodes("//Severity/Text").Cast<XmlElement>().Select(
                text => new object[] { int.Parse(((XmlElement)text.ParentNode).GetAttribute("Value")), text.GetAttribute("Language"), text.InnerText }));
        }

        public void SyncComplianceTemplates(SqlConnection conn)
        {
            XmlDocument doc = Load(m_dlpClcPath);
            // ID and Severity are parsed as ints, and GetAttribute gives an empty string when one
            // is absent, so a template missing either attribute throws.
            TableRows.Replace(conn, "tb_DataLossPreventionComplianceTemplate", "TemplateID, Name, Severity, Description", doc.SelectNodes("/DlpClc/ComplianceTemplate").Cast<XmlElement>().Select(
                t => new object[] { int.Parse(t.GetAttribute("ID")), t.GetAttribute("Name"), int.Parse(t.GetAttribute("Severity")), t.GetAttribute("Description") }));
        }

        public void SyncLocalizedComplianceTemplates(SqlConnection conn, string dir, string fileName)
        {
            // All language files are gathered into one in-memory document, so that a single XPath
            // query can yield every template together with the Language attribute of its parent.
            XmlDocument all = new XmlDocument();
            XmlElement root = all.CreateElement("Languages");
            all.AppendChild(root);
            // Each subdirectory of dir is a language named by its folder; e.g. dir/de/fileName
            // gives rows with Language "de". Folders without the file are skipped.
            foreach (string language in Directory.GetDirectories(dir))
            {
                string file = Path.Combine(language, fileName);
                if (!File.Exists(file)) continue;
                // ImportNode copies the file's root into this document, because a node from
                // another XmlDocument cannot be appended directly.
                XmlElement templates = (XmlElement)root.AppendChild(all.ImportNode(Load(file).DocumentElement, true));
                templates.SetAttribute("Language", Path.GetFileName(language));
            }
            // The step after /Languages is *, so templates directly under each imported root are
            // taken whatever that root is named.
            TableRows.Replace(conn, "tb_DataLossPreventionComplianceTemplateL10n", "TemplateID, Language, Name, Description", all.SelectNodes("/Languages/*/ComplianceTemplate").Cast<XmlElement>().Select(
                t => new object[] { int.Parse(t.GetAttribute("ID")), ((XmlElement)t.ParentNode).GetAttribute("Language"), t.GetAttribute("Name"), t.GetAttribute("Description") }));
        }

        static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities that the file references are not
            // fetched while it loads.
            doc.XmlResolver = null;
            doc.Load(file);
            return doc;
        }
    }

    /// <summary>The rows of a table synced from a file: the table's rows are replaced, in one transaction.</summary>
    static class TableRows
    {
        public static void Replace(SqlConnection conn, string table, string columns, IEnumerable<object[]> rows)
        {
            // Column names are split on ", " exactly, so the columns string must use that
            // separator. Each name becomes a parameter name, and row[i] must follow the same
            // order.
            string[] names = columns.Split(new[] { ", " }, StringSplitOptions.None);
            int count = 0;
            using (SqlTransaction trans = conn.BeginTransaction())
            {
                // The DELETE and the inserts share trans. If an insert or the row source throws,
                // the using disposes the uncommitted transaction, which rolls it back, and the old
                // rows remain.
                new SqlCommand("DELETE FROM " + table, conn, trans).ExecuteNonQuery();
                foreach (object[] row in rows)
                {
                    // For columns "Severity, Language, Name" this builds INSERT INTO t (Severity,
                    // Language, Name) VALUES (@Severity, @Language, @Name).
                    SqlCommand cmd = new SqlCommand("INSERT INTO " + table + " (" + columns + ") VALUES (@" + string.Join(", @", names) + ")", conn, trans);
                    for (int i = 0; i < names.Length; i++) cmd.Parameters.AddWithValue("@" + names[i], row[i]);
                    // count sums the affected rows, one per insert, for the log line.
                    count += cmd.ExecuteNonQuery();
                }
                trans.Commit();
            }
            Logger.Instance.InfoFormat("{0} rows put to {1}", count, table);
        }
    }

    /// <summary>
    /// The console's menu, MenuList.xml (nested &lt;Menu ID Name URL HelpURL/&gt;, a child under its parent, in display
    /// order), written to tb_MenuList through 010's MenuListDatabaseWrapper.
    /// </summary>
    public static class MenuListBuilder
    {
        public const string MenuListFile = "MenuList.xml";

        public static void SyncMenuList(IAutoConn conn)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(MenuListFile);
            MenuListDatabaseWrapper wrapper = new MenuListDatabaseWrapper(conn, "tb_MenuList");
            // The schema is read before NewRow, so the row has the MenuID and other columns;
            // ClearTable then empties the table before the new menus.
            wrapper.RetrieveSchemaFromDatabase();
            wrapper.ClearTable();
            int order = 0;
            // //Menu returns menus in document order, a parent before its children, so MenuOrder
            // numbers them as the file lists them, starting at 1.
            foreach (XmlElement menu in doc.SelectNodes("//Menu"))
            {
                DataRow row = wrapper.NewRow();
                XmlElement parent = menu.ParentNode as XmlElement;
                row["MenuID"] = menu.GetAttribute("ID");
                // A top-level menu, whose parent is not a Menu element, gets DBNull as its
                // ParentMenuID.
                row["ParentMenuID"] = parent != null && parent.Name == "Menu" ? (object)parent.GetAttribute("ID") : DBNull.Value;
                row["MenuName"] = menu.GetAttribute("Name");
                row["MenuURL"] = menu.GetAttribute("URL");
                row["HelpURL"] = menu.GetAttribute("HelpURL");
                row["MenuOrder"] = ++order;
            }
            wrapper.UpdateToDatabase();
            Logger.Instance.InfoFormat("{0} menus put to tb_MenuList", order);
        }
    }
}
