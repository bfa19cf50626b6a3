/*
 * Builds the data behind several dashboard widgets about command-and-control events and server
 * status, each read from SQL Server and returned as one string. CnCEventsWidget turns rows from
 * fn_CnCEventAffectedInfo into a "chart" XML document. CnCGetHostListOperation and
 * CnCGetEventListOperation call stored procedures and return JSON with a "Data" DataSet; the host
 * list adds a total count, and the event list adds columns, links and an optional list of the IDs
 * cut from the page. ServerStatusWidget returns server rows with ad-hoc query links, and
 * reformatLocation serves the event list. Every public method builds a reference key from the
 * widget ID and user name and turns the tree selection enum into its numeric string before
 * querying.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.Text;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.WFErrorFilter;
using System.Security.Principal;
using WFInformation = AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        /// <summary>
        /// Returns the XML text of a "chart" element that holds one "set" element per row, plus
        /// whatever AddGMTNode adds. On any exception it returns the exception message in place of
        /// XML, so a caller gets plain text with no log entry.
        /// </summary>
        public string CnCEventsWidget(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Consider user locale SQL server setting, so select CurrentTime to Local Time
            DateTime dtCurrentTime = CurrentTime.ToLocalTime();
            try
            {
                string strModule = getRequestValue(Request, "module");
                string strWidgetGuid = getRequestValue(Request, "WID");
                // G selects the grouping: "1" builds each row's link from the affected identity,
                // and any other value builds it from the CnC object. It is also parsed as the
                // first function argument, so a missing or non-numeric G ends in the catch.
                string strGroupType = getRequestValue(Request, "G");

                string strColumn = getRequestValue(Request, "S");   //default detection source server
                // TOPX is parsed with int.Parse for the function call. An empty or non-numeric
                // value throws and the method returns that exception's message.
                string strTopX = getRequestValue(Request, "TOPX");

                string strCnCIP = string.Empty;
                string strCnCURL = string.Empty;

                //Begin Dump Request Parameter log
                m_log.Debug("[CCCAIncidentEventsWidget] Begin Dump Proxy parameter : =====>");

                m_log.DebugFormat(" Proxy module : {0}", strModule);
                m_log.DebugFormat(" Proxy WID : {0}", strWidgetGuid);
                m_log.DebugFormat(" Proxy G : {0}", strGroupType);
                // Casting the enum to int and formatting with "d" logs its plain decimal value,
                // the same value sent as the fourth SQL argument.
                m_log.DebugFormat(" Proxy D : {0}", ((int)DayRange).ToString("d"));
                m_log.DebugFormat(" Proxy S : {0}", strColumn);
                m_log.DebugFormat(" Proxy TopX : {0}", strTopX);


                m_log.Debug("[CCCAIncidentEventsWidget] End Dump Proxy parameter : <===== ");
                //End Dump Request Parameter log

                WFCMScope CnCScope = new WFCMScope();
                // The key is built from the strWID argument and the user name. It does not use the
                // WID request value read above.
                string strReferenceKey = CnCScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());

                // Casting to int and formatting with "d" always gives a non-empty decimal string.
                // It is parsed back to int for the SQL call and also passed into every drill-down
                // link.
                string strUserSelection = ((int)iUserSelection).ToString("d");

                // Only the first row's Guid is used as the root node. An empty table throws on
                // Rows[0] and the method returns that message.
                DataTable tmpParentDT = WFUtility.GetParentNode();

                // The nine arguments are positional, so their order must match the function's
                // parameter list exactly.
                SqlCommand cmd = new SqlCommand("select * from fn_CnCEventAffectedInfo(@1,@2,@3,@4,@5,@6,@7,@8,@9);");
                cmd.Parameters.Add("@1", SqlDbType.Int).Value = int.Parse(strGroupType);
                cmd.Parameters.Add("@2", SqlDbType.Char, 36).Value = tmpParentDT.Rows[0]["Guid"].ToString();
                cmd.Parameters.Add("@3", SqlDbType.Char, 36).Value = CmUser.UserGuid.ToString();
                // The int-to-string-to-int round trip leaves the day range value unchanged.
                cmd.Parameters.Add("@4", SqlDbType.Int).Value = int.Parse(((int)DayRange).ToString("d"));
                cmd.Parameters.Add("@5", SqlDbType.Int).Value = int.Parse(strTopX);
                // The value is the local time as a string in GetSQLDateFormat's format, even
                // though the parameter type is DateTime.
                cmd.Parameters.Add("@6", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime().ToString(GetSQLDateFormat());
                // The reference key column is sized to 261 characters.
                cmd.Parameters.Add("@7", SqlDbType.VarChar, 261).Value = strReferenceKey;
                cmd.Parameters.Add("@8", SqlDbType.Int).Value = int.Parse(strUserSelection);
                cmd.Parameters.Add("@9", SqlDbType.VarChar, 36).Value = strColumn;

                //counting SQL execute parametrs
                m_log.DebugFormat(" Execute SQL Command : {0}", cmd.CommandText);
                foreach (SqlParameter p in cmd.Parameters)
                {
                    m_log.DebugFormat(" Execute SQL Parameters : {0}", p.Value.ToString());
                }

                // The command has no connection of its own and is passed whole to
                // WFUtility.GetDBResult, whose DataTable supplies every row below.
                DataTable outputDT = WFUtility.GetDBResult(cmd);
                m_log.DebugFormat(" [CnC] Total Count : {0}", outputDT.Rows.Count);
                

                //Creates root element chart which can contain multiple bar,set and category elements
                WFXML WFXml = new WFXML();
                XmlDocument chartXDoc = WFXml.CreateXMLDoc();
                // The chart node is attached to the document only after all children are added, so
                // it becomes the document element last.
                XmlNode chartXNode = WFXml.CreateXMLNode(ref chartXDoc, "chart");

                // With no rows, the chart element holds only what AddGMTNode adds, and the string
                // table is never loaded.
                if (outputDT.Rows.Count > 0)
                {

                    // The string table is loaded from App_Data with the user's code page on each
                    // call. If it comes back null, the literal "NO_Data" is used as the
                    // placeholder.
                    StringTableXmlWrapper stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

                    string noData = stringTable == null ? "NO_Data" : stringTable.GetDisplayNameByID("NO_Data", "SLF_PRODUCT_TVCS", "CnCEventsData");

                    foreach (DataRow dr in outputDT.Rows)
                    {
                        XmlNode setNode = chartXDoc.CreateNode(XmlNodeType.Element, "set", "");

                        // Each column is copied into an attribute under a different name; for
                        // example, column CnCEvents becomes attribute CnCEventNumber, and
                        // CnCAffectedIdentityNo becomes affectedIdentityNumber.
                        XmlAttribute valueAttribute1 = chartXDoc.CreateAttribute("affectedIdentity");
                        valueAttribute1.Value = dr["CnCAffectedIdentity"].ToString();
                        setNode.Attributes.Append(valueAttribute1);

                        XmlAttribute valueAttribute2 = chartXDoc.CreateAttribute("CnCEventNumber");
                        valueAttribute2.Value = dr["CnCEvents"].ToString();
                        setNode.Attributes.Append(valueAttribute2);

                        XmlAttribute valueAttribute3 = chartXDoc.CreateAttribute("CnCObject");
                        valueAttribute3.Value = dr["CnCObject"].ToString();
                        setNode.Attributes.Append(valueAttribute3);

                        XmlAttribute valueAttribute4 = chartXDoc.CreateAttribute("affectedIdentityNumber");
                        valueAttribute4.Value = dr["CnCAffectedIdentityNo"].ToString();
                        setNode.Attributes.Append(valueAttribute4);

                        XmlAttribute valueAttribute5 = chartXDoc.CreateAttribute("CnCObjectNumber");
                        valueAttribute5.Value = dr["CnCObjectNo"].ToString();
                        setNode.Attributes.Append(valueAttribute5);

                        // This is the base URL. MakeCnCEventLink extends it by ref with the
                        // selection, day range, group type, grouping value, detection source and
                        // widget GUID.
                        string strCnCFilter = "/widgetBase/modCALLEDOR/cnc_event_callback.php?";
                        // For example, with G "1" and a row whose CnCAffectedIdentity is "host-a",
                        // the link carries "host-a"; with G "2" it carries that row's CnCObject
                        // instead.
                        if (strGroupType == "1")
                        {
                            MakeCnCEventLink(ref strCnCFilter, strUserSelection, ((int)DayRange).ToString("d"), strGroupType, dr["CnCAffectedIdentity"].ToString(), strColumn, strWidgetGuid);
                        }
                        else
                        {
                            MakeCnCEventLink(ref strCnCFilter, strUserSelection, ((int)DayRange).ToString("d"), strGroupType, dr["CnCObject"].ToString(), strColumn, strWidgetGuid);
                        }

                        XmlAttribute valueAttribute6 = chartXDoc.CreateAttribute("CnCEventNumberLink");
                        valueAttribute6.Value = XmlEncode(strCnCFilter);
                        setNode.Attributes.Append(valueAttribute6);

                        XmlAttribute valueAttribute15 = chartXDoc.CreateAttribute("CnCLocation");
                        string currentLocation = dr["Cities"].ToString();
                        // A DBNull or empty Cities value gives "" from ToString, so the attribute
                        // shows the localized no-data text.
                        valueAttribute15.Value = string.IsNullOrEmpty(currentLocation) ? noData : currentLocation;
                        setNode.Attributes.Append(valueAttribute15);

                        XmlAttribute valueAttribute16 = chartXDoc.CreateAttribute("CnCDetectedProduct");
                        valueAttribute16.Value = dr["Products"].ToString();
                        setNode.Attributes.Append(valueAttribute16);

                        // CnC_TC_IP,    CnC_types 0, 1, 4
                        // CnC_TC_URL,   CnC_type 2
                        // CnC_TC_EMAIL, CnC_type 3
                        string CnC_TC_IP = "";
                        string CnC_TC_URL = "";
                        string CnC_TC_EMAIL = "";
                        // CnCType is compared as a string. Any value outside 0 to 4 is only
                        // logged, and the set element is still emitted with all three target
                        // attributes empty.
                        switch (dr["CnCType"].ToString())
                        {
                            case "0":   // TC_IPADDR
                            case "1":   // TC_URL
                            case "4":   // TC_NOTIFY_ADMIN
                                CnC_TC_IP = dr["CnCObject"].ToString();
                                break;
                            case "2":   // TC_DOMAIN
                                CnC_TC_URL = dr["CnCObject"].ToString();
                                break;
                            case "3":   // TC_EMAIL
                                CnC_TC_EMAIL = dr["CnCObject"].ToString();
                                break;
                            default:
                                m_log.DebugFormat(" Un-supported CnC Type : {0}", dr["CnCType"].ToString());
                                break;
                        }



                        XmlAttribute CnC_TC_IP_Attribute = chartXDoc.CreateAttribute("CnC_TC_IP");
                        CnC_TC_IP_Attribute.Value = CnC_TC_IP;
                        setNode.Attributes.Append(CnC_TC_IP_Attribute);

                        XmlAttribute CnC_TC_URL_Attribute = chartXDoc.CreateAttribute("CnC_TC_URL");
                        CnC_TC_URL_Attribute.Value = CnC_TC_URL;
                        setNode.Attributes.Append(CnC_TC_URL_Attribute);

                        XmlAttribute CnC_TC_EMAIL_Attribute = chartXDoc.CreateAttribute("CnC_TC_EMAIL");
                        CnC_TC_EMAIL_Attribute.Value = CnC_TC_EMAIL;
                        setNode.Attributes.Append(CnC_TC_EMAIL_Attribute);

                        XmlAttribute CnC_TC_DETECTIONSOURCE_Attribute = chartXDoc.CreateAttribute("CnC_TC_DETECTIONSOURCE");
                        CnC_TC_DETECTIONSOURCE_Attribute.Value = dr["CnCDetectionSource"].ToString();
                        setNode.Attributes.Append(CnC_TC_DETECTIONSOURCE_Attribute);




                        // Set elements are appended in the order the function returned the rows.
                        chartXNode.AppendChild(setNode);
                    }
                }

                // This runs whether or not any rows were found. It receives both the caller's
                // CurrentTime and the server clock.
                AddGMTNode(ref chartXDoc, ref chartXNode, CurrentTime, DateTime.Now);
                chartXDoc.AppendChild(chartXNode);

                m_log.DebugFormat("[ XML Content : {0}", chartXDoc.InnerXml);
                // InnerXml of the document is the serialized chart element and everything under
                // it.
                return chartXDoc.InnerXml;
            }
            catch (Exception exc)
            {
                // Only the message text is returned, and nothing is logged.
                return exc.Message.ToString();
            }
        }
                
        //swap IP Address visualization for C&C enhancement request order by StartIndex and PageSize
        public string CnCGetHostListOperation(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Returns JSON holding "Data", a DataSet with the procedure's result table named
            // "Data", and "TotalCount", taken from the procedure's output parameter. Any exception
            // is logged and answered with an ActionResult JSON for MC_MCD_GET_INFO.
            try
            {
                // The numeric string is never empty, so the later guard on @UserSelection always
                // passes.
                string strUserSelection = ((int)iUserSelection).ToString("d");

                WFCMScope CnCScope = new WFCMScope();
                string strReferenceKey = CnCScope.MakeReferenceKey(strWID, CmUser.UserName);

                //for paging 
                string strStartIndex = getRequestValue(Request, "StartIndex");
                // StartIndex and PageSize are optional and are sent only when non-empty. A
                // non-numeric value makes int.Parse throw, and the method returns the error JSON.
                string strPageSize = getRequestValue(Request, "PageSize");

                // Process Date Range string to Date
                string strRelativeTimeRangeType = getRequestValue(Request, "D");
                string strStartTime = null;
                string strEndTime = null;
                // GetTimeRangeByType fills both strings by ref from the D value relative to
                // CurrentTime. A null result means that bound is not sent.
                GetTimeRangeByType(CurrentTime, ref strStartTime, ref strEndTime, strRelativeTimeRangeType);

                //default detection source server
                string dtectionSource = getRequestValue(Request, "S");

                // This is overwritten by the output parameter before use. Any failure before that
                // point goes to the catch, so -1 never reaches the JSON.
                int totalCount = -1;


                DataTable targetTable = null;
                
                using (SqlConnection connection = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand command = new SqlCommand("sp_CnC_GetHostList", connection))
                    {
                        command.CommandTimeout = 300;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;

                        //Clarified parameters
                        DateTime scStartTime = Convert.ToDateTime(strStartTime);
                        if (strStartTime != null)
                        {
                            command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = scStartTime.ToString(GetSQLDateFormat());
                        }

                        DateTime scEndTime = Convert.ToDateTime(strEndTime);  //used of "Date Range"  
                        if (strEndTime != null)
                        {
                            command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = scEndTime.ToString(GetSQLDateFormat());
                        }

                        // Parameters omitted here fall back to defaults only if the procedure
                        // declares them; otherwise execution fails and the error JSON is returned.
                        if (!string.IsNullOrEmpty(strReferenceKey))
                        {
                            command.Parameters.Add("@ReferenceKey", SqlDbType.Char).Value = strReferenceKey;
                        }

                        if (!string.IsNullOrEmpty(strUserSelection))
                        {
                            command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = int.Parse(strUserSelection);
                        }

                        if (!string.IsNullOrEmpty(dtectionSource))
                        {
                            command.Parameters.Add("@DetectionSource", SqlDbType.VarChar).Value = dtectionSource;
                        }

                        if (!string.IsNullOrEmpty(strStartIndex))
                        {
                            command.Parameters.Add("@StartIndex", SqlDbType.Int).Value = int.Parse(strStartIndex);
                        }

                        if (!string.IsNullOrEmpty(strPageSize))
                        {
                            command.Parameters.Add("@PageSize", SqlDbType.Int).Value = int.Parse(strPageSize);
                        }

                        // The starting value 0 is replaced by the procedure's value once the
                        // command has run, because the direction is Output.
                        SqlParameter output = command.Parameters.Add("@TotalCount", SqlDbType.Int);
                        output.Value = 0;
                        output.Direction = ParameterDirection.Output;
                        m_log.DebugFormat("Get for CnCGetHostListOperation: UserGuid = {0}, StartDate = {1}, EndDate = {2}, ReferenceKey = {3} , UserSelection = {4} , detectionSource = {5}, StartIndex= {6}, PageSize= {7}", CmUser.UserGuid, scStartTime.ToString(GetSQLDateFormat()), scEndTime.ToString(GetSQLDateFormat()), strReferenceKey, strUserSelection, dtectionSource, strStartIndex, strPageSize);
                        connection.Open();
                        // The table is named "Data" so the serialized DataSet exposes the rows
                        // under that name.
                        targetTable = new DataTable("Data");
                        using (SqlDataAdapter adapter = new SqlDataAdapter(command)) { adapter.Fill(targetTable); };

                        // The value is read after Fill, because an output parameter is only
                        // populated once the result set has been consumed and the reader closed. A
                        // DBNull here makes the cast throw into the catch.
                        totalCount = (int)output.Value;
                        m_log.DebugFormat("Get for CnCGetHostListOperation, TotalCount:{0}", totalCount);
                    }
                }

                DataSet outputData = new DataSet();
                outputData.Tables.Add(targetTable);

                Dictionary<string, object> outputObject = new Dictionary<string, object>();
                outputObject.Add("Data", outputData);
                outputObject.Add("TotalCount", totalCount);


                WFJSON JSONUtil = new WFJSON();
                string strJSONResult = JSONUtil.SerializeToJSON(outputObject);

                m_log.DebugFormat("Get for CnCGetHostListOperation JSON result = {0}", strJSONResult);

                return strJSONResult;
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[CnCGetHostListOperation] Exception: {0}", ex.ToString());
                // Callers get the same generic failure JSON whatever the cause; the details go
                // only to the log.
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(MsgCode.MC_MCD_GET_INFO));
            }
        }

        /// <summary>
        /// Returns JSON with "Data" from sp_CnC_GetEventList, where each kept row gains target
        /// columns, a location string and three links. When PageSize is supplied, "PageData" lists
        /// the IDs of rows removed from the page.
        /// </summary>
        public string CnCGetEventListOperation(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            try
            {
                string strUserSelection = ((int)iUserSelection).ToString("d");
                WFCMScope CnCScope = new WFCMScope();
                string strReferenceKey = CnCScope.MakeReferenceKey(strWID, CmUser.UserName);
                
                // ID is an optional filter sent as @ID only when present.
                string strCnCID = getRequestValue(Request, "ID");

                // PageSize is not sent to the procedure. It only controls how many rows are kept
                // after the query.
                string strPageSize = getRequestValue(Request, "PageSize");

                // Process Date Range string to Date
                string strRelativeTimeRangeType = getRequestValue(Request, "D");
                string strStartTime = null;
                string strEndTime = null;
                GetTimeRangeByType(CurrentTime, ref strStartTime, ref strEndTime, strRelativeTimeRangeType);

                string detectionSource = getRequestValue(Request, "S");

                string groupType = getRequestValue(Request, "G");
                // G and VALUE are forwarded as @GroupType and @GroupValue. The per-row links below
                // reuse the same names, with G set to "1" or "2".
                string groupValue = getRequestValue(Request, "VALUE");

                // The shared query parameters are appended once to this base URL. Each row then
                // copies it and adds its own G and VALUE.
                string strURL = "/widgetBase/modCALLEDOR/cnc_event_callback.php?";
                MakeLinkiDLPUserStatus(ref strURL, "D", strRelativeTimeRangeType);
                MakeLinkiDLPUserStatus(ref strURL, "PageSize", strPageSize);
                MakeLinkiDLPUserStatus(ref strURL, "S", detectionSource);
                MakeLinkiDLPUserStatus(ref strURL, "SELECTION", strUserSelection);
                MakeLinkiDLPUserStatus(ref strURL, "WID", strWID);

                DataTable targetTable = null;
                using (SqlConnection connection = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand command = new SqlCommand("sp_CnC_GetEventList", connection))
                    {
                        command.CommandTimeout = 300;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;

                        //Clarified parameters
                        DateTime scStartTime = Convert.ToDateTime(strStartTime);
                        if (strStartTime != null)
                        {
                            command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = scStartTime.ToString(GetSQLDateFormat());
                        }

                        DateTime scEndTime = Convert.ToDateTime(strEndTime);  //used of "Date Range"  
                        if (strEndTime != null)
                        {
                            command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = scEndTime.ToString(GetSQLDateFormat());
                        }

                        if (!string.IsNullOrEmpty(strCnCID))
                        {
                            command.Parameters.Add("@ID", SqlDbType.VarChar).Value = strCnCID;
                        }
                        
                        if (!string.IsNullOrEmpty(strReferenceKey))
                        {
                            command.Parameters.Add("@ReferenceKey", SqlDbType.Char).Value = strReferenceKey;
                        }
                        
                        if (!string.IsNullOrEmpty(strUserSelection))
                        {
                            command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = int.Parse(strUserSelection);
                        }

                        if (!string.IsNullOrEmpty(detectionSource))
                        {
                            command.Parameters.Add("@DetectionSource", SqlDbType.VarChar).Value = detectionSource;
                        }

                        if (!string.IsNullOrEmpty(groupType))
                        {
                            command.Parameters.Add("@GroupType", SqlDbType.Char).Value = groupType;
                        }

                        if (!string.IsNullOrEmpty(groupValue))
                        {
                            // NVarChar is used here, so a group value such as an identity name
                            // keeps non-ASCII characters.
                            command.Parameters.Add("@GroupValue", SqlDbType.NVarChar).Value = groupValue;
                        }

                        m_log.DebugFormat("Get for CnCGetEventListOperation: UserGuid = {0}, StartDate = {1}, EndDate = {2}, ID = {3} , ReferenceKey = {4} , UserSelection = {5} , detectionSource = {6} , groupType = {7} , groupValue = {8}", 
                            CmUser.UserGuid, scStartTime.ToString(GetSQLDateFormat()), scEndTime.ToString(GetSQLDateFormat()), strCnCID, strReferenceKey, strUserSelection, detectionSource, groupType, groupValue);
                        connection.Open();
                        targetTable = new DataTable("Data");
                        using (SqlDataAdapter adapter = new SqlDataAdapter(command)) { adapter.Fill(targetTable); };
                    }
                }

                DataSet output = new DataSet();
                output.Tables.Add(targetTable);

                //for paging (Page No. or Export)
                //PageSize < 0, then Export: GetALL
                ICollection<String> keys = null;
                // For example, PageSize "2" with five rows keeps the first two and puts the IDs of
                // rows three to five in PageData. With PageSize -1 and three rows, the counter
                // goes -1, -2, -3, -4, never hits zero, and nothing is removed.
                if (!string.IsNullOrEmpty(strPageSize))
                {
                    keys = new LinkedList<String>();                    
                    int pageSize = int.Parse(strPageSize);

                    // When the row count does not exceed PageSize, nothing is trimmed, but an
                    // empty PageData list is still returned.
                    if (targetTable.Rows.Count > pageSize)
                    {                        
                        foreach (DataRow row in targetTable.Rows)
                        {
                            if (pageSize == 0)
                            {
                                keys.Add(row["ID"].ToString());
                                // Fill leaves rows Unchanged, so Delete only marks them and the
                                // foreach over Rows is not disturbed. AcceptChanges then removes
                                // the marked rows.
                                row.Delete();
                            }
                            else 
                            {
                                pageSize--;
                            }
                        }

                        targetTable.AcceptChanges();
                    }
                }
                
                StringTableXmlWrapper stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

                string noData = stringTable == null ? "NO_Data" : stringTable.GetDisplayNameByID("NO_Data", "SLF_PRODUCT_TVCS", "CnCEventsData");

                // add tc_xx fields in the result table
                DataColumn newColumn1 = new DataColumn();
                // The new columns are added after trimming, so only the rows that remain are
                // filled in.
                newColumn1.DataType = System.Type.GetType("System.String");
                newColumn1.ColumnName = "tc_ip";
                targetTable.Columns.Add(newColumn1);

                DataColumn newColumn2 = new DataColumn();
                newColumn2.DataType = System.Type.GetType("System.String");
                newColumn2.ColumnName = "tc_url";
                targetTable.Columns.Add(newColumn2);

                DataColumn newColumn3 = new DataColumn();
                newColumn3.DataType = System.Type.GetType("System.String");
                newColumn3.ColumnName = "tc_email";
                targetTable.Columns.Add(newColumn3);

                // add redirect links on the result table
                DataColumn newColumn4 = new DataColumn();
                newColumn4.DataType = System.Type.GetType("System.String");
                newColumn4.ColumnName = "link_affected_identity";
                targetTable.Columns.Add(newColumn4);

                DataColumn newColumn5 = new DataColumn();
                newColumn5.DataType = System.Type.GetType("System.String");
                newColumn5.ColumnName = "link_cnc_object";
                targetTable.Columns.Add(newColumn5);

                DataColumn newColumn6 = new DataColumn();
                newColumn6.DataType = System.Type.GetType("System.String");
                newColumn6.ColumnName = "link_ad_hoc";
                targetTable.Columns.Add(newColumn6);

                // compose ad-hoc queiries for each log
                string strAdHocURL = new StringBuilder("/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=")
                                                       .Append("CnCLogDetail&LogViewID={0}&SELECTION=")
                                                       .Append(((int)iUserSelection).ToString("d"))
                                                       .Append("&RFKEY=")
                                                       .Append(strReferenceKey)
                                                       .Append("&MsgLogID={1}")
                                                       .ToString();

                // This maps message-type numbers, as decimal strings, to ad-hoc view names. A row
                // whose SLF_MsgType is not one of these six keys makes the indexer throw, and the
                // whole call returns the error JSON.
                Dictionary<string, string> dtMsgTypeMapViewID = new Dictionary<string, string>();
                dtMsgTypeMapViewID.Add(((int)CnCMessageType.WebSecurityViolationLog).ToString("d"), "WebSecurityToExport");
                dtMsgTypeMapViewID.Add(((int)CnCMessageType.SecurityLog).ToString("d"), "ViolationToExport");
                dtMsgTypeMapViewID.Add(((int)CnCMessageType.PersonalFirewallLog).ToString("d"), "FirewallRuleViolation");
                dtMsgTypeMapViewID.Add(((int)CnCMessageType.CAVLog).ToString("d"), "SuspiciousThreatDetail");
                dtMsgTypeMapViewID.Add(((int)CnCMessageType.TDA_TMUFE_Log).ToString("d"), "TDATmufeDetail");
                dtMsgTypeMapViewID.Add(((int)CnCMessageType.NCIELog).ToString("d"), "NetworkContentInspection");

                // iterate each event in the table
                targetTable.Columns.Add("SLF_CnCServer_Location");
                foreach (DataRow dr in targetTable.Rows)
                {
                    // destination formats 0, 1 (IP paragram), 2(URL paragram), 3(email paragram)
                    // map eash CnC IP,URL,EMAIL boj onto its corresponding attributes
                    dr["tc_ip"] = string.Empty;
                    dr["tc_url"] = string.Empty;
                    dr["tc_email"] = string.Empty;
                    // The format is checked against fixed values. For example, a row with format
                    // "2" gets its destination in tc_url only, while a format outside 0 to 3
                    // leaves all three columns empty.
                    if (dr["SLF_CCCA_DestinationFormat"].ToString() == "0" || dr["SLF_CCCA_DestinationFormat"].ToString() == "1") // TC_IPADDR / TC_URL
                    {
                        dr["tc_ip"] = dr["CnCDestination"];
                    }
                    if (dr["SLF_CCCA_DestinationFormat"].ToString() == "2") // TC_DOMAIN
                    {
                        dr["tc_url"] = dr["CnCDestination"];
                    }
                    if (dr["SLF_CCCA_DestinationFormat"].ToString() == "3") // TC_EMAIL
                    {
                        dr["tc_email"] = dr["CnCDestination"];
                    }

                    // concatenate location and city
                    dr["SLF_CnCServer_Location"] = reformatLocation(dr, noData);

                    // Strings are immutable, so extending this copy by ref leaves strURL intact
                    // for the next row.
                    string strAffectedIdentityURL = strURL;
                    MakeLinkiDLPUserStatus(ref strAffectedIdentityURL, "G", "1");
                    MakeLinkiDLPUserStatus(ref strAffectedIdentityURL, "VALUE", dr["CnCInfectedClient"].ToString());

                    string strCnCObjectURL = strURL;
                    MakeLinkiDLPUserStatus(ref strCnCObjectURL, "G", "2");
                    MakeLinkiDLPUserStatus(ref strCnCObjectURL, "VALUE", dr["CnCDestination"].ToString());


                    dr["link_affected_identity"] = strAffectedIdentityURL;
                    dr["link_cnc_object"] = strCnCObjectURL;
                    // For example, a SecurityLog row fills {0} with "ViolationToExport" and {1}
                    // with its MsgLogID.
                    dr["link_ad_hoc"] = string.Format(strAdHocURL, dtMsgTypeMapViewID[dr["SLF_MsgType"].ToString()], dr["MsgLogID"].ToString());
                }

                Dictionary<string, object> outputObject = new Dictionary<string, object>();
                outputObject.Add("Data", output);
                // PageData is present only when PageSize was supplied. An empty list still means
                // the parameter was given.
                if (keys != null) 
                {
                    outputObject.Add("PageData", keys);
                }

                WFJSON JSONUtil = new WFJSON();
                string strJSONResult = JSONUtil.SerializeToJSON(outputObject);

                m_log.DebugFormat("Get for CnCGetEventListOperation JSON result = {0}", strJSONResult);

                return strJSONResult;
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[DLP][CnCGetEventListOperation] Exception: {0}", ex.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(MsgCode.MC_MCD_GET_INFO));
            }
        }

        /// <summary>
        /// Combines the row's semicolon-separated country and city lists by position into display
        /// text. For example, countries "US;JP" with cities "Austin;" splits the cities into
        /// "Austin" and "", giving "Austin, US; JP". Empty countries give the no-data text.
        /// </summary>
        private string reformatLocation(DataRow row, string defaultNoData)
        {
            // IsNull treats DBNull as empty, so a missing country list falls through to the
            // no-data text.
            string countries = row.IsNull("SLF_CnCServer_Country") ? "" : row["SLF_CnCServer_Country"].ToString();
            string cities = row.IsNull("SLF_CnCServer_City") ? "" : row["SLF_CnCServer_City"].ToString();

            string strLocTemp = string.Empty;
            if (string.IsNullOrEmpty(countries))
            {
                strLocTemp = defaultNoData;
            }
            else
            {
                if (string.IsNullOrEmpty(cities))
                {
                    // With no cities, each country is listed alone; for example, "US;JP" becomes
                    // "US; JP".
                    string[] countryArray = countries.Split(new char[] { ';' });
                    StringBuilder sbTemp = new StringBuilder();

                    for (int i = 0, cnt = countryArray.Length; i < cnt; i++)
                    {
                        sbTemp.Append(countryArray[i] + "; ");
                    }

                    strLocTemp = strLocTemp + sbTemp.ToString();
                    // Removes the trailing "; " left after the last entry. Countries is non-empty
                    // here, so at least one entry was appended and the length is at least two.
                    strLocTemp = strLocTemp.Substring(0, strLocTemp.Length - 2);
                }
                else
                {
                    string[] countryArray = countries.Split(new char[] { ';' });
                    // The city list must have at least as many entries as the country list,
                    // because it is indexed with the country count.
                    string[] cityArray = cities.Split(new char[] { ';' });
                    StringBuilder sbTemp = new StringBuilder();

                    for (int i = 0, cnt = countryArray.Length; i < cnt; i++)
                    {
                        if (cityArray[i] == "")
                            sbTemp.Append(countryArray[i] + "; ");
                        else
                            sbTemp.Append(cityArray[i] + ", " + countryArray[i] + "; ");
                    }

                    strLocTemp = strLocTemp + sbTemp.ToString();
                    strLocTemp = strLocTemp.Substring(0, strLocTemp.Length - 2);
                }
            }
            return strLocTemp;
        }

        /// <summary>
        /// Returns JSON with "UTCTime", the formatted CurrentTime, and "Data", the server rows from
        /// fn_ServerDetailStatusInfo. When rows exist, each one gains an ad-hoc query link for its
        /// status log.
        /// </summary>
        public string ServerStatusWidget(DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            try
            {
                string strModule = getRequestValue(Request, "module");
                string strWidgetGuid = getRequestValue(Request, "WID");

                // The sort column and direction are fixed literals formatted into the SQL text.
                // All request-derived values go in as parameters.
                string OrderFieldByAttributeStr = "ServerName";
                string OrderFieldByAttributeSortStr = "ASC";

                //Begin Dump Request Parameter log
                m_log.Debug("[ServerStatusWidget] Begin Dump Proxy parameter : =====>");
                m_log.DebugFormat(" Proxy module : {0}", strModule);
                m_log.DebugFormat(" Proxy WID : {0}", strWidgetGuid);
                m_log.Debug("[ServerStatusWidget] End Dump Proxy parameter : <===== ");
                //End Dump Request Parameter log


                WFCMScope CnCScope = new WFCMScope();
                string strReferenceKey = CnCScope.MakeReferenceKey(strWID, CmUser.UserName);

                string strUserSelection = ((int)iUserSelection).ToString("d");

                DataTable tmpParentDT = WFUtility.GetParentNode();

                // The four named parameters must match those in the function call text.
                string strCmd = string.Format("select * from fn_ServerDetailStatusInfo(@UserGuid,@RootNodeGUID,@ReferenceKey,@UserSelection) Order by {0} {1};", OrderFieldByAttributeStr, OrderFieldByAttributeSortStr);
                DataSet targetDS;
                using (SqlConnection connection = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand command = new SqlCommand(strCmd, connection))
                    {
                        command.Parameters.AddWithValue("@UserGuid", CmUser.UserGuid.ToString());
                        // The first row of the parent-node table supplies the root GUID for both
                        // the query and every link.
                        command.Parameters.AddWithValue("@RootNodeGUID", tmpParentDT.Rows[0]["Guid"].ToString());
                        command.Parameters.AddWithValue("@ReferenceKey", strReferenceKey);
                        // AddWithValue infers the SQL type from the .NET type, so the selection is
                        // sent as a string here, not as an int.
                        command.Parameters.AddWithValue("@UserSelection", strUserSelection);
                        connection.Open();
                        targetDS = new DataSet();
                        using (SqlDataAdapter adapter = new SqlDataAdapter(command)) { adapter.Fill(targetDS); };
                        // Fill with a SELECT always creates at least one table, even when no rows
                        // are returned, so Tables[0] exists for the rename.
                        targetDS.Tables[0].TableName = "Data";
                    }
                }

                Dictionary<string, object> outputObject = new Dictionary<string, object>();
                // The "zzz" specifier takes the offset from the server's local time zone;
                // CurrentTime itself is formatted without conversion.
                outputObject.Add("UTCTime", CurrentTime.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));
                // The DataSet is stored by reference before the link column is added, so the
                // serialized JSON still includes the links.
                outputObject.Add("Data", targetDS);

                // With no rows, the link column is never added, so an empty result carries no
                // ServerDetailStatusLogLink column.
                if (targetDS.Tables[0].Rows.Count > 0)
                {
                    targetDS.Tables[0].Columns.Add("ServerDetailStatusLogLink", typeof(string));
                    foreach (DataRow dr in targetDS.Tables[0].Rows)
                    {
                        // Each link carries the selection, reference key, the row's ServerID and
                        // the root GUID. It is built once per row.
                        string strAdHocURL = new StringBuilder("/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=")
                                                           .Append("ServerDetailStatusLog&SELECTION=")
						                                   .Append(((int)iUserSelection).ToString("d"))
                                                           .Append("&RFKEY=")
                                                           .Append(strReferenceKey)
                                                           .Append("&ServerID=")
                                                           .Append(dr["ServerID"])
                                                           .Append("&RootNodeGUID=")
                                                           .Append(tmpParentDT.Rows[0]["Guid"].ToString())
                                                           .ToString();

                        dr["ServerDetailStatusLogLink"] = strAdHocURL;
                    }
                }
                WFJSON JSONUtil = new WFJSON();
                string strJSONResult = JSONUtil.SerializeToJSON(outputObject);

                m_log.DebugFormat("Get for ServerStatusWidget JSON result = {0}", strJSONResult);

                return strJSONResult;
            }
            catch (SqlException ex)
            {
                // SQL failures log only the message. Other exceptions log the full ToString, and
                // both return the same failure JSON.
                m_log.ErrorFormat("[CALLEDOR][ServerStatusWidget] SQLException {0}", ex.Message);
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(MsgCode.MC_MCD_GET_INFO));
            }
            catch (Exception exc)
            {
                m_log.ErrorFormat("[CALLEDOR][ServerStatusWidget] Exception: {0}", exc.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(MsgCode.MC_MCD_GET_INFO));
            }

        }
    }
}
