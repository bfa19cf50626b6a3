/*
 * Builds the JSON strings returned to dashboard widgets about compromised hosts and data loss
 * prevention incidents. Each public method reads its inputs from the HTTP request and opens its
 * own SqlConnection to run one stored procedure. It then reworks the returned rows, for example by
 * rewriting time columns with a resource-defined format or adding link columns. Finally it
 * serializes a dictionary through WFJSON. The summary and detail methods share the MaxTbIds name:
 * the summary receives it from its procedure as an output parameter, and the detail method reads
 * it back from the request. Every failure is logged and turned into a JSON ActionResult, so
 * callers always get a string rather than an exception.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using AlmeZo.CALLEDOR.Utilities.WFCommader;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using log4net.Appender;
using System.Web.UI.WebControls;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using System.Web.Security;
using System.Collections;
using System.Data.SqlClient;
using System.Web.UI;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using System.Collections.Concurrent;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using WFInformation = AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        /// <summary>
        /// Runs sp_QueryCompromisedHostLogSummary and returns a JSON object with UTCTime and Data.
        /// Data holds the result rows, each with a reformatted LatestDetectionTime and an added
        /// QueryCompromisedHostLogLink column for drilling down into one host's logs.
        /// </summary>
        public string QueryCompromisedHostLogSummaryWidget(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Any exception in this block, including int.Parse failures on request values, is
            // caught below and returned as an SQLERR result.
            try
            {
                // parse proxy request
                string module = getRequestValue(Request, "module");
                string WID = getRequestValue(Request, "WID");
                // mode, topX and lowestSeverity must be integer strings. Any other text makes
                // int.Parse throw, and the general catch answers with SQLERR.
                int mode = int.Parse(getRequestValue(Request, "mode"));
                int topX = int.Parse(getRequestValue(Request, "topX"));
                int lowestSeverity = int.Parse(getRequestValue(Request, "lowestSeverity"));

                // Dumps every parsed request value at debug level so a widget call can be
                // reproduced from the log.
                m_log.Debug("[QueryCompromisedHostLogSummaryWidget] Begin Dump Proxy parameter : =====>");
                m_log.DebugFormat(" Proxy module : {0}", module);
                m_log.DebugFormat(" Proxy WID : {0}", WID);
                m_log.DebugFormat(" Proxy D : {0}", DayRange.ToString("d"));
                m_log.DebugFormat(" Proxy mode : {0}", mode);
                m_log.DebugFormat(" Proxy topX : {0}", topX);
                m_log.DebugFormat(" Proxy lowestSeverity : {0}", lowestSeverity);
                m_log.Debug("[QueryCompromisedHostLogSummaryWidget] End Dump Proxy parameter : <===== ");

                WFCMScope WFScope = new WFCMScope();
                // The reference key uses the strWID argument. The WID read from the request is
                // only logged and passed into the link builder.
                string strReferenceKey = WFScope.MakeReferenceKey(strWID, CmUser.UserName);
                // For an enum, ToString("d") gives the underlying number as decimal text, so
                // int.Parse recovers the numeric value; a member whose value is 7 becomes "7" and
                // then 7.
                int iDayRange = int.Parse(DayRange.ToString("d"));
                int iUserSelectionNum = int.Parse(iUserSelection.ToString("d"));

                // real query
                DataTable dtParentNode = WFUtility.GetParentNode();
                DataTable dtTempData = null;
                string MaxLogIds = "";
                // The stored procedure name is a constant, and all caller input reaches it only
                // through the parameters below.
                String strSPName = "sp_QueryCompromisedHostLogSummary";
                using (SqlConnection calledorConn = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand(strSPName, calledorConn))
                    {
                        // Allows the procedure up to 300 seconds instead of the 30-second default,
                        // since these aggregations can be slow.
                        cmd.CommandTimeout = 300;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@UserGuid", CmUser.UserGuid);
                        cmd.Parameters.AddWithValue("@ReferenceKey", strReferenceKey);
                        cmd.Parameters.AddWithValue("@UserSelection", iUserSelectionNum);
                        // ToLocalTime converts a Utc-kind value to server local time, leaves a
                        // Local-kind value unchanged, and treats an Unspecified-kind value as UTC.
                        cmd.Parameters.AddWithValue("@EndTime", CurrentTime.ToLocalTime()); //sending this to stored procedure as local time
                        cmd.Parameters.AddWithValue("@DayRange", iDayRange);
                        cmd.Parameters.AddWithValue("@mode", mode);
                        cmd.Parameters.AddWithValue("@TopX", topX);
                        cmd.Parameters.AddWithValue("@LowestSev", lowestSeverity);

                        // @MaxTbIds is an output VarChar parameter; its returned value is later
                        // handed to the link builder.
                        SqlParameter outPrmLogIds= cmd.Parameters.Add("@MaxTbIds", SqlDbType.VarChar, 83);
                        // Starts the output parameter at an empty string before the call.
                        outPrmLogIds.Value = MaxLogIds;
                        outPrmLogIds.Direction = ParameterDirection.Output;

                        calledorConn.Open();
                        dtTempData = new DataTable("Data");
                        using (var sqlda = new SqlDataAdapter(cmd))
                        {
                            sqlda.Fill(dtTempData);
                        }

                        // The output value is read only after Fill, because a procedure's output
                        // parameters are set once its result sets are consumed. If the procedure
                        // returns NULL, the value is DBNull and the string cast throws, which ends
                        // in the general SQLERR result.
                        MaxLogIds = (string)outPrmLogIds.Value;
                    }
                }



                // Convert to JSON with JSON.NET
                DataSet Widget_JSON_Source = new DataSet();
                Widget_JSON_Source.Tables.Add(dtTempData);

                // prepare dataset for creating link
                DataColumn QueryCompromisedHostLogLinkCol = new DataColumn();
                QueryCompromisedHostLogLinkCol.DataType = System.Type.GetType("System.String");
                QueryCompromisedHostLogLinkCol.ColumnName = "QueryCompromisedHostLogLink";
                // Adds an empty string column; the loop below fills it for every row.
                dtTempData.Columns.Add(QueryCompromisedHostLogLinkCol);

                // add time 
                Dictionary<String, object> myTable = new Dictionary<string, object>();
                // The format keeps minutes but drops seconds, and appends the offset; 14:05 at
                // offset +08:00 ends in "T14:05+08:00".
                myTable.Add("UTCTime", CurrentTime.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));
                // The dictionary holds a reference to the table, so row edits made after this line
                // still appear in the serialized output.
                myTable.Add("Data", dtTempData);

                //create link
                string url = "/widgetBase/modDDI/compromised_host_log.php?";
                // url is passed by ref so the helper can extend it with the selection, range,
                // severity, MaxLogIds and WID. Every row's link then starts from that shared base.
                MakeQueryCompromisedHostLogLink(ref url, iUserSelectionNum, iDayRange, lowestSeverity, MaxLogIds, WID);

                // format LatestDetectionTime
                string dateTimeFormat = (String)HttpContext.GetGlobalResourceObject("calledor_GlobalUIStrings", "DateTimeFormat_24Hour");
                // The loop runs after the link base is complete, because each row appends its own
                // host values to it.
                foreach (DataRow row in dtTempData.Rows)
                {
                    // The value is turned into text with the current culture and parsed back. A
                    // DBNull cell gives an empty string, and Convert.ToDateTime throws on it.
                    DateTime latestTime = System.Convert.ToDateTime(row["LatestDetectionTime"].ToString());
                    row["LatestDetectionTime"] = latestTime.ToString(dateTimeFormat);
                    row["QueryCompromisedHostLogLink"] = url + "&InterestedIP=" + row["InterestedIP"] + "&LogCount=" + row["LogCount"];
                }

                string JSONResult = new WFJSON().SerializeToJSON(myTable, false, dateTimeFormat);
                m_log.DebugFormat("Get for QueryCompromisedHostLogSummaryWidget JSON result = {0}", JSONResult);
                return JSONResult;
            }
            catch (SqlException ex)
            {
                m_log.ErrorFormat("[CALLEDOR][QueryCompromisedHostLogSummaryWidget] SQLException {0}", ex.Message);
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[CALLEDOR][QueryCompromisedHostLogSummaryWidget] Exception: {0}", ex.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
        }

        /// <summary>
        /// Runs sp_QueryCompromisedHostLogDetail for one InterestedIP and returns one sorted page
        /// of its log rows. Each row gets a formatted LogGenDatetime and a
        /// ProductCompromisedHostLogLink that redirects to the product's own log entry.
        /// </summary>
        public string QueryCompromisedHostLogDetailWidget(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            try
            {
                // parse proxy request
                string module = getRequestValue(Request, "module");
                string WID = getRequestValue(Request, "WID");
                // InterestedIP is the same host value that the summary appends to each drill-down
                // link.
                string interestedIP = getRequestValue(Request, "InterestedIP");
                int lowestSeverity = int.Parse(getRequestValue(Request, "lowestSeverity"));
                // top and bottom are zero-based row positions of the requested page; they are
                // shifted by one when passed as page ids.
                int topX = int.Parse(getRequestValue(Request, "top"));
                int bottomX = int.Parse(getRequestValue(Request, "bottom"));
                string sortCoulmnId = getRequestValue(Request, "sortColumnId");
                // sortAsc is sent to the procedure as an integer flag, and sortColumnId is sent as
                // text without checking.
                int sortAsc = int.Parse(getRequestValue(Request, "sortAsc"));
                // MaxTbIds comes back from the client and is forwarded to the procedure as
                // @MaxTbIds.
                string strMaxLogIds = getRequestValue(Request, "MaxTbIds");

                // Logs each parsed request value between begin and end markers.
                m_log.Debug("[QueryCompromisedHostLogDetailWidget] Begin Dump Proxy parameter : =====>");
                m_log.DebugFormat(" Proxy module : {0}", module);
                m_log.DebugFormat(" Proxy WID : {0}", WID);
                m_log.DebugFormat(" Proxy D : {0}", DayRange.ToString("d"));
                m_log.DebugFormat(" Proxy InterestedIP : {0}", interestedIP);
                m_log.DebugFormat(" Proxy lowestSeverity : {0}", lowestSeverity);
                m_log.DebugFormat(" Proxy top : {0}", topX);
                m_log.DebugFormat(" Proxy bottom : {0}", bottomX);
                m_log.DebugFormat(" Proxy sortColumnId : {0}", sortCoulmnId);
                m_log.DebugFormat(" Proxy sortAsc : {0}", sortAsc);
                m_log.DebugFormat(" Proxy MaxTbIds : {0}", strMaxLogIds);
                m_log.Debug("[QueryCompromisedHostLogDetailWidget] End Dump Proxy parameter : <===== ");

                WFCMScope WFScope = new WFCMScope();
                string strReferenceKey = WFScope.MakeReferenceKey(strWID, CmUser.UserName);
                // Recovers the selection's numeric value from its "d" format text.
                int iUserSelectionNum = int.Parse(iUserSelection.ToString("d"));

                // real query
                DataTable dtParentNode = WFUtility.GetParentNode();
                DataTable dtTempData = null;
                String strSPName = "sp_QueryCompromisedHostLogDetail";
                using (SqlConnection calledorConn = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand(strSPName, calledorConn))
                    {
                        // Gives the detail procedure the same 300-second limit as the summary.
                        cmd.CommandTimeout = 300;
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Unlike the summary call, the user GUID is sent as its string form here.
                        cmd.Parameters.AddWithValue("@UserGuid", CmUser.UserGuid.ToString());
                        cmd.Parameters.AddWithValue("@ReferenceKey", strReferenceKey);
                        cmd.Parameters.AddWithValue("@UserSelection", iUserSelectionNum);
                        cmd.Parameters.AddWithValue("@InterestedIP", interestedIP);
                        cmd.Parameters.AddWithValue("@LowestSev", lowestSeverity);
                        // Sent as local time, as in the summary query.
                        cmd.Parameters.AddWithValue("@EndTime", CurrentTime.ToLocalTime());
                        // @DayRange goes as the enum's numeric text, such as "7", rather than an
                        // int; SQL Server converts it to the procedure's declared type.
                        cmd.Parameters.AddWithValue("@DayRange", DayRange.ToString("d"));
                        cmd.Parameters.AddWithValue("@MaxTbIds", strMaxLogIds);
                        // Converts zero-based positions to one-based ids; top 0 and bottom 24 are
                        // sent as 1 and 25.
                        cmd.Parameters.AddWithValue("@PageStartId", topX + 1);
                        cmd.Parameters.AddWithValue("@PageEndId", bottomX + 1);
                        cmd.Parameters.AddWithValue("@SortAsc", sortAsc);
                        cmd.Parameters.AddWithValue("@SortColumnId", sortCoulmnId);

                        calledorConn.Open();
                        dtTempData = new DataTable("Data");
                        using (var sqlda = new SqlDataAdapter(cmd))
                        {
                            sqlda.Fill(dtTempData);
                        }
                    }
                }

                // Convert to JSON with JSON.NET
                DataSet Widget_JSON_Source = new DataSet();
                Widget_JSON_Source.Tables.Add(dtTempData);

                // prepare dataset for creating link
                DataColumn ProductCompromisedHostLogLinkCol = new DataColumn();
                ProductCompromisedHostLogLinkCol.DataType = System.Type.GetType("System.String");
                ProductCompromisedHostLogLinkCol.ColumnName = "ProductCompromisedHostLogLink";
                // The link column is added empty and filled per row below.
                dtTempData.Columns.Add(ProductCompromisedHostLogLinkCol);

                Dictionary<String, object> myTable = new Dictionary<string, object>();
                // Unlike the summary, this result carries no UTCTime entry.
                myTable.Add("Data", dtTempData);                

                //create link
                string dateTimeFormat = (String)HttpContext.GetGlobalResourceObject("calledor_GlobalUIStrings", "DateTimeFormat_24Hour");
                foreach (DataRow row in dtTempData.Rows)
                {
                    // Reparses the value through its text form, so a DBNull cell makes
                    // Convert.ToDateTime throw on an empty string.
                    DateTime latestTime = System.Convert.ToDateTime(row["LogGenDatetime"].ToString());
                    row["LogGenDatetime"] = latestTime.ToString(dateTimeFormat);
                    // ServerID takes the row's ProductGUID, and LogID takes LogNativeID; the
                    // values are appended as they are.
                    row["ProductCompromisedHostLogLink"] = "task_controller.php?module=modDDI&DynamicGetData=1&act=command&commandtype=cmd_sso_redirect_page"
                        + "&ProductID=" + row["ProductID"]
                        + "&ServerID=" + row["ProductGUID"]
                        + "&LogID=" + row["LogNativeID"]
                        + "&LogType=" + row["LogType"];
                }
                string JSONResult = new WFJSON().SerializeToJSON(myTable, false, dateTimeFormat);
                m_log.DebugFormat("Get for QueryCompromisedHostLogDetailWidget JSON result = {0}", JSONResult);
                return JSONResult;
            }
            catch (SqlException ex)
            {
                // Logs only the SQL error message; the caller receives the same SQLERR result as
                // for any other failure.
                m_log.ErrorFormat("[CALLEDOR][QueryCompromisedHostLogDetailWidget] SQLException {0}", ex.Message);
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[CALLEDOR][QueryCompromisedHostLogDetailWidget] Exception: {0}", ex.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
        }

        /// <summary>
        /// Runs sp_PCH_QueryOverallHosts for one page of hosts matching a criteria string. It
        /// returns UTCTime, an optional TotalCount and the Data rows with LatestDetectionTime
        /// reformatted.
        /// </summary>
        public string QueryPotentialCompromisedHostWidget(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request)
        {
            try
            {
                // parse proxy request
                string module = getRequestValue(Request, "module");
                string WID = getRequestValue(Request, "WID");
                int topX = int.Parse(getRequestValue(Request, "top"));
                int bottomX = int.Parse(getRequestValue(Request, "bottom"));
                string strCriteria = getRequestValue(Request, "criteria");
                // Only the value 1 puts TotalCount into the response; any other integer leaves it
                // out.
                int needTotalCount = int.Parse(getRequestValue(Request, "needTotalCount"));
                // Stays 0 until the output parameter is read back after the query.
                int iTotalCount = 0;

                m_log.Debug("[QueryPotentialCompromisedHostWidget] Begin Dump Proxy parameter : =====>");
                m_log.DebugFormat(" Proxy module : {0}", module);
                m_log.DebugFormat(" Proxy WID : {0}", WID);
                m_log.DebugFormat(" Proxy D : {0}", DayRange.ToString("d"));
                // Logs each parsed request value at debug level.
                m_log.DebugFormat(" Proxy top : {0}", topX);
                m_log.DebugFormat(" Proxy bottom : {0}", bottomX);
                m_log.DebugFormat(" Proxy criteria : {0}", strCriteria);
                m_log.DebugFormat(" Proxy needTotalCount : {0}", needTotalCount);
                m_log.Debug("[QueryPotentialCompromisedHostWidget] End Dump Proxy parameter : <===== ");

                // real query
                DataTable dtTempData = null;
                
                String strSPName = "sp_PCH_QueryOverallHosts";
                using (SqlConnection calledorConn = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand(strSPName, calledorConn))
                    {
                        cmd.CommandTimeout = 300;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@UserGuid", CmUser.UserGuid.ToString());
                        cmd.Parameters.AddWithValue("@EndTime", CurrentTime.ToLocalTime()); //sending this to stored procedure as local time
                        // Here @DayRange is sent as an int, recovered from the enum's numeric
                        // text.
                        cmd.Parameters.AddWithValue("@DayRange", int.Parse(DayRange.ToString("d")));
                        cmd.Parameters.AddWithValue("@Criteria", strCriteria);
                        // top and bottom are zero-based and sent one-based; top 0 and bottom 9
                        // become 1 and 10.
                        cmd.Parameters.AddWithValue("@StartId", topX + 1);
                        cmd.Parameters.AddWithValue("@EndId", bottomX + 1);
                        cmd.Parameters.AddWithValue("@QueryTotalCount", needTotalCount);

                        // @TotalCount is InputOutput, so 0 is sent in and the procedure's final
                        // value is read back.
                        SqlParameter outPrmTotal = cmd.Parameters.Add("@TotalCount", SqlDbType.Int);
                        outPrmTotal.Value = 0;
                        outPrmTotal.Direction = ParameterDirection.InputOutput;

                        calledorConn.Open();
                        dtTempData = new DataTable("Data");
                        using (var sqlda = new SqlDataAdapter(cmd))
                        {
                            sqlda.Fill(dtTempData);
                        }

                        // Read only after Fill has consumed the results; a NULL value would make
                        // the int cast throw.
                        iTotalCount = (int)outPrmTotal.Value;
                    }
                }

                
                
                // Convert to JSON with JSON.NET
                DataSet Widget_JSON_Source = new DataSet();
                Widget_JSON_Source.Tables.Add(dtTempData);
                Dictionary<String, object> myTable = new Dictionary<string, object>();
                myTable.Add("UTCTime", CurrentTime.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));
                // With needTotalCount 0 the count is left out, even though the procedure was told
                // not to compute it through @QueryTotalCount.
                if (1 == needTotalCount)
                    myTable.Add("TotalCount", iTotalCount);
                myTable.Add("Data", dtTempData);

                string dateTimeFormat = (String)HttpContext.GetGlobalResourceObject("calledor_GlobalUIStrings", "DateTimeFormat_24Hour");
                // Only reformats the time here; this widget adds no link column.
                foreach (DataRow row in dtTempData.Rows)
                {
                    // A DBNull time becomes an empty string, which Convert.ToDateTime rejects.
                    DateTime latestTime = System.Convert.ToDateTime(row["LatestDetectionTime"].ToString());
                    row["LatestDetectionTime"] = latestTime.ToString(dateTimeFormat);
                }

                string JSONResult = new WFJSON().SerializeToJSON(myTable, false, dateTimeFormat);
                m_log.DebugFormat("Get for QueryPotentialCompromisedHostWidget JSON result = {0}", JSONResult);
                return JSONResult;
            }
            catch (SqlException ex)
            {
                // Both failure paths log and return the same SQLERR result.
                m_log.ErrorFormat("[CALLEDOR][QueryPotentialCompromisedHostWidget] SQLException {0}", ex.Message);
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[CALLEDOR][QueryPotentialCompromisedHostWidget] Exception: {0}", ex.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
        }
        #region DLP

        private string GetDLPWidgetADOUserGuid(CALLEDOR_MembershipUser CmUser)
        {
            string ADOUserGuid = CmUser.UserGuid;
            if (CmUser.IsImpersonatedADGroup)
            {
                ADOUserGuid = GetADObjectGUIDByADUserName(CmUser.UserName);
            }
            else
            {
                if (!string.IsNullOrEmpty(CmUser.ADObjectGuid))
                    ADOUserGuid = CmUser.ADObjectGuid;
            }
            return ADOUserGuid;
        }

        /// <summary>
        /// Returns DLP incidents for the caller's role after checking their DLP role. It applies
        /// optional filters from the request and returns Data rows, a matching ad hoc query URL,
        /// the DLPStatus values and, when PageSize is given, the IDs of the rows past the first
        /// page.
        /// </summary>
        public string GetIncidentList(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            try
            {
                //Get Role
                WFXMLUtilty.DLPRoleResult dlpResult = (new WFXMLUtilty()).Validate_User_RoleByUserGuid(CmUser);

                // Authorization is compared with the enum's numeric text. A not-authenticated user
                // gets an SQLSYN result before any request value is read.
                if (dlpResult.Authorization == ((int)DLP_RoleType.Auth.NotAuthenciated).ToString("d"))
                {
                    return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLSYN));
                }

                WFCMScope WFScope = new WFCMScope();
                string strReferenceKey = WFScope.MakeReferenceKey(strWID, CmUser.UserName);

                string ID = getRequestValue(Request, "ID");
                string PageSize = getRequestValue(Request, "PageSize");
                string UserDataRange = getRequestValue(Request, "UserDataRange");
                // D is used only when UserDataRange is "0".
                string paramDayRange = getRequestValue(Request, "D");
                string Status = getRequestValue(Request, "Status");
                string Severity = getRequestValue(Request, "Severity");
                string UserGUID = getRequestValue(Request, "UserGUID");
                string UserScope = getRequestValue(Request, "UserScope");
                string SearchDomain = getRequestValue(Request, "SearchDomain");
                string SearchName = getRequestValue(Request, "SearchName");

                string StartDate = null;
                string EndDate = null;

                // The URL collects the same filters as the procedure call, so the linked ad hoc
                // view reproduces this query.
                StringBuilder strViewTemplate = new StringBuilder("/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=").Append("DLPGetIncidentsList");

                strViewTemplate.Append("&SELECTION=").Append(int.Parse(iUserSelection.ToString("d")))
                    .Append("&RFKEY=").Append(strReferenceKey);

                // The ID mapping is checked for null wherever it is used below, with a fallback
                // for each case.
                IDMappingWrapper idMapping = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(HttpContext.Current.Server.MapPath("~/App_Data/IDMapping.xml"));

                // UserDataRange "0" derives start and end from CurrentTime and D through
                // GetTimeRangeByType. Any other value takes explicit startdate and enddate from
                // the request.
                if (UserDataRange == "0")
                {
                    GetTimeRangeByType(CurrentTime, ref StartDate, ref EndDate, paramDayRange);
                }
                else
                {
                    StartDate = getRequestValue(Request, "startdate");
                    EndDate = getRequestValue(Request, "enddate");
                }

                // Convert.ToDateTime(null) returns DateTime.MinValue, so null strings do not throw
                // here. The null checks below then keep @StartDate and @EndDate off the command.
                DateTime startDate = Convert.ToDateTime(StartDate);
                DateTime endDate = Convert.ToDateTime(EndDate);

                ICollection<JObject> data = new LinkedList<JObject>();
                ICollection<string> pageData = null;

                //Get Incidents
                using (SqlConnection conn = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand cmd = new SqlCommand("sp_DLP_GetIncidentsList", conn))
                    {
                        cmd.CommandTimeout = 300;
                        cmd.CommandType = CommandType.StoredProcedure;

                        // The login ID comes from GetDLPWidgetADOUserGuid, so an AD identity is
                        // used whenever one is available.
                        cmd.Parameters.Add("@LoginID", SqlDbType.Char).Value = GetDLPWidgetADOUserGuid(CmUser);
                        cmd.Parameters.Add("@UserRole", SqlDbType.Int).Value = dlpResult.Role;
                        if (StartDate != null)
                        {
                            cmd.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = startDate;
                            // The URL gets the dates in the SQL date format, not the request's
                            // original text.
                            strViewTemplate.Append("&StartDate=").Append(startDate.ToString(GetSQLDateFormat()));
                        }
                        if (EndDate != null)
                        {
                            cmd.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = endDate;
                            strViewTemplate.Append("&EndDate=").Append(endDate.ToString(GetSQLDateFormat()));
                        }
                        if (!string.IsNullOrEmpty(ID))
                        {
                            cmd.Parameters.Add("@ID", SqlDbType.VarChar).Value = ID;
                            strViewTemplate.Append("&ID=").Append(ID);
                        }
                        // An empty Status or "All" means no status filter. Any other value must be
                        // an integer string, or int.Parse throws and SQLERR is returned.
                        if (!string.IsNullOrEmpty(Status) && !Status.Equals("All"))
                        {
                            cmd.Parameters.Add("@Status", SqlDbType.Int).Value = int.Parse(Status);
                            strViewTemplate.Append("&Status=").Append(Status);
                        }
                        // Each remaining filter is added to both the command and the URL only when
                        // the request value is non-empty.
                        if (!string.IsNullOrEmpty(UserGUID))
                        {
                            cmd.Parameters.Add("@UserGUID", SqlDbType.Char).Value = UserGUID;
                            strViewTemplate.Append("&UserGUID=").Append(UserGUID);
                        }
                        if (!string.IsNullOrEmpty(UserScope))
                        {
                            cmd.Parameters.Add("@UserScope", SqlDbType.Int).Value = UserScope;
                            strViewTemplate.Append("&UserScope=").Append(UserScope);
                        }
                        if (!string.IsNullOrEmpty(SearchDomain))
                        {
                            cmd.Parameters.Add("@SearchDomain", SqlDbType.NVarChar).Value = SearchDomain;
                            strViewTemplate.Append("&SearchDomain=").Append(SearchDomain);
                        }
                        if (!string.IsNullOrEmpty(SearchName))
                        {
                            cmd.Parameters.Add("@SearchName", SqlDbType.NVarChar).Value = SearchName;
                            strViewTemplate.Append("&SearchName=").Append(SearchName);
                        }

                        // Severity is a comma-separated list of names. Each name is mapped to a
                        // backend ID and the IDs are summed; if High mapped to 4 and Medium to 2,
                        // "High,Medium" sends 6. Unknown names, or a missing mapping, add nothing,
                        // so an all-unknown list sends 0.
                        int backendSeverity = 0;
                        if (!string.IsNullOrEmpty(Severity) && !Severity.Equals("All"))
                        {
                            foreach (string item in Severity.Split(','))
                            {
                                int severityID = -1;
                                if (null != idMapping)
                                    severityID = idMapping.GetIDbyNameFromIDMappingTable(item, "SLF_PRODUCT_TVCS", "SeverityFEDToBackend");

                                if (severityID != -1)
                                {
                                    backendSeverity += severityID;
                                }
                            }
                            cmd.Parameters.Add("@Severity", SqlDbType.Int).Value = backendSeverity;
                            strViewTemplate.Append("&Severity=").Append(backendSeverity);
                        }

                        // The log line calls GetDLPWidgetADOUserGuid again, so an AD lookup runs a
                        // second time for impersonated groups.
                        m_log.DebugFormat("Get for sp_DLP_GetIncidentsList: LoginID = {0}, UserRole = {1}, StartDate = {2}, EndDate = {3}, ID = {4} ,Status = {5} , UserGUID={6} , Severity = {7}, SearchDomain = {8}, SearchName = {9}", GetDLPWidgetADOUserGuid(CmUser), dlpResult.Role, Convert.ToDateTime(StartDate), Convert.ToDateTime(EndDate), ID, Status, UserGUID, backendSeverity, SearchDomain, SearchName);

                        conn.Open();
                        // The string table supplies localized display text for columns that come
                        // back NULL.
                        StringTableXmlWrapper xmlWrapper = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // An empty PageSize gives -1, which the decrement never brings to 0,
                            // so every row is read. PageSize "0" reads no full rows.
                            int pageSize = string.IsNullOrEmpty(PageSize) ? -1 : int.Parse(PageSize);
                            while (pageSize != 0 && reader.Read())
                            {
                                JObject result = new JObject();

                                // Columns are read by position: 0 ID, 1 received time, 2 severity,
                                // 3 policy, 4 status, 5 user name, 6 manager.
                                result.Add("ID", (JToken)reader.GetValue(0).ToString());
                                result.Add("ReceivedTime", (JToken)reader.GetDateTime(1));

                                // A NULL severity shows the localized Severity_NA text, or the key
                                // itself when no string table loaded. Otherwise the backend ID is
                                // mapped back to a name, or shown raw when no mapping loaded.
                                String strTempSeverity = reader.IsDBNull(2) ? ((null == xmlWrapper) ? "Severity_NA" : xmlWrapper.GetDisplayNameByID("Severity_NA", "SLF_PRODUCT_TVCS", "DLPIncidentsData", CALLEDOR_MembershipUser.CodePage)) : ((null == idMapping) ? reader.GetValue(2).ToString() : idMapping.GetNamebyIDFromIDMappingTable(int.Parse(reader.GetValue(2).ToString()), "SLF_PRODUCT_TVCS", "SeverityFEDToBackend"));
                                result.Add("Severity", (JToken)strTempSeverity);
                                String strTempPolicy = reader.IsDBNull(3) ? xmlWrapper.GetDisplayNameByID("Policy_NA", "SLF_PRODUCT_TVCS", "DLPIncidentsData", CALLEDOR_MembershipUser.CodePage) : reader.GetString(3);
                                String strTempStatus = reader.IsDBNull(4) ? xmlWrapper.GetDisplayNameByID("Status_NA", "SLF_PRODUCT_TVCS", "DLPIncidentsData", CALLEDOR_MembershipUser.CodePage) : reader.GetValue(4).ToString();
                                String strTempUsername = reader.IsDBNull(5) ? xmlWrapper.GetDisplayNameByID("UserName_NA", "SLF_PRODUCT_TVCS", "DLPIncidentsData", CALLEDOR_MembershipUser.CodePage) : reader.GetString(5);
                                result.Add("Policy", (JToken)strTempPolicy);
                                result.Add("Status", (JToken)strTempStatus);
                                result.Add("UserName", (JToken)strTempUsername);
                                String strTempManager = reader.IsDBNull(6) ? null : reader.GetString(6);
                                // V-ROOT and V-OTHERS are treated like a missing manager and shown
                                // as the localized Manager_NA text.
                                if (null == strTempManager || "V-ROOT".Equals(strTempManager) || "V-OTHERS".Equals(strTempManager))
                                {
                                    strTempManager = xmlWrapper.GetDisplayNameByID("Manager_NA", "SLF_PRODUCT_TVCS", "DLPIncidentsData", CALLEDOR_MembershipUser.CodePage);
                                }
                                result.Add("Manager", (JToken)strTempManager);

                                data.Add(result);
                                // Counts down the page; with PageSize 20, the loop stops after 20
                                // rows.
                                --pageSize;
                            }
                            // For Advanced Filter
                            if (!string.IsNullOrEmpty(PageSize))
                            {
                                pageData = new LinkedList<string>();
                                while (reader.Read())
                                {
                                    pageData.Add(reader.GetValue(0).ToString());
                                }
                            }
                        }
                    }
                }

                Dictionary<String, object> datatable = new Dictionary<string, object>();
                datatable.Add("Data", data);
                datatable.Add("Url", strViewTemplate.ToString());
                // Sends every DLPStatus value so the client can build its status choices.
                datatable.Add("Status", Enum.GetValues(typeof(DLPStatus)));
                // PageData appears only when PageSize was given, matching the condition that
                // created it.
                if (null != pageData)
                {
                    datatable.Add("PageData", pageData);
                }

                string JSONResult = new WFJSON().SerializeToJSON(datatable);
                m_log.DebugFormat("Get for GetIncidentList JSON result = {0}", JSONResult);
                return JSONResult;
            }
            catch (Exception ex)
            {
                // SQL errors also land here and are reported with the same SQLERR code as any
                // other failure.
                m_log.ErrorFormat("[DLP][GetIncidentList] Exception: {0}", ex.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
        }
        #endregion
    }
}
