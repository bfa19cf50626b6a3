/*
 * Builds chart and permission data for report views from SQL Server queries: a threat trail chart
 * and a policy summary, each returned as an XML string, and a JSON object of two permission flags.
 * Both XML builders follow the same order. They run parameterized queries, create a chart element,
 * append child nodes built from the result rows, call AddGMTNode with the time processing began,
 * attach the chart to the document and return its InnerXml. Drill-down links are URLs finished by
 * MakeAdHocLink or MakeAdHocLink2 from the user's reference key and selection. The class logger
 * m_log and the connection settings are shared by all methods.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;
using System.Web;
using log4net;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using System.Security;
using System.Security.Permissions;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;

using Newtonsoft.Json;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        /// <summary>
        /// Combines three queries: the threat's trail rows, the start of the day range ending at
        /// CurrentTime, and the top threat names in that window. The chart holds a threat list,
        /// hour-based categories and one dataset per product type, each point linking to an ad hoc
        /// query.
        /// </summary>
        public string ThreatDistributedTrail(WFTopXThreat.WFTopValue TopX,
                                             WFDayRange DayRange,
                                             System.DateTime CurrentTime,
                                             CALLEDOR_MembershipUser CmUser,
                                             string strWID,
                                             WFTMCMScope.TreeSelection iUserSelection,
                                             string strThreatName,
                                             System.Web.HttpRequest Request)
        {
            // Either resource may come back null, and the series-name lookup below falls back to
            // the raw ProductType value when it does.
            IDMappingWrapper idmapping = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/IDMapping.xml"));
            StringTableXmlWrapper stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

            // Taken before any query so AddGMTNode receives the moment processing began.
            System.DateTime tStartTime = System.DateTime.Now;

            AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope WFCMScope = new WFCMScope();
            string strReferenceKey = WFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // Decimal text of the selection enum, used only in the drill-down links; the SQL
            // parameter gets the int itself.
            string strUserSelection = ((int)iUserSelection).ToString("d");

            string sSql = string.Format("select * from fn_CALLEDOR_GetThreatTrailDistributed(@ThreatName, @Range, @EndTime, @UserGuid, @ReferenceKey, @UserSelection);");
            SqlCommand cmdSql = new SqlCommand();

            cmdSql.CommandText = sSql;
            cmdSql.Parameters.Add("@ThreatName", SqlDbType.NVarChar).Value = strThreatName;
            cmdSql.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
            // ToLocalTime leaves a Local value unchanged and converts Utc or Unspecified values,
            // so all three queries get the same local end time.
            cmdSql.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
            cmdSql.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid.ToString();
            cmdSql.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = WFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            cmdSql.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;

            DataTable table = WFUtility.GetDBResult(cmdSql);

            // The command object is reused for every query, so its parameters are cleared before
            // the next query adds its own set.
            cmdSql.Parameters.Clear();

            string sqlTime = string.Format("select dbo.fn_Widget_GetStartTime(@Range, @EndTime);");
            cmdSql.CommandText = sqlTime;
            cmdSql.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
            cmdSql.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();

            DataTable StartTime = WFUtility.GetDBResult(cmdSql);
            cmdSql.Parameters.Clear();

            string top = string.Format("select * from fn_Widget_GetTopThreatNameByTime(@StartTime, @EndTime, @Rank);");
            cmdSql.CommandText = top;
            // Reads the first cell of the first row, so the start-time query must return a row or
            // this indexing throws.
            cmdSql.Parameters.Add("@StartTime", SqlDbType.DateTime).Value = Convert.ToDateTime(StartTime.Rows[0].ItemArray[0]);
            cmdSql.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
            cmdSql.Parameters.Add("@Rank", SqlDbType.Int).Value = (int)TopX;

            DataTable top_name = WFUtility.GetDBResult(cmdSql);

            AlmeZo.CALLEDOR.Utilities.WFUtility.WFXML WFXML = new AlmeZo.CALLEDOR.Utilities.WFUtility.WFXML();
            XmlDocument doc = WFXML.CreateXMLDoc();
            XmlNode chart = WFXML.CreateXMLNode(ref doc, "chart");

            string specificThreatName = strThreatName;

            // Sets how many category labels the chart skips between shown ones: OneWeek shows
            // every 2nd label and ThreeMonths every 10th. Any range not listed keeps a step of 1.
            int labelStep = 1;
            switch (DayRange)
            {
                case WFDayRange.OneWeek:
                    labelStep = 2;
                    break;
                case WFDayRange.TwoWeeks:
                    labelStep = 3;
                    break;
                case WFDayRange.OneMonth:
                    labelStep = 6;
                    break;
                case WFDayRange.ThreeMonths:
                    labelStep = 10;
                    break;
            }
            WFXML.CreateAttribute(ref doc, ref chart, "labelStep", labelStep.ToString());

            // add "threats" node
            bool isSpecificInChartLabelNames = false;
            XmlNode threats = WFXML.CreateXMLNode(ref doc, "threats");
            // Each top-ranked name becomes a threat entry. The loop also notes whether the
            // requested name is among them, comparing case-sensitively.
            foreach (DataRow r in top_name.Rows)
            {
                XmlNode threat = WFXML.CreateXMLNode(ref doc, "threat");
                WFXML.CreateAttribute(ref doc, ref threat, "value", r["Name"].ToString());
                if (!isSpecificInChartLabelNames && strThreatName.Length > 0 && r["Name"].ToString() == strThreatName)
                    isSpecificInChartLabelNames = true;
                threats.AppendChild(threat);
            }
            // Adds the requested name when the top list lacks it. An empty requested name never
            // sets the flag, so it is appended as an entry with an empty value.
            if (!isSpecificInChartLabelNames)
            {
                XmlNode threat = WFXML.CreateXMLNode(ref doc, "threat");
                WFXML.CreateAttribute(ref doc, ref threat, "value", strThreatName);
                threats.AppendChild(threat);
            }

            chart.AppendChild(threats);

            // Picks the caption and the name used in links. With an empty request and top names A,
            // B it becomes A. A non-empty request is always kept, even when it is not in the top
            // list.
            if (specificThreatName.Length == 0 && top_name.Rows.Count > 0)
                specificThreatName = top_name.Rows[0]["Name"].ToString();
            else
                specificThreatName = strThreatName;

            WFXML.CreateAttribute(ref doc, ref chart, "caption", specificThreatName);

            // add "categories" node
            XmlNode categories = WFXML.CreateXMLNode(ref doc, "categories");
            // Rows with ProductType 0 supply the x-axis categories, one per date, placed at their
            // InfectionHour.
            DataRow[] rows = table.Select("ProductType = 0");
            int hours = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                DataRow nextRow = rows[i];
                XmlNode category = WFXML.CreateXMLNode(ref doc, "category");
                WFXML.CreateAttribute(ref doc, ref category, "label", Convert.ToDateTime(nextRow["InfectionTime"]).ToString(WFUtility.GetShortDateFormat()));
                WFXML.CreateAttribute(ref doc, ref category, "x", nextRow["InfectionHour"].ToString());
                WFXML.CreateAttribute(ref doc, ref category, "showVerticalLine", "1");
                categories.AppendChild(category);
                // The axis ends one day past the last category. If the last InfectionHour is 144,
                // xAxisMaxValue is 168. With no category rows it stays 0.
                if (i == rows.Length - 1)
                    hours = (int)nextRow["InfectionHour"] + 24;
            }
            WFXML.CreateAttribute(ref doc, ref chart, "xAxisMaxValue", System.Convert.ToString(hours));
            chart.AppendChild(categories);

            XmlNode dataSet = null;

            // All other rows are data points. They are grouped by ProductType in table order, so
            // each group must be contiguous; a type that reappears later gets a second dataset.
            DataRow[] rowsDataset = table.Select("ProductType <> 0");
            string lastHash = "";
            string lastProductType = "";
            // There is no increment here. The inner while advances i, and it stops exactly when
            // the type changes, so the next pass always opens a new dataset.
            for (int i = 0; i < rowsDataset.Length; )
            {
                DataRow nextRow = rowsDataset[i];

                if (lastProductType != nextRow["ProductType"].ToString())
                {
                    lastProductType = nextRow["ProductType"].ToString();
                    // The product type id is mapped to a name through IDMapping, then to a display
                    // name for the user's code page. A missing resource leaves the previous value
                    // as the series name.
                    string name = (idmapping == null) ? nextRow["ProductType"].ToString() : idmapping.GetNamebyIDFromIDMappingTable((int)nextRow["ProductType"], "SLF_PRODUCT_TVCS", "ProductType");
                    lastHash = (stringTable == null) ? name : stringTable.GetDisplayNameByID(name, "SLF_PRODUCT_TVCS", "ProductID", CALLEDOR_MembershipUser.CodePage);

                    dataSet = WFXML.CreateXMLNode(ref doc, "dataset");

                    while (i < rowsDataset.Length)
                    {
                        nextRow = rowsDataset[i];
                        if (lastProductType != nextRow["ProductType"].ToString())
                        {
                            break;
                        }
                        // DateTime.Parse reads the cell's text with the current culture, then
                        // rewrites it in the fixed MM/dd/yyyy HH:mm:ss form for the URL.
                        DateTime tminfectionTime = DateTime.Parse(nextRow["InfectionTime"].ToString());

                        XmlNode set = WFXML.CreateXMLNode(ref doc, "set");
                        WFXML.CreateAttribute(ref doc, ref set, "y", nextRow["Count"].ToString());
                        WFXML.CreateAttribute(ref doc, ref set, "x", nextRow["InfectionHour"].ToString());
                        WFXML.CreateAttribute(ref doc, ref set, "infectionTime", nextRow["InfectionTime"].ToString());

                        //Build a url which can goto query results
                        string base64String = string.Empty;
                        // The caption name is Base64-encoded from UTF-8 and then URL-encoded,
                        // since Base64 output can contain '+', '/' and '=', which have meaning in
                        // a query string.
                        byte[] encbuff = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(specificThreatName);
                        base64String = System.Web.HttpUtility.UrlEncode(System.Convert.ToBase64String(encbuff));
                        string url = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=ThreatDistributed&infectionTime=" + tminfectionTime.ToString("MM/dd/yyyy HH:mm:ss") + "&virusname=" + base64String + "&ProductType=" + lastProductType;
                        // The url is passed by reference and the value left in it after the call
                        // is what becomes the point's link.
                        MakeAdHocLink(ref url, strReferenceKey, strUserSelection, "");

                        WFXML.CreateAttribute(ref doc, ref set, "link", url);
                        dataSet.AppendChild(set);

                        i++;
                    }
                    // The series name is set after the group's points are added, and the dataset
                    // is attached when its group ends.
                    WFXML.CreateAttribute(ref doc, ref dataSet, "seriesName", lastHash);
                    chart.AppendChild(dataSet);
                }
            }

            if (dataSet != null)
                chart.AppendChild(dataSet);

            // Receives both the requested time and the processing start time taken at the top.
            AddGMTNode(ref doc, ref chart, CurrentTime, tStartTime);

            doc.AppendChild(chart);
            return doc.InnerXml;
        }

        /// <summary>
        /// Runs one stored procedure twice on one open connection with menu ids 2030 and 2000. Any
        /// returned row sets PolicyURL or ProductURL respectively, and the result is indented JSON
        /// such as {"PolicyURL": true, "ProductURL": false}.
        /// </summary>
        public string QuickLaunchResult(
            CALLEDOR_MembershipUser CmUser
            )
        {
            m_log.DebugFormat("QuickLaunchResult {0}", CmUser.UserGuid);
            bool bPolicy = false;
            bool bProduct = false;
            string strConnectionString = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            using (SqlCommand cmd = new SqlCommand("sp_CheckMenuIdByUserGuid", conn))
            {
                // A CommandTimeout of 0 means the command waits without limit.
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = CmUser.UserGuid;
                cmd.Parameters.Add("@iMenuID", SqlDbType.Int).Value = 2030;
                try
                {
                    conn.Open();
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows)
                            bPolicy = true;
                    }
                    // Only the menu id changes between runs. The first reader is disposed by then,
                    // since a connection allows one open reader at a time.
                    cmd.Parameters["@iMenuID"].Value = 2000;
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows)
                            bProduct = true;
                    }
                }
                catch (SqlException ex)
                {
                    // A SqlException is logged, not thrown. Flags already set keep their value, so
                    // a failure on the second run can still return PolicyURL true.
                    m_log.ErrorFormat("QuickLaunchResult exception {0}", ex.Message);
                }
            }

            StringBuilder strJson = new StringBuilder();
            // The writer appends to strJson, which is read once the JsonWriter block has closed.
            StringWriter sw = new StringWriter(strJson);

            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                writer.WriteStartObject();
                writer.WritePropertyName("PolicyURL");
                writer.WriteValue(bPolicy);
                writer.WritePropertyName("ProductURL");
                writer.WriteValue(bProduct);
                writer.WriteEndObject();
            }

            m_log.DebugFormat("QuickLaunchResult permission {0} {1}", bPolicy, bProduct );

            return strJson.ToString();
        }

        /// <summary>
        /// Lists each policy returned by the policy function with its deployment counts and
        /// drill-down URLs. It adds the NoPolicy count and a totals entry with five status links.
        /// </summary>
        public string PolicyResult(
             string GroupType,
             System.DateTime CurrentTime,
             CALLEDOR_MembershipUser CmUser,
            WFTMCMScope.TreeSelection iUserSelection,
            string strWID,
            AlphabeticSort SortDirection,
            string SortField,
            System.Web.HttpRequest Request
            )
        {
            System.DateTime tStartTime = System.DateTime.Now;

            IDMappingWrapper idmapping = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/IDMapping.xml"));
            StringTableXmlWrapper stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
            string strIp = string.Empty;
            string strComputerName = string.Empty;

            //Get CMScope
            AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope WFCMScope = new WFCMScope();
            string strReferenceKey = WFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string strUserSelection = ((int)iUserSelection).ToString("d");

            // @ListFlag is always 1 here. GroupType is passed both to the query and into every
            // totals URL.
            string sSql = string.Format("select * from fn_TMCMWF_PolicyResult(@UserGuid, @ReferenceKey, @iUserSelection, @GroupType , @ListFlag)");
            SqlCommand cmdSql = new SqlCommand();

            cmdSql.CommandText = sSql;
            cmdSql.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid.ToString();
            cmdSql.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = WFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // Formatting the enum as decimal text and parsing it back gives the same int as a
            // direct cast.
            cmdSql.Parameters.Add("@iUserSelection", SqlDbType.Int).Value = int.Parse(((int)iUserSelection).ToString("d"));
            cmdSql.Parameters.Add("@GroupType", SqlDbType.VarChar).Value = GroupType.ToString();
            cmdSql.Parameters.Add("@ListFlag", SqlDbType.Int).Value = 1;
            DataTable table = WFUtility.GetDBResult(cmdSql);

            AlmeZo.CALLEDOR.Utilities.WFUtility.WFXML WFXML = new AlmeZo.CALLEDOR.Utilities.WFUtility.WFXML();
            XmlDocument doc = WFXML.CreateXMLDoc();
            XmlNode chart = WFXML.CreateXMLNode(ref doc, "chart");
            int totalcount = 0;
            bool bOnlineAgent = false;

            //To Check whether user has online agent executable right
            string strConnectionString = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            // The connection is not in a using block; the finally below closes the reader and then
            // the connection.
            SqlConnection conn = new SqlConnection(strConnectionString);
            using (SqlCommand cmd = new SqlCommand("sp_CheckMenuIdByUserGuid", conn))
            {
                cmd.CommandTimeout = 0;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = CmUser.UserGuid;
                // Permission for menu id 2040 decides whether policy GUIDs appear in the output.
                cmd.Parameters.Add("@iMenuID", SqlDbType.Int).Value = 2040;
                SqlDataReader rdr = null;
                try
                {
                    conn.Open();
                    rdr = cmd.ExecuteReader();
                    if (!rdr.HasRows)
                        bOnlineAgent = false;
                    else
                        bOnlineAgent = true;
                }
                catch (SqlException)
                {
                    // A database error is treated the same as having no permission, so the GUID
                    // attribute is left out.
                    bOnlineAgent = false;
                }
                finally
                {
                    if (rdr != null)
                    {
                        rdr.Close();
                    }
                    conn.Close();
                }
            }

            // Rows are visited in the order AlphabeticSort returns for the requested field and
            // direction. The NoPolicy row is skipped here and handled after the loop.
            foreach (DataRow row in WFUtility.AlphabeticSort(table, SortDirection.ToString(), SortField, ""))
            {
                if (row["PolicyName"].ToString() != "NoPolicy")
                {
                    XmlNode tmp = WFXML.CreateXMLNode(ref doc, "set");
                    WFXML.CreateAttribute(ref doc, ref tmp, "PolicyName", row["PolicyName"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "ReadOnly", row["ReadOnly"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "isInherited", row["isInherited"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "PolicyVersion", row["PolicyVersion"].ToString());
                    // PolicyGuid is written only when the permission check above found a row.
                    if (bOnlineAgent)
                        WFXML.CreateAttribute(ref doc, ref tmp, "GUID", row["PolicyGuid"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "DeployedCount", row["DeployedCount"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "NonDeployedCount", row["NonDeployedCount"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "OfflineCount", row["OfflineCount"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "WithIssuesCount", row["WithIssuesCount"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "DeployedCountUrl", row["DeployedCountUrl"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "NonDeployedCountUrl", row["NonDeployedCountUrl"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "OfflineCountUrl", row["OfflineCountUrl"].ToString());
                    WFXML.CreateAttribute(ref doc, ref tmp, "WithIssuesCountUrl", row["WithIssuesCountUrl"].ToString());
                    // Each count column must parse as an int; a null cell gives an empty string
                    // and int.Parse throws. Policies with counts 3,1,0,2 and 5,0,1,0 add 12, and a
                    // NoPolicy count of 4 makes the total 16.
                    totalcount = totalcount + int.Parse(row["DeployedCount"].ToString()) + int.Parse(row["NonDeployedCount"].ToString()) + int.Parse(row["OfflineCount"].ToString()) + int.Parse(row["WithIssuesCount"].ToString());
                    chart.AppendChild(tmp);
                }
            }

            // Expects exactly one usable NoPolicy row in the result. With none, indexing the empty
            // array throws; only its DeployedCount and DeployedCountUrl are used.
            DataRow rowTmp = table.Select(" PolicyName = 'NoPolicy'")[0];
            XmlNode NoPolicy = WFXML.CreateXMLNode(ref doc, "set");
            WFXML.CreateAttribute(ref doc, ref NoPolicy, "NoPolicy", rowTmp["DeployedCount"].ToString());
            WFXML.CreateAttribute(ref doc, ref NoPolicy, "NoPolicyCountUrl", rowTmp["DeployedCountUrl"].ToString());
            chart.AppendChild(NoPolicy);
            totalcount = totalcount + int.Parse(rowTmp["DeployedCount"].ToString());

            // The totals entry carries the summed count and one link per status. Every link
            // receives the same total count.
            XmlNode tmp2 = WFXML.CreateXMLNode(ref doc, "set");
            WFXML.CreateAttribute(ref doc, ref tmp2, "Total", totalcount.ToString());

            string url = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=Total&PolicyType=" + GroupType.ToString();
            MakeAdHocLink2(ref url, strReferenceKey, strUserSelection, totalcount.ToString());
            WFXML.CreateAttribute(ref doc, ref tmp2, "TotalCountUrl", url);

            url = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=TotalDeployedCount&PolicyType=" + GroupType.ToString();
            MakeAdHocLink2(ref url, strReferenceKey, strUserSelection, totalcount.ToString());
            WFXML.CreateAttribute(ref doc, ref tmp2, "TotalCountDeployedUrl", url);

            url = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=TotalPendingCount&PolicyType=" + GroupType.ToString();
            MakeAdHocLink2(ref url, strReferenceKey, strUserSelection, totalcount.ToString());
            WFXML.CreateAttribute(ref doc, ref tmp2, "TotalCountPendingUrl", url);

            url = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=TotalOfflineCount&PolicyType=" + GroupType.ToString();
            MakeAdHocLink2(ref url, strReferenceKey, strUserSelection, totalcount.ToString());
            WFXML.CreateAttribute(ref doc, ref tmp2, "TotalCountOfflineUrl", url);

            url = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=PolicyInformation&Status=TotalWithIssuesCount&PolicyType=" + GroupType.ToString();
            MakeAdHocLink2(ref url, strReferenceKey, strUserSelection, totalcount.ToString());
            WFXML.CreateAttribute(ref doc, ref tmp2, "TotalCountWithIssuesUrl", url);

            chart.AppendChild(tmp2);

            AddGMTNode(ref doc, ref chart, CurrentTime, tStartTime);
            doc.AppendChild(chart);

            return doc.InnerXml;
        }

        /// <summary>
        /// Returns the URL-decoded value of a posted form field, or an empty string when the field
        /// is missing. A missing field makes ToString throw, and the empty catch swallows that and
        /// any other exception.
        /// </summary>
        private string getRequestValue(System.Web.HttpRequest Request, string name)
        {
            string str = "";
            try
            {
                str = System.Web.HttpUtility.UrlDecode(Request.Form[name].ToString()).ToString();
            }
            catch
            {
            }
            return str;
        }


        /// <summary>
        /// This function only get AD object guid (base on domain/user login ID), no AD group Guid.
        /// Return null if not found.
        /// </summary>
        private string GetADObjectGUIDByADUserName(string strADUserName)
        {
            // Stays null when the query returns no row. A database NULL in the first column
            // becomes an empty string through ToString.
            string strADObjectGUID = null;
            m_log.DebugFormat("Get for GetADObejctGUIDByADUserName: strADUserName = {0}",
                strADUserName);

            try
            {
                using (SqlConnection conn = new SqlConnection(strConnectionStr))
                using (SqlCommand command = new SqlCommand("SELECT dbo.fn_AD_GetADObjectGUIDByDomainUserName(@DomainUserName)", conn))
                {
                    // Allows the lookup up to 300 seconds before timing out.
                    command.CommandTimeout = 300;
                    command.CommandType = CommandType.Text;

                    // The domain user name is sent as a parameter of at most 576 characters.
                    command.Parameters.Add("@DomainUserName", SqlDbType.NVarChar, 576).Value = strADUserName;

                    conn.Open();
                    using (SqlDataReader rdr = command.ExecuteReader())
                    {
                        // Only the first column of the first row is read.
                        if (rdr.Read())
                        {
                            strADObjectGUID = rdr.GetValue(0).ToString();
                        }
                    }
                }
                m_log.DebugFormat("Get for GetADObejctGUIDByADUserName: strADObjectGUID = {0}",
                    strADObjectGUID);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[DLP][GetADObejctGUIDByADUserName] Exception: {0}",
                    ex.ToString());
                // Errors are logged with their full text and rethrown, so callers receive the
                // original exception.
                throw;
            }

            return strADObjectGUID;
        }

        /// <summary>
        /// Returns its argument as it is, null included.
        /// </summary>
        private string XmlEncode(string str)
        {
            return str; // every caller hands it to the XmlDocument, which escapes the value itself
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise %22 and &amp;quot; become a double
        /// quote, &amp;lt; and &amp;gt; become angle brackets, and each single quote is doubled, so
        /// a'b&amp;quot; becomes a''b".
        /// </summary>
        private string SQLEncode(string str)
        {
            string tmp = str;
            if (!string.IsNullOrEmpty(str))
            {
                tmp = str.Replace("%22", "\"");
                // Quotes are doubled before the entities are decoded. None of the decoded entities
                // produces a single quote, so the order does not change the count of quotes.
                tmp = tmp.Replace("'", "''");
                tmp = tmp.Replace("&quot;", "\"");
                tmp = tmp.Replace("&lt;", "<");
                tmp = tmp.Replace("&gt;", ">");
            }
            return tmp;
        }
    }
}
