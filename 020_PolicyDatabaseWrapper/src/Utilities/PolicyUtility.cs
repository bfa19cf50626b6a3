using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility
{
    /// <summary>Conversions between the policy UI's JSON and the policy database.</summary>
    public static class PolicyUtility
    {
        /// <summary>
        /// A sorting rule from the UI as the SQL that finds its entities:
        /// exec [sp_SCloudQueryEntityFromRule] 'field,...','value;value;...',..., 'user', 'type'.
        /// </summary>
        public static string ConvertRuleFromJSONToSQL(string userGUID, string policyType, string rule)
        {
            JObject jsonObj = JObject.Parse(rule);

            StringBuilder column = new StringBuilder("'");
            StringBuilder value = new StringBuilder("'");

            foreach (var item in jsonObj.Properties())
            {
                JToken first = ((JProperty)item).Value.First;

                column.Append(EscapeSqlLiteral(((JProperty)item).Name) + ",");
                value.Append("''");

                while (first != null)
                {
                    /* Values sit in a literal nested inside another literal, so quotes are doubled twice */
                    value.Append(EscapeSqlLiteral(EscapeSqlLiteral(Convert.ToString(first.Last))) + ";");
                    first = first.Next;
                }

                value.Append("'',");
            }

            value.Append("'");
            column.Append("'");

            string column2 = column.ToString();
            string value2 = value.ToString();

            string cmdTemplate = "exec [sp_SCloudQueryEntityFromRule]{0},{1},'{2}','{3}'";

            string sqlCmd = string.Format(cmdTemplate, column2, 
                                                       value2, 
                                                       EscapeSqlLiteral(userGUID),
                                                       EscapeSqlLiteral(policyType));

            return sqlCmd;
        }

        /// <summary>
        /// A table as JSON: its XML (DataTable.WriteXml: a row element per row under DocumentElement) converted by
        /// Json.NET; omitRoot leaves out the DocumentElement level. An empty table gives {"DocumentElement":null}.
        /// </summary>
        public static string ConvertToJSON(DataTable dt, bool omitRoot)
        {
            StringWriter xml = new StringWriter();
            dt.WriteXml(xml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml.ToString());
            return JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.None, omitRoot);
        }

        private static string EscapeSqlLiteral(string text)
        {
            return (text ?? string.Empty).Replace("'", "''");
        }
    }
}
