/*
 * Turns reporting queries into XML strings for chart widgets. Each public report method reads the
 * user, time window and selection arguments, runs one SQL table-valued function through
 * WFUtility.GetDBResult, and maps every result row to a "set" element. It adds localized labels
 * from App_Data/StringTable.xml and drill-down links rewritten by MakeAdHocLink, then returns
 * document.InnerXml. Each XML document and WFXML helper is created per call, and nodes are passed
 * by ref into the helper methods, so no state is shared between reports. Several reports first
 * read a feedback setting and only query when it equals 1; otherwise they return a chart that
 * carries a link to the feedback settings page.
 */
namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    using AlmeZo.CALLEDOR.Utilities.CMScope;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
    using AlmeZo.CALLEDOR.Utilities.WFCommader;
    using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
    using AlmeZo.CALLEDOR.Utilities.WFUtility;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Security;
    using System.Xml;

    /// <summary>
    /// The entry class for WF component which provided sevral methos
    /// to wrap the reporting.
    /// </summary>
    public partial class WFReporting
    {
        /// <summary>
        /// API of Threat Statistic
        /// </summary>
        /// <param name="GroupType">Groupby Condition</param>
        /// <param name="DayRange">Range Condition</param>
        /// <param name="CurrentTime">Current time</param>
        /// <param name="CmUser">User Account</param>
        /// <param name="strWID">WF ID</param>
        /// <param name="SortDirection">ASC/DESC</param>
        /// <param name="SortField">Sort column</param>
        /// <param name="Request">http request</param>
        /// <returns>Threat Statistic</returns>
        public string SPNThreatStatistic(WFThreatStatistics.WFGroupType GroupType, WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            // Captured before any query runs and passed with CurrentTime to AddGMTNode, which
            // therefore sees both the requested end time and the server clock at the start of the
            // call.
            var now = System.DateTime.Now;
            var scope = new WFCMScope();
            // The industry category ID is converted with Convert.ToInt32 when bound to @Category,
            // so it must be numeric text or a number.
            var industryCategoryID = WFUtility.GetIndustryCategoryId();
            // Only the first row's Guid column is read below, so this table needs at least one row
            // or Rows[0] throws.
            var dsRootNodeTable = WFUtility.GetParentNode();
            DataTable dt = null;
            // short.Parse throws on empty or non-numeric configuration text; only the exact value
            // 1 enables the query and the data rows, and any other number takes the
            // feedback-disabled branch.
            int CrossProductFlag = short.Parse(WFUtility.GetFeedBackConfiguration());
            if (CrossProductFlag == 1)
            {
                // The command is built without a connection, so GetDBResult has to supply one; the
                // using block disposes the command after the table is read.
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = @"select * from fn_SPN_GetThreatStatistic(@RootNodeGUID,@Type,@Range,@EndTime,@UserGuid,@Category);";
                    cmd.Parameters.Add("@RootNodeGUID", SqlDbType.Char).Value = dsRootNodeTable.Rows[0]["Guid"].ToString();
                    cmd.Parameters.Add("@Type", SqlDbType.Int).Value = (int)GroupType;
                    cmd.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
                    // ToLocalTime leaves a Local-kind value unchanged and treats an
                    // Unspecified-kind value as UTC, so the end time the function sees depends on
                    // CurrentTime.Kind.
                    cmd.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
                    cmd.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                    cmd.Parameters.Add("@Category", SqlDbType.Int).Value = Convert.ToInt32(industryCategoryID);

                    // dt stays null unless the flag is 1, which is why the row loop below sits
                    // behind the same flag check.
                    dt = WFUtility.GetDBResult(cmd);
                }
            }

            // Loaded for the user's code page whether or not rows follow; it turns each row's Type
            // ID into a display label in the WFCategory section keyed by the group type name.
            var stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

            WFXML wfxml = new WFXML();
            XmlDocument document = wfxml.CreateXMLDoc();
            XmlNode xmlnode_chart = wfxml.CreateXMLNode(ref document, "chart");
            XmlNode xmlnode_set;

            if (CrossProductFlag == 1)
            {
                // The rows are sorted in memory by the caller's field and direction before they
                // become sets, so the chart order follows the UI sort, not the SQL result order.
                foreach (DataRow row in WFUtility.AlphabeticSort(dt, SortDirection.ToString(), SortField, ""))
                {
                    xmlnode_set = wfxml.CreateXMLNode(ref document, "set");
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "label", stringTable.GetDisplayNameByID(row["Type"].ToString(), "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage));
                    // InvariantCulture keeps numeric attributes free of culture-specific
                    // separators, so a client can parse them the same way for every user.
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "local", Convert.ToString(row["LocalThreatNumber"], CultureInfo.InvariantCulture));
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "global", Convert.ToString(row["GlobalThreatNumber"], CultureInfo.InvariantCulture));
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "industry", Convert.ToString(row["CateGoryThreatNumber"], CultureInfo.InvariantCulture));
                    xmlnode_chart.AppendChild(xmlnode_set);
                }
            }
            else
            {
                // Feedback is off, so the chart carries no sets and instead points the client at
                // the feedback settings page.
                wfxml.CreateAttribute(ref document, ref xmlnode_chart, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                // The feedbacklink flag is added only when setting 6210 is enabled for this user;
                // otherwise the chart has just the feedbackdisable attribute.
                if (this.IsSettingEnabled(CmUser, 6210))
                {
                    wfxml.CreateAttribute(ref document, ref xmlnode_chart, "feedbacklink", "true");
                }
            }

            // The GMT node is added after all sets, so it follows them among the chart's children.
            this.AddGMTNode(ref document, ref xmlnode_chart, CurrentTime, now);
            document.AppendChild(xmlnode_chart);
            return document.InnerXml;
        }

        /// <summary>
        /// WF XML Builder for Threat Statistics Reporting.
        /// </summary>
        /// <param name="GroupType">Group By Condition</param>
        /// <param name="ViewType">View Type</param>
        /// <param name="DayRange">Query Duration</param>
        /// <param name="CurrentTime">Query EndTime</param>
        /// <param name="CmUser">CALLEDOR User Object</param>
        /// <param name="strWID">WF ID</param>
        /// <param name="iUserSelection">User Selection Option</param>
        /// <param name="SortDirection">Sort Direction</param>
        /// <param name="SortField">Sort Field</param>
        /// <param name="Request">Http Request object</param>
        /// <returns>WF XML</returns>
        public string ThreatStastics(WFThreatStatistics.WFGroupType GroupType, WFThreatStatistics.WFViewType ViewType, WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, WFTMCMScope.TreeSelection iUserSelection, AlphabeticSort SortDirection, string SortField, HttpRequest Request)
        {
            var now = System.DateTime.Now;
            var scope = new WFCMScope();
            // Computed once for the links; the same MakeReferenceKey call is repeated for the log
            // line and the @ReferenceKey parameter with the same arguments.
            var wfKey = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // Format "d" on an int writes plain decimal digits, so a selection value of 2 becomes
            // "2" for the link parameters.
            var paraUserSelection = ((int)iUserSelection).ToString("d");
            var dsRootNodeTable = WFUtility.GetParentNode();
            var strSQL = string.Empty;
            // The local view asks for one total per type, while any other view asks for per-date
            // counts; the ORDER BY TYPE, Date in the second query is what the over-time XML
            // building below depends on.
            if (ViewType == WFThreatStatistics.WFViewType.LocalViewType)
            {
                strSQL = @"select * from fn_SPN_GetThreatNumber(@RootNodeGUID,@Type,@Range,@EndTime,@UserGuid,@ReferenceKey,@UserSelection);";
            }
            else
            {
                strSQL = @"select * from fn_SPN_GetThreatNumberOverTime(@RootNodeGUID,@Type,@Range,@EndTime,@UserGuid,@ReferenceKey,@UserSelection) order by TYPE, Date;";
            }

            // Rows[0] is read here as well as in the parameter list, so an empty root-node table
            // fails before the query runs.
            m_log.DebugFormat("[ThreatStastics]: [RootTreeNodeTable]=[" + dsRootNodeTable.Rows[0]["Guid"].ToString() + "]");
            m_log.DebugFormat("[ThreatStastics]: [GroupType]=[" + ((int)GroupType).ToString("d") + "]");
            m_log.DebugFormat("[ThreatStastics]: [DayRange]=[" + ((int)DayRange).ToString("d") + "]");
            m_log.DebugFormat("[ThreatStastics]: [CurrentTime]=[" + CurrentTime.ToLocalTime().ToString(this.GetSQLDateFormat()) + "]");
            m_log.DebugFormat("[ThreatStastics]: [CmUser]=[" + CmUser.UserGuid.ToString() + "]");
            m_log.DebugFormat("[ThreatStastics]: [ScopeObject]=[" + scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()) + "]");
            m_log.DebugFormat("[ThreatStastics]: [iUserSelection]=[" + ((int)iUserSelection).ToString("d") + "]");
            m_log.DebugFormat("[ThreatStastics]: [ViewType]=[" + ((int)ViewType).ToString("d") + "]");
            m_log.DebugFormat("[ThreatStastics]: " + strSQL);

            WFXML wfxml = new WFXML();
            XmlDocument document = wfxml.CreateXMLDoc();
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandText = strSQL;
                cmd.Parameters.Add("@RootNodeGUID", SqlDbType.Char).Value = dsRootNodeTable.Rows[0]["Guid"].ToString();
                cmd.Parameters.Add("@Type", SqlDbType.Int).Value = (int)GroupType;
                cmd.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
                cmd.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
                cmd.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                cmd.Parameters.Add("@ReferenceKey", SqlDbType.Char).Value = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                cmd.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;
                // The table is filled and fully consumed while the command is still in scope; it
                // holds a Type and ThreatNumber column, plus Date in the over-time view.
                DataTable dt = WFUtility.GetDBResult(cmd);

                var stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
                // Build XML result
                if (ViewType == WFThreatStatistics.WFViewType.LocalViewType)
                {
                    XmlNode xmlnode_chart = wfxml.CreateXMLNode(ref document, "chart");
                    foreach (DataRow row in WFUtility.AlphabeticSort(dt, SortDirection.ToString(), SortField, ""))
                    {
                        XmlNode xmlnode_set = wfxml.CreateXMLNode(ref document, "set");
                        wfxml.CreateAttribute(ref document, ref xmlnode_set, "label", stringTable.GetDisplayNameByID(row["Type"].ToString(), "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage));
                        wfxml.CreateAttribute(ref document, ref xmlnode_set, "value", row["ThreatNumber"].ToString());
                        // The link names the view, day range and group type as numbers and uses
                        // the row's Type as AggID, so one drill-down opens the list behind one
                        // bar.
                        string strLink = string.Format("{0}{1}&dayrange={2}&Type={3}&AggID={4}", "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=", "ThreatStatistic", ((int)DayRange).ToString("d"), ((int)GroupType).ToString("d"), row["Type"].ToString());
                        // MakeAdHocLink takes the link by ref and rewrites it with the reference
                        // key and user selection before it is stored as the link attribute.
                        this.MakeAdHocLink(ref strLink, wfKey, paraUserSelection);
                        wfxml.CreateAttribute(ref document, ref xmlnode_set, "link", strLink);
                        xmlnode_chart.AppendChild(xmlnode_set);
                    }

                    this.AddGMTNode(ref document, ref xmlnode_chart, CurrentTime, now);
                    document.AppendChild(xmlnode_chart);
                }
                else
                {
                    // Violation grouping uses five series and every other grouping uses four; this
                    // count sizes the dataset array whose slots come from the dictionary below.
                    int iCount = (GroupType == WFThreatStatistics.WFGroupType.ViolationType ? 5 : 4);
                    // Maps each Type code returned by the query to a dataset slot; the two key
                    // groups do not overlap, so one dictionary serves both groupings, e.g. 1705
                    // goes to slot 1 and violation type 5 to slot 4.
                    Dictionary<int, int> dictionary = new Dictionary<int, int>();

                    // For overall threat
                    dictionary.Add(1703, 0);
                    dictionary.Add(1705, 1);
                    dictionary.Add(1707, 2);
                    dictionary.Add(1727, 3);

                    // For violation Stat
                    dictionary.Add(1, 0);
                    dictionary.Add(2, 1);
                    dictionary.Add(3, 2);
                    dictionary.Add(4, 3);
                    dictionary.Add(5, 4);

                    XmlNode xmlnode_ThreatOverTime = wfxml.CreateXMLNode(ref document, "ThreatOverTime");
                    this.AddGMTNode(ref document, ref xmlnode_ThreatOverTime, CurrentTime, now);
                    XmlNode xmlnode_view = wfxml.CreateXMLNode(ref document, "view");
                    wfxml.CreateAttribute(ref document, ref xmlnode_view, "value", "ThreatStatistic");
                    xmlnode_ThreatOverTime.AppendChild(xmlnode_view);
                    XmlNode xmlnode_chart = wfxml.CreateXMLNode(ref document, "chart");
                    XmlNode xmlnode_categories = wfxml.CreateXMLNode(ref document, "categories");
                    // Counts category labels so that no more than the day range's numeric value
                    // are written.
                    int iCounter = 1;
                    // Because rows are ordered by TYPE then Date, the leading rows are the dates
                    // of the first type, so they give the x-axis labels; if the range value were
                    // 7, the loop would stop right after the seventh row.
                    foreach (DataRow row in dt.Rows)
                    {
                        DateTime dt_Date = (DateTime)row["Date"];
                        XmlNode xmlnode_category = wfxml.CreateXMLNode(ref document, "category");
                        // The label uses the configured short date format, while infectedTime
                        // always uses MM/dd/yyyy so the client gets one fixed format for
                        // drill-downs.
                        wfxml.CreateAttribute(ref document, ref xmlnode_category, "label", dt_Date.ToString(this.WFUtility.GetShortDateFormat(), null));
                        // The custom pattern still uses the current culture's date separator,
                        // because "/" in a .NET format string is the culture separator and no
                        // culture is passed.
                        wfxml.CreateAttribute(ref document, ref xmlnode_category, "infectedTime", dt_Date.ToString("MM/dd/yyyy"));
                        xmlnode_categories.AppendChild(xmlnode_category);
                        if (iCounter == (int)DayRange)
                        {
                            break;
                        }

                        iCounter++;
                    }

                    xmlnode_chart.AppendChild(xmlnode_categories);
                    // All slots are created up front so any row can append to its series in any
                    // order, and a series with no rows still appears as an empty dataset.
                    XmlNode[] xmlnode_datasets = new XmlNode[iCount];
                    for (int i = 0; i < iCount; i++)
                    {
                        xmlnode_datasets[i] = wfxml.CreateXMLNode(ref document, "dataset");
                    }

                    List<string> list_name = new List<string>();
                    // Every row is walked again, this time to fill the series; each row adds one
                    // value to the dataset picked by its Type.
                    foreach (DataRow row in dt.Rows)
                    {
                        m_log.DebugFormat("[ThreatStastics]: row[Date] = " + row["Date"].ToString() + ", row[Type] = " + row["Type"].ToString() + ", row[ThreatNumber] = " + row["ThreatNumber"].ToString());
                        var strType = row["Type"].ToString();

                        var enumType = (int)row["Type"];
                        // Dictionary indexing throws KeyNotFoundException for a Type that has no
                        // slot, so every code the query returns has to be a key above.
                        enumType = dictionary[enumType];
                        // list_name records the types already seen, so seriesName and AggID are
                        // written only once per dataset, on that type's first row.
                        var dictionaryPassed = list_name.Exists(delegate(string str) { return str == strType; });
                        if (dictionaryPassed == false)
                        {
                            list_name.Add(strType);
                            // Without a string table the raw Type text is used as the series name
                            // instead of a localized label.
                            string strName = stringTable == null ? strType : stringTable.GetDisplayNameByID(strType, "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                            wfxml.CreateAttribute(ref document, ref xmlnode_datasets[enumType], "seriesName", strName);
                            wfxml.CreateAttribute(ref document, ref xmlnode_datasets[enumType], "AggID", strType);
                        }

                        XmlNode xmlset = wfxml.CreateXMLNode(ref document, "set");
                        // Sets are appended in the order the rows arrive; within one type that is
                        // date order, so the Nth set lines up with the Nth category.
                        wfxml.CreateAttribute(ref document, ref xmlset, "value", row["ThreatNumber"].ToString());
                        xmlnode_datasets[enumType].AppendChild(xmlset);
                    }

                    // Datasets are attached in slot order, so series order in the chart is fixed
                    // by the dictionary, not by the order types appear in the result.
                    for (int i = 0; i < iCount; i++)
                    {
                        xmlnode_chart.AppendChild(xmlnode_datasets[i]);
                    }

                    xmlnode_ThreatOverTime.AppendChild(xmlnode_chart);
                    document.AppendChild(xmlnode_ThreatOverTime);
                }
            }

            m_log.DebugFormat("[ThreatStastics]:[XML]: " + document.InnerXml);
            string RetStr = document.InnerXml;
            return RetStr;
        }

        /// <summary>
        /// WF XML Builder for Top X Threat Reporting.
        /// </summary>
        /// <param name="GroupType">Group By Condition</param>
        /// <param name="TopX">Top count</param>
        /// <param name="DayRange">Query Duration</param>
        /// <param name="CurrentTime">Query EndTime</param>
        /// <param name="CmUser">CALLEDOR User Object</param>
        /// <param name="strWID">WF ID</param>
        /// <param name="iUserSelection">User Selection Option</param>
        /// <param name="Request">Http Request object</param>
        /// <returns>WF XML</returns>
        public string TopXThreat(WFTopXThreat.WFGroupType GroupType, WFTopXThreat.WFTopValue TopX, WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, WFTMCMScope.TreeSelection iUserSelection, HttpRequest Request)
        {
            var now = System.DateTime.Now;
            var scope = new WFCMScope();
            // The reference key and selection text are computed once and reused for every row's
            // ad-hoc link.
            var paraReferenceKey = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            var paraUserSelection = ((int)iUserSelection).ToString("d");

            WFXML wfxml = new WFXML();
            XmlDocument document = wfxml.CreateXMLDoc();
            XmlNode xmlnode_chart = wfxml.CreateXMLNode(ref document, "chart");
            using (SqlCommand cmd = new SqlCommand(@"select * from fn_SPN_GetTopThreat(@1,@2,@3,@4,@5,@6,@7)"))
            {
                // The int-to-"d"-string-to-int round trip keeps the same value; each enum is bound
                // as its plain number.
                cmd.Parameters.Add("@1", SqlDbType.Int).Value = Convert.ToInt32(((int)GroupType).ToString("d"), CultureInfo.CurrentCulture);
                cmd.Parameters.Add("@2", SqlDbType.Int).Value = Convert.ToInt32(((int)TopX).ToString("d"), CultureInfo.CurrentCulture);
                cmd.Parameters.Add("@3", SqlDbType.Int).Value = Convert.ToInt32(((int)DayRange).ToString("d"), CultureInfo.CurrentCulture);
                // The end time is written as text in the SQL date format and parsed back with the
                // current culture, so the parameter keeps only what that format holds.
                cmd.Parameters.Add("@4", SqlDbType.DateTime).Value = DateTime.Parse(CurrentTime.ToLocalTime().ToString(this.GetSQLDateFormat()));
                cmd.Parameters.Add("@5", SqlDbType.Char).Value = CmUser.UserGuid.ToString();
                cmd.Parameters.Add("@6", SqlDbType.VarChar).Value = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                cmd.Parameters.Add("@7", SqlDbType.Int).Value = Convert.ToInt32(((int)iUserSelection).ToString("d"), CultureInfo.CurrentCulture);

                DataTable dt = WFUtility.GetDBResult(cmd);
                var stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
                var linkLabel = "WIDGET_LINK_VINFO";
                if (stringTable != null)
                {
                    linkLabel = stringTable.GetDisplayNameByID("WIDGET_LINK_VINFO", "WFCategory", "HostType", CALLEDOR_MembershipUser.CodePage);
                }
                
                // One set per returned row, in the order the function returns them; the top-count
                // limit is applied by the SQL function through @2, not here.
                foreach (DataRow row in dt.Rows)
                {
                    XmlNode xmlnode_set = wfxml.CreateXMLNode(ref document, "set");
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "label", row["Name"].ToString());
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "value", row["Count"].ToString());
                    var ido = string.Empty;
                    // The threat name is sent as Base64 of its UTF-8 bytes, and the Base64 text is
                    // then URL-encoded because it can contain '+', '/' and '='; for example "ab"
                    // becomes "YWI=" and then "YWI%3d".
                    byte[] bytes = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(row["Name"].ToString());
                    ido = System.Web.HttpUtility.UrlEncode(Convert.ToBase64String(bytes));

                    string strLink = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=" + GroupType.ToString() + "&dayrange=" + ((int)DayRange).ToString("d") + "&virusname=" + ido;
                    // This overload also receives the row's count, so the drill-down link can
                    // carry the number behind the bar.
                    this.MakeAdHocLink(ref strLink, paraReferenceKey, paraUserSelection, row["Count"].ToString());                    
                    // Builds the parameters for a second link to the threat view page, with the
                    // threat name as eventContent and the other fields fixed, such as threatType
                    // "1".
                    JObject paramThreatView = new JObject();
                    paramThreatView.Add(new JProperty("threatType", "1"));
                    paramThreatView.Add(new JProperty("retroScan", ""));
                    paramThreatView.Add(new JProperty("eventContent", row["Name"].ToString()));
                    paramThreatView.Add(new JProperty("threatTypeName", "Virus/Malware"));
                    paramThreatView.Add(new JProperty("detectionSource", ""));
                    paramThreatView.Add(new JProperty("fromPage", "back"));
                    string prefixUrl = "/webapp/widget/index.php?p=inventoryView#/ThreatView/";
                    // The JSON is HTML-attribute-encoded, not URL-encoded, so its quotes and
                    // ampersands are escaped before the text goes after the '#' into an XML
                    // attribute.
                    var linkThreatView = prefixUrl + HttpUtility.HtmlAttributeEncode(JsonConvert.SerializeObject(paramThreatView));
                    m_log.Debug("[TopXThreat]:[paramThreatView]: " + HttpUtility.HtmlAttributeEncode(JsonConvert.SerializeObject(paramThreatView)));
                    m_log.Debug("[TopXThreat]:[linkThreatView]: " + linkThreatView);
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "link", strLink);
                    // Each set carries two links: "link" to the ad-hoc query and "viruslink" to
                    // the threat view for the same name.
                    wfxml.CreateAttribute(ref document, ref xmlnode_set, "viruslink", linkThreatView);
                    xmlnode_chart.AppendChild(xmlnode_set);
                }
            }

            this.AddGMTNode(ref document, ref xmlnode_chart, CurrentTime, now);
            document.AppendChild(xmlnode_chart);
            return document.InnerXml;
        }

        /// <summary>
        /// Get the current user object.
        /// </summary>
        /// <param name="CmUser">CALLEDOR User Object</param>
        /// <param name="CurrentTime">Current Time</param>
        /// <param name="strWID">WF ID</param>
        /// <param name="Request">Http Request object</param>
        /// <returns>WF XML</returns>
        public string CMScope(CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, string strWID, HttpRequest Request)
        {
            WFCMScope scope = new WFCMScope();
            // Delegates fully to WFCMScope.GetCMScope and returns its string unchanged; Request is
            // not used.
            return scope.GetCMScope(CmUser, CurrentTime, strWID);
        }

        public string PostCMScope(CALLEDOR_MembershipUser CmUser, string WID, string EntityInformations, DateTime CurrentTime)
        {
            WFCMScope scope = new WFCMScope();
            WFXML wfxml = new WFXML();
            XmlDocument document = wfxml.CreateXMLDoc();
            XmlNode xmlnode_response = wfxml.CreateXMLNode(ref document, "response");
            // The scope object's boolean result becomes errcode "0" on success and "-1" on
            // failure, so callers read success from the response element rather than from an
            // exception.
            if (scope.PostCMScope(CmUser, WID, EntityInformations, CurrentTime))
            {
                wfxml.CreateAttribute(ref document, ref xmlnode_response, "errcode", "0");
            }
            else
            {
                wfxml.CreateAttribute(ref document, ref xmlnode_response, "errcode", "-1");
            }

            document.AppendChild(xmlnode_response);
            return document.InnerXml;
        }

        public string ActiveRoamingClient(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, WFTMCMScope.TreeSelection iUserSelection, HttpRequest Request)
        {
            var now = System.DateTime.Now;
            var scope = new WFCMScope();
            var paraReferenceKey = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            var paraUserSelection = ((int)iUserSelection).ToString("d");

            WFXML wfxml = new WFXML();
            XmlDocument document = wfxml.CreateXMLDoc();
            XmlNode xmlnode_chart = wfxml.CreateXMLNode(ref document, "chart");
            // Same feedback gate as the threat statistic report: a value of 1 runs the roaming
            // query, anything else returns only the feedback attributes, and non-numeric text
            // throws.
            int CrossProductFlag = short.Parse(WFUtility.GetFeedBackConfiguration());
            if (CrossProductFlag == 1)
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = @"select * from fn_SPN_GetActiveRoamingCount(@UserGuid,@ReferenceKey,@UserSelection,@Range,@EndTime);";
                    cmd.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                    cmd.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = paraReferenceKey;
                    // The selection was already turned into digit text, so Convert.ToInt32 only
                    // turns it back into the same integer.
                    cmd.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(paraUserSelection, CultureInfo.CurrentCulture);
                    cmd.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
                    cmd.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();

                    // The using block disposes the result table once all rows have become sets.
                    using (DataTable dt = WFUtility.GetDBResult(cmd))
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            XmlNode xmlnode_set = wfxml.CreateXMLNode(ref document, "set");
                            // TimeUnit goes into the label as it comes from the database, with no
                            // localization or date formatting.
                            wfxml.CreateAttribute(ref document, ref xmlnode_set, "label", row["TimeUnit"].ToString());
                            wfxml.CreateAttribute(ref document, ref xmlnode_set, "value", row["RoamingCount"].ToString());
                            { xmlnode_chart.AppendChild(xmlnode_set); }
                        }
                    }
                }
            }
            else
            {
                wfxml.CreateAttribute(ref document, ref xmlnode_chart, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                // Same 6210 setting check as in the threat statistic report, adding the
                // feedbacklink flag only when it is enabled.
                if (this.IsSettingEnabled(CmUser, 6210))
                {
                    wfxml.CreateAttribute(ref document, ref xmlnode_chart, "feedbacklink", "true");
                }
            }

            this.AddGMTNode(ref document, ref xmlnode_chart, CurrentTime, now);
            document.AppendChild(xmlnode_chart);
            return document.InnerXml;
        }

        /// <summary>
        /// Add each data entries to the XML result
        /// </summary>
        /// <param name="document">XmlDocument</param>
        /// <param name="xmlnode_chart">target XmlNode</param>
        /// <param name="myTable">given data range</param>
        /// <param name="ComponentType">Component Compliance Type</param>
        /// <param name="GroupType">Group By Condition</param>
        /// <param name="wfxml">WF XML Utility</param>
        /// <param name="wfkey">The WF key</param>
        /// <param name="userselection">The user selection</param>
        private void AddComponentComplianceXMLResult(ref XmlDocument document, ref XmlNode xmlnode_chart, DataTable myTable, DataTable myTableDetail, ComponentCompliance.WFComponentType ComponentType, ComponentCompliance.WFGroupType GroupType, ref WFXML wfxml, string wfkey, string userselection, AlphabeticSort SortDirection, string SortField)
        {
            var xmlResourceManager = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(HttpContext.Current.Server.MapPath("~/App_Data/IDMapping.xml"));
            var stringTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
            DataRow[] dataRows;
            // Both enums are compared through their "d" text, which matches exactly when their
            // integer values match; in the Both grouping the caller's sort is ignored and rows
            // always run by DisplayName ascending.
            if (((int)GroupType).ToString("d") == ((int)WFCommader.WFInformation.ComponentCompliance.WFGroupType.Both).ToString("d"))
            {
                dataRows = this.WFUtility.AlphabeticSort(myTable, "ASC", "DisplayName", "");
            }
            else
            {
                // Otherwise the caller's field and direction are used, with DisplayName passed as
                // the last argument of AlphabeticSort.
                dataRows = this.WFUtility.AlphabeticSort(myTable, SortDirection.ToString(), SortField, "DisplayName");
            }

            foreach (DataRow row in dataRows)
            {
                XmlNode xmlnode_set = wfxml.CreateXMLNode(ref document, "set");
                // ComponentTypeCategory is indexed by the enum value minus one, so component type
                // values start at 1; type 1 reads entry 0, and a value of 0 would give index -1
                // and throw.
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "type", WFCommader.WFInformation.ComponentCompliance.ComponentTypeCategory[(int.Parse(((int)ComponentType).ToString("d"))) - 1]);
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "name", row["DisplayName"].ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "isMgdByCM", row["IsManagedByCALLEDOR"].ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "latestversion", row["Version"].ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "outofdate", row["OutOfDateCount"].ToString());
                // Total is current plus out-of-date; e.g. CurrentCount 12 and OutOfDateCount 3
                // give total 15, and int.Parse throws if either column is DBNull or empty.
                int total = int.Parse(row["CurrentCount"].ToString()) + int.Parse(row["OutOfDateCount"].ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "total", total.ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "rate", row["CurrentRate"].ToString());
                // Status=2 marks the out-of-date drill-down and Status=0 below marks the all-items
                // drill-down; both links otherwise share the same CType, CID and NodeType.
                string strLink = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=" + "ComponentCompliance" + "&CType=" + ((int)ComponentType).ToString("d") + "&CID=" + row["Type"].ToString() + "&NodeType=" + row["TreeNodeType"].ToString() + "&Status=2";
                this.MakeAdHocLink(ref strLink, wfkey, userselection, row["OutOfDateCount"].ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "outofdatelink", strLink);

                string strLinkAll = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=" + "ComponentCompliance" + "&CType=" + ((int)ComponentType).ToString("d") + "&CID=" + row["Type"].ToString() + "&NodeType=" + row["TreeNodeType"].ToString() + "&Status=0";
                // The all-items link gets the computed total as its count, while the out-of-date
                // link above gets OutOfDateCount.
                this.MakeAdHocLink(ref strLinkAll, wfkey, userselection, total.ToString());
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "totallink", strLinkAll);
                wfxml.CreateAttribute(ref document, ref xmlnode_set, "TreeNodeType", row["TreeNodeType"].ToString());
                int others = 0;
                int count_ver = 0;
                // Single quotes are doubled because DataTable.Select uses quoted string literals;
                // a Type of O'Neil becomes 'O''Neil' in the filter.
                string queryString = " Type ='" + row["Type"].ToString().Replace("'", "''") + "' AND TreeNodeType = '" + row["TreeNodeType"].ToString().Replace("'", "''") + "'";
                DataRow[] datarows_detail = myTableDetail.Select(queryString);
                // Detail rows come in the order Select returns them; the first five become item
                // elements and the count of every later row is added to others.
                foreach (DataRow rowDetail in datarows_detail)
                {
                    if (count_ver < 5)
                    {
                        XmlNode xmlnode_item = wfxml.CreateXMLNode(ref document, "item");
                        wfxml.CreateAttribute(ref document, ref xmlnode_item, "version", rowDetail["Version"].ToString());
                        wfxml.CreateAttribute(ref document, ref xmlnode_item, "number", rowDetail["CurrentCount"].ToString());
                        wfxml.CreateAttribute(ref document, ref xmlnode_item, "TreeNodeType", rowDetail["TreeNodeType"].ToString());
                        xmlnode_set.AppendChild(xmlnode_item);
                        count_ver++;
                    }
                    else
                    {
                        // For example, seven detail rows with counts 10, 9, 8, 7, 6, 4 and 2 give
                        // five items and others = 6.
                        others = others + int.Parse(rowDetail["CurrentCount"].ToString());
                    }
                }

                // The "others" item is added only when the summed remainder is positive, so five
                // or fewer versions, or remaining counts of zero, add no extra item.
                if (others > 0)
                {
                    XmlNode xmlnode_item = wfxml.CreateXMLNode(ref document, "item");
                    wfxml.CreateAttribute(ref document, ref xmlnode_item, "version", "others");
                    wfxml.CreateAttribute(ref document, ref xmlnode_item, "number", others.ToString());
                    // The others item takes TreeNodeType from the summary row, which matches the
                    // detail rows because the filter selects on that value.
                    wfxml.CreateAttribute(ref document, ref xmlnode_item, "TreeNodeType", row["TreeNodeType"].ToString());
                    xmlnode_set.AppendChild(xmlnode_item);
                }

                xmlnode_chart.AppendChild(xmlnode_set);
            }
        }
    }
}
