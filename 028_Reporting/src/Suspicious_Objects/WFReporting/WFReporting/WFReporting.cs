/*
 * Builds XML chart data for DLP violation reports filtered by a template label, as a pie of top
 * channels, a bar series per channel over time buckets, and a list of top violators. Each method
 * reads dates and the "lable" value from the HTTP request and builds a reference key from strWID
 * and the user name. It queries a SQL table-valued function through WFUtility.GetDBResult and
 * turns the returned rows into a DLP root element holding summary, categories and dataset nodes.
 * The end date is capped at the caller's current local time before any query. Each method returns
 * the document's InnerXml, or an exception message as the string when a step inside its try block
 * throws.
 */
using System;
using System.Xml;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.CMScope;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        /// <summary>
        /// 显示前x条DLP数据泄露通道事件数（按模板分组）
        /// </summary> 
        public string TopChannelByTemplate(WFDayRange DayRange, System.DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            // CurrentTime is converted to local time and used only as the upper cap for the
            // requested end date. A value whose Kind is Local comes back unchanged, and an
            // Unspecified one is treated as UTC.
            System.DateTime oCurrentDt = CurrentTime.ToLocalTime();
            try
            {
                WFCMScope oWFCMScope = new WFCMScope();
                // The reference key is passed to the SQL function as @ReferenceKey and is also
                // written into the RFKEY element, so the query and the returned document carry the
                // same key.
                string strRFKey = oWFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                string strUserSelection = ((int)iUserSelection).ToString("d");
                string strGuiId = CmUser.UserGuid.ToString();
                string strReferenceKey = strRFKey;
                string strflag = ((int)iUserSelection).ToString("d");
                // The inner try covers request parsing, the query and XML building, and the outer
                // one covers reference-key creation and the CmUser property reads. Both return the
                // exception message text in place of XML, so a caller must tell the two kinds of
                // string apart.
                try
                {
                    // Of these request values, only startdate, enddate and lable reach the query
                    // in this method.
                    string module = this.getRequestValue(Request, "module");
                    string WID = this.getRequestValue(Request, "WID");
                    string G = this.getRequestValue(Request, "G");
                    string SORTDIRECTION = this.getRequestValue(Request, "SORTDIRECTION");
                    string SORTFIELD = this.getRequestValue(Request, "SORTFIELD");
                    string D = this.getRequestValue(Request, "D");
                    string V = this.getRequestValue(Request, "V");
                    string F = this.getRequestValue(Request, "F");
                    string T = this.getRequestValue(Request, "T");
                    string viewtype = this.getRequestValue(Request, "viewtype");
                    string startdate = this.getRequestValue(Request, "startdate");
                    string enddate = this.getRequestValue(Request, "enddate");
                    string lable = this.getRequestValue(Request, "lable");
                    string total = this.getRequestValue(Request, "total");
                    string topcount = this.getRequestValue(Request, "topcount");
                    string displayasothers = this.getRequestValue(Request, "displayasothers");
                    string datapointdaterange = this.getRequestValue(Request, "datapointdaterange");
                    // The requested topcount is replaced here and again below, so the pie query
                    // always asks for the top 5 channels.
                    topcount = "5";

                    WFXML oWFXML = new WFXML();
                    XmlDocument xmldoc = oWFXML.CreateXMLDoc();
                    XmlNode root = oWFXML.CreateXMLNode(ref xmldoc, "DLP");
                    // AddGMTNode receives both the caller-supplied CurrentTime and the server's
                    // own clock, and it appends to root before any report data is added.
                    AddGMTNode(ref xmldoc, ref root, CurrentTime, System.DateTime.Now);
                    XmlElement rfele = xmldoc.CreateElement("RFKEY");
                    rfele.InnerText = strRFKey;
                    root.AppendChild(rfele);

                    // Convert.ToDateTime parses with the current culture. A null string yields
                    // DateTime.MinValue, and unparsable text throws FormatException, which the
                    // inner catch turns into the returned message.
                    DateTime st = System.Convert.ToDateTime(startdate);
                    DateTime et = System.Convert.ToDateTime(enddate);
                    // Caps the end at the current local time. For example, if enddate is tomorrow
                    // 00:00 and it is now 14:30 today, et becomes today 14:30.
                    et = et > oCurrentDt ? oCurrentDt : et;

                    topcount = "5";
                    // The "others" bucket is always requested, whatever displayasothers held in
                    // the request.
                    displayasothers = "1";

                    SqlCommand sqlcmd = new SqlCommand();
                    // The rows returned carry a flag column. The code reads the flag=0 row as the
                    // overall total and the flag=1 rows as one row per channel with count, name
                    // and channel columns.
                    sqlcmd.CommandText = "select * from fn_DLP_TopChannelByTemplatePie(@StartTime,@EndTime,@TopX,@Template,@DisplayOther,@UserGuid,@ReferenceKey,@UserSelection);";
                    sqlcmd.Parameters.Add("@StartTime", SqlDbType.DateTime).Value = st;
                    sqlcmd.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = et;
                    sqlcmd.Parameters.Add("@TopX", SqlDbType.Int).Value = System.Convert.ToInt32(topcount);
                    sqlcmd.Parameters.Add("@Template", SqlDbType.NVarChar).Value = lable;
                    sqlcmd.Parameters.Add("@DisplayOther", SqlDbType.Int).Value = System.Convert.ToInt32(displayasothers);
                    sqlcmd.Parameters.Add("@UserGuid", SqlDbType.Char).Value = strGuiId;
                    sqlcmd.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = strReferenceKey;
                    sqlcmd.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;

                    DataTable dt = WFUtility.GetDBResult(sqlcmd);
                    //summary
                    DataRow[] rows_summary = dt.Select("flag=0");
                    XmlElement sumele = xmldoc.CreateElement("summarys");
                    XmlAttribute totalcnt = xmldoc.CreateAttribute("total");
                    // Only the first flag=0 row is read. If the function returns none, indexing
                    // [0] throws IndexOutOfRangeException and the method returns that exception's
                    // message.
                    totalcnt.Value = rows_summary[0]["count"].ToString();
                    XmlNode node_summary = xmldoc.CreateNode(XmlNodeType.Element, "summary", "");
                    node_summary.Attributes.Append(totalcnt);
                    sumele.AppendChild(node_summary);
                    root.AppendChild(sumele);

                    // chart data
                    XmlElement cdele = xmldoc.CreateElement("chart");
                    // The categories element is added empty, because a pie chart needs only
                    // datasets.
                    XmlNode node_category = xmldoc.CreateNode(XmlNodeType.Element, "categories", "");
                    cdele.AppendChild(node_category);
                    root.AppendChild(cdele);

                    // Each flag=1 row becomes one dataset, in the order DataTable.Select returns
                    // the rows. Its attributes are seriesName, ID and total, in that order.
                    DataRow[] rows_channel = dt.Select("flag=1");
                    for (int iCount = 0; iCount <= rows_channel.Length - 1; iCount++)
                    {
                        XmlAttribute serierName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriercount = xmldoc.CreateAttribute("total");
                        seriercount.Value = rows_channel[iCount]["count"].ToString();
                        // Only the name passes through XmlEncode. The count and channel values are
                        // set as they come from the row.
                        serierName.Value = this.XmlEncode(rows_channel[iCount]["name"].ToString()); 
                        XmlAttribute ID = xmldoc.CreateAttribute("ID");
                        ID.Value = rows_channel[iCount]["channel"].ToString();
                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(serierName);
                        node_dataset.Attributes.Append(ID);
                        node_dataset.Attributes.Append(seriercount);
                        cdele.AppendChild(node_dataset);
                    }

                    // Attaching root here puts everything built above under the document just
                    // before InnerXml serialises it.
                    xmldoc.AppendChild(root);
                    return xmldoc.InnerXml;
                }
                catch (System.Exception e) { return e.Message.ToString(); }
            }
            catch (System.Exception e) { return e.Message.ToString(); }
        }       

        /// <summary>
        /// 显示DLP数据泄露通道事件数（按模板分组）
        /// </summary>
        public string ViolationCntByTemplate(WFDayRange DayRange, System.DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            // These steps sit outside any try, so an exception from MakeReferenceKey or from
            // CmUser reaches the caller here, unlike in the other two methods.
            System.DateTime oCurrentDt = CurrentTime.ToLocalTime();
            WFCMScope oWFCMScope = new WFCMScope();
            string strRFKey = oWFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string strUserSelection = ((int)iUserSelection).ToString("d");
            string strGuiId = CmUser.UserGuid.ToString();
            string strReferenceKey = strRFKey;
            string strflag = ((int)iUserSelection).ToString("d");
            try
            {
                string module = this.getRequestValue(Request, "module");
                string WID = this.getRequestValue(Request, "WID");
                string G = this.getRequestValue(Request, "G");
                string SORTDIRECTION = this.getRequestValue(Request, "SORTDIRECTION");
                string SORTFIELD = this.getRequestValue(Request, "SORTFIELD");
                string D = this.getRequestValue(Request, "D");
                string V = this.getRequestValue(Request, "V");
                string F = this.getRequestValue(Request, "F");
                string T = this.getRequestValue(Request, "T");
                string topcount = this.getRequestValue(Request, "topcount");
                string displayasothers = this.getRequestValue(Request, "displayasothers");
                string userdaterange = this.getRequestValue(Request, "userdaterange");
                string startdate = this.getRequestValue(Request, "startdate");
                string enddate = this.getRequestValue(Request, "enddate");
                string lable = this.getRequestValue(Request, "lable");
                string viewtype = this.getRequestValue(Request, "viewtype");
                string datapointdaterange = this.getRequestValue(Request, "datapointdaterange");
                // Anything other than "1", including null, becomes "0". The echoed displayasothers
                // element therefore holds only 0 or 1.
                if (displayasothers != "1")
                {
                    displayasothers = "0";
                }
                SORTFIELD = "count";
                WFXML oWFXML = new WFXML();
                XmlDocument xmldoc = oWFXML.CreateXMLDoc();
                XmlNode root = oWFXML.CreateXMLNode(ref xmldoc, "DLP");
                AddGMTNode(ref xmldoc, ref root, CurrentTime, System.DateTime.Now);

                // The G, V, F and T request values are echoed back as elements. InnerText escapes
                // any markup characters in them.
                XmlElement gele = xmldoc.CreateElement("G");
                gele.InnerText = G;
                root.AppendChild(gele);

                XmlElement vele = xmldoc.CreateElement("V");
                vele.InnerText = V;
                root.AppendChild(vele);

                XmlElement fele = xmldoc.CreateElement("F");
                fele.InnerText = F;
                root.AppendChild(fele);

                XmlElement tele = xmldoc.CreateElement("T");
                tele.InnerText = T;
                root.AppendChild(tele);


                XmlElement rfele = xmldoc.CreateElement("RFKEY");
                rfele.InnerText = strRFKey;
                root.AppendChild(rfele);

                // The echoed topcount and displayasothers are the request and normalised values,
                // not the 5 and 1 sent to the query below.
                XmlElement topcountele = xmldoc.CreateElement("topcount");
                topcountele.InnerText = topcount;
                root.AppendChild(topcountele);

                XmlElement displayasothersele = xmldoc.CreateElement("displayasothers");
                displayasothersele.InnerText = displayasothers;
                root.AppendChild(displayasothersele);

                XmlElement userdaterangelele = xmldoc.CreateElement("userdaterange");
                userdaterangelele.InnerText = userdaterange;
                root.AppendChild(userdaterangelele);

                // startdate and enddate are echoed as raw request text, before parsing and before
                // the end date is capped.
                XmlElement startdateele = xmldoc.CreateElement("startdate");
                startdateele.InnerText = startdate;
                root.AppendChild(startdateele);

                XmlElement enddatelele = xmldoc.CreateElement("enddate");
                enddatelele.InnerText = enddate;
                root.AppendChild(enddatelele);

                XmlElement datapointdaterangeele = xmldoc.CreateElement("datapointdaterange");
                datapointdaterangeele.InnerText = datapointdaterange;
                root.AppendChild(datapointdaterangeele);

                // Parsing follows the same rules as in TopChannelByTemplate: null gives
                // DateTime.MinValue, and bad text throws and is caught as a message.
                DateTime st = System.Convert.ToDateTime(startdate);
                DateTime et = System.Convert.ToDateTime(enddate);
                et = et > oCurrentDt ? oCurrentDt : et;

                // The query always uses top 5 with the "others" bucket on, whatever the echoed
                // elements say.
                topcount = "5";
                displayasothers = "1";

                XmlElement filter_ele = xmldoc.CreateElement("filters");

                SqlCommand sqlcmd = new SqlCommand();
                // The bar function takes @ViewType as well. In its rows, flag=0 gives one row per
                // channel with channel, name and count, and flag=1 gives one row per channel and
                // time bucket with startTime and count.
                sqlcmd.CommandText = "select * from fn_DLP_TopChannelByTemplateBar(@StartTime, @EndTime, @ViewType, @TopX, @Template, @DisplayOther, @UserGuid, @ReferenceKey, @UserSelection)";
                // Both dates go to SQL as VarChar text formatted with GetSQLDateFormat. viewtype,
                // topcount, displayasothers and strflag are strings passed with an Int type, and
                // AddCommandParameter receives them together with that type.
                this.AddCommandParameter(ref sqlcmd, "@StartTime", st.ToString(this.GetSQLDateFormat()), SqlDbType.VarChar);
                this.AddCommandParameter(ref sqlcmd, "@EndTime", et.ToString(this.GetSQLDateFormat()), SqlDbType.VarChar);
                this.AddCommandParameter(ref sqlcmd, "@ViewType", viewtype, SqlDbType.Int);
                this.AddCommandParameter(ref sqlcmd, "@TopX", topcount, SqlDbType.Int);
                this.AddCommandParameter(ref sqlcmd, "@Template", lable, SqlDbType.NVarChar);
                this.AddCommandParameter(ref sqlcmd, "@DisplayOther", displayasothers, SqlDbType.Int);
                this.AddCommandParameter(ref sqlcmd, "@UserGuid", strGuiId, SqlDbType.Char);
                this.AddCommandParameter(ref sqlcmd, "@ReferenceKey", strReferenceKey, SqlDbType.VarChar);
                this.AddCommandParameter(ref sqlcmd, "@UserSelection", strflag, SqlDbType.Int);

                DataTable dt = WFUtility.GetDBResult(sqlcmd);

                XmlElement cdele = xmldoc.CreateElement("chart");
                XmlNode node_category = xmldoc.CreateNode(XmlNodeType.Element, "categories", "");
                cdele.AppendChild(node_category);
                root.AppendChild(cdele);

                //legend
                DataRow[] rows_summary = dt.Select("flag=0");
                // iChannelCount is the last index, not a count, so each series loop runs from 0 to
                // Length-1. With no flag=0 rows it is -1, so no datasets are added, though the
                // categories still are.
                int iChannelCount = rows_summary.Length - 1;

                // viewtype selects the time bucketing: 0 hours, 1 three-hour slots, 2 days, 3
                // weeks, 4 months. Any other value, including null, leaves an empty categories
                // element and no datasets.
                if (viewtype == "0")
                {
                    // Only the hour-of-day is compared, not the date. For example, st 08:00 and et
                    // 17:30 give hours = 9, labels 8 to 17 (ten categories) and ten set values per
                    // dataset. If et.Hour is less than st.Hour, no categories or sets are
                    // produced.
                    int hours = et.Hour - st.Hour;
                    for (int i = st.Hour; i <= et.Hour; i++)
                    {
                        XmlNode node_cate = xmldoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute label = xmldoc.CreateAttribute("label");
                        label.Value = i.ToString();
                        node_cate.Attributes.Append(label);
                        node_category.AppendChild(node_cate);
                    }

                    for (int i = 0; i <= iChannelCount; i++)
                    {
                        XmlAttribute seriesName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriesCount = xmldoc.CreateAttribute("total");
                        XmlAttribute id = xmldoc.CreateAttribute("id");
                        id.Value = this.XmlEncode(rows_summary[i]["channel"].ToString());
                        seriesCount.Value = rows_summary[i]["count"].ToString(); 
                        seriesName.Value = this.XmlEncode(rows_summary[i]["name"].ToString());
                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(seriesName);
                        node_dataset.Attributes.Append(seriesCount);
                        node_dataset.Attributes.Append(id);

                        for (int j = 0; j <= hours; j++)
                        {
                            // Matches the bucket by channel and by startTime compared as
                            // "yyyy-MM-dd HH:mm" text, offset j hours from st. With st at 08:00
                            // and j = 2, it looks for the 10:00 bucket. The channel text is placed
                            // between single quotes in the filter expression.
                            DataRow[] rows = dt.Select("flag=1 and channel='" + rows_summary[i]["channel"].ToString() + "' and startTime='" + st.AddHours(j).ToString("yyyy-MM-dd HH:mm") + "'");
                            XmlNode node_set = xmldoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute value = xmldoc.CreateAttribute("value");

                            // A bucket with no row counts as 0, so every dataset has exactly one
                            // set per category, in category order.
                            if (rows.Length == 0)
                            {
                                value.Value = "0";
                            }
                            else
                            {
                                // When several rows match, only the first one's count is used.
                                value.Value = rows[0]["count"].ToString();
                            }
                            node_set.Attributes.Append(value);
                            node_dataset.AppendChild(node_set);
                        }
                        cdele.AppendChild(node_dataset);
                    }
                }
                else if (viewtype == "1")
                {
                    // Always eight labels: 0, 3, 6 and so on up to 21. They are fixed hour
                    // numbers, while the lookups below are offsets from st, so labels and values
                    // match clock hours only when st is at 00:00.
                    for (int i = 0; i <= 21; i += 3)
                    {
                        XmlNode node_cate = xmldoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute label = xmldoc.CreateAttribute("label");
                        label.Value = i.ToString();
                        node_cate.Attributes.Append(label);
                        node_category.AppendChild(node_cate);
                    }

                    for (int i = 0; i <= iChannelCount; i++)
                    {
                        XmlAttribute seriesName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriesCount = xmldoc.CreateAttribute("total");
                        XmlAttribute id = xmldoc.CreateAttribute("id");
                        id.Value = this.XmlEncode(rows_summary[i]["channel"].ToString()); 
                        seriesCount.Value = rows_summary[i]["count"].ToString();
                        seriesName.Value = this.XmlEncode(rows_summary[i]["name"].ToString());

                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(seriesName);
                        node_dataset.Attributes.Append(seriesCount);
                        node_dataset.Attributes.Append(id);

                        // Uses the same eight offsets as the labels, so each dataset gets exactly
                        // eight sets, whatever the date range.
                        for (int j = 0; j <= 21; j += 3)
                        {
                            DataRow[] rows = dt.Select("flag=1 and channel='" + rows_summary[i]["channel"].ToString() + "' and startTime='" + st.AddHours(j).ToString("yyyy-MM-dd HH:mm") + "'");
                            XmlNode node_set = xmldoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute value = xmldoc.CreateAttribute("value");
                            if (rows.Length == 0)
                            {
                                value.Value = "0";
                            }
                            else
                            {
                                value.Value = rows[0]["count"].ToString();
                            }
                            node_set.Attributes.Append(value);
                            node_dataset.AppendChild(node_set);
                        }
                        cdele.AppendChild(node_dataset);
                    }
                }

                // One category per day from st while st plus that many days is not after et. For
                // example, st at 00:00 and et two days later at 14:30 give three days, each
                // labelled in yyyy-MM-dd.
                if (viewtype == "2")
                {
                    int day = 0;
                    while ((st.AddDays(day)) <= et)
                    {
                        XmlNode node_cate = xmldoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute label = xmldoc.CreateAttribute("label");
                        label.Value = st.AddDays(day).ToString("yyyy-MM-dd");
                        node_cate.Attributes.Append(label);
                        node_category.AppendChild(node_cate);
                        ++day;
                    }

                    for (int i = 0; i <= iChannelCount; i++)
                    {
                        XmlAttribute seriesName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriesCount = xmldoc.CreateAttribute("total");
                        XmlAttribute id = xmldoc.CreateAttribute("id");
                        id.Value = this.XmlEncode(rows_summary[i]["channel"].ToString());  
                        seriesCount.Value = rows_summary[i]["count"].ToString();
                        seriesName.Value = this.XmlEncode(rows_summary[i]["name"].ToString());
                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(seriesName);
                        node_dataset.Attributes.Append(seriesCount);
                        node_dataset.Attributes.Append(id);

                        day = 0;
                        while ((st.AddDays(day)) <= et)
                        {
                            // Day buckets are matched on startTime formatted with
                            // GetSQLDateFormat, not on the yyyy-MM-dd label text, so the label and
                            // the lookup key can differ in format.
                            DataRow[] rows = dt.Select("flag=1 and channel='" + rows_summary[i]["channel"].ToString() + "' and startTime='" + st.AddDays(day).ToString(this.GetSQLDateFormat()) + "'");
                            XmlNode node_set = xmldoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute value = xmldoc.CreateAttribute("value");
                            if (rows.Length == 0)
                            {
                                value.Value = "0";
                            }
                            else
                            {
                                value.Value = rows[0]["count"].ToString();
                            }
                            node_set.Attributes.Append(value);
                            node_dataset.AppendChild(node_set);
                            ++day;
                        }
                        cdele.AppendChild(node_dataset);
                    }
                }

                if (viewtype == "3")
                {
                    // DayOfWeek counts Sunday as 0, so AddDays(1 - dow) moves to that week's
                    // Monday. A Wednesday (3) goes back 2 days, while a Sunday (0) moves forward 1
                    // day to the following Monday.
                    int m_f_day = (int)st.DayOfWeek;
                    DateTime st_week = st.AddDays(1 - m_f_day);
                    int m_t_day = (int)et.DayOfWeek;
                    DateTime et_week = et.AddDays(1 - m_t_day);
                    int week = 0;
                    // Loops over Mondays from st_week up to and including et_week. For example, a
                    // Wednesday st and an et nine days later (a Friday) give Mondays at st-2 and
                    // st+5, so there are two weeks.
                    while ((st_week.AddDays(week * 7)) <= et_week)
                    {
                        XmlNode node_cate = xmldoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute label = xmldoc.CreateAttribute("label");
                        // The first week is labelled with st itself when its Monday falls on or
                        // before st. Later weeks are labelled with the day before their Monday; in
                        // the example above the second label is st+4.
                        if (st_week.AddDays(week * 7) <= st)
                        {
                            label.Value = st.ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            label.Value = st_week.AddDays(week * 7 - 1).ToString("yyyy-MM-dd");
                        }
                        node_cate.Attributes.Append(label);
                        node_category.AppendChild(node_cate);
                        ++week;
                    }

                    for (int i = 0; i <= iChannelCount; i++)
                    {
                        XmlAttribute seriesName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriesCount = xmldoc.CreateAttribute("total");
                        XmlAttribute id = xmldoc.CreateAttribute("id");
                        id.Value = this.XmlEncode(rows_summary[i]["channel"].ToString());  
                        seriesCount.Value = rows_summary[i]["count"].ToString();
                        seriesName.Value = this.XmlEncode(rows_summary[i]["name"].ToString());
                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(seriesName);
                        node_dataset.Attributes.Append(seriesCount);
                        node_dataset.Attributes.Append(id);

                        week = 0;
                        while ((st_week.AddDays(week * 7)) <= et_week)
                        {
                            // Week buckets are matched on the Monday date formatted with
                            // GetSQLDateFormat, while the labels use the dates chosen above.
                            DataRow[] rows = dt.Select("flag=1 and channel='" + rows_summary[i]["channel"].ToString() + "' and startTime='" + st_week.AddDays(week * 7).ToString(this.GetSQLDateFormat()) + "'");
                            XmlNode node_set = xmldoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute value = xmldoc.CreateAttribute("value");
                            if (rows.Length == 0)
                            {
                                value.Value = "0";
                            }
                            else
                            {
                                value.Value = rows[0]["count"].ToString();
                            }
                            node_set.Attributes.Append(value);
                            node_dataset.AppendChild(node_set);
                            ++week;
                        }
                        cdele.AppendChild(node_dataset);
                    }
                }

                if (viewtype == "4")
                {
                    int month = 0;
                    // Formatting as yyyy-MM-01 and parsing the text back gives midnight on the
                    // first day of st's month. The time of day is dropped, and a culture that
                    // cannot parse this text makes the call throw.
                    DateTime st_month = System.Convert.ToDateTime(st.ToString("yyyy-MM-01"));
                    while ((st_month.AddMonths(month)) <= et)
                    {
                        // This holds only for month 0, since later month starts fall after st. The
                        // first bucket is therefore labelled with st and the rest with the first
                        // of their month. For example, st on the 15th and et two months later on
                        // the 10th give three categories.
                        if (st_month.AddMonths(month) <= st)
                        {
                            XmlNode node_cate = xmldoc.CreateNode(XmlNodeType.Element, "category", "");
                            XmlAttribute label = xmldoc.CreateAttribute("label");
                            label.Value = st.ToString("yyyy-MM-dd");
                            node_cate.Attributes.Append(label);
                            node_category.AppendChild(node_cate);
                        }
                        else
                        {
                            XmlNode node_cate = xmldoc.CreateNode(XmlNodeType.Element, "category", "");
                            XmlAttribute label = xmldoc.CreateAttribute("label");
                            label.Value = st_month.AddMonths(month).ToString("yyyy-MM-01");
                            node_cate.Attributes.Append(label);
                            node_category.AppendChild(node_cate);
                        }
                        ++month;
                    }

                    for (int i = 0; i <= iChannelCount; i++)
                    {
                        XmlAttribute seriesName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriesCount = xmldoc.CreateAttribute("total");
                        XmlAttribute id = xmldoc.CreateAttribute("id");
                        id.Value = this.XmlEncode(rows_summary[i]["channel"].ToString());   
                        seriesCount.Value = rows_summary[i]["count"].ToString();
                        seriesName.Value = this.XmlEncode(rows_summary[i]["name"].ToString());
                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(seriesName);
                        node_dataset.Attributes.Append(seriesCount);
                        node_dataset.Attributes.Append(id);

                        month = 0;
                        while ((st_month.AddMonths(month)) <= et)
                        {
                            // Month buckets are looked up by the first-of-month text in
                            // yyyy-MM-01, with no time part.
                            DataRow[] rows = dt.Select("flag=1 and channel='" + rows_summary[i]["channel"].ToString() + "' and startTime='" + st_month.AddMonths(month).ToString("yyyy-MM-01") + "'");
                            XmlNode node_set = xmldoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute value = xmldoc.CreateAttribute("value");
                            if (rows.Length == 0)
                            {
                                value.Value = "0";
                            }
                            else
                            {
                                value.Value = rows[0]["count"].ToString();
                            }
                            node_set.Attributes.Append(value);
                            node_dataset.AppendChild(node_set);
                            ++month;
                        }
                        cdele.AppendChild(node_dataset);
                    }
                }

                // Attaching root now makes the echoed inputs and the chart part of the document
                // that InnerXml returns.
                xmldoc.AppendChild(root);
                return xmldoc.InnerXml;
            }
            catch (System.Exception e) { return e.Message.ToString(); }
        }
        /// <summary>
        /// 显示DLP数据泄露Top用户数（按模板分组）
        /// </summary>
        public string TopViolatorsByTemplate(WFDayRange DayRange, System.DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            System.DateTime oCurrentDt = CurrentTime.ToLocalTime();
            try
            {
                WFCMScope oWFCMScope = new WFCMScope();
                string strRFKey = oWFCMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                string strUserSelection = ((int)iUserSelection).ToString("d");
                string strGuiId = CmUser.UserGuid.ToString();
                string strReferenceKey = strRFKey;
                string strflag = ((int)iUserSelection).ToString("d");
                try
                {
                    string module = this.getRequestValue(Request, "module");
                    string WID = this.getRequestValue(Request, "WID");
                    string G = this.getRequestValue(Request, "G");
                    string SORTDIRECTION = this.getRequestValue(Request, "SORTDIRECTION");
                    string SORTFIELD = this.getRequestValue(Request, "SORTFIELD");
                    string D = this.getRequestValue(Request, "D");
                    string V = this.getRequestValue(Request, "V");
                    string T = this.getRequestValue(Request, "T");
                    string viewtype = this.getRequestValue(Request, "viewtype");
                    string startdate = this.getRequestValue(Request, "startdate");
                    string enddate = this.getRequestValue(Request, "enddate");
                    string lable = this.getRequestValue(Request, "lable");
                    string total = this.getRequestValue(Request, "total");
                    string topcount = this.getRequestValue(Request, "topcount");
                    string displayasothers = this.getRequestValue(Request, "displayasothers");
                    string datapointdaterange = this.getRequestValue(Request, "datapointdaterange");
                    // F is read into filtercategory and later converted to Int. A null value
                    // becomes 0, and non-numeric text throws FormatException, which is returned as
                    // the message.
                    string filtercategory = this.getRequestValue(Request, "F");
                    WFXML oWFXML = new WFXML();
                    XmlDocument xmldoc = oWFXML.CreateXMLDoc();
                    XmlNode root = oWFXML.CreateXMLNode(ref xmldoc, "DLP");
                    AddGMTNode(ref xmldoc, ref root, CurrentTime, System.DateTime.Now);

                    XmlElement rfele = xmldoc.CreateElement("RFKEY");
                    rfele.InnerText = strRFKey;
                    root.AppendChild(rfele);
                    DateTime st = System.Convert.ToDateTime(startdate);
                    DateTime et = System.Convert.ToDateTime(enddate);
                    // The end date is capped at the current local time, as in the other reports.
                    et = et > oCurrentDt ? oCurrentDt : et;
                    // The violator list always asks for the top 10.
                    topcount = "10";
                    XmlElement sumele = xmldoc.CreateElement("summarys");
                    XmlAttribute totalcnt = xmldoc.CreateAttribute("total");
                    // The summary total is fixed at "0" here. No total row is read from the query
                    // result.
                    totalcnt.Value = "0";
                    XmlNode node_summary = xmldoc.CreateNode(XmlNodeType.Element, "summary", "");
                    node_summary.Attributes.Append(totalcnt);
                    sumele.AppendChild(node_summary);
                    root.AppendChild(sumele);
                    // chart data
                    XmlElement cdele = xmldoc.CreateElement("chart");
                    // The categories element stays empty in this report, and only datasets are
                    // added.
                    XmlNode node_category = xmldoc.CreateNode(XmlNodeType.Element, "categories", "");
                    cdele.AppendChild(node_category);
                    root.AppendChild(cdele);
                    SqlCommand sqlcmd = new SqlCommand();
                    // The positional parameters map in order: start, end, top count, filter
                    // category, template label, user GUID, reference key and user selection.
                    sqlcmd.CommandText = "select * from fn_DLP_TopViolatorByTemplate(@1,@2,@3,@4,@5,@6,@7,@8)";
                    // Each date is formatted with GetSQLDateFormat and parsed back, so any part of
                    // the value that the format leaves out is also missing from the parameter.
                    sqlcmd.Parameters.Add("@1", SqlDbType.DateTime).Value = DateTime.Parse(st.ToString(this.GetSQLDateFormat()));
                    sqlcmd.Parameters.Add("@2", SqlDbType.DateTime).Value = DateTime.Parse(et.ToString(this.GetSQLDateFormat()));
                    sqlcmd.Parameters.Add("@3", SqlDbType.Int).Value = System.Convert.ToInt32(topcount);
                    sqlcmd.Parameters.Add("@4", SqlDbType.Int).Value = System.Convert.ToInt32(filtercategory);
                    sqlcmd.Parameters.Add("@5", SqlDbType.NVarChar).Value = lable;
                    sqlcmd.Parameters.Add("@6", SqlDbType.Char).Value = strGuiId;
                    sqlcmd.Parameters.Add("@7", SqlDbType.VarChar).Value = strReferenceKey;
                    // strflag is the decimal text of iUserSelection, so converting it back gives
                    // the same integer as the enum value.
                    sqlcmd.Parameters.Add("@8", SqlDbType.Int).Value = System.Convert.ToInt32(strflag);
                    DataTable dt = WFUtility.GetDBResult(sqlcmd);
                    // Every result row becomes one dataset, in result order. It has seriesName
                    // from typename and total from count, and no ID attribute.
                    for (int iID = 0; iID <= dt.Rows.Count - 1; iID++)
                    {
                        XmlAttribute serierName = xmldoc.CreateAttribute("seriesName");
                        XmlAttribute seriercount = xmldoc.CreateAttribute("total");
                        seriercount.Value = dt.Rows[iID]["count"].ToString();
                        serierName.Value = this.XmlEncode(dt.Rows[iID]["typename"].ToString()); 
                        XmlNode node_dataset = xmldoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        node_dataset.Attributes.Append(serierName);
                        node_dataset.Attributes.Append(seriercount);
                        cdele.AppendChild(node_dataset);
                    }

                    // Attaching root makes the summary and chart part of the document before
                    // InnerXml serialises it.
                    xmldoc.AppendChild(root);
                    return xmldoc.InnerXml;
                }
                catch (System.Exception e) { return e.Message.ToString(); }
            }
            catch (System.Exception e) { return e.Message.ToString(); }
        }
    }
}
