/*
 * Builds the data for three dashboard widgets and a web base address. UserStatusBySeverity turns
 * request parameters into a date range and a severity filter, queries fn_DLP_UserStatus, and
 * returns XML with one dataset and its drill-down links per row. CnCObjectConnectTrendOvertime
 * pre-fills one bucket per day, fills the buckets from sp_CnC_GetCnCAffectedIdentity, and passes
 * them to ComposeJSON. CnCTotalCount serializes the table from sp_CnC_GetTotalCount with WFJSON.
 * Each widget method sends SQL a reference key that WFCMScope builds from the widget ID and the
 * user name. m_log, strConnectionStr and helpers such as getRequestValue come from the rest of the
 * partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Data;
using System.Security.Principal;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;
using Microsoft.Win32;
using log4net;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.CMScope;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.Data.Common;
using Newtonsoft.Json;
using WFInformation = AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        #region Public Function
        /// <summary>
        /// Compliance Officer user status by severity widget
        /// </summary>
        public string UserStatusBySeverity(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Display User role
            foreach (string strRole in CmUser.RoleNames)
            {
                // Logs each role name and the compliance-officer flag as diagnostics only; nothing
                // below reads these logged values again.
                m_log.DebugFormat("RoleName = {0}", strRole);
            }
            m_log.DebugFormat("IsDLPComplianceOfficer = {0}", CmUser.IsDLPComplianceOfficer.ToString());

            // Holds CurrentTime converted with ToLocalTime; its only use is as the ceiling applied
            // to the end date further down.
            DateTime UTC_NOW = CurrentTime.ToLocalTime();

            // This user GUID feeds the @UserGuid parameter of the status query. It is taken before
            // the try, so an exception here reaches the caller instead of becoming the returned
            // message.
            string strUserGuid = GetDLPWidgetADOUserGuid(CmUser);

            try
            {

                WFCMScope widgetCMScope = new WFCMScope();
                // The reference key combines this widget ID with the user name and is written into
                // the RFKEY element of the result.
                string strRefkey = widgetCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());

                // Both the inner and the outer catch return the exception message text in place of
                // XML, so a caller gets either the XML document or a plain message string.
                try
                {
                    string strModule = getRequestValue(Request, "module");
                    string strWID2 = getRequestValue(Request, "WID");
                    string strG = getRequestValue(Request, "G");
                    string strD = getRequestValue(Request, "D");
                    string strValue = getRequestValue(Request, "V");
                    string strType = getRequestValue(Request, "T");
                    string viewtype = getRequestValue(Request, "viewtype");
                    string sStartDt = getRequestValue(Request, "startdate");
                    // The fixed end-of-day suffix lets the custom-range branch parse enddate with
                    // "MM/dd/yyyy HH:mm:ss", so a custom end date covers its whole last day. In
                    // the preset branch this string is passed by ref to GetTimeRangeByType and may
                    // be replaced.
                    string sEndDt = getRequestValue(Request, "enddate") + " 23:59:59";
                    string lable = getRequestValue(Request, "lable");
                    string sTopCount = getRequestValue(Request, "topcount");
                    string strUserDatetimeRange = getRequestValue(Request, "userdaterange");
                    string iUserScope = getRequestValue(Request, "userscope");
                    string sRoleId = string.Empty;

                    StringBuilder StrbMultiSeverity = new StringBuilder();
                    string strMultiServerity;
                    string strSeverity = getRequestValue(Request, "severity");
                    // Severity arrives as a comma-separated list. Each entry is recorded in
                    // sServertiy for the per-row attribute checks and mapped to a numeric value
                    // for the SQL filter.
                    string[] arrayServertity = strSeverity.Split(',');

                    SortedList<string, string> sServertiy = new SortedList<string, string>();
                    for (int i = 0; i < arrayServertity.Length; i++)
                    {
                        // SortedList.Add throws on a key it already holds, so a request that
                        // repeats a severity, such as "1,1", ends in the catch and returns the
                        // exception message.
                        sServertiy.Add(arrayServertity[i], arrayServertity[i]);
                        // Only "1" through "5" add a value. Any other entry, including an empty
                        // one, stays in the set but adds nothing to the filter. Each value is
                        // followed by a comma, so "1,3" gives "134217728,2048," with a trailing
                        // comma.
                        if (arrayServertity[i] == "1")
                            StrbMultiSeverity.Append("134217728" + ",");    //0x08000000
                        else if (arrayServertity[i] == "2")
                            StrbMultiSeverity.Append("524288" + ",");   //0x00080000
                        else if (arrayServertity[i] == "3")
                            StrbMultiSeverity.Append("2048" + ",");     //0x00000800
                        else if (arrayServertity[i] == "4")
                            StrbMultiSeverity.Append("4" + ",");    //0x00000004
                        else if (arrayServertity[i] == "5")
                            StrbMultiSeverity.Append("1" + ",");    //0x00000001
                    }
                    // The joined string goes unchanged into @multi_serverity, trailing comma
                    // included.
                    strMultiServerity = StrbMultiSeverity.ToString();

                    WFXML objWFXML = new WFXML();
                    XmlDocument doc = objWFXML.CreateXMLDoc();
                    XmlNode objSelectRootNode = objWFXML.CreateXMLNode(ref doc, "DLP");
                    // AddGMTNode receives both the caller-supplied CurrentTime and the server's
                    // DateTime.Now.
                    AddGMTNode(ref doc, ref objSelectRootNode, CurrentTime, DateTime.Now);

                    XmlElement reference = doc.CreateElement("RFKEY");
                    reference.InnerText = strRefkey;
                    objSelectRootNode.AppendChild(reference);

                    // Get user role.
                    WFXMLUtilty.DLPRoleResult dlpRoleResult = new WFXMLUtilty.DLPRoleResult();
                    // The role result drives three things below: the authorization element, the
                    // UserName and DomainName link parameters, and the @UserRole query value.
                    dlpRoleResult = WFUtility.Validate_User_RoleByUserGuid(CmUser);

                    // authorization.
                    XmlElement authorization = doc.CreateElement("authorization");
                    authorization.InnerText = dlpRoleResult.Authorization.ToString();
                    objSelectRootNode.AppendChild(authorization);

                    // The chart element is appended before any data exists. Rows are added to it
                    // later, and it stays empty when the user is not authenticated or the query
                    // returns no rows.
                    XmlElement chart = doc.CreateElement("chart");
                    objSelectRootNode.AppendChild(chart);

                    DateTime dtStart;
                    DateTime dtEnd;

                    #region Get default drop menu time range.
                    // A userdaterange of "0" selects the preset range named by D, which
                    // GetTimeRangeByType computes from CurrentTime. Any other value means explicit
                    // dates, which must match the exact formats below or ParseExact throws and the
                    // message is returned.
                    if (strUserDatetimeRange == "0")
                    {
                        GetTimeRangeByType(CurrentTime, ref sStartDt, ref sEndDt, strD);
                        dtStart = Convert.ToDateTime(sStartDt);
                        dtEnd = Convert.ToDateTime(sEndDt);
                    }
                    else
                    {
                        dtStart = DateTime.ParseExact(sStartDt, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        dtEnd = DateTime.ParseExact(sEndDt, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    }

                    // Clamps the end to the current local time so the range never reaches past
                    // now; for example, a custom end of today 23:59:59 requested at 14:00 becomes
                    // 14:00.
                    dtEnd = dtEnd >= UTC_NOW ? UTC_NOW : dtEnd;

                    #endregion

                    // The base drill-down link collects the query parameters shared by every row;
                    // each row later copies it and adds its own user GUID and severity.
                    string strLink = "/widgetBase/modDLP/dlp_incidents.php?";
                    MakeLinkiDLPUserStatus(ref strLink, "UserDataRange", strUserDatetimeRange);
                    MakeLinkiDLPUserStatus(ref strLink, "D", strD);

                    // Start and end are formatted with GetSQLDateFormat here and again for the SQL
                    // parameters, so the link and the query carry the same clamped range.
                    MakeLinkiDLPUserStatus(ref strLink, "startdate", dtStart.ToString(GetSQLDateFormat()));
                    MakeLinkiDLPUserStatus(ref strLink, "enddate", dtEnd.ToString(GetSQLDateFormat()));

                    MakeLinkiDLPUserStatus(ref strLink, "UserScope", iUserScope);
                    MakeLinkiDLPUserStatus(ref strLink, "WID", strWID2);

                    MakeLinkiDLPUserStatus(ref strLink, "UserName", dlpRoleResult.UserName.ToString());
                    MakeLinkiDLPUserStatus(ref strLink, "DomainName", dlpRoleResult.DomainName.ToString());

                    // Check user role
                    if (dlpRoleResult.Authorization == WFCommader.WFInformation.DLP_RoleType.Auth.Authenciated.ToString("d"))
                    {
                        // ToString("d") turns the enum into its numeric string, which is the form
                        // compared with Authorization. For any other authorization value the query
                        // is skipped and the XML is returned with an empty chart.
                        SqlCommand sqlComm = new SqlCommand();
                        // The loop below reads typename, ADObjectGuid, high, medium, low, info,
                        // undefined and total from the function's result by column name.
                        sqlComm.CommandText = "select * from fn_DLP_UserStatus(@start, @end, @TopX, @UserGuid, @userscope, @multi_serverity, @UserRole)";
                        AddCommandParameter(ref sqlComm, "@start", dtStart.ToString(GetSQLDateFormat()), SqlDbType.VarChar);
                        AddCommandParameter(ref sqlComm, "@end", dtEnd.ToString(GetSQLDateFormat()), SqlDbType.VarChar);
                        // TopX and userscope arrive as request strings and are handed to
                        // AddCommandParameter with SqlDbType.Int as the target type.
                        AddCommandParameter(ref sqlComm, "@TopX", sTopCount, SqlDbType.Int);
                        AddCommandParameter(ref sqlComm, "@UserGuid", strUserGuid, SqlDbType.Char);
                        AddCommandParameter(ref sqlComm, "@userscope", iUserScope, SqlDbType.Int);
                        AddCommandParameter(ref sqlComm, "@multi_serverity", strMultiServerity, SqlDbType.VarChar);

                        // QA need add user role.
                        AddCommandParameter(ref sqlComm, "@UserRole", dlpRoleResult.Role.ToString(), SqlDbType.Int);

                        // The command has no connection of its own; WFUtility.GetDBResult runs it
                        // and returns the rows as a DataTable.
                        DataTable dt = WFUtility.GetDBResult(sqlComm);

                        // Produces one dataset element per returned row, in the order the function
                        // returns them.
                        for (int r = 0; r <= dt.Rows.Count - 1; r++)
                        {
                            // Each row starts from a fresh copy of the base link, because
                            // MakeLinkiDLPUserStatus appends through a ref parameter; reusing one
                            // string would stack UserGUID values from earlier rows.
                            string strLink2 = strLink;
                            XmlNode objChild = doc.CreateNode(XmlNodeType.Element, "dataset", "");

                            XmlAttribute att = doc.CreateAttribute(@"seriesName");
                            // Row values pass through XmlEncode before being set as attribute
                            // values.
                            att.Value = XmlEncode(dt.Rows[r]["typename"].ToString());
                            objChild.Attributes.Append(att);
                            MakeLinkiDLPUserStatus(ref strLink2, "UserGUID", dt.Rows[r]["ADObjectGuid"].ToString());
                            if (sServertiy.ContainsKey("1"))
                            {
                                // A severity column and its link are emitted only when that
                                // severity was requested. For "1,3", each dataset carries high,
                                // high_link, low and low_link but no medium, info or undefined
                                // attributes.
                                XmlAttribute att2 = doc.CreateAttribute(@"high");
                                att2.Value = XmlEncode(dt.Rows[r]["high"].ToString());
                                objChild.Attributes.Append(att2);
                                string strLinkS1 = strLink2;
                                // Each severity link is a separate copy of the row link, so
                                // Severity=1 stays in high_link and does not leak into the later
                                // medium, low or total links.
                                MakeLinkiDLPUserStatus(ref strLinkS1, "Severity", "1");

                                XmlAttribute atts1 = doc.CreateAttribute(@"high_link");
                                atts1.Value = XmlEncode(strLinkS1);

                                objChild.Attributes.Append(atts1);

                            }

                            if (sServertiy.ContainsKey("2"))
                            {
                                XmlAttribute att2 = doc.CreateAttribute(@"medium");
                                att2.Value = XmlEncode(dt.Rows[r]["medium"].ToString());
                                objChild.Attributes.Append(att2);

                                string strLinkS2 = strLink2;
                                MakeLinkiDLPUserStatus(ref strLinkS2, "Severity", "2");

                                XmlAttribute attS2 = doc.CreateAttribute(@"medium_link");
                                attS2.Value = XmlEncode(strLinkS2);
                                objChild.Attributes.Append(attS2);
                            }

                            if (sServertiy.ContainsKey("3"))
                            {
                                XmlAttribute att3 = doc.CreateAttribute(@"low");
                                att3.Value = XmlEncode(dt.Rows[r]["low"].ToString());
                                objChild.Attributes.Append(att3);

                                string strLinkS3 = strLink2;
                                MakeLinkiDLPUserStatus(ref strLinkS3, "Severity", "3");
                                XmlAttribute atts3 = doc.CreateAttribute(@"low_link");
                                atts3.Value = XmlEncode(strLinkS3);
                                objChild.Attributes.Append(atts3);

                            }

                            if (sServertiy.ContainsKey("4"))
                            {
                                XmlAttribute att3 = doc.CreateAttribute(@"info");
                                att3.Value = XmlEncode(dt.Rows[r]["info"].ToString());
                                objChild.Attributes.Append(att3);

                                string strLinkS3 = strLink2;
                                MakeLinkiDLPUserStatus(ref strLinkS3, "Severity", "4");
                                XmlAttribute atts3 = doc.CreateAttribute(@"info_link");
                                atts3.Value = XmlEncode(strLinkS3);
                                objChild.Attributes.Append(atts3);

                            }

                            if (sServertiy.ContainsKey("5"))
                            {
                                XmlAttribute att3 = doc.CreateAttribute(@"undefined");
                                att3.Value = XmlEncode(dt.Rows[r]["undefined"].ToString());
                                objChild.Attributes.Append(att3);

                                string strLinkS3 = strLink2;
                                MakeLinkiDLPUserStatus(ref strLinkS3, "Severity", "5");
                                XmlAttribute atts3 = doc.CreateAttribute(@"undefined_link");
                                atts3.Value = XmlEncode(strLinkS3);
                                objChild.Attributes.Append(atts3);

                            }

                            // total is written for every row whatever severities were requested.
                            // Its link carries the full original severity string, such as "1,3",
                            // so one drill-down covers all selected severities.
                            XmlAttribute att_total = doc.CreateAttribute(@"total");
                            att_total.Value = XmlEncode(dt.Rows[r]["total"].ToString());
                            objChild.Attributes.Append(att_total);

                            string strLinkTotal = strLink2;
                            MakeLinkiDLPUserStatus(ref strLinkTotal, "Severity", strSeverity);
                            XmlAttribute att_total_link = doc.CreateAttribute(@"total_link");
                            att_total_link.Value = XmlEncode(strLinkTotal);

                            objChild.Attributes.Append(att_total_link);

                            chart.AppendChild(objChild);
                        }
                    }

                    // The root element is attached to the document only after all its children are
                    // built; the full InnerXml is also logged at debug level.
                    doc.AppendChild(objSelectRootNode);
                    m_log.DebugFormat("XML Content : {0}", doc.InnerXml);

                    return doc.InnerXml;
                }
                catch (System.Exception ex1)
                {
                    return (ex1.Message.ToString());
                }
            }
            catch (Exception ex2)
            {
                return (ex2.Message.ToString());
            }

        }

        /// <summary>
        /// Reads a value under the fixed HKLM product key. Registry.GetValue returns null when the
        /// key itself is absent, so the ?? falls back to the default in that case as well as when
        /// the value is missing.
        /// </summary>
        private string FindRegistryKeyValue(string strKey, string strDefaultValue)
        {
            string HKEYScope = "HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\TVCS\\";
            string strData = (string)Registry.GetValue(HKEYScope, strKey, strDefaultValue) ?? strDefaultValue;
            return strData;
        }

        private string ReadWebConnectionData()
        {
            string strPortNumber = string.Empty;

            string strServerName = "";
            string strProtocol;
            string strHttpPort;
            string strHttpsPort;
            try
            {
                strServerName = FindRegistryKeyValue("WebAddress", "127.0.0.1");

                SystemConfigurationXmlWrapper SysConfWrapper = new SystemConfigurationXmlWrapper();
                SysConfWrapper.LoadFromFile("");
                strProtocol = SysConfWrapper.GetValueByParameterName("m_strProtocol");
                strHttpPort = SysConfWrapper.GetValueByParameterName("m_uiWebServer_Port");
                strHttpsPort = SysConfWrapper.GetValueByParameterName("m_uiWebServer_Https_Port");

                if (strProtocol == "https")
                {
                    strPortNumber = strHttpsPort;
                }
                else
                {
                    strPortNumber = strHttpPort;
                }
            }
            catch
            {
                // Any failure in the registry or configuration read falls back to https on port
                // 443. The server name keeps whatever was read before the failure, or stays empty
                // if the registry read itself threw.
                m_log.Warn("Read web connection data failed, use default values");
                strProtocol = "https";
                strHttpsPort = "443";
                strHttpPort = "80";
                strPortNumber = strHttpsPort;
            }

            string strCALLEDORLocation = strProtocol + @"://" + strServerName + ":" + strPortNumber + @"/Webapp/";
            
            return strCALLEDORLocation;
        }

        public string CnCObjectConnectTrendOvertime(
                                         WFInformation.WFDayRange DayRange,
                                         DateTime CurrentTime,
                                         CALLEDOR_MembershipUser CmUser,
                                         string strWID,
                                         HttpRequest Request,
                                         WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Local-time form of CurrentTime; the day buckets are counted back from it.
            DateTime UTC_NOW = CurrentTime.ToLocalTime();

            string module = getRequestValue(Request, "module");
            // S is read from the posted form directly rather than through getRequestValue.
            string strThreatDefense = Request.Form["S"];

            m_log.Debug("[CnCObjectConnectTrendOvertime] Begin Dump Proxy parameter : =====>");
            m_log.DebugFormat(" Proxy module : [{0}]", module);
            m_log.DebugFormat(" Proxy WID : [{0}]", strWID);
            m_log.DebugFormat(" Proxy D : [{0}]", DayRange.ToString("d"));
            m_log.DebugFormat(" Proxy S : [{0}]", strThreatDefense);

            // The root node GUID comes from the first row of GetParentNode. This runs outside the
            // try, so an empty table throws to the caller.
            DataTable objTable = WFUtility.GetParentNode();
            string strRootNodeGuid = objTable.Rows[0]["Guid"].ToString();

            WFCMScope objWidget = new WFCMScope();
            string strWFRefkey = objWidget.MakeReferenceKey(strWID, CmUser.UserName);
            string strUserGuid = CmUser.UserGuid.ToString();
            
            m_log.DebugFormat(" Parameter strRootNodeGuid : {0}", strRootNodeGuid);
            m_log.DebugFormat(" Parameter strWFRefkey : {0}", strWFRefkey);
            m_log.DebugFormat(" Parameter iUserSelection : {0}", iUserSelection);
            m_log.DebugFormat(" Parameter strUserGuid : {0}", strUserGuid);


            m_log.Debug("[CnCObjectConnectTrendOvertime] End Dump Proxy parameter : <===== ");

            

            DbDataReader reader = null;
            SqlConnection sqlConnection = null;
            // dict holds one CnCClientList per day of the range, keyed by midnight; listCnCObjects
            // collects destination names for the CnCObjectList array.
            Dictionary<DateTime, CnCClientList> dict = new Dictionary<DateTime, CnCClientList>();
            List<String> listCnCObjects = new List<string>();

            // Buckets start one day after dtFirstCatDay and end today, giving (int)DayRange
            // buckets. With DayRange 3 and the time now 15:30, the keys are the midnights of two
            // days ago, yesterday and today.
            DateTime dtFirstCatDay = UTC_NOW.AddDays(-(int)DayRange);
            // fill the dictionary with all time point (today, yesterday, 2 days ago)
            for (int i = 1; i <= (int)DayRange; i++)
            {
                CnCClientList cncClientList = new CnCClientList();
                // We use this to create a dictionary reference and JSON result
                // To keep the keys consistent we always trim the time of day using modulo
                DateTime key = dtFirstCatDay.AddDays(i);
                // Subtracting Ticks modulo TicksPerDay drops the time of day, so a key matches a
                // database date only if that date carries no time part.
                key = new DateTime(key.Ticks - (key.Ticks % TimeSpan.TicksPerDay));

                cncClientList.date = key;
                cncClientList.iRemainingCount = 0;
                cncClientList.iTotalCount = 0;
                cncClientList.affectedClient = new List<string>();
                dict.Add(key, cncClientList);
            }

            try
            {
                sqlConnection = new SqlConnection(strConnectionStr);
                sqlConnection.Open();

                // An empty or missing S becomes "__ALL__". That value enables the object-list
                // query and is also sent as @strCnCTarget and placed in the drill-down criteria.
                if(String.IsNullOrEmpty(strThreatDefense))
                {
                    strThreatDefense = "__ALL__";
                }

                // simply get all cnc objects if strDetectionSource equal __ALL__
                if (strThreatDefense == "__ALL__")
                {
                    // For a specific target this branch is skipped, and CnCObjectList is written
                    // as an empty array.
                    m_log.Debug("[CnCObjectConnectTrendOvertime]: Get CnC object list");

                    using (SqlCommand objSqlCommand = new SqlCommand("sp_CnC_GetCnCObjectList", sqlConnection))
                    {

                        objSqlCommand.CommandType = CommandType.StoredProcedure;
                        // A 300-second command timeout applies to this call; the other stored
                        // procedure calls in this file set the same value.
                        objSqlCommand.CommandTimeout = 300;
                        // IN  @RootNodeGUID CHAR(36),
                        objSqlCommand.Parameters.Add("@RootNodeGUID", SqlDbType.Char, 36).Value = strRootNodeGuid;
                        // IN  @UserGUID CHAR(36),
                        objSqlCommand.Parameters.Add("@UserGUID", SqlDbType.Char, 36).Value = strUserGuid;
                        // IN  @iDayRange INT,
                        objSqlCommand.Parameters.Add("@iDayRange", SqlDbType.Int).Value = (int)DayRange;
                        // IN  @ReferenceKey CHAR(36),
                        objSqlCommand.Parameters.Add("@ReferenceKey", SqlDbType.Char, 36).Value = strWFRefkey;
                        // IN  @UserSelection INT
                        objSqlCommand.Parameters.Add("@UserSelection", SqlDbType.Int).Value = iUserSelection;

                        reader = objSqlCommand.ExecuteReader();

                        if (reader != null)
                        {
                            while (reader.Read())
                            {
                                listCnCObjects.Add(reader["CnCDestination"].ToString());
                            }

                            // The reader is closed before the next command runs on the same
                            // connection. A SqlConnection allows only one open reader unless
                            // multiple active result sets are enabled in the connection string.
                            reader.Close();
                            reader.Dispose();
                        }
                    }
                }

                m_log.Debug("[CnCObjectConnectTrendOvertime]: Get list of affected identity (client)");
                m_log.DebugFormat("[CnCObjectConnectTrendOvertime]: strDetectionSource = [{0}]", strThreatDefense);
                using (SqlCommand objSqlCommand = new SqlCommand("sp_CnC_GetCnCAffectedIdentity", sqlConnection))
                {

                    objSqlCommand.CommandType = CommandType.StoredProcedure;
                    objSqlCommand.CommandTimeout = 300;
                    // IN  @RootNodeGUID CHAR(36),
                    objSqlCommand.Parameters.Add("@RootNodeGUID", SqlDbType.Char, 36).Value = strRootNodeGuid;
                    // IN  @UserGUID CHAR(36),
                    objSqlCommand.Parameters.Add("@UserGUID", SqlDbType.Char, 36).Value = strUserGuid;
                    // IN  @iDayRange INT,
                    objSqlCommand.Parameters.Add("@iDayRange", SqlDbType.Int).Value = (int)DayRange;
                    // IN  @ReferenceKey CHAR(36),
                    objSqlCommand.Parameters.Add("@ReferenceKey", SqlDbType.Char, 36).Value = strWFRefkey;
                    // IN  @UserSelection INT
                    objSqlCommand.Parameters.Add("@UserSelection", SqlDbType.Int).Value = iUserSelection;
                    // IN  @strCnCTarget NVARCHAR
                    objSqlCommand.Parameters.Add("@strCnCTarget", SqlDbType.NVarChar).Value = strThreatDefense;

                    reader = objSqlCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        string strDate = reader["LogReceivedDate"].ToString();
                        // The converted date is used directly as a lookup key, so a row lands in a
                        // bucket only when its date is exactly midnight of a day in the range.
                        DateTime dtdate = Convert.ToDateTime(reader["LogReceivedDate"]);
                        m_log.Debug("[CnCObjectConnectTrendOvertime]: strDate = " + strDate);

                        // contain the current date?
                        if (dict.ContainsKey(dtdate))
                        {
                            // Rows whose dates fall outside the pre-filled buckets are logged and
                            // skipped rather than creating new keys, so ChartData has exactly one
                            // entry per day of the range.
                            CnCClientList obj = dict[dtdate];
                            string strClient = reader["SLF_ClientHostName"].ToString();
                            m_log.Debug("[CnCObjectConnectTrendOvertime]: strClient = " + strClient);
                            // Every row for a day appends its host name, so the tooltip list holds
                            // as many names as the procedure returns for that date.
                            obj.affectedClient.Add(strClient);

                            // Each row for a date overwrites the day's total, so the last row read
                            // decides it. The total comes from TotalClientCountInDate, not from
                            // the number of names collected. Anything above 10 becomes the
                            // remaining count: 14 gives 4, and 7 gives 0.
                            obj.iTotalCount = int.Parse(reader["TotalClientCountInDate"].ToString());
                            if (obj.iTotalCount > 10)
                                obj.iRemainingCount = obj.iTotalCount - 10;
                            else
                                obj.iRemainingCount = 0;

                            // Writing the entry back keeps the update whether CnCClientList is a
                            // class or a struct.
                            dict[dtdate] = obj;

                        }
                        else
                        {
                            m_log.Warn("[CnCObjectConnectTrendOvertime]: Can't find object from dict !");
                        }

                    } // end while

                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Database errors are logged and swallowed. The JSON is still composed from
                // whatever buckets and objects were filled before the failure, with zero counts
                // for the rest.
                m_log.Error("[CnCObjectConnectTrendOvertime]: Generate CnCObjectList failed", ex);
            }
            finally
            {
                // Closing in finally releases the connection even when a query throws.
                if (sqlConnection != null)
                    sqlConnection.Close();
            }

            StringBuilder sbJSON = new StringBuilder();
            
            // ComposeJSON's bool result is not checked; if writing fails, sbJSON may hold a
            // partial document, which is returned as is.
            ComposeJSON(ref dict, ref listCnCObjects, CurrentTime, strRootNodeGuid, strUserGuid, (int)DayRange, strWFRefkey, (int)iUserSelection, strThreatDefense, ref sbJSON);
            m_log.Debug("[CnCObjectConnectTrendOvertime]: output JSON:\n" + sbJSON.ToString());
            return sbJSON.ToString();
        }

        /// <summary>
        /// Writes the widget JSON into the caller's StringBuilder through a StringWriter: a UTC
        /// object, the CnCObjectList array, one ChartData entry per bucket, and a HasChartData
        /// flag. The ref collections are only read. If writing throws, the error is logged and
        /// false is returned.
        /// </summary>
        private bool ComposeJSON(ref Dictionary<DateTime, CnCClientList> dict,
            ref List<string> listCnCObjects,
            DateTime dateNow,
            string strRootNodeGuid,
            string strUserGuid,
            int iDayRange,
            string strWFRefkey,
            int iUserSelection,
            string strCnCTarget,
            ref StringBuilder sb)
        {

            bool bRet = true;
            StringWriter sw = new StringWriter(sb);
            using (JsonTextWriter jsonWriter = new JsonTextWriter(sw))
            {
                jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
                try
                {
                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("UTC");
                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("utctime");
                    // The timestamp is CurrentTime formatted to the minute, followed by its UTC
                    // offset such as +08:00. timeduration is written as the constant 0.
                    jsonWriter.WriteValue(dateNow.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));

                    jsonWriter.WritePropertyName("timeduration");
                    jsonWriter.WriteValue(0);

                    jsonWriter.WriteEndObject();

                    jsonWriter.WritePropertyName("CnCObjectList");
                    jsonWriter.WriteStartArray();

                    for (int i = 0; i < listCnCObjects.Count; i++)
                    {
                        jsonWriter.WriteValue(listCnCObjects[i]);
                    }

                    jsonWriter.WriteEndArray();

                    jsonWriter.WritePropertyName("ChartData");
                    jsonWriter.WriteStartArray();

                    // ChartData entries follow the dictionary's enumeration order over its keys.
                    // Dictionary does not document that order, although a dictionary filled only
                    // by Add, as here, yields insertion order in practice.
                    bool bhaschartdata = false;

                    foreach (DateTime key in dict.Keys)
                    {

                        CnCClientList data = dict[key];

                        jsonWriter.WriteStartObject();

                        jsonWriter.WritePropertyName("Date");
                        jsonWriter.WriteValue(data.date.ToString("yyyy-MM-dd"));

                        jsonWriter.WritePropertyName("CnCAffectedIdentityTotalCount");
                        // HasChartData turns true as soon as any day has a nonzero total. The
                        // FirstCnCAffectedIdentity written next is null when no names were
                        // collected for the day, even if that day's total is nonzero.
                        jsonWriter.WriteValue(data.iTotalCount);
                        if (data.iTotalCount != 0)
                            bhaschartdata = true;

                        jsonWriter.WritePropertyName("FirstCnCAffectedIdentity");
                        jsonWriter.WriteValue((data.affectedClient.Count == 0) ? null : data.affectedClient[0]);

                        string url = "";
                        string drilldown = "";
                        {
                            StringBuilder sbCriteria = new StringBuilder();
                            string resource = "";
                            // Every entry gets the url and resource values, but the criteria JSON
                            // is built only for days with a nonzero total; other days get an empty
                            // string. The parameters are concatenated in a fixed positional order:
                            // user GUID, root node GUID, reference key, selection, day range,
                            // target, date.
                            url = @"/WebApp/widget/index.php?p=inventoryView";
                            if (data.iTotalCount != 0)
                            {
                                sbCriteria.Append("{");
                                sbCriteria.Append("\"WidgetID\":\"modCnCTimeline\",");
                                sbCriteria.Append("\"OutputType\":\"M\",");
                                sbCriteria.Append("\"Parameters\":[");
                                sbCriteria.Append("\"" + strUserGuid + "\",");
                                sbCriteria.Append("\"" + strRootNodeGuid + "\",");
                                sbCriteria.Append("\"" + strWFRefkey + "\",");
                                sbCriteria.Append("\"" + iUserSelection + "\",");
                                sbCriteria.Append("\"" + iDayRange + "\",");
                                sbCriteria.Append("\"" + strCnCTarget + "\",");
                                sbCriteria.Append("\"" + data.date.ToString("yyyy-MM-dd") + "\"");
                                sbCriteria.Append("]");
                                sbCriteria.Append("}");

                            }
                            drilldown = sbCriteria.ToString();
                            resource = @"/EndpointResource/WidgetDrillDown";

                            jsonWriter.WritePropertyName("url");
                            jsonWriter.WriteValue(url);

                            jsonWriter.WritePropertyName("resource");
                            jsonWriter.WriteValue(resource);

                            jsonWriter.WritePropertyName("criteria");
                            // criteria is written as a string value, so its JSON text appears
                            // escaped inside the outer document rather than as a nested object.
                            jsonWriter.WriteValue(drilldown);

                        }

                        jsonWriter.WritePropertyName("Tooltip");

                        jsonWriter.WriteStartObject();

                        jsonWriter.WritePropertyName("RemainingCount");
                        // RemainingCount is the total minus 10, computed while reading rows. The
                        // tooltip array holds every collected name; nothing here cuts it to 10.
                        jsonWriter.WriteValue(data.iRemainingCount);

                        jsonWriter.WritePropertyName("CnCAffectedIdentity");
                        jsonWriter.WriteStartArray();

                        for (int i = 0; i < data.affectedClient.Count; i++)
                        {
                            jsonWriter.WriteValue(data.affectedClient[i]);
                        }

                        jsonWriter.WriteEndArray(); // "CnCAffectedIdentity"

                        jsonWriter.WriteEndObject(); // "Tooltip"

                        jsonWriter.WriteEndObject(); // Data Entry
                    }

                    jsonWriter.WriteEndArray(); // "ChartData"

                    jsonWriter.WritePropertyName("HasChartData");

                    jsonWriter.WriteValue(bhaschartdata);

                    jsonWriter.WriteEndObject();
                    // End of JSON content
                }
                catch (Exception ex)
                {
                    // The error is reported only through the return value; the using block still
                    // disposes the writer.
                    m_log.Error("[CnCObjectConnectTrendOvertime]: Error while doing ComposeJSON", ex);
                    bRet = false;
                }
            }

            return bRet;
        }




        //
        // CnC
        //
        public string CnCTotalCount(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request)
        {
            try
            {
                // The selection is fixed at "0", so @UserSelection and the SELECTION link
                // parameter are always 0 for this widget.
                string sSelection = "0";
                WFCMScope objScope = new WFCMScope();
                string sRefkey = objScope.MakeReferenceKey(strWID, CmUser.UserName);
                string sID = getRequestValue(Request, "ID"); // Top X
                string sD = getRequestValue(Request, "D"); // Drop menu
                string sStartDt = null;
                string sEndDt = null;
                 // sStartDt and sEndDt start as null and are filled through ref from the D preset.
                 // A date left null means the matching date parameter is not sent.
                 GetTimeRangeByType(CurrentTime, ref sStartDt, ref sEndDt, sD);

                string sS = getRequestValue(Request, "S"); // Search filter
                string strGroupType = getRequestValue(Request, "G"); //GroupType
                string strGroupValue = getRequestValue(Request, "VALUE"); // GroupValue

                string sLink = "/widgetBase/modCALLEDOR/cnc_events.php?";

                MakeLinkiDLPUserStatus(ref sLink, "ID", sID);
                MakeLinkiDLPUserStatus(ref sLink, "D", sD);
                MakeLinkiDLPUserStatus(ref sLink, "S", sS);
                MakeLinkiDLPUserStatus(ref sLink, "SELECTION", sSelection);
                MakeLinkiDLPUserStatus(ref sLink, "WID", strWID);

                DataTable dt = null;
                using (SqlConnection sqlConnection = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand sqlComm = new SqlCommand("sp_CnC_GetTotalCount", sqlConnection))
                    {
                        sqlComm.CommandTimeout = 300;
                        sqlComm.CommandType = CommandType.StoredProcedure;

                        // The remaining parameters are attached only when they have a value, so
                        // sp_CnC_GetTotalCount receives only the non-empty ones. ID, detection
                        // source and group values go as the text received from the request.
                        sqlComm.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;


                        if (sStartDt != null)
                        {
                            DateTime dtStart = Convert.ToDateTime(sStartDt);
                            sqlComm.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = dtStart;
                        }


                        if (sEndDt != null)
                        {
                            DateTime dtEnd = Convert.ToDateTime(sEndDt);
                            sqlComm.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = dtEnd;
                        }

                        if (!String.IsNullOrEmpty(sID))
                        {
                            sqlComm.Parameters.Add("@ID", SqlDbType.VarChar).Value = sID;
                        }

                        if (!string.IsNullOrEmpty(sRefkey))
                        {
                            sqlComm.Parameters.Add("@ReferenceKey", SqlDbType.Char).Value = sRefkey;
                        }

                        if (!string.IsNullOrEmpty(sSelection))
                        {
                            sqlComm.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Int32.Parse(sSelection);
                        }                        

                        if (!string.IsNullOrEmpty(sS))
                        {
                            sqlComm.Parameters.Add("@DetectionSource", SqlDbType.VarChar).Value = sS;
                        }

                        if (!string.IsNullOrEmpty(strGroupType))
                        {
                            sqlComm.Parameters.Add("@GroupType", SqlDbType.Char).Value = strGroupType;
                        }

                        if (!string.IsNullOrEmpty(strGroupValue))
                        {
                            sqlComm.Parameters.Add("@GroupValue", SqlDbType.Char).Value = strGroupValue;
                        }

                        // Convert.ToDateTime on a null string yields DateTime.MinValue, so a
                        // missing date shows as that value in this log line instead of throwing.
                        m_log.DebugFormat("Get for sp_CnC_GetTotalCount: UserGuid = {0}, StartDate = {1}, EndDate = {2}, ID = {3} , ReferenceKey = {4} , UserSelection = {5} , detectionSource = {6} , groupType = {7} , groupValue = {8}", CmUser.UserGuid, Convert.ToDateTime(sStartDt).ToString(), Convert.ToDateTime(sEndDt).ToString(), sID, sRefkey, sSelection, sS, strGroupType, strGroupValue);
                        // The connection is opened only after every parameter is set. Fill leaves
                        // an already open connection open, and the using blocks close it
                        // afterwards.
                        sqlConnection.Open();

                        dt = new DataTable("Data");
                        using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlComm))
                        {
                            sqlAdapter.Fill(dt);
                        }


                    }
                }

                // The table, named "Data", is wrapped in a DataSet and stored under the "Data" key
                // next to the UTCTime string. WFJSON then serializes that dictionary as the
                // response.
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);

                Dictionary<string, Object> resultData = new Dictionary<string, object>();
                resultData.Add("Data", ds);
                resultData.Add("UTCTime", CurrentTime.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));

                string ret = new WFJSON().SerializeToJSON(resultData);

                m_log.DebugFormat("Get for CnCGetEventListOperation JSON result = {0}", ret);
                return ret;

            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[DLP][CnCGetEventListOperation] Exception: {0}", ex.ToString());

                // Any exception, including an unparsable preset date, yields the serialized
                // ActionResult built with code 459 instead of data.
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(459));
            }
        }
        #endregion
    }
}
