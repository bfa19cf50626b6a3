/*
 * Answers questions about an XML log-maintenance configuration file whose path is given to the
 * constructor. The table check loads the file into a new XmlDocument on each call. It then scans
 * the LogItem elements under the LogMaintainence root for an exact tablename match. The type
 * lookup instead goes through an XmlQuery object created once from the same path, and takes the
 * first visible LogItem of the given type.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using AlmeZo.CALLEDOR.Utilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    public class LogMaintainenceCfgWrapper
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LogMaintainenceCfgWrapper(string file)
        {
            m_StrXmlFile = file;
            m_xmlQuery = new XmlQuery(m_StrXmlFile);
        }

        /// <summary>
        /// Validate if found the table of m_StrXmlFile
        /// </summary>
        /// <param name="strTableNameList">Table list from request</param>
        /// <returns>true if found</returns>
        public bool IsValidTable(string strTableNameList)
        {

            bool bRet = false;
            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(m_StrXmlFile);
                XmlNodeList nodeList = doc.SelectNodes("/LogMaintainence/LogItem");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    // The match is exact and case-sensitive; an element without a tablename
                    // attribute makes this throw, and the catch below rewraps that exception.
                    if (nodeList[i].Attributes["tablename"].Value == strTableNameList)
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is rethrown as a plain Exception carrying the full ToString text, so
                // callers cannot catch it by its original type.
                throw (new Exception(ex.ToString()));
            }
            return bRet;
        }

        /// <summary>
        /// Get the visible log item of the given type
        /// </summary>
        /// <param name="type">type number</param>
        /// <param name="logItem">log type item, null if not found</param>
        public void GetLogItemByType(int type, out  LogItem logItem)
        {


            string xpath = "//LogMaintainence/LogItem[@type='?TYPE' and @visible='true']";
            // For type 3 this yields //LogMaintainence/LogItem[@type='3' and @visible='true'].
            xpath = xpath.Replace("?TYPE", type.ToString());


            LogItem log = new LogItem();
            // The lambda cannot capture an out parameter, so it writes to this local and sets it
            // to null when nothing matches.
            LogItem outLog = log;

            outLog.m_type = type;
            outLog.m_name = string.Empty;
            outLog.m_tables = string.Empty;

            XmlQuery.EvalNodeIterator evalItem = new XmlQuery.EvalNodeIterator((System.Xml.XPath.XPathNodeIterator nodeIt) =>
            {
                // Only the first match is read; GetAttribute gives an empty string for a missing
                // attribute.
                if (null != nodeIt && nodeIt.MoveNext())
                {
                    XPathNavigator item = nodeIt.Current;
                    outLog.m_name = item.GetAttribute("name", "");
                    outLog.m_tables = item.GetAttribute("tablename", "");
                }
                else
                {
                    outLog = null;
                }
            });
            evalItem(m_xmlQuery.Select(xpath));

            if (null == outLog)
            {
                logItem = null;
            }
            else{
                logItem = outLog;                        
            }
            
        }

        private XmlQuery m_xmlQuery;
        private string m_StrXmlFile;
    }
}
