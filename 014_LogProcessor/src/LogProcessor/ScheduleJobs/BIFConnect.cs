/*
 * Builds an XML report of every tb_BIFInfo row into memory, tagged with this server's GUID, then
 * posts it over HTTP and reports whether the answer was 2xx. The body is fully written and the
 * pooled connection released before the request opens, so a slow receiver never holds a database
 * connection.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.ScheduleJobs
{
    /// <summary>
    /// The BIFConnect job (Program schedules it when m_BIFConnectEnable is 1): posts the feature use that tb_BIFInfo
    /// counts (CALLEDORBifHelper) to m_BIFConnectURL as XML, &lt;BIFInfo Server="this server's GUID"&gt;&lt;Item Category
    /// Name Value UseCount LastUsed/&gt;...; true when the receiver answers 2xx.
    /// </summary>
    public class BIFConnect
    {
        public bool Send(TmConnectionPool connPool, string url)
        {
            MemoryStream body = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark, matching the charset in ContentType;
            // disposing the writer flushes into body, and the MemoryStream stays open because
            // CloseOutput defaults to false.
            using (XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("BIFInfo");
                writer.WriteAttributeString("Server", CALLEDORInfo.GUID.ToString());
                using (IAutoConn conn = connPool.GetConnection())
                using (SqlDataReader reader = new SqlCommand("SELECT Category, Name, Value, UseCount, LastUsed FROM tb_BIFInfo ORDER BY Category, Name", conn.SqlConn).ExecuteReader())
                    while (reader.Read())
                    {
                        writer.WriteStartElement("Item");
                        writer.WriteAttributeString("Category", reader.GetString(0));
                        writer.WriteAttributeString("Name", reader.GetString(1));
                        // Value is read through the indexer and ToString, so a null column becomes
                        // an empty string, while the other columns use typed getters.
                        writer.WriteAttributeString("Value", reader["Value"].ToString());
                        writer.WriteAttributeString("UseCount", reader.GetInt32(3).ToString());
                        // The "s" format gives a sortable ISO 8601 time without a time zone.
                        writer.WriteAttributeString("LastUsed", reader.GetDateTime(4).ToString("s"));
                        writer.WriteEndElement();
                    }
                writer.WriteEndElement();
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            using (Stream stream = request.GetRequestStream())
                body.WriteTo(stream);
            // GetResponse throws a WebException for 4xx and 5xx answers, so those reach the caller
            // as exceptions rather than as false.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Logger.Instance.InfoFormat("BIF information posted to {0}: {1}", url, response.StatusCode);
                // Integer division by 100 keeps the status class; e.g. 204 / 100 = 2 counts as
                // success, while 302 / 100 = 3 does not.
                return (int)response.StatusCode / 100 == 2;
            }
        }
    }
}
