/*
 * Builds XML chart payloads for three channel reports. Each method reads report options from the
 * HTTP request and clamps the end of the date range to the current local time. It then runs a
 * table-valued database function through WFUtility.GetDBResult and turns the rows into a "DLP"
 * document holding a GMT node, the RFKEY scope key and a "chart" element of datasets.
 * TemplateMatchByChannel also echoes request options into the document and fills per-period "set"
 * values for five time views. Failures caught inside a method come back as the exception message
 * string in place of the XML, so callers receive either markup or plain text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WFUtility;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {

        #region Report

        #region TopTemplateByChannel

        /// <summary>
        /// Returns a pie-style payload: one summary total from the first flag=0 row, one dataset
        /// per flag=1 row and an empty categories element. DayRange is not read; the range comes
        /// from the request's startdate and enddate.
        /// </summary>
        public string TopTemplateByChannel(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            // Serves only as the upper bound for the end date; ToLocalTime treats an
            // Unspecified-kind value as UTC and leaves a Local-kind value unchanged.
            DateTime CurrentDateTime = CurrentTime.ToLocalTime();

            // The outer try catches failures while building the scope key, for example a null
            // CmUser or strWID, and returns their message just as the inner catch does.
            try
            {

                WFCMScope objRC = new WFCMScope();
                // The same reference key is sent to the query as @7 and written to the RFKEY
                // element, so the two always agree.
                string strScopeKey = objRC.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                string strRequestInfo = ((int)(WFTMCMScope.TreeSelection)iUserSelection).ToString("d");

                string pUserGuid = CmUser.UserGuid.ToString();
                string pReferenceKey = strScopeKey;
                // The selection enum goes to the query as its integer value, formatted here and
                // parsed back to int for @8.
                string pUserSelection = ((int)iUserSelection).ToString("d");



                try
                {
                    // Of these options, startdate, enddate and lable reach the query; topcount and
                    // displayasothers are replaced with fixed values further down.
                    string module = getRequestValue(Request, "module");
                    string wid = getRequestValue(Request, "WID");
                    string group = getRequestValue(Request, "G");
                    string sortDirection = getRequestValue(Request, "SORTDIRECTION");
                    string sortField = getRequestValue(Request, "SORTFIELD");
                    string direction = getRequestValue(Request, "D");
                    string violationType = getRequestValue(Request, "V");
                    string filterType = getRequestValue(Request, "F");
                    string timeType = getRequestValue(Request, "T");
                    string viewType = getRequestValue(Request, "viewtype");
                    string startDate = getRequestValue(Request, "startdate");
                    string endDate = getRequestValue(Request, "enddate");
                    string lable = getRequestValue(Request, "lable");
                    string total = getRequestValue(Request, "total");
                    string topcount = getRequestValue(Request, "topcount");
                    string displayAsOthers = getRequestValue(Request, "displayasothers");
                    string dataPointDateRange = getRequestValue(Request, "datapointdaterange");


                    WFXML objXMLUtility = new WFXML();
                    XmlDocument objXMLDoc = objXMLUtility.CreateXMLDoc();
                    XmlNode objXMLRoot = objXMLUtility.CreateXMLNode(ref objXMLDoc, "DLP");

                    // Added before RFKEY, so it precedes it under the root; it receives the
                    // caller's time unconverted together with the server's local clock.
                    this.AddGMTNode(ref objXMLDoc, ref objXMLRoot, CurrentTime, System.DateTime.Now);

                    XmlElement objKeyElement = objXMLDoc.CreateElement("RFKEY");
                    objKeyElement.InnerText = strScopeKey;
                    objXMLRoot.AppendChild(objKeyElement);


                    // Convert.ToDateTime parses with the current culture; a malformed value throws
                    // FormatException, which the inner catch returns as text.
                    DateTime pStartDate = Convert.ToDateTime(startDate);

                    DateTime pEndDate = Convert.ToDateTime(endDate);


                    // Caps the range at the current local time so the query never asks past now;
                    // for example, an end of 23:59 when it is now 14:30 becomes 14:30 today.
                    pEndDate = pEndDate > CurrentDateTime ? CurrentDateTime : pEndDate;
                    // These fixed values override whatever the request sent, so this pie always
                    // queries with a top count of 5 and displayasothers of 1.
                    topcount = "5";
                    displayAsOthers = "1";

                    DataTable table;
                    // The parameters are bound by name, so the names added below must match @1 to
                    // @8 in this text; the order of the Add calls does not matter.
                    SqlCommand cmd = new SqlCommand("select * from fn_DLP_TopTemplateByChannelPie(@1,@2,@3,@4,@5,@6,@7,@8)");
                    // Each date round-trips through GetSQLDateFormat text and back to DateTime, so
                    // the parameter keeps only the parts of the value that format writes out.
                    cmd.Parameters.Add("@1", SqlDbType.DateTime).Value = DateTime.Parse(pStartDate.ToString(this.GetSQLDateFormat()));
                    cmd.Parameters.Add("@2", SqlDbType.DateTime).Value = DateTime.Parse(pEndDate.ToString(this.GetSQLDateFormat()));
                    cmd.Parameters.Add("@3", SqlDbType.Int).Value = Convert.ToInt32(topcount);
                    // lable must parse as an int; a missing or non-numeric value throws
                    // FormatException and the caller receives that message instead of XML.
                    cmd.Parameters.Add("@4", SqlDbType.Int).Value = Convert.ToInt32(lable);
                    cmd.Parameters.Add("@5", SqlDbType.Int).Value = Convert.ToInt32(displayAsOthers);
                    cmd.Parameters.Add("@6", SqlDbType.Char).Value = pUserGuid;
                    cmd.Parameters.Add("@7", SqlDbType.VarChar).Value = pReferenceKey;
                    cmd.Parameters.Add("@8", SqlDbType.Int).Value = Convert.ToInt32(pUserSelection);

                    // The code reads two kinds of rows from this table, told apart by the flag
                    // column: flag=0 supplies the summary count and flag=1 supplies one series per
                    // template.
                    table = this.WFUtility.GetDBResult(cmd);



                    //summaries
                    DataRow[] dataRows = table.Select("flag=0");

                    #region summaries

                    XmlElement objEleSum = objXMLDoc.CreateElement("summarys");
                    XmlAttribute objAttrSum = objXMLDoc.CreateAttribute("total");
                    // Only the first flag=0 row is read; if the function returns none, indexing
                    // [0] throws IndexOutOfRangeException and the message is returned instead of
                    // XML.
                    objAttrSum.Value = dataRows[0]["count"].ToString();

                    XmlNode sumNode = objXMLDoc.CreateNode(XmlNodeType.Element, "summary", "");
                    sumNode.Attributes.Append(objAttrSum);
                    objEleSum.AppendChild(sumNode);
                    objXMLRoot.AppendChild(objEleSum);
                    #endregion

                    #region chart

                    // Categories stay empty in this report; each pie dataset carries only a name
                    // and a total.
                    XmlElement objCDelement = objXMLDoc.CreateElement("chart");

                    XmlNode objCategories = objXMLDoc.CreateNode(XmlNodeType.Element, "categories", "");
                    objCDelement.AppendChild(objCategories);


                    objXMLRoot.AppendChild(objCDelement);

                    DataRow[] tDataRows = table.Select("flag=1");
                    for (int i = 0; i <= tDataRows.Length - 1; i++)
                    {
                        XmlAttribute seriesNameAttr = objXMLDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLDoc.CreateAttribute("total");
                        totalAttr.Value = tDataRows[i]["count"].ToString();
                        // Template names pass through XmlEncode before being stored as the
                        // seriesName attribute value.
                        seriesNameAttr.Value = this.XmlEncode(tDataRows[i]["template"].ToString());

                        XmlNode datasetDelement = objXMLDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        datasetDelement.Attributes.Append(seriesNameAttr);
                        datasetDelement.Attributes.Append(totalAttr);
                        objCDelement.AppendChild(datasetDelement);
                    }
                    
                    #endregion

                    objXMLDoc.AppendChild(objXMLRoot);
                    // InnerXml serializes the whole document, without indentation, as the returned
                    // string.
                    return objXMLDoc.InnerXml;
                }
                catch (Exception ex)
                {
                    // Parsing, query and row-reading failures all end here; the message text
                    // replaces the XML, so callers have to tell the two apart.
                    return ex.Message.ToString();
                }

            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }

        }

        #endregion

        #region TemplateMatchByChannel

        /// <summary>
        /// Returns a bar-style payload with one category per time bucket and one dataset per
        /// template, each dataset holding one set value per bucket. viewtype chooses the bucket: 0
        /// hours of the range, 1 fixed three-hour slots, 2 days, 3 weeks, 4 months.
        /// </summary>
        public string TemplateMatchByChannel(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            DateTime CurrentDateTime = CurrentTime.ToLocalTime();

            // These lines run outside the try, so an exception here, for example from a null
            // CmUser, propagates to the caller rather than being returned as text as in the other
            // two reports.
            WFCMScope objRC = new WFCMScope();
            string strScopeKey = objRC.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string strRequestInfo = ((int)(WFTMCMScope.TreeSelection)iUserSelection).ToString("d");
            string pUserGuid = CmUser.UserGuid.ToString();
            string pReferenceKey = strScopeKey;
            string pUserSelection = ((int)iUserSelection).ToString("d");
            try
            {
                string module = getRequestValue(Request, "module");
                string wid = getRequestValue(Request, "WID");
                string group = getRequestValue(Request, "G");
                string sortDirection = getRequestValue(Request, "SORTDIRECTION");
                string sortField = getRequestValue(Request, "SORTFIELD");
                string direction = getRequestValue(Request, "D");
                string violationType = getRequestValue(Request, "V");
                string filterType = getRequestValue(Request, "F");
                string timeType = getRequestValue(Request, "T");
                string topcount = getRequestValue(Request, "topcount");
                string displayAsOthers = getRequestValue(Request, "displayasothers");
                string userDateRange = getRequestValue(Request, "userdaterange");
                string startDate = getRequestValue(Request, "startdate");
                string endDate = getRequestValue(Request, "enddate");
                string lable = getRequestValue(Request, "lable");
                string viewType = getRequestValue(Request, "viewtype");
                string dataPointDateRange = getRequestValue(Request, "datapointdaterange");

                // Any value other than "1", including an empty one, is normalized to "0" before it
                // is echoed into the XML.
                if (displayAsOthers != "1")
                {
                    displayAsOthers = "0";
                }

                sortField = "count";


                WFXML objXMLUtility = new WFXML();
                XmlDocument objXMLDoc = objXMLUtility.CreateXMLDoc();
                XmlNode objXMLRoot = objXMLUtility.CreateXMLNode(ref objXMLDoc, "DLP");
                this.AddGMTNode(ref objXMLDoc, ref objXMLRoot, CurrentTime, System.DateTime.Now);

                // G, V, F, T and the options below are copied as InnerText of their own root
                // elements, which escapes any markup characters in the request values.
                XmlElement objVDelement = objXMLDoc.CreateElement("G");
                objVDelement.InnerText = group;
                objXMLRoot.AppendChild(objVDelement);

                XmlElement objVDelement5 = objXMLDoc.CreateElement("V");
                objVDelement5.InnerText = violationType;
                objXMLRoot.AppendChild(objVDelement5);

                XmlElement objVDelemen6 = objXMLDoc.CreateElement("F");
                objVDelemen6.InnerText = filterType;
                objXMLRoot.AppendChild(objVDelemen6);

                XmlElement objVDelement7 = objXMLDoc.CreateElement("T");
                objVDelement7.InnerText = timeType;
                objXMLRoot.AppendChild(objVDelement7);

                XmlElement objKeyElement = objXMLDoc.CreateElement("RFKEY");
                objKeyElement.InnerText = strScopeKey;
                objXMLRoot.AppendChild(objKeyElement);

                // The echoed topcount and displayasothers hold the request's values, while the
                // query further down always uses 5 and 1.
                XmlElement objVDelemen8 = objXMLDoc.CreateElement("topcount");
                objVDelemen8.InnerText = topcount;
                objXMLRoot.AppendChild(objVDelemen8);

                XmlElement objVDelemen9 = objXMLDoc.CreateElement("displayasothers");
                objVDelemen9.InnerText = displayAsOthers;
                objXMLRoot.AppendChild(objVDelemen9);

                XmlElement objVDelemen10 = objXMLDoc.CreateElement("userdaterange");
                objVDelemen10.InnerText = userDateRange;
                objXMLRoot.AppendChild(objVDelemen10);

                XmlElement objVDelemen11 = objXMLDoc.CreateElement("startdate");
                objVDelemen11.InnerText = startDate;
                objXMLRoot.AppendChild(objVDelemen11);

                XmlElement objVDelemen12 = objXMLDoc.CreateElement("enddate");
                objVDelemen12.InnerText = endDate;
                objXMLRoot.AppendChild(objVDelemen12);

                XmlElement objVDelemen13 = objXMLDoc.CreateElement("datapointdaterange");
                objVDelemen13.InnerText = dataPointDateRange;
                objXMLRoot.AppendChild(objVDelemen13);

                XmlElement objVDelemen14 = objXMLDoc.CreateElement("filters");

                // Both dates keep their time of day, and every bucket loop below carries the
                // start's time forward in its labels and lookup keys.
                DateTime pStartDate = Convert.ToDateTime(startDate);

                DateTime pEndDate = Convert.ToDateTime(endDate);


                // Clamped end; it bounds every category loop and every set loop below, so both
                // stop at the current local time.
                pEndDate = pEndDate > CurrentDateTime ? CurrentDateTime : pEndDate;
                topcount = "5";
                displayAsOthers = "1";


                // string.Format with no arguments returns the text unchanged; all values go in as
                // named parameters.
                string szSql = string.Format("select * from fn_DLP_TemplateMatchByBar(@dStart, @dEnd, @viewtype, @topcount, @channellist, @displayasothers, @UserGuid, @ReferenceKey, @UserSelection)");
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = szSql;

                // These DateTime parameters receive formatted strings, which the SqlParameter
                // converts back to a date when the command runs.
                cmd.Parameters.Add("@dStart", SqlDbType.DateTime).Value = pStartDate.ToString(this.GetSQLDateFormat());
                cmd.Parameters.Add("@dEnd", SqlDbType.DateTime).Value = pEndDate.ToString(this.GetSQLDateFormat());
                // viewtype must parse as an int; a missing or non-numeric value throws here and
                // the message is returned instead of XML.
                cmd.Parameters.Add("@viewtype", SqlDbType.Int).Value = int.Parse(viewType);
                cmd.Parameters.Add("@topcount", SqlDbType.Int).Value = int.Parse(topcount);
                cmd.Parameters.Add("@channellist", SqlDbType.Int).Value = int.Parse(lable);
                cmd.Parameters.Add("@displayasothers", SqlDbType.Int).Value = int.Parse(displayAsOthers);
                cmd.Parameters.Add("@UserGuid", SqlDbType.VarChar).Value = pUserGuid;
                cmd.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = pReferenceKey;
                cmd.Parameters.Add("@UserSelection", SqlDbType.Int).Value = int.Parse(pUserSelection);

                // flag=0 rows are the series, one per template with its total; flag=1 rows hold
                // per-bucket counts, which are found by template and startTime.
                DataTable table = this.WFUtility.GetDBResult(cmd);


                DataRow[] dataRows = table.Select("flag=0");
                // max is the last index of the series rows; with no flag=0 rows it is -1 and the
                // dataset loop never runs.
                int max = dataRows.Length - 1;

                //create chart node
                XmlElement objDelement = objXMLDoc.CreateElement("chart");

                //create categories node
                XmlNode objNodeCategories = objXMLDoc.CreateNode(XmlNodeType.Element, "categories", "");
                // The chart node is attached before it is filled; later appends still reach the
                // output because the same node object is modified.
                objDelement.AppendChild(objNodeCategories);

                //add chart to root
                objXMLRoot.AppendChild(objDelement);

                #region Fill in categories
                int startHour, endHour, i;
                XmlNode nodeCategory;
                XmlAttribute nodeCategoryAtrr;

                // Views 0 and 1 get their categories here, and views 2, 3 and 4 each have their
                // own block below; only one block runs because viewType holds a single value.
                if (!(viewType == "0"))
                {
                    if (viewType == "1")
                    {
                        // Always eight labels, 0, 3, 6, 9, 12, 15, 18 and 21, whatever the date
                        // range.
                        for (i = 0; i <= 21; i += 3)
                        {
                            nodeCategory = objXMLDoc.CreateNode(XmlNodeType.Element, "category", "");
                            nodeCategoryAtrr = objXMLDoc.CreateAttribute("label");
                            nodeCategoryAtrr.Value = i.ToString();
                            nodeCategory.Attributes.Append(nodeCategoryAtrr);
                            objNodeCategories.AppendChild(nodeCategory);
                        }
                    }
                }
                else
                {
                    // One label per hour number from the start hour to the end hour inclusive;
                    // 08:15 to 11:40 gives 8, 9, 10 and 11. Only hour numbers are compared, so an
                    // end hour below the start hour, as when the range crosses midnight, yields no
                    // categories.
                    for (int h = pStartDate.Hour; h <= pEndDate.Hour; h++)
                    {
                        nodeCategory = objXMLDoc.CreateNode(XmlNodeType.Element, "category", "");
                        nodeCategoryAtrr = objXMLDoc.CreateAttribute("label");
                        nodeCategoryAtrr.Value = h.ToString();
                        nodeCategory.Attributes.Append(nodeCategoryAtrr);
                        objNodeCategories.AppendChild(nodeCategory);
                    }
                }


                if (viewType == "2")
                {

                    // Steps by whole days from the start time, keeping its time of day; a start at
                    // 10:00 on day one and an end at 09:00 on day three gives labels for days one
                    // and two only.
                    for (DateTime d = pStartDate; d <= pEndDate; d = d.AddDays(1))
                    {
                        nodeCategory = objXMLDoc.CreateNode(XmlNodeType.Element, "category", "");
                        nodeCategoryAtrr = objXMLDoc.CreateAttribute("label");
                        nodeCategoryAtrr.Value = d.ToString("yyyy-MM-dd");
                        nodeCategory.Attributes.Append(nodeCategoryAtrr);
                        objNodeCategories.AppendChild(nodeCategory);
                    }
                }


                //week view
                if (viewType == "3")
                {
                    // DayOfWeek counts Sunday as 0, so AddDays(1 - day) lands on the Monday of the
                    // same week for Monday through Saturday, but on the following Monday for a
                    // Sunday; a Wednesday (3) moves back two days. The time of day is kept.
                    int begain_week = (int)pStartDate.DayOfWeek;
                    DateTime date_sweek = pStartDate.AddDays(1 - begain_week);
                    int end_week = (int)pEndDate.DayOfWeek;
                    DateTime date_eweek = pEndDate.AddDays(1 - end_week);
                    int k = 0;
                    // One category per week whose Monday is not later than the end week's Monday.
                    while (date_sweek.AddDays(k * 7) <= date_eweek)
                    {
                        nodeCategory = objXMLDoc.CreateNode(XmlNodeType.Element, "category", "");
                        nodeCategoryAtrr = objXMLDoc.CreateAttribute("label");
                        // The first week is labelled with the actual start date; each later week
                        // is labelled with the day before its Monday, while the matching set
                        // values below are looked up by the Monday itself.
                        if (date_sweek.AddDays(k * 7) <= pStartDate)
                        {
                            nodeCategoryAtrr.Value = pStartDate.ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            nodeCategoryAtrr.Value = date_sweek.AddDays(k * 7 - 1).ToString("yyyy-MM-dd");
                        }
                        nodeCategory.Attributes.Append(nodeCategoryAtrr);
                        objNodeCategories.AppendChild(nodeCategory);
                        k = k + 1;
                    }
                }

                //month view
                if (viewType == "4")
                {
                    var k = 0;
                    // Formatting as yyyy-MM-01 and parsing back gives midnight on the first day of
                    // the start's month.
                    DateTime month_date_start = Convert.ToDateTime(pStartDate.ToString("yyyy-MM-01"));
                    while (month_date_start.AddMonths(k) <= pEndDate)
                    {
                        // The first month is labelled with the real start date, later months with
                        // their first day; a start on the 15th gives the 15th, then the 1st of
                        // each following month up to the end.
                        if (month_date_start.AddMonths(k) <= pStartDate)
                        {
                            nodeCategory = objXMLDoc.CreateNode(XmlNodeType.Element, "category", "");
                            nodeCategoryAtrr = objXMLDoc.CreateAttribute("label");
                            nodeCategoryAtrr.Value = pStartDate.ToString("yyyy-MM-dd");
                            nodeCategory.Attributes.Append(nodeCategoryAtrr);
                            objNodeCategories.AppendChild(nodeCategory);
                        }
                        else
                        {
                            nodeCategory = objXMLDoc.CreateNode(XmlNodeType.Element, "category", "");
                            nodeCategoryAtrr = objXMLDoc.CreateAttribute("label");
                            nodeCategoryAtrr.Value = month_date_start.AddMonths(k).ToString("yyyy-MM-01");
                            nodeCategory.Attributes.Append(nodeCategoryAtrr);
                            objNodeCategories.AppendChild(nodeCategory);
                        }
                        k = k + 1;
                    }
                }

                #endregion

                #region Fill in each dataset
                // Any numeric viewtype outside 0 to 4 leaves the chart with neither categories nor
                // datasets.
                if (viewType == "0" || viewType == "1" || viewType == "2" || viewType == "3" || viewType == "4")
                {
                    // Each dataset's set loop repeats the matching category loop, so the number of
                    // sets equals the number of categories only while the two loops stay
                    // identical.
                    for (i = 0; i <= max; i++)
                    {
                        XmlNode objDelement2;   //dataset
                        //Set value for header
                        XmlAttribute seriesNameAttr = objXMLDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLDoc.CreateAttribute("total");
                        // The dataset total comes from the template's flag=0 row, not from adding
                        // up its sets.
                        totalAttr.Value = dataRows[i]["count"].ToString();
                        seriesNameAttr.Value = this.XmlEncode(dataRows[i]["template"].ToString());

                        //Create dataset node
                        objDelement2 = objXMLDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        objDelement2.Attributes.Append(seriesNameAttr);
                        objDelement2.Attributes.Append(totalAttr);

                        DataRow[] tmpRows;
                        XmlNode setNode;
                        XmlAttribute valueAttr; //value of each column=total count
                        // Views 0 and 1 form an if/else-if chain and views 2, 3 and 4 use separate
                        // ifs; each builds sets for the same buckets as its category block.
                        if (viewType == "0")
                        {
                            //Hour
                            startHour = pStartDate.Hour;
                            endHour = pEndDate.Hour;

                            #region Fill in dataset
                            // j covers the same hour span as the categories; start hour 8 and end
                            // hour 11 give j = 0 to 3 and four sets.
                            for (int j = 0; j <= endHour - startHour; j++)
                            {
                                // Matches the template, passed through SQLEncode before going
                                // inside the quoted literal, and a startTime equal to start plus j
                                // hours in GetSQLDateFormat text; since the start keeps its
                                // minutes, 08:15 looks up 08:15, 09:15 and so on.
                                tmpRows = table.Select("flag=1 and Template='" + this.SQLEncode(dataRows[i]["template"].ToString()) + "' and startTime='" + pStartDate.AddHours(j).ToString(this.GetSQLDateFormat()) + "'");
                                setNode = objXMLDoc.CreateNode(XmlNodeType.Element, "set", "");
                                valueAttr = objXMLDoc.CreateAttribute("value");
                                // A bucket with no flag=1 row is written as 0 so every dataset has
                                // a value per category; when several rows match, only the first is
                                // used.
                                if (tmpRows.Length == 0)
                                {
                                    valueAttr.Value = "0";
                                }
                                else
                                {
                                    valueAttr.Value = tmpRows[0]["count"].ToString();
                                }
                                setNode.Attributes.Append(valueAttr);
                                objDelement2.AppendChild(setNode);
                            }
                            #endregion
                        }
                        else if (viewType == "1")
                        {
                            //3Hours
                            #region Fill in dataset
                            for (int j = 0; j <= 21; j += 3)
                            {
                                // The slots are offsets from the start time, not from midnight;
                                // with a start at 06:00, the slot labelled 0 is looked up at 06:00
                                // and the one labelled 21 at 03:00 the next day.
                                tmpRows = table.Select("flag=1 and Template='" + this.SQLEncode(dataRows[i]["template"].ToString()) + "' and startTime='" + pStartDate.AddHours(j).ToString(this.GetSQLDateFormat()) + "'");
                                setNode = objXMLDoc.CreateNode(XmlNodeType.Element, "set", "");
                                valueAttr = objXMLDoc.CreateAttribute("value");
                                if (tmpRows.Length == 0)
                                {
                                    valueAttr.Value = "0";
                                }
                                else
                                {
                                    valueAttr.Value = tmpRows[0]["count"].ToString();
                                }
                                setNode.Attributes.Append(valueAttr);
                                objDelement2.AppendChild(setNode);
                            }
                            #endregion
                        }

                        if (viewType == "2")
                        {
                            //day
                            #region Fill dataset
                            int j = 0;
                            for (DateTime d = pStartDate; d <= pEndDate; d = d.AddDays(1))
                            {
                                // pStartDate.AddDays(j) equals the loop's d, so each set lines up
                                // with the day category at the same position.
                                tmpRows = table.Select("flag=1 and template='" + this.SQLEncode(dataRows[i]["template"].ToString()) + "' and startTime='" + pStartDate.AddDays(j).ToString(this.GetSQLDateFormat()) + "'");
                                setNode = objXMLDoc.CreateNode(XmlNodeType.Element, "set", "");
                                valueAttr = objXMLDoc.CreateAttribute("value");
                                if (tmpRows.Length == 0)
                                {
                                    valueAttr.Value = "0";
                                }
                                else
                                {
                                    valueAttr.Value = tmpRows[0]["count"].ToString();
                                }
                                setNode.Attributes.Append(valueAttr);
                                objDelement2.AppendChild(setNode);
                                j = j + 1;
                            }
                            #endregion
                        }

                        //week view
                        if (viewType == "3")
                        {
                            // Same Monday arithmetic as the week category block, so this loop
                            // yields the same number of weeks.
                            int begain_week = (int)pStartDate.DayOfWeek;
                            DateTime date_sweek = pStartDate.AddDays(1 - begain_week);
                            int end_week = (int)pEndDate.DayOfWeek;
                            DateTime date_eweek = pEndDate.AddDays(1 - end_week);
                            int k = 0;
                            while (date_sweek.AddDays(k * 7) <= date_eweek)
                            {
                                // The lookup key is the week's Monday in GetSQLDateFormat text,
                                // not the earlier day shown in the label.
                                tmpRows = table.Select("flag=1 and template='" + this.SQLEncode(dataRows[i]["template"].ToString()) + "' and startTime='" + date_sweek.AddDays(k * 7).ToString(this.GetSQLDateFormat()) + "'");
                                setNode = objXMLDoc.CreateNode(XmlNodeType.Element, "set", "");
                                valueAttr = objXMLDoc.CreateAttribute("value");
                                if (tmpRows.Length == 0)
                                {
                                    valueAttr.Value = "0";
                                }
                                else
                                {
                                    valueAttr.Value = tmpRows[0]["count"].ToString();
                                }
                                setNode.Attributes.Append(valueAttr);
                                objDelement2.AppendChild(setNode);
                                k = k + 1;
                            }
                        }

                        //month view
                        if (viewType == "4")
                        {
                            var k = 0;
                            // Same first-of-month starting point as the month category block.
                            DateTime month_date_start = Convert.ToDateTime(pStartDate.ToString("yyyy-MM-01"));
                            while (month_date_start.AddMonths(k) <= pEndDate)
                            {
                                // Unlike the other views, this startTime key is written as
                                // yyyy-MM-01 rather than in GetSQLDateFormat; Convert.ToDateTime
                                // on a DateTime returns it unchanged.
                                tmpRows = table.Select("flag=1 and template='" + this.SQLEncode(dataRows[i]["template"].ToString()) + "' and startTime='" + Convert.ToDateTime(month_date_start).AddMonths(k).ToString("yyyy-MM-01") + "'");
                                setNode = objXMLDoc.CreateNode(XmlNodeType.Element, "set", "");
                                valueAttr = objXMLDoc.CreateAttribute("value");
                                if (tmpRows.Length == 0)
                                {
                                    valueAttr.Value = "0";
                                }
                                else
                                {
                                    valueAttr.Value = tmpRows[0]["count"].ToString();
                                }
                                setNode.Attributes.Append(valueAttr);
                                objDelement2.AppendChild(setNode);
                                k = k + 1;
                            }
                        }

                        //add dataset to chart node
                        objDelement.AppendChild(objDelement2);
                    }
                }
                #endregion

                objXMLDoc.AppendChild(objXMLRoot);

                return objXMLDoc.InnerXml;
            }
            catch (Exception ex)
            {
                // Failures after the scope key is built, such as parse, query or lookup errors,
                // are returned as their message text instead of XML.
                return ex.Message.ToString();
            }
        }

        #endregion

        #region TopViolatorsByChannel

        /// <summary>
        /// Returns a payload with one dataset per returned row, named by the typename column and
        /// totalled by count; the summary total is always "0" and categories stay empty.
        /// </summary>
        public string TopViolatorsByChannel(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFTMCMScope.TreeSelection iUserSelection)
        {
            DateTime CurrentDateTime = CurrentTime.ToLocalTime();

            try
            {

                // Built inside the outer try, so a failure here is returned as text rather than
                // thrown.
                WFCMScope objRC = new WFCMScope();
                string strScopeKey = objRC.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                string strRequestInfo = ((int)(WFTMCMScope.TreeSelection)iUserSelection).ToString("d");

                string pUserGuid = CmUser.UserGuid.ToString();
                string pReferenceKey = strScopeKey;
                string pUserSelection = ((int)iUserSelection).ToString("d");



                try
                {
                    string module = getRequestValue(Request, "module");
                    string wid = getRequestValue(Request, "WID");
                    string group = getRequestValue(Request, "G");
                    string sortDirection = getRequestValue(Request, "SORTDIRECTION");
                    string sortField = getRequestValue(Request, "SORTFIELD");
                    string direction = getRequestValue(Request, "D");
                    string violationType = getRequestValue(Request, "V");
                    string timeType = getRequestValue(Request, "T");
                    string viewType = getRequestValue(Request, "viewtype");
                    string startDate = getRequestValue(Request, "startdate");
                    string endDate = getRequestValue(Request, "enddate");
                    string lable = getRequestValue(Request, "lable");
                    string total = getRequestValue(Request, "total");
                    string topcount = getRequestValue(Request, "topcount");
                    string displayAsOthers = getRequestValue(Request, "displayasothers");
                    string dataPointDateRange = getRequestValue(Request, "datapointdaterange");
                    string filterType = getRequestValue(Request, "F");

                    WFXML objXMLUtility = new WFXML();
                    XmlDocument objXMLDoc = objXMLUtility.CreateXMLDoc();
                    XmlNode objXMLRoot = objXMLUtility.CreateXMLNode(ref objXMLDoc, "DLP");

                    this.AddGMTNode(ref objXMLDoc, ref objXMLRoot, CurrentTime, System.DateTime.Now);

                    XmlElement objKeyElement = objXMLDoc.CreateElement("RFKEY");
                    objKeyElement.InnerText = strScopeKey;
                    objXMLRoot.AppendChild(objKeyElement);


                    // Parsed with the current culture; a malformed value throws and is returned as
                    // its message.
                    DateTime pStartDate = Convert.ToDateTime(startDate);

                    DateTime pEndDate = Convert.ToDateTime(endDate);


                    // Same cap as the other reports: an end later than the current local time
                    // becomes now.
                    pEndDate = pEndDate > CurrentDateTime ? CurrentDateTime : pEndDate;

                    #region summaries

                    XmlElement objEleSum = objXMLDoc.CreateElement("summarys");
                    XmlAttribute objAttrSum = objXMLDoc.CreateAttribute("total");
                    // The summary total is the constant "0", not a value from the query.
                    objAttrSum.Value = "0";

                    XmlNode sumNode = objXMLDoc.CreateNode(XmlNodeType.Element, "summary", "");
                    sumNode.Attributes.Append(objAttrSum);
                    objEleSum.AppendChild(sumNode);
                    objXMLRoot.AppendChild(objEleSum);
                    #endregion

                    #region chart

                    XmlElement objCDelement = objXMLDoc.CreateElement("chart");

                    XmlNode objCategories = objXMLDoc.CreateNode(XmlNodeType.Element, "categories", "");
                    objCDelement.AppendChild(objCategories);


                    objXMLRoot.AppendChild(objCDelement);
                    #endregion

                    // Fixed at 10 whatever the request sent.
                    topcount = "10";


                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandText = "select * from fn_DLP_TopViolatorByChannel(@StartTime,@EndTime,@TopX,@TypeX,@Channel,@UserGuid,@ReferenceKey,@UserSelection);";
                    // The DateTime values are passed directly, without the GetSQLDateFormat round
                    // trip used by the other two reports.
                    cmd.Parameters.Add("@StartTime", SqlDbType.DateTime).Value = pStartDate;
                    cmd.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = pEndDate;
                    cmd.Parameters.Add("@TopX", SqlDbType.Int).Value = Convert.ToInt32(topcount);
                    // F supplies @TypeX and lable supplies @Channel; both must parse as ints or a
                    // FormatException is returned as the message.
                    cmd.Parameters.Add("@TypeX", SqlDbType.Int).Value = Convert.ToInt32(filterType);
                    cmd.Parameters.Add("@Channel", SqlDbType.Int).Value = Convert.ToInt32(lable);
                    cmd.Parameters.Add("@UserGuid", SqlDbType.Char).Value = pUserGuid;
                    cmd.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = pReferenceKey;
                    cmd.Parameters.Add("@UserSelection", SqlDbType.Int).Value = Convert.ToInt32(pUserSelection);


                    DataTable table = this.WFUtility.GetDBResult(cmd);

                    // Every returned row becomes a dataset, with no flag filtering; an empty
                    // result gives a chart with no datasets.
                    for (int i = 0; i <= table.Rows.Count - 1; i++)
                    {
                        XmlAttribute seriesNameAttr = objXMLDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLDoc.CreateAttribute("total");
                        totalAttr.Value = table.Rows[i]["count"].ToString();
                        seriesNameAttr.Value = this.XmlEncode(table.Rows[i]["typename"].ToString());

                        XmlNode datasetDelement = objXMLDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        datasetDelement.Attributes.Append(seriesNameAttr);
                        datasetDelement.Attributes.Append(totalAttr);
                        objCDelement.AppendChild(datasetDelement);
                    }


                    objXMLDoc.AppendChild(objXMLRoot);
                    return objXMLDoc.InnerXml;
                }
                catch (Exception ex)
                {
                    return ex.Message.ToString();
                }

            }
            catch (Exception ex)
            {
                // Catches failures from building the scope key, such as a null CmUser, and returns
                // their message like the inner catch.
                return ex.Message.ToString();
            }

        }

        #endregion
        #endregion
    }
}
