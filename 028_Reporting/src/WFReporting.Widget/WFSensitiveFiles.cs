/*
 * Serves the DLP sensitive-file widgets and the suspicious-object list as chart XML or JSON
 * strings. Every sensitive-file answer goes through GetSensitiveFiles, which turns the request's D
 * field into a start and end time and runs one query on fn_SensitiveFiles, scoped by the user and
 * the widget's reference key; each caller supplies the select list, grouping and order. The three
 * top charts differ only in the column they count, and the per-day chart fills days that have no
 * rows with zero. SuspiciousObjectList queries tb_SuspiciousObject directly and pages the result
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    /// <summary>
    /// The sensitive-file widgets (tb_SensitiveFileLog, fn_SensitiveFiles) and the suspicious-object list
    /// (tb_SuspiciousObject), over the request's day range (D) and the widget's scope.
    /// </summary>
    public partial class WFReporting
    {
        /// <summary>The sensitive files of the range, as the columns asked for, grouped and ordered.</summary>
        private DataTable GetSensitiveFiles(DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, WFTMCMScope.TreeSelection iUserSelection,
                                            HttpRequest Request, string strColumns, string strGroupBy, string strOrderBy)
        {
            // GetTimeRangeByType fills both dates as strings from D; they are parsed back below
            // with the invariant culture.
            string startDate = null, endDate = null;
            GetTimeRangeByType(CurrentTime, ref startDate, ref endDate, getRequestValue(Request, "D"));
            // The select list, GROUP BY and ORDER BY are pasted in from the caller, so every
            // column in strColumns must be grouped or aggregated; only the range, user, scope key
            // and selection go in as parameters.
            SqlCommand command = new SqlCommand("SELECT " + strColumns + " FROM fn_SensitiveFiles(@StartTime, @EndTime, @UserGuid, @ReferenceKey, @UserSelection)"
                + " GROUP BY " + strGroupBy + " ORDER BY " + strOrderBy);
            command.Parameters.Add("@StartTime", SqlDbType.DateTime).Value = Convert.ToDateTime(startDate, CultureInfo.InvariantCulture);
            command.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = Convert.ToDateTime(endDate, CultureInfo.InvariantCulture);
            command.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
            // The reference key ties the query to this widget's saved scope for this user; with
            // UserSelection ALL the function counts every node the user reaches instead.
            command.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = new WFCMScope().MakeReferenceKey(strWID, CmUser.UserName);
            command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;
            return WFUtility.GetDBResult(command);
        }

        /// <summary>The most sensitive files per one column (the topcount most, 10 by default), as a chart of sets.</summary>
        private string SensitiveFilesTopChart(string strColumn, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            string topcount = getRequestValue(Request, "topcount");
            // Without topcount the chart shows 10 sets; a given value is parsed as a whole number.
            int top = string.IsNullOrEmpty(topcount) ? 10 : int.Parse(topcount);
            // Ordering by count and then by the first column, the name, puts equal counts in name
            // order, so the cut at top always falls in the same place: with counts a=7, b=7, c=9,
            // the order is c, a, b.
            DataTable table = GetSensitiveFiles(CurrentTime, CmUser, strWID, iUserSelection, Request, strColumn + " AS name, COUNT(*) AS count", strColumn, "COUNT(*) DESC, 1");
            WFXML wfxml = new WFXML();
            XmlDocument doc = wfxml.CreateXMLDoc();
            XmlNode chart = wfxml.CreateXMLNode(ref doc, "chart");
            // Both bounds stop the loop: with topcount 5 and 12 rows, five sets are written; with
            // 3 rows, three.
            for (int i = 0; i < table.Rows.Count && i < top; i++)
            {
                XmlNode set = wfxml.CreateXMLNode(ref doc, "set");
                wfxml.CreateAttribute(ref doc, ref set, "label", table.Rows[i]["name"].ToString());
                wfxml.CreateAttribute(ref doc, ref set, "value", table.Rows[i]["count"].ToString());
                chart.AppendChild(set);
            }
            // The GMT node goes after the sets, inside chart, before chart becomes the document
            // root.
            AddGMTNode(ref doc, ref chart, CurrentTime, DateTime.Now);
            doc.AppendChild(chart);
            return doc.InnerXml;
        }

        /// <summary>The sensitive files found on each day of the range.</summary>
        public string SensitiveFilesOverTime(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            // Style 120 writes yyyy-mm-dd hh:mi:ss and varchar(10) keeps only yyyy-mm-dd, so rows
            // group by calendar day and match the key built in the loop below.
            DataTable table = GetSensitiveFiles(CurrentTime, CmUser, strWID, iUserSelection, Request,
                "CONVERT(varchar(10), DetectedTime, 120) AS day, COUNT(*) AS count", "CONVERT(varchar(10), DetectedTime, 120)", "1");
            WFXML wfxml = new WFXML();
            XmlDocument doc = wfxml.CreateXMLDoc();
            XmlNode chart = wfxml.CreateXMLNode(ref doc, "chart");
            XmlNode categories = wfxml.CreateXMLNode(ref doc, "categories");
            XmlNode dataset = wfxml.CreateXMLNode(ref doc, "dataset");
            wfxml.CreateAttribute(ref doc, ref dataset, "seriesName", "files");
            // The axis runs over local calendar days and ends at the day of CurrentTime.
            DateTime today = CurrentTime.ToLocalTime().Date;
            // Starting 1 - DayRange days back gives exactly DayRange points including today:
            // OneWeek (7) runs from six days back to today.
            for (DateTime day = today.AddDays(1 - (int)DayRange); day <= today; day = day.AddDays(1))
            {
                XmlNode category = wfxml.CreateXMLNode(ref doc, "category");
                wfxml.CreateAttribute(ref doc, ref category, "label", day.ToString(WFUtility.GetShortDateFormat(), CultureInfo.InvariantCulture));
                categories.AppendChild(category);
                // Each day is looked up by its yyyy-MM-dd key; a day with no detections gets the
                // value 0, so categories and sets stay the same length.
                DataRow[] rows = table.Select("day = '" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'");
                XmlNode set = wfxml.CreateXMLNode(ref doc, "set");
                wfxml.CreateAttribute(ref doc, ref set, "value", rows.Length == 0 ? "0" : rows[0]["count"].ToString());
                dataset.AppendChild(set);
            }
            chart.AppendChild(categories);
            chart.AppendChild(dataset);
            AddGMTNode(ref doc, ref chart, CurrentTime, DateTime.Now);
            doc.AppendChild(chart);
            return doc.InnerXml;
        }

        /// <summary>
        /// The range of the top charts comes from the request's D field through GetSensitiveFiles;
        /// this one counts by file name.
        /// </summary>
        public string TopSensitiveFilesDetected(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            return SensitiveFilesTopChart("FileName", CurrentTime, CmUser, strWID, Request, iUserSelection);
        }

        public string TopSensitiveMachines(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            return SensitiveFilesTopChart("MachineName", CurrentTime, CmUser, strWID, Request, iUserSelection);
        }

        public string TopTemplateMatches(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            return SensitiveFilesTopChart("Template", CurrentTime, CmUser, strWID, Request, iUserSelection);
        }

        /// <summary>The rules (templates) that found files in the range, with how many: {"Data": [{Rule, Count}]}.</summary>
        public string GetRuleList(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // Template is renamed to [Rule] in brackets because RULE is a reserved word in T-SQL;
            // the rules are ordered by name, not by count.
            result.Add("Data", GetSensitiveFiles(CurrentTime, CmUser, strWID, iUserSelection, Request, "Template AS [Rule], COUNT(*) AS Count", "Template", "Template"));
            return new WFJSON().SerializeToJSON(result);
        }

        /// <summary>The DLP channels: {"Data": [{Channel, Name}]}.</summary>
        public string GetChannelList(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // The channel list comes from tb_DLPChannel alone, with no range or scope filter.
            result.Add("Data", WFUtility.GetDBResult(new SqlCommand("SELECT Channel, Name FROM tb_DLPChannel ORDER BY Name")));
            return new WFJSON().SerializeToJSON(result);
        }

        /// <summary>Whether the scope's endpoints report sensitive files in the range: {"Status": 1 or 0, "Count": files}.</summary>
        public string CheckSt(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            // Grouping by EntityGuid gives one count per endpoint, and the loop adds them up:
            // endpoints with 4 and 1 files give Count 5 and Status 1; no rows give Count 0 and
            // Status 0.
            DataTable table = GetSensitiveFiles(CurrentTime, CmUser, strWID, iUserSelection, Request, "COUNT(*) AS Count", "EntityGuid", "1");
            int count = 0;
            foreach (DataRow row in table.Rows)
            {
                // COUNT(*) comes back as an int, which this unboxing cast requires.
                count += (int)row["Count"];
            }
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("Status", count > 0 ? 1 : 0);
            result.Add("Count", count);
            return new WFJSON().SerializeToJSON(result);
        }

        /// <summary>The suspicious objects met in the range, riskiest and latest first, a page of PageSize from StartIndex
        /// (1-based): {"Data": [{ID, Type, Value, Source, RiskLevel, LastDetected}], "TotalCount": all}.</summary>
        public string SuspiciousObjectList(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request)
        {
            string startDate = null, endDate = null;
            GetTimeRangeByType(CurrentTime, ref startDate, ref endDate, getRequestValue(Request, "D"));
            string startIndex = getRequestValue(Request, "StartIndex"), pageSize = getRequestValue(Request, "PageSize");
            // Objects with no EntityGuid are included in every result; the others appear only when
            // their entity is among the nodes that fn_ACL_AccessibleNodes gives for the user. ID
            // ends the ORDER BY so that rows with the same risk and time keep one order from page
            // to page.
            SqlCommand command = new SqlCommand("SELECT ID, Type, Value, Source, RiskLevel, LastDetected FROM tb_SuspiciousObject "
                + "WHERE LastDetected >= @StartTime AND LastDetected <= @EndTime AND (EntityGuid IS NULL OR EntityGuid IN (SELECT Guid FROM fn_ACL_AccessibleNodes(@UserGuid, 0))) "
                + "ORDER BY RiskLevel DESC, LastDetected DESC, ID");
            command.Parameters.Add("@StartTime", SqlDbType.DateTime).Value = Convert.ToDateTime(startDate, CultureInfo.InvariantCulture);
            command.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = Convert.ToDateTime(endDate, CultureInfo.InvariantCulture);
            command.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
            DataTable table = WFUtility.GetDBResult(command);
            // TotalCount is taken before paging, so the client sees the size of the whole result.
            int total = table.Rows.Count;
            // StartIndex is 1-based and defaults to 1; a missing PageSize puts the whole result on
            // one page.
            int first = string.IsNullOrEmpty(startIndex) ? 1 : int.Parse(startIndex), size = string.IsNullOrEmpty(pageSize) ? total : int.Parse(pageSize);
            // Removing rows from the end keeps the indices of the rows not yet visited valid. With
            // StartIndex 11 and PageSize 10, rows 10 through 19 (0-based) stay; a StartIndex past
            // the end leaves Data empty.
            for (int i = table.Rows.Count - 1; i >= 0; i--)
            {
                if (i < first - 1 || i >= first - 1 + size)
                {
                    table.Rows.RemoveAt(i);
                }
            }
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("Data", table);
            result.Add("TotalCount", total);
            return new WFJSON().SerializeToJSON(result);
        }
    }
}
