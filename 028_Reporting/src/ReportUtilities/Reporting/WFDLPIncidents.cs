/*
 * Serves the DLP incident widgets and actions of WFReporting from tb_DLPIncident and
 * tb_DLPFileDownloadLog. The three chart handlers build XML under a DLP root and get their rows
 * from GetDLPIncidents, which appends the RFKEY and authorization elements to that root and runs a
 * grouped query over the request's day range, limited to the user's own incidents unless the role
 * check finds a compliance officer. The detail, status and download log actions answer in JSON and
 * first call IsDLPOfficer, refusing anyone else with SQLSYN; the two updates go through DLPUpdate,
 * which turns the count of changed rows into the result code.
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
    /// The DLP incident widgets and actions (tb_DLPIncident, tb_DLPFileDownloadLog). Like the incident list, an incident
    /// is a compliance officer's to read and handle; the charts show anyone else only his own incidents.
    /// </summary>
    public partial class WFReporting
    {
        /// <summary>
        /// Each severity code is paired by index with the name at the same place in
        /// DLP_SEVERITY_NAMES, and DLPIncidentJobWidget writes one dataset per pair in this order;
        /// a NULL severity is counted as code 1, the last pair.
        /// </summary>
        private static readonly string[] DLP_SEVERITIES = { "134217728", "524288", "2048", "4", "1" };
        private static readonly string[] DLP_SEVERITY_NAMES = { "high", "medium", "low", "info", "undefined" };

        /// <summary>The incidents of the request's day range (D) that the user may see, with the chart's common elements.</summary>
        private DataTable GetDLPIncidents(DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, HttpRequest Request, string strColumns,
                                          string strGroupBy, string strOrderBy, ref XmlDocument doc, ref XmlNode root, string strWID)
        {
            // The role is read once and used twice: as the text of the authorization element and
            // to decide @Officer.
            WFXMLUtilty.DLPRoleResult role = WFUtility.Validate_User_RoleByUserGuid(CmUser);
            string startDate = null, endDate = null;
            // The D request value picks the range; the start and end come back as strings and are
            // parsed with the invariant culture when the parameters are set.
            GetTimeRangeByType(CurrentTime, ref startDate, ref endDate, getRequestValue(Request, "D"));

            XmlElement reference = doc.CreateElement("RFKEY");
            reference.InnerText = new WFCMScope().MakeReferenceKey(strWID, CmUser.UserName);
            root.AppendChild(reference);
            XmlElement authorization = doc.CreateElement("authorization");
            authorization.InnerText = role.Authorization;
            root.AppendChild(authorization);

            // strColumns, strGroupBy and strOrderBy go into the SQL text as they are, so each
            // caller passes fixed expressions; the range, role and user go in as parameters. Both
            // ends of the range are included.
            SqlCommand command = new SqlCommand("SELECT " + strColumns + " FROM tb_DLPIncident WHERE ReceivedTime >= @StartDate AND ReceivedTime <= @EndDate"
                + " AND (@Officer = 1 OR UserGUID = @UserGuid) GROUP BY " + strGroupBy + " ORDER BY " + strOrderBy);
            command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = Convert.ToDateTime(startDate, CultureInfo.InvariantCulture);
            command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = Convert.ToDateTime(endDate, CultureInfo.InvariantCulture);
            // @Officer is 1 only when the authorization equals the number string of Authenciated;
            // then the UserGUID condition is skipped and every incident of the range counts,
            // otherwise only those whose UserGUID equals the user's.
            command.Parameters.Add("@Officer", SqlDbType.Int).Value = role.Authorization == DLP_RoleType.Auth.Authenciated.ToString("d") ? 1 : 0;
            command.Parameters.Add("@UserGuid", SqlDbType.VarChar).Value = GetDLPWidgetADOUserGuid(CmUser);
            return WFUtility.GetDBResult(command);
        }

        /// <summary>The incidents per one column (the @topcount most), as a chart of sets.</summary>
        private string DLPTopChart(string strColumn, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request)
        {
            WFXML wfxml = new WFXML();
            XmlDocument doc = wfxml.CreateXMLDoc();
            XmlNode root = wfxml.CreateXMLNode(ref doc, "DLP");
            AddGMTNode(ref doc, ref root, CurrentTime, DateTime.Now);
            string topcount = getRequestValue(Request, "topcount");
            // No topcount means 10 sets; a value that is not an integer makes int.Parse throw.
            int top = string.IsNullOrEmpty(topcount) ? 10 : int.Parse(topcount);
            // NULL values are grouped as the empty name, so the same ISNULL expression appears in
            // the select and the group by; the order is by count descending, then by the name
            // (column 1).
            DataTable table = GetDLPIncidents(CurrentTime, CmUser, Request, "ISNULL(" + strColumn + ", '') AS name, COUNT(*) AS count",
                                              "ISNULL(" + strColumn + ", '')", "COUNT(*) DESC, 1", ref doc, ref root, strWID);
            XmlNode chart = wfxml.CreateXMLNode(ref doc, "chart");
            // The query returns every group; the limit to the top count is applied here, so with
            // top 10 and 25 groups only the 10 largest become sets.
            for (int i = 0; i < table.Rows.Count && i < top; i++)
            {
                XmlNode set = wfxml.CreateXMLNode(ref doc, "set");
                wfxml.CreateAttribute(ref doc, ref set, "label", table.Rows[i]["name"].ToString());
                wfxml.CreateAttribute(ref doc, ref set, "value", table.Rows[i]["count"].ToString());
                // The link is rebuilt for each set because it carries that set's name: UserName
                // charts pass it as SearchName, other columns as Policy, always after the day
                // range D and URL-encoded.
                string link = "/widgetBase/modDLP/dlp_incidents.php?";
                MakeLinkiDLPUserStatus(ref link, "D", getRequestValue(Request, "D"));
                MakeLinkiDLPUserStatus(ref link, strColumn == "UserName" ? "SearchName" : "Policy", HttpUtility.UrlEncode(table.Rows[i]["name"].ToString()));
                wfxml.CreateAttribute(ref doc, ref set, "link", link);
                chart.AppendChild(set);
            }
            root.AppendChild(chart);
            doc.AppendChild(root);
            return doc.InnerXml;
        }

        public string TopViolators(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            return DLPTopChart("UserName", CurrentTime, CmUser, strWID, Request);
        }

        public string TopViolationPolicy(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            return DLPTopChart("PolicyName", CurrentTime, CmUser, strWID, Request);
        }

        /// <summary>The incidents of each day of the range.</summary>
        public string TrendOverTime(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            WFXML wfxml = new WFXML();
            XmlDocument doc = wfxml.CreateXMLDoc();
            XmlNode root = wfxml.CreateXMLNode(ref doc, "DLP");
            AddGMTNode(ref doc, ref root, CurrentTime, DateTime.Now);
            // Style 120 gives yyyy-mm-dd hh:mi:ss, so varchar(10) keeps the date part and groups
            // the incidents per calendar day.
            DataTable table = GetDLPIncidents(CurrentTime, CmUser, Request, "CONVERT(varchar(10), ReceivedTime, 120) AS day, COUNT(*) AS count",
                                              "CONVERT(varchar(10), ReceivedTime, 120)", "1", ref doc, ref root, strWID);
            XmlNode chart = wfxml.CreateXMLNode(ref doc, "chart");
            XmlNode categories = wfxml.CreateXMLNode(ref doc, "categories");
            XmlNode dataset = wfxml.CreateXMLNode(ref doc, "dataset");
            wfxml.CreateAttribute(ref doc, ref dataset, "seriesName", "incidents");
            // The loop runs from today minus (DayRange - 1) days up to today, one category per
            // day: with a DayRange value of 7 and today the 10th, it writes the 4th through the
            // 10th.
            DateTime today = CurrentTime.ToLocalTime().Date;
            for (DateTime day = today.AddDays(1 - (int)DayRange); day <= today; day = day.AddDays(1))
            {
                XmlNode category = wfxml.CreateXMLNode(ref doc, "category");
                wfxml.CreateAttribute(ref doc, ref category, "label", day.ToString(WFUtility.GetShortDateFormat(), CultureInfo.InvariantCulture));
                categories.AppendChild(category);
                // Rows are matched by the same yyyy-MM-dd text the query produced; a day without a
                // row gets 0, so every category has a set and the two lists stay aligned.
                DataRow[] rows = table.Select("day = '" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'");
                XmlNode set = wfxml.CreateXMLNode(ref doc, "set");
                wfxml.CreateAttribute(ref doc, ref set, "value", rows.Length == 0 ? "0" : rows[0]["count"].ToString());
                dataset.AppendChild(set);
            }
            chart.AppendChild(categories);
            chart.AppendChild(dataset);
            root.AppendChild(chart);
            doc.AppendChild(root);
            return doc.InnerXml;
        }

        /// <summary>The incidents per severity and status (new, in progress, escalated, closed), and the share of each status.</summary>
        public string DLPIncidentJobWidget(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            WFXML wfxml = new WFXML();
            XmlDocument doc = wfxml.CreateXMLDoc();
            XmlNode root = wfxml.CreateXMLNode(ref doc, "DLP");
            AddGMTNode(ref doc, ref root, CurrentTime, DateTime.Now);
            DataTable table = GetDLPIncidents(CurrentTime, CmUser, Request, "ISNULL(Severity, 1) AS severity, Status AS status, COUNT(*) AS count",
                                              "ISNULL(Severity, 1), Status", "1, 2", ref doc, ref root, strWID);
            XmlNode chart = wfxml.CreateXMLNode(ref doc, "chart");
            // Status values serve as indexes 0 to 3 here, in counts and statusTotals, so only
            // these four are expected; another value throws IndexOutOfRangeException.
            int[] statusTotals = new int[4];
            for (int s = 0; s < DLP_SEVERITIES.Length; s++)
            {
                int[] counts = new int[4];
                // Only rows whose severity is one of the listed codes are counted, both in their
                // dataset and in statusTotals.
                foreach (DataRow row in table.Select("severity = " + DLP_SEVERITIES[s]))
                {
                    // A plain assignment is enough because the grouping gives at most one row per
                    // severity and status.
                    counts[(int)row["status"]] = (int)row["count"];
                    statusTotals[(int)row["status"]] += (int)row["count"];
                }
                XmlNode dataset = wfxml.CreateXMLNode(ref doc, "dataset");
                string link = "/widgetBase/modDLP/dlp_incidents.php?";
                MakeLinkiDLPUserStatus(ref link, "D", getRequestValue(Request, "D"));
                // The dataset gets the severity name and code, the four status counts and their
                // sum, with the link holding only the day range.
                GenerateJobWidgetXMLNode(ref dataset, ref doc, DLP_SEVERITY_NAMES[s], DLP_SEVERITIES[s], counts[0].ToString(), counts[1].ToString(),
                                         counts[2].ToString(), counts[3].ToString(), (counts[0] + counts[1] + counts[2] + counts[3]).ToString(), "", link);
                chart.AppendChild(dataset);
            }
            int total = statusTotals[0] + statusTotals[1] + statusTotals[2] + statusTotals[3];
            XmlNode shares = wfxml.CreateXMLNode(ref doc, "dataset");
            // Shares are truncated by integer division, so they need not add up to 100: totals 1,
            // 1, 1, 0 give 33, 33, 33, 0. With no incidents every share and the 100 slot become
            // "0", which also avoids dividing by zero.
            Func<int, string> share = n => total == 0 ? "0" : (n * 100 / total).ToString();
            GenerateJobWidgetXMLNode(ref shares, ref doc, "percentage", "All", share(statusTotals[0]), share(statusTotals[1]), share(statusTotals[2]),
                                     share(statusTotals[3]), total.ToString(), total == 0 ? "0" : "100", "");
            chart.AppendChild(shares);
            root.AppendChild(chart);
            doc.AppendChild(root);
            return doc.InnerXml;
        }

        /// <summary>One incident (ID) and its file download log, as JSON; a user who is not a compliance officer is refused.</summary>
        public string GetIncidentDetail(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            if (!IsDLPOfficer(CmUser))
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLSYN));
            }
            SqlCommand incident = new SqlCommand("SELECT ID, ReceivedTime, Channel, Template, PolicyName, Severity, Status, UserName, Domain, Manager, FileName, Description "
                + "FROM tb_DLPIncident WHERE ID = @ID");
            // A missing or non-numeric ID makes int.Parse throw.
            incident.Parameters.Add("@ID", SqlDbType.Int).Value = int.Parse(getRequestValue(Request, "ID"));
            DataTable detail = WFUtility.GetDBResult(incident);
            if (detail.Rows.Count == 0)
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            // The download log is read with the ID from the found row, oldest LogID first.
            SqlCommand downloads = new SqlCommand("SELECT LogID, UserGuid, DownloadTime, Result FROM tb_DLPFileDownloadLog WHERE IncidentID = @ID ORDER BY LogID");
            downloads.Parameters.Add("@ID", SqlDbType.Int).Value = detail.Rows[0]["ID"];
            Dictionary<string, object> result = new Dictionary<string, object>();
            // The JSON carries the incident as Data and its downloads as FileDownloadLog, each a
            // table.
            result.Add("Data", detail);
            result.Add("FileDownloadLog", WFUtility.GetDBResult(downloads));
            return new WFJSON().SerializeToJSON(result);
        }

        /// <summary>Sets the status (Status, 008 DLPStatus) of the incidents ID (comma separated).</summary>
        public string ChangeIncidentStatus(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            if (!IsDLPOfficer(CmUser))
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLSYN));
            }
            // Wrapping both the list and each ID in commas matches whole IDs only: "3,15" becomes
            // ",3,15," and updates IDs 3 and 15 but not 1 or 5. A space after a comma stops the
            // next ID from matching.
            SqlCommand update = new SqlCommand("UPDATE tb_DLPIncident SET Status = @Status WHERE ',' + @ID + ',' LIKE '%,' + CAST(ID AS varchar(16)) + ',%'");
            // Status may be a DLPStatus name or a number; an unknown name makes Enum.Parse throw.
            update.Parameters.Add("@Status", SqlDbType.Int).Value = (int)(DLPStatus)Enum.Parse(typeof(DLPStatus), getRequestValue(Request, "Status"));
            update.Parameters.Add("@ID", SqlDbType.VarChar).Value = getRequestValue(Request, "ID");
            // Success means at least one row changed, even when some of the listed IDs matched
            // nothing.
            return DLPUpdate(update);
        }

        /// <summary>Records that the user downloads the file of incident ID; gives the log's LogID.</summary>
        public string AddFileDownloadLog(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            if (!IsDLPOfficer(CmUser))
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLSYN));
            }
            // Inserting through a SELECT on tb_DLPIncident adds a log row only when the incident
            // exists; SCOPE_IDENTITY then gives the new LogID, or NULL when nothing was inserted,
            // which the check below turns into SQLERR.
            SqlCommand insert = new SqlCommand("INSERT INTO tb_DLPFileDownloadLog (IncidentID, UserGuid, DownloadTime) SELECT ID, @UserGuid, @Time FROM tb_DLPIncident WHERE ID = @ID "
                + "SELECT CAST(SCOPE_IDENTITY() AS int)");
            insert.Parameters.Add("@ID", SqlDbType.Int).Value = int.Parse(getRequestValue(Request, "ID"));
            insert.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
            // The download time is CurrentTime converted to local time.
            insert.Parameters.Add("@Time", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
            object logId = WFUtility.GetDBScalarResult(insert);
            if (logId == null || logId is DBNull)
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("LogID", logId);
            return new WFJSON().SerializeToJSON(result);
        }

        /// <summary>Records how the download LogID ended (Result).</summary>
        public string UpdateFileDownloadResult(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            if (!IsDLPOfficer(CmUser))
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLSYN));
            }
            SqlCommand update = new SqlCommand("UPDATE tb_DLPFileDownloadLog SET Result = @Result WHERE LogID = @LogID");
            update.Parameters.Add("@Result", SqlDbType.Int).Value = int.Parse(getRequestValue(Request, "Result"));
            update.Parameters.Add("@LogID", SqlDbType.Int).Value = int.Parse(getRequestValue(Request, "LogID"));
            return DLPUpdate(update);
        }

        private bool IsDLPOfficer(CALLEDOR_MembershipUser CmUser)
        {
            return WFUtility.Validate_User_RoleByUserGuid(CmUser).Authorization == DLP_RoleType.Auth.Authenciated.ToString("d");
        }

        /// <summary>Runs an update: errcode 0 when it changed a row, SQLERR when none.</summary>
        private string DLPUpdate(SqlCommand update)
        {
            // The command gets its connection here, so callers build it without one; a changed
            // count of 0 yields SQLERR and anything more yields errcode 0.
            using (SqlConnection connection = new SqlConnection(strConnectionStr))
            {
                update.Connection = connection;
                connection.Open();
                int changed = update.ExecuteNonQuery();
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(changed > 0 ? 0 : ResultCode.SQLERR));
            }
        }
    }
}
