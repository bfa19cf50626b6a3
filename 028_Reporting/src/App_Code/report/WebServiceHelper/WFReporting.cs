/*
 * Builds chart data for workflow compliance and status reports. Each public method first turns the
 * caller's workflow ID and user name into a reference key, then runs one or more table-valued SQL
 * functions and serializes the rows. ComponentCompliance, ApplicationCompliance and the
 * client-side path of ApplicationStatus return an XML string rooted at a "chart" element. Its
 * "set" children carry counts and AdHocQuery drill-down links, and AddGMTNode then receives the
 * caller's time and the server's clock. Server-side ApplicationStatus requests are handed to
 * ApplicationServerStatusEx, which returns JSON instead. Both JSON methods open their own
 * connection, rename the first result table to "Data", and answer failures with an action-result
 * JSON rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using log4net;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationStatus;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationCompliance;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ComponentCompliance;
using WFInformation = AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        /// <summary>
        /// Runs four queries that share one parameter set (pattern summary, pattern detail, engine
        /// summary, engine detail) and hands each summary/detail pair to
        /// AddComponentComplianceXMLResult, pattern first and engine second, under a single chart
        /// node. Any exception is logged with its full text and rethrown.
        /// </summary>
        public string ComponentCompliance(WFInformation.ComponentCompliance.WFGroupType GroupType, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, WFInformation.WFTMCMScope.TreeSelection iUserSelection, string strWID, WFInformation.AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            // Created before the try so the document is still in scope for the return that follows
            // the catch block.
            WFXML WFXml = new WFXML();
            XmlDocument xmldoc = WFXml.CreateXMLDoc();
            try
            {
                // Server clock reading taken before any query runs; AddGMTNode receives it
                // alongside the caller-supplied CurrentTime.
                DateTime dtCurrentTime = System.DateTime.Now;
                WFCMScope aaa = new WFCMScope();
                // The reference key scopes every query to this workflow and user, and it is also
                // passed down so the drill-down links can carry it.
                string RFKey = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                // Enums are held as decimal strings because the XML helpers take them as text, and
                // the SQL parameters convert them back with Convert.ToInt32: a selection of 2
                // becomes "2", then 2 again.
                string UserSelection = ((int)iUserSelection).ToString("d");
                string WF_Group_Type = ((int)GroupType).ToString("d");

                // None of the four commands gets a connection here, so executing them depends
                // entirely on WFUtility.GetDBResult.
                using (SqlCommand myCommandPattern = new SqlCommand())
                {
                    using (SqlCommand myCommandPatternDetail = new SqlCommand())
                    {
                        using (SqlCommand myCommandEngine = new SqlCommand())
                        {
                            using (SqlCommand myCommandEngineDetail = new SqlCommand())
                            {
                                myCommandPattern.CommandText = "select * from fn_TMCMWF_PatternStatusSummary(@UserGuid,@Group,@ReferenceKey,@UserSelection, null);";
                                myCommandPattern.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                                myCommandPattern.Parameters.Add("@Group", SqlDbType.Int).Value = Convert.ToInt32(WF_Group_Type);
                                myCommandPattern.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = RFKey;
                                myCommandPattern.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(UserSelection);

                                // Version is compared as text, so ordering by length first puts
                                // longer strings ahead: "10.0" (4 chars) precedes "9.5" (3 chars),
                                // whereas Version DESC alone would put "9.5" first because '9'
                                // sorts after '1'.
                                myCommandPatternDetail.CommandText = "select * from fn_TMCMWF_PatternStatusSummaryDetail(@UserGuid,@Group,@ReferenceKey,@UserSelection, null) order by LEN(Version) DESC, Version DESC;";
                                myCommandPatternDetail.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                                myCommandPatternDetail.Parameters.Add("@Group", SqlDbType.Int).Value = Convert.ToInt32(WF_Group_Type);
                                myCommandPatternDetail.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = RFKey;
                                myCommandPatternDetail.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(UserSelection);

                                // The engine queries mirror the pattern ones with identical
                                // parameters; only the function names differ.
                                myCommandEngine.CommandText = "select * from fn_TMCMWF_EngineStatusSummary(@UserGuid,@Group,@ReferenceKey,@UserSelection, null);";
                                myCommandEngine.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                                myCommandEngine.Parameters.Add("@Group", SqlDbType.Int).Value = Convert.ToInt32(WF_Group_Type);
                                myCommandEngine.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = RFKey;
                                myCommandEngine.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(UserSelection);

                                myCommandEngineDetail.CommandText = "select * from fn_TMCMWF_EngineStatusSummaryDetail(@UserGuid,@Group,@ReferenceKey,@UserSelection, null) order by LEN(Version) DESC, Version DESC;";
                                myCommandEngineDetail.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                                myCommandEngineDetail.Parameters.Add("@Group", SqlDbType.Int).Value = Convert.ToInt32(WF_Group_Type);
                                myCommandEngineDetail.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = RFKey;
                                myCommandEngineDetail.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(UserSelection);


                                // All four tables are fetched in sequence before any XML is built,
                                // so a failing query aborts the report before the chart node gets
                                // any children.
                                using (DataTable PatternTable = WFUtility.GetDBResult(myCommandPattern))
                                {
                                    using (DataTable PatternDetailTable = WFUtility.GetDBResult(myCommandPatternDetail))
                                    {
                                        using (DataTable EngineTable = WFUtility.GetDBResult(myCommandEngine))
                                        {
                                            using (DataTable EngineDetailTable = WFUtility.GetDBResult(myCommandEngineDetail))
                                            {
                                                XmlNode xmlnode_chart = WFXml.CreateXMLNode(ref xmldoc, "chart");
                                                // Pattern sets are appended before engine sets;
                                                // swapping these two calls changes the element order
                                                // in the output.
                                                AddComponentComplianceXMLResult(ref xmldoc, ref xmlnode_chart, PatternTable, PatternDetailTable, WFComponentType.Pattern, GroupType, ref WFXml, RFKey, UserSelection, SortDirection, SortField);
                                                AddComponentComplianceXMLResult(ref xmldoc, ref xmlnode_chart, EngineTable, EngineDetailTable, WFComponentType.Engine, GroupType, ref WFXml, RFKey, UserSelection, SortDirection, SortField);
                                                AddGMTNode(ref xmldoc, ref xmlnode_chart, CurrentTime, dtCurrentTime);

                                                // The chart node is attached as the document root
                                                // only after its children and the GMT node have been
                                                // added.
                                                xmldoc.AppendChild(xmlnode_chart);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("ComponentCompliance: Exception: {0}", e.ToString());
                // A bare throw keeps the original stack trace, so callers see where the query or
                // XML step failed.
                throw;
            }

            return xmldoc.InnerXml;
        }

        /// <summary>
        /// Emits one "set" per row in table order, with no sorting here. The status attribute is
        /// the display name mapped from the row's ConnectionStatus via IDMapping.xml when that
        /// resource loaded, otherwise the raw value. The link filters the AdHocQuery view by status
        /// and node type, and MakeAdHocLink then amends it in place with the reference key,
        /// selection and row count.
        /// </summary>
        private void AddApplicationStatusServerXMLResult(ref XmlDocument document, ref XmlNode xmlnode_chart, DataTable myTable, WFInformation.ApplicationStatus.WFGroupTypeSQL GroupType, ref WFXML wfxml
                                                   , string wfkey, string userselection, WFInformation.AlphabeticSort SortDirection, string SortField)
        {
            IDMappingWrapper idmappingxml = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(HttpContext.Current.Server.MapPath(@"~/App_Data/IDMapping.xml"));
            foreach (System.Data.DataRow temp in myTable.Rows)
            {
                XmlNode item = wfxml.CreateXMLNode(ref document, "set");
                // The (Int32) cast requires ConnectionStatus to arrive as a 32-bit integer; a
                // DBNull or another type throws InvalidCastException, but only on the branch where
                // the mapping resource is present.
                wfxml.CreateAttribute(ref document, ref item, "status", idmappingxml == null ? temp["ConnectionStatus"].ToString() : idmappingxml.GetNamebyIDFromIDMappingTable((Int32)temp["ConnectionStatus"],"SLF_PRODUCT_TVCS","EntityStatus"));
                wfxml.CreateAttribute(ref document, ref item, "number", temp["Number"].ToString());
                // The link uses the raw ConnectionStatus value, not the mapped name, so the query
                // page receives the numeric ID.
                string strQueryLink = @"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ApplicationStatusServer&Status=" + temp["ConnectionStatus"].ToString() + @"&NodeType=" + ((int)GroupType).ToString("d");
                MakeAdHocLink(ref strQueryLink, wfkey, userselection, temp["Number"].ToString());
                wfxml.CreateAttribute(ref document, ref item, "link", strQueryLink);
                xmlnode_chart.AppendChild(item);
            }
        }

        /// <summary>
        /// Emits one "set" per server, ordered by WFUtility.AlphabeticSort with the caller's
        /// direction and field. Each set carries online, offline and total counts, each with a
        /// drill-down link. The online and offline attribute names are not fixed but come from
        /// IDMapping.xml, so the output's attribute names follow that file.
        /// </summary>
        private void AddApplicationStatusClientXMLResult(ref XmlDocument document, ref XmlNode xmlnode_chart, DataTable myTable, WFInformation.ApplicationStatus.WFGroupTypeSQL GroupType, ref WFXML wfxml
                                     , string wfkey, string userselection, WFInformation.AlphabeticSort SortDirection, string SortField)
        {
            IDMappingWrapper idmappingxml =(IDMappingWrapper)XmlResourceManager.GetIDMappingResource(HttpContext.Current.Server.MapPath(@"~/App_Data/IDMapping.xml"));
            foreach (System.Data.DataRow temp in WFUtility.AlphabeticSort(myTable, SortDirection.ToString(), SortField,""))
            {
                XmlNode item = wfxml.CreateXMLNode(ref document, "set");
                wfxml.CreateAttribute(ref document, ref item, "name", temp["ServerName"].ToString());
                // ID 100 is used both for this attribute-name lookup and as Status in the link
                // below; if the lookup returned "X", the attributes written would be "X" and
                // "X_link".
                string strOnlineName = idmappingxml.GetNamebyIDFromIDMappingTable(100, "SLF_PRODUCT_TVCS", "WFEntityStatus");
                wfxml.CreateAttribute(ref document, ref item, strOnlineName, temp["OnlineNumber"].ToString());
                string strQueryLink = @"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ApplicationStatus&Status=100&NodeType=" + ((int)GroupType).ToString("d") + @"&SGUID=" + temp["ServerGUID"].ToString();
                MakeAdHocLink(ref strQueryLink, wfkey, userselection, temp["OnlineNumber"].ToString());
                wfxml.CreateAttribute(ref document, ref item, strOnlineName + "_link", strQueryLink);
                string strOfflineName = idmappingxml.GetNamebyIDFromIDMappingTable(101, "SLF_PRODUCT_TVCS", "WFEntityStatus");
                wfxml.CreateAttribute(ref document, ref item, strOfflineName, temp["OfflineNumber"].ToString());
                // strQueryLink is reassigned rather than appended, so each link starts again from
                // the base URL; ID 101 pairs the offline attribute with Status=101 in the same
                // way.
                strQueryLink = @"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ApplicationStatus&Status=101&NodeType=" + ((int)GroupType).ToString("d") + @"&SGUID=" + temp["ServerGUID"].ToString();
                MakeAdHocLink(ref strQueryLink, wfkey, userselection, temp["OfflineNumber"].ToString());
                wfxml.CreateAttribute(ref document, ref item, strOfflineName + "_link", strQueryLink);
                wfxml.CreateAttribute(ref document, ref item, "total", temp["TotalNumber"].ToString());
                // The total link passes Status=all in place of a status ID, alongside the same
                // node type and server GUID.
                strQueryLink = @"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ApplicationStatus&Status=all&NodeType=" + ((int)GroupType).ToString("d") + @"&SGUID=" + temp["ServerGUID"].ToString();
                MakeAdHocLink(ref strQueryLink, wfkey, userselection, temp["TotalNumber"].ToString());
                wfxml.CreateAttribute(ref document, ref item, "total_link", strQueryLink);
                xmlnode_chart.AppendChild(item);
            }
        }
        
        /// <summary>
        /// Returns XML for client-side groups but JSON for server-side ones, because the ServerSide
        /// case returns ApplicationServerStatusEx's result directly, so callers must handle both
        /// formats. The client path queries fn_TMCMWF_ApplicationStatus_Order, renders per-server
        /// online/offline/total sets and appends the GMT node.
        /// </summary>
        public string ApplicationStatus(WFInformation.ApplicationStatus.WFGroupType GroupType, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, WFInformation.WFTMCMScope.TreeSelection iUserSelection, string strWID, WFInformation.AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            // Only the client path passes this to AddGMTNode; the server path ignores it, and
            // ApplicationServerStatusEx takes its own reading.
            DateTime dtCurrentTime = System.DateTime.Now;
            WFCMScope aaa = new WFCMScope();
            WFInformation.ApplicationStatus.WFGroupTypeSQL WF_Group_Type = WFInformation.ApplicationStatus.WFGroupTypeSQL.ClientSide;
            string RFKey = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string UserSelection = ((int)iUserSelection).ToString("d");

            WFXML WFXml = new WFXML();
            XmlDocument xmldoc = WFXml.CreateXMLDoc();
            XmlNode xmlnode_chart = WFXml.CreateXMLNode(ref xmldoc, "chart");
            DataTable dtable = null;

            // Compares the decimal strings of the two enum values, which gives the same result as
            // comparing their integers: 1 and 1 both become "1".
            if (((int)GroupType).ToString("d") == ((int)WFInformation.ApplicationStatus.WFGroupType.ServerSide).ToString("d"))
            {
                 //Server Node
                return ApplicationServerStatusEx(GroupType,CurrentTime,CmUser,iUserSelection,strWID,SortDirection,SortField,Request);
            }
            else
            {
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.CommandText = "select * from fn_TMCMWF_ApplicationStatus_Order(@UserGuid,@Group,@ReferenceKey,@UserSelection);";
                    myCommand.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                    // The SQL group parameter takes the caller's GroupType, while the XML helper
                    // below is always given ClientSide for the NodeType in its links.
                    myCommand.Parameters.Add("@Group", SqlDbType.Int).Value = Convert.ToInt32(GroupType);
                    myCommand.Parameters.Add("@ReferenceKey", SqlDbType.Char).Value = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                    myCommand.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(iUserSelection);

                    dtable = WFUtility.GetDBResult(myCommand);
                    WF_Group_Type = WFInformation.ApplicationStatus.WFGroupTypeSQL.ClientSide;
                    AddApplicationStatusClientXMLResult(ref xmldoc, ref xmlnode_chart, dtable, WF_Group_Type, ref WFXml, RFKey, UserSelection, SortDirection, SortField);
                }
                // Runs after the command's using block has ended, once every server set has been
                // added to the chart.
                AddGMTNode(ref xmldoc, ref xmlnode_chart, CurrentTime, dtCurrentTime);
                xmldoc.AppendChild(xmlnode_chart);
                
                return xmldoc.InnerXml;
            }
        }

        /// <summary>
        /// Returns JSON, not XML: a "Data" table from fn_TMCMWF_ApplicationStatusEx ordered by
        /// ConnectionStatus ascending, plus the caller's time under "UTCTime". Any failure from
        /// opening the connection through Fill is logged and answered with the JSON of
        /// ActionResult(459) instead of an exception.
        /// </summary>
        public string ApplicationServerStatusEx(AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationStatus.WFGroupType GroupType, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, WFInformation.WFTMCMScope.TreeSelection iUserSelection, string strWID, WFInformation.AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            DateTime dtCurrentTime = System.DateTime.Now;
            WFCMScope aaa = new WFCMScope();
            string RFKey = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string UserSelection = ((int)iUserSelection).ToString("d");

            // These values are formatted straight into the SQL text because ORDER BY cannot take a
            // parameter; here they are fixed constants.
            string sortFiled = "ConnectionStatus";
            string sortDirection = "ASC";

            DataSet dsResult = new DataSet();
            Dictionary<string, object> dicResult;
            string strJSON;
            try
            {
                string strSQL = string.Format("select * from fn_TMCMWF_ApplicationStatusEx(@UserGuid,@GroupType,@UserName,@UserSelection) Order by {0} {1};", sortFiled, sortDirection);
                // Unlike the XML methods, this opens its own connection from strConnectionStr,
                // which closes when the using block ends.
                using (SqlConnection myConnection = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand myCommand = new SqlCommand(strSQL, myConnection))
                    {
                        // AddWithValue with string values sends every parameter as text, so the
                        // group and selection integers travel as, for example, "2" and are
                        // converted by SQL Server to the function's parameter types.
                        myCommand.Parameters.AddWithValue("@UserGuid", CmUser.UserGuid.ToString());
                        myCommand.Parameters.AddWithValue("@GroupType", ((int)GroupType).ToString("d"));
                        // The @UserName parameter receives the reference key, not the plain user
                        // name.
                        myCommand.Parameters.AddWithValue("@UserName", aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()));
                        myCommand.Parameters.AddWithValue("@UserSelection", ((int)iUserSelection).ToString("d"));
                        // The debug lines record the command text and each parameter value,
                        // recomputing the reference key for the log.
                        m_log.DebugFormat("ApplicationServerStatusEx : Command Text = {0}", myCommand.CommandText);
                        m_log.DebugFormat("ApplicationServerStatusEx : @UserGuid = {0}", CmUser.UserGuid.ToString());
                        m_log.DebugFormat("ApplicationServerStatusEx : @GroupType = {0}", ((int)GroupType).ToString("d"));
                        m_log.DebugFormat("ApplicationServerStatusEx : @UserName = {0}", aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()));
                        m_log.DebugFormat("ApplicationServerStatusEx : @UserSelection = {0}", ((int)iUserSelection).ToString("d"));
                        myConnection.Open();
                        using (SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand))
                        {
                            myAdapter.Fill(dsResult);
                        }
                        // Renaming the first table fixes the key under which its rows appear in
                        // the serialized DataSet.
                        dsResult.Tables[0].TableName = "Data";
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[CALLEDOR][ApplicationServerStatusEx] Exception: {0}", ex.ToString());
                // The caller receives this action-result JSON instead of an exception, so
                // consumers must tell it apart from the normal Data/UTCTime object.
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(459));
            }

            dicResult = new Dictionary<string, object>();
            dicResult.Add("Data", dsResult);
            // The format keeps minutes and the zzz offset but drops seconds: a time of 09:05 at
            // offset +08:00 ends in "T09:05+08:00".
            dicResult.Add("UTCTime", CurrentTime.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));
            strJSON = new WFJSON().SerializeToJSON(dicResult);
            // The whole JSON is logged at debug level, so the log grows with the size of the
            // result set.
            m_log.DebugFormat("ApplicationServerStatusEx : {0}.", strJSON);
            return strJSON;
        }

        /// <summary>
        /// JSON variant whose sort column and direction come from the request's sortColumnId and
        /// sortAsc values. It calls fn_TMCMWF_ApplicationServerStatus, which takes no group type.
        /// When rows exist it adds a "DetailLink" to the ApplicationServerStatusDetail view, and on
        /// any failure it returns the ActionResult(459) JSON.
        /// </summary>
        public string ApplicationServerStatus(AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationStatus.WFGroupType GroupType, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, WFInformation.WFTMCMScope.TreeSelection iUserSelection, string strWID, WFInformation.AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            DateTime dtCurrentTime = System.DateTime.Now;
            WFCMScope aaa = new WFCMScope();
            string RFKey = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string UserSelection = ((int)iUserSelection).ToString("d");

            string sortFiled = "ConnectionStatus";
            string sortDirection = "ASC";

            DataSet dsResult;
            Dictionary<string, object> dicResult;
            try
            {
                // The request value is only compared against "ServerName" and "Product" and never
                // copied, so the ORDER BY can name only ServerName, Product or the default
                // ConnectionStatus. A null Request throws here, and the catch turns that into the
                // error result.
                if (!string.IsNullOrEmpty(Request["sortColumnId"]))
                {
                    if (Request["sortColumnId"] == "ServerName")
                    {
                        sortFiled = "ServerName";
                    }
                    else if (Request["sortColumnId"] == "Product")
                    {
                        sortFiled = "Product";
                    }
                }
                if (!string.IsNullOrEmpty(Request["sortAsc"]))
                {
                    // Once sortAsc is present, only "1" means ascending: "0" or "yes" both give
                    // DESC, while a missing or empty value keeps ASC.
                    sortDirection = Request["sortAsc"] == "1" ? "ASC" : "DESC";
                }

                string strSQL = string.Format("select * from fn_TMCMWF_ApplicationServerStatus(@UserGuid,@UserName,@UserSelection) Order by {0} {1};", sortFiled, sortDirection);
                using (SqlConnection myConnection = new SqlConnection(strConnectionStr))
                {
                    using (SqlCommand myCommand = new SqlCommand(strSQL, myConnection))
                    {
                        myCommand.Parameters.AddWithValue("@UserGuid", CmUser.UserGuid.ToString());
                        myCommand.Parameters.AddWithValue("@UserName", aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()));
                        myCommand.Parameters.AddWithValue("@UserSelection", ((int)iUserSelection).ToString("d"));
                        myConnection.Open();
                        // dsResult is assigned only inside the try, but the catch always returns,
                        // so it is set wherever it is read below.
                        dsResult = new DataSet();
                        using (SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand))
                        {
                            myAdapter.Fill(dsResult);
                        }
                        dsResult.Tables[0].TableName = "Data";
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[CALLEDOR][ApplicationServerStatus] Exception: {0}", ex.ToString());
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(459));
            }

            dicResult = new Dictionary<string, object>();
            dicResult.Add("Data", dsResult);
            dicResult.Add("UTCTime", CurrentTime.ToString("yyyy'-'MM'-'dd'T'HH':'mmzzz"));
            // DetailLink is added only for a non-empty result, so clients must treat it as
            // optional.
            if (dsResult.Tables[0].Rows.Count > 0)
            {
                // The link carries the numeric selection and the reference key directly as
                // SELECTION and RFKEY, without going through MakeAdHocLink.
                string strDetailLink = new StringBuilder(@"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=").Append("ApplicationServerStatusDetail&SELECTION=").Append(((int)iUserSelection).ToString("d")).Append("&RFKEY=").Append(RFKey).ToString();
                dicResult.Add("DetailLink", strDetailLink);
            }
            return new WFJSON().SerializeToJSON(dicResult);
        }

        /// <summary>
        /// Builds an XML chart with one "set" per product row from
        /// fn_TMCMWF_ApplicationCompliance_Order, sorted by AlphabeticSort with the caller's field
        /// and direction. Each set carries the product display name, version fields, up-to-date and
        /// out-of-date counts with drill-down links, and a rate value. There is no catch here, so
        /// query and lookup errors propagate to the caller.
        /// </summary>
        public string ApplicationCompliance(WFInformation.ApplicationCompliance.WFGroupType GroupType, int acceptlevle, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, WFInformation.WFTMCMScope.TreeSelection iUserSelection, string strWID, WFInformation.AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            DateTime dtCurrentTime = System.DateTime.Now;
            // Both resources are resolved from App_Data on each call; the string table is read for
            // the static CALLEDOR_MembershipUser.CodePage, not anything on CmUser.
            IDMappingWrapper idmappingxml = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(HttpContext.Current.Server.MapPath(@"~/App_Data/IDMapping.xml"));
            StringTableXmlWrapper stringtablexml = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath(@"~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
            string strProductID = string.Empty;
            string strProductName = string.Empty;
            int iAcceptLevel = 1;
            // Accept levels 1 through 4 pass through and everything else becomes 1: 3 stays 3,
            // while 0, 5 or -2 give 1.
            if (5 > acceptlevle && acceptlevle > 0) iAcceptLevel = acceptlevle;

            WFCMScope aaa = new WFCMScope();
            string RFKey = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string UserSelection = ((int)iUserSelection).ToString("d");

            WFXML WFXml = new WFXML();
            XmlDocument xmldoc = WFXml.CreateXMLDoc();
            XmlNode xmlnode_chart = WFXml.CreateXMLNode(ref xmldoc, "chart");

            using (SqlCommand myCommand = new SqlCommand())
            {
                myCommand.CommandText = "select * from fn_TMCMWF_ApplicationCompliance_Order(@UserGuid,@ReferenceKey,@UserSelection,@AcceptLevel)";
                myCommand.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                // The key is recomputed from the same workflow ID and user name, so it equals
                // RFKey.
                myCommand.Parameters.Add("@ReferenceKey", SqlDbType.Char).Value = aaa.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                myCommand.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;
                myCommand.Parameters.Add("@AcceptLevel", SqlDbType.Int).Value = iAcceptLevel;

                DataTable myTable = WFUtility.GetDBResult(myCommand);
                foreach (System.Data.DataRow temp in WFUtility.AlphabeticSort(myTable, SortDirection.ToString(), SortField, ""))
                {
                    XmlNode item = WFXml.CreateXMLNode(ref xmldoc, "set");
                    // The product name takes two lookups: the ProductType integer maps to an ID
                    // string via IDMapping.xml, and that ID maps to a localized display name via
                    // the string table. The (Int32) cast requires ProductType to be a 32-bit
                    // integer.
                    strProductID = idmappingxml.GetNamebyIDFromIDMappingTable((Int32)temp["ProductType"], "SLF_PRODUCT_TVCS", "ProductType");
                    strProductName = stringtablexml.GetDisplayNameByID(strProductID, "SLF_PRODUCT_TVCS", "ProductID", CALLEDOR_MembershipUser.CodePage);
                    WFXml.CreateAttribute(ref xmldoc, ref item, "product", strProductName);
                    WFXml.CreateAttribute(ref xmldoc, ref item, "version", temp["ProductVersion"].ToString());
                    WFXml.CreateAttribute(ref xmldoc, ref item, "productlang", temp["ProductLanguage"].ToString());
                    // The language alias is URL-encoded as UTF-8 here and in both links, so a
                    // value like "a b" is written as "a+b" in the attribute as well as the query
                    // string.
                    WFXml.CreateAttribute(ref xmldoc, ref item, "productlangalias", HttpUtility.UrlEncode(temp["ProductLanguageAlias"].ToString(), Encoding.UTF8));
                    // The displayed latest version comes from ProductBuildNumber, while the links
                    // below use AdHocProductBuildNumber for their build filter.
                    WFXml.CreateAttribute(ref xmldoc, ref item, "latestversion", temp["ProductBuildNumber"].ToString());
                    WFXml.CreateAttribute(ref xmldoc, ref item, "uptodatenumber", temp["UpToDateNumber"].ToString());
                    // The up-to-date and out-of-date links differ only in their View name. Both
                    // filter by product type, version, build, language and alias, and
                    // MakeAdHocLink then adds the reference key, selection and the matching count.
                    string strUpToDateLink = @"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ApplicationStatusUptodate&producttype=" + temp["ProductType"].ToString() + @"&version=" + temp["ProductVersion"].ToString() + @"&build=" + temp["AdHocProductBuildNumber"].ToString() + @"&productlang=" + temp["ProductLanguage"].ToString() + @"&productlangalias=" + HttpUtility.UrlEncode(temp["ProductLanguageAlias"].ToString(), Encoding.UTF8);
                    MakeAdHocLink(ref strUpToDateLink, RFKey, UserSelection, temp["UpToDateNumber"].ToString());
                    WFXml.CreateAttribute(ref xmldoc, ref item, "uptodatelink", strUpToDateLink);
                    WFXml.CreateAttribute(ref xmldoc, ref item, "outofdatenumber", temp["OutOfDateNumber"].ToString());
                    string strOutOfDateLink = @"/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ApplicationStatusOutofDate&producttype=" + temp["ProductType"].ToString() + @"&version=" + temp["ProductVersion"].ToString() + @"&build=" + temp["AdHocProductBuildNumber"].ToString() + @"&productlang=" + temp["ProductLanguage"].ToString() + @"&productlangalias=" + HttpUtility.UrlEncode(temp["ProductLanguageAlias"].ToString(), Encoding.UTF8);
                    MakeAdHocLink(ref strOutOfDateLink, RFKey, UserSelection, temp["OutOfDateNumber"].ToString());
                    WFXml.CreateAttribute(ref xmldoc, ref item, "outofdatelink", strOutOfDateLink);
                    WFXml.CreateAttribute(ref xmldoc, ref item, "ratenumber", temp["RateNumber"].ToString());
                    xmlnode_chart.AppendChild(item);
                }
                // AddGMTNode and the root append run inside the command's using block, after every
                // product set has been added.
                AddGMTNode(ref xmldoc, ref xmlnode_chart, CurrentTime, dtCurrentTime);
                xmldoc.AppendChild(xmlnode_chart);
            }

            return xmldoc.InnerXml;
        }
    }
}
