/*
 * Builds chart-ready XML reports of template match counts from a database table-valued function,
 * driven by query-string values read from an HTTP request. TemplateMatch ranks templates over a
 * chosen time window and, for each template, emits one series of counts per 3-hour block, day,
 * week or month. TemplateMatchByTemplate does the same for a single template named in the request.
 * Both work the same way: they resolve a start and end time, bind them with user scope values to a
 * parameterized command, and fetch a DataTable through WFUtility.GetDBResult. They then split that
 * table into flag=0 summary rows and flag=1 per-slot rows, filling missing slots with zero. Each
 * returns the XML text, or an exception message when any step throws.
 */
namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    using AlmeZo.CALLEDOR.Utilities.CMScope;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
    using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
    using AlmeZo.CALLEDOR.Utilities.WFUtility;
    using System;
    using System.Xml;
    using System.Data.SqlClient;
    using System.Data;
    using System.Web;
    using System.Web.Security;
    using System.Globalization;
    
    public partial class WFReporting
    {
        #region Template Matching
        /// <summary>
        /// Returns the top-template report as XML under a DLP root. It first echoes the request
        /// options, then lists the filter templates, then builds a chart whose categories and
        /// datasets follow one slot sequence, so each dataset's nth set lines up with the nth
        /// category.
        /// </summary>
        public string TemplateMatch(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFCommader.WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Local time anchors both the preset ranges and the end-time cap below; CurrentTime
            // itself is passed to AddGMTNode unconverted.
            DateTime fixedtime = CurrentTime.ToLocalTime();
            WFCMScope common = new WFCMScope();
            // The reference key built from the workflow id and user name is bound to the query
            // together with UserGuid and the selection number.
            string ReferenceKey = common.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string SelectType = iUserSelection.ToString("d");
            string UserGuid = CmUser.UserGuid.ToString();

            string referencekey = ReferenceKey;
            string UserSelection = iUserSelection.ToString("d");

            try
            {
                // Options are read from the request by key. G, V, F, T and the last six are echoed
                // into the XML, with enddate carrying its time suffix. D and the sort keys only
                // shape the query.
                string queryValue = getRequestValue(Request, "module");
                string WorkflowID = getRequestValue(Request, "WID");
                string groupby = getRequestValue(Request, "G");
                string sortdirection = getRequestValue(Request, "SORTDIRECTION");
                string sortfield = getRequestValue(Request, "SORTFIELD");
                string dtype = getRequestValue(Request, "D");
                string viewtype = getRequestValue(Request, "V");
                string startdate = getRequestValue(Request, "F");
                string enddate = getRequestValue(Request, "T");
                string topcount = getRequestValue(Request, "topcount");
                string displayasothers = getRequestValue(Request, "displayasothers");
                string userdaterange = getRequestValue(Request, "userdaterange");
                string sstartdate = getRequestValue(Request, "startdate");
                // Appending the last second of the day makes a user-given end date inclusive: a
                // range ending on day D covers D up to 23:59:59, in the MM/dd/yyyy HH:mm:ss form
                // parsed below.
                string senddate = getRequestValue(Request, "enddate") + " 23:59:59";
                string datapointdaterange = getRequestValue(Request, "datapointdaterange");
                string datatype = "";
                // Anything but the exact string "1", including an empty value, is normalized to
                // "0", so the later Convert.ToInt32 for @DisplayOther gets a number.
                if (displayasothers != "1")
                {
                    displayasothers = "0";
                }

                // The result document is built in memory under a root element named DLP.
                WFXML common1 = new WFXML();
                XmlDocument objXMLResultDoc = common1.CreateXMLDoc();
                XmlNode objRootNode = common1.CreateXMLNode(ref objXMLResultDoc, "DLP");
                this.AddGMTNode(ref objXMLResultDoc, ref objRootNode, CurrentTime, System.DateTime.Now);

                // The request options are echoed back verbatim as child elements; setting
                // InnerText escapes any markup characters in them.
                XmlElement gNode = objXMLResultDoc.CreateElement("G");
                gNode.InnerText = groupby;
                objRootNode.AppendChild(gNode);

                XmlElement vNode = objXMLResultDoc.CreateElement("V");
                vNode.InnerText = viewtype;
                objRootNode.AppendChild(vNode);

                XmlElement fNode = objXMLResultDoc.CreateElement("F");
                fNode.InnerText = startdate;
                objRootNode.AppendChild(fNode);

                XmlElement tNode = objXMLResultDoc.CreateElement("T");
                tNode.InnerText = enddate;
                objRootNode.AppendChild(tNode);

                XmlElement topNode = objXMLResultDoc.CreateElement("topcount");
                topNode.InnerText = topcount;
                objRootNode.AppendChild(topNode);

                XmlElement displaysthersNode = objXMLResultDoc.CreateElement("displayasothers");
                displaysthersNode.InnerText = displayasothers;
                objRootNode.AppendChild(displaysthersNode);

                XmlElement userdaterangeNode = objXMLResultDoc.CreateElement("userdaterange");
                userdaterangeNode.InnerText = userdaterange;
                objRootNode.AppendChild(userdaterangeNode);

                XmlElement startdateNode = objXMLResultDoc.CreateElement("startdate");
                startdateNode.InnerText = sstartdate;
                objRootNode.AppendChild(startdateNode);

                XmlElement enddateNode = objXMLResultDoc.CreateElement("enddate");
                enddateNode.InnerText = senddate;
                objRootNode.AppendChild(enddateNode);

                XmlElement datapointdaterangeNode = objXMLResultDoc.CreateElement("datapointdaterange");
                datapointdaterangeNode.InnerText = datapointdaterange;
                objRootNode.AppendChild(datapointdaterangeNode);

                DateTime dStart;
                DateTime dEnd;
                // With userdaterange "1", the request dates are parsed strictly as MM/dd/yyyy
                // under the invariant culture. In this path datatype, which picks the chart
                // granularity later, is copied from datapointdaterange. A date in any other shape
                // throws FormatException, and the method returns its message.
                if (userdaterange == "1")
                {
                    // Single-day mode: the end is rebuilt from the start date, so the window runs
                    // from 00:00:00 to 23:59:59 of that same day and the requested end date is
                    // ignored.
                    if (datapointdaterange == "1")
                    {
                        senddate = sstartdate + " 23:59:59";
                        dStart = DateTime.ParseExact(sstartdate + " 00:00:00", "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        dEnd = DateTime.ParseExact(senddate, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        dStart = DateTime.ParseExact(sstartdate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                        dEnd = DateTime.ParseExact(senddate, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    datatype = datapointdaterange;
                }
                else
                {
                    // Preset windows end at the current local time and start at midnight of the
                    // day that makes the window D days long counting today. For example, "7" calls
                    // AddDays(-(7 - 1)), going back 6 days, so the window is today plus the 6 days
                    // before. "1" maps to hourly granularity (datatype 1), "7" and "14" to daily
                    // (2), and "30" and "90" to weekly (3).
                    if (dtype == "1")
                    {
                        datatype = "1";
                        sstartdate = fixedtime.ToString("yyyy-MM-dd 00:00:00");
                        senddate = fixedtime.ToString(this.GetSQLDateFormat());
                    }

                    if (dtype == "7")
                    {
                        datatype = "2";
                        sstartdate = fixedtime.AddDays(-(System.Convert.ToInt32("7") - 1)).ToString("yyyy-MM-dd 00:00:00");
                        senddate = fixedtime.ToString(this.GetSQLDateFormat());
                    }

                    if (dtype == "14")
                    {
                        datatype = "2";
                        sstartdate = fixedtime.AddDays(-(System.Convert.ToInt32("14") - 1)).ToString("yyyy-MM-dd 00:00:00");
                        senddate = fixedtime.ToString(this.GetSQLDateFormat());
                    }

                    if (dtype == "30")
                    {
                        datatype = "3";
                        sstartdate = fixedtime.AddDays(-(System.Convert.ToInt32("30") - 1)).ToString("yyyy-MM-dd 00:00:00");
                        senddate = fixedtime.ToString(this.GetSQLDateFormat());
                    }

                    if (dtype == "90")
                    {
                        datatype = "3";
                        sstartdate = fixedtime.AddDays(-(System.Convert.ToInt32("90") - 1)).ToString("yyyy-MM-dd 00:00:00");
                        senddate = fixedtime.ToString(this.GetSQLDateFormat());
                    }

                    // The preset branches build yyyy-MM-dd strings and parse them back with
                    // Convert.ToDateTime under the current culture. For a D value outside the five
                    // presets, sstartdate and senddate keep their request values and datatype
                    // stays empty.
                    dStart = System.Convert.ToDateTime(sstartdate);
                    dEnd = System.Convert.ToDateTime(senddate);
                }

                // Caps the end at now, so a window ending today or later stops at the current
                // local time; the daily, weekly and monthly loops below all stop at this capped
                // end.
                dEnd = (dEnd >= fixedtime) ? fixedtime : dEnd;

                XmlElement FiltersNode = objXMLResultDoc.CreateElement("filters");

                // A top count of "0" becomes 5 only for view types 1 and 3; for other view types,
                // 0 passes through to @TopX.
                if (topcount == "0")
                {
                    if (viewtype == "1" || viewtype == "3")
                        topcount = "5";
                }

                // Only the ORDER BY clause is built by concatenation; every other value goes
                // through a parameter.
                string Cmd = "select * from fn_DLP_TemplateViolators(@StartTime,@EndTime,@TopX,@ViewType,@DisplayOther,@UserGuid,@ReferenceKey,@UserSelection)";
                // A non-empty sort direction means a column was chosen. "Violation" maps to the
                // count column. Any field not shaped like an identifier (letters, digits and
                // underscore, not starting with a digit) falls back to count, so only
                // identifier-shaped text is appended to the query. The direction is reduced to asc
                // when it equals "asc" ignoring case; anything else becomes desc.
                if (sortdirection != "")
                {
                    if ((sortfield == "Violation"))
                    {
                        sortfield = "count";
                    }
                    if (sortfield == null || !System.Text.RegularExpressions.Regex.IsMatch(sortfield, "^[A-Za-z_][A-Za-z0-9_]*$"))
                    {
                        sortfield = "count";
                    }
                    string safeDirection = string.Equals(sortdirection, "asc", StringComparison.OrdinalIgnoreCase) ? "asc" : "desc";
                    Cmd = Cmd + " order by " + sortfield + " " + safeDirection;
                }
                else
                {
                    Cmd += " order by count desc";
                }
                SqlCommand objQueryCmd = new SqlCommand();
                objQueryCmd.CommandText = Cmd;

                // Start and end are bound as DateTime values here, whereas TemplateMatchByTemplate
                // binds formatted strings.
                SqlParameter StartTime = objQueryCmd.Parameters.Add("@StartTime", SqlDbType.DateTime);
                StartTime.Value = dStart;

                SqlParameter EndTime = objQueryCmd.Parameters.Add("@EndTime", SqlDbType.DateTime);
                EndTime.Value = dEnd;

                // Convert.ToInt32 throws on an empty or non-numeric topcount, datatype or
                // displayasothers; the catch then returns that message as the result.
                SqlParameter PTopX = objQueryCmd.Parameters.Add("@TopX", SqlDbType.Int);
                PTopX.Value = System.Convert.ToInt32(topcount);

                SqlParameter ViewType = objQueryCmd.Parameters.Add("@ViewType", SqlDbType.Int);
                ViewType.Value = System.Convert.ToInt32(datatype);

                SqlParameter DisplayOther = objQueryCmd.Parameters.Add("@DisplayOther", SqlDbType.Int);
                DisplayOther.Value = System.Convert.ToInt32(displayasothers);

                SqlParameter parmUserGuid = objQueryCmd.Parameters.Add("@UserGuid", SqlDbType.Char);
                parmUserGuid.Value = UserGuid;

                SqlParameter parmReferenceKey = objQueryCmd.Parameters.Add("@ReferenceKey", SqlDbType.VarChar);
                parmReferenceKey.Value = ReferenceKey;

                SqlParameter parmUserSelection = objQueryCmd.Parameters.Add("@UserSelection", SqlDbType.Int);
                // Binds the enum's underlying number, the same value the "d" format gave
                // UserSelection above.
                parmUserSelection.Value = (int)iUserSelection;

                DataTable Result = WFUtility.GetDBResult(objQueryCmd);

                // The result mixes two kinds of row. Flag=0 rows hold one total per template
                // (Template and count); they become the filters and dataset totals. Flag=1 rows
                // hold a count per template and slot start time, and each chart point below looks
                // one up.
                DataRow[] Rows = Result.Select("flag=0");
                // Rlength is the last index, so the inclusive loops visit every summary row; with
                // no rows it is -1 and nothing is emitted.
                int Rlength = (int)(Rows.Length - 1);
                for (int i = 0; i <= Rlength; i++)
                {
                    XmlNode FilerNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "filter", "");
                    XmlAttribute TemplateNameAttr = objXMLResultDoc.CreateAttribute("seriesName");
                    TemplateNameAttr.Value = XmlEncode(Rows[i]["Template"].ToString());
                    FilerNode.Attributes.Append(TemplateNameAttr);
                    FiltersNode.AppendChild(FilerNode);
                }
                objRootNode.AppendChild(FiltersNode);
                // The chart holds a categories list of slot labels followed by one dataset per
                // template. Each branch uses the same loop bounds for its categories and for each
                // dataset's set children, so the counts always match.
                XmlElement ChartNode = objXMLResultDoc.CreateElement("chart");

                XmlNode CategoriesNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "categories", "");
                ChartNode.AppendChild(CategoriesNode);
                objRootNode.AppendChild(ChartNode);

                // Hourly view: eight 3-hour slots labelled 0, 3, ..., 21. The point for offset j
                // is the flag=1 row whose startTime equals dStart plus j hours, so with dStart at
                // midnight the slots start at 00:00, 03:00 ... 21:00 of the start day.
                if (datatype == "1")
                {
                    for (int i = 0; i <= 21; i += 3)
                    {
                        XmlNode CatNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute LabelAttr = objXMLResultDoc.CreateAttribute("label");
                        LabelAttr.Value = i.ToString();
                        CatNode.Attributes.Append(LabelAttr);
                        CategoriesNode.AppendChild(CatNode);
                    }
                    for (int i = 0; i <= Rlength; i++)
                    {
                        XmlAttribute TemplateAttr = objXMLResultDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLResultDoc.CreateAttribute("total");
                        totalAttr.Value = Rows[i]["count"].ToString();
                        TemplateAttr.Value = XmlEncode(Rows[i]["template"].ToString());
                        XmlNode SetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        SetNode.Attributes.Append(TemplateAttr);
                        SetNode.Attributes.Append(totalAttr);

                        for (int j = 0; j <= 21; j += 3)
                        {
                            // The filter string is built for DataTable.Select. SQLEncode is
                            // applied to the template name before it is embedded in quotes, and
                            // the slot time is formatted with GetSQLDateFormat for comparison with
                            // startTime.
                            DataRow[] SubRows = Result.Select("flag=1 and Template='" + SQLEncode((Rows[i]["template"].ToString())) + "' and startTime='" + dStart.AddHours(j).ToString(this.GetSQLDateFormat()) + "'");
                            XmlNode ValueNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("value");
                            // A slot with no flag=1 row is written as 0 rather than skipped, which
                            // keeps the set count equal to the category count. When several rows
                            // match, only the first is used.
                            if (SubRows.Length == 0)
                            {
                                ValueAttr.Value = "0";
                            }
                            else
                            {
                                ValueAttr.Value = SubRows[0]["count"].ToString();
                            }
                            ValueNode.Attributes.Append(ValueAttr);
                            SetNode.AppendChild(ValueNode);
                        }
                        ChartNode.AppendChild(SetNode);
                    }
                }
                // Daily view: one category per calendar step from dStart while it is at or before
                // the capped end. For the 7-day preset, starting at midnight six days back and
                // ending now, that gives 7 labels.
                if (datatype == "2")
                {
                    for (int i = 0; dStart.AddDays(i) <= dEnd; i++)
                    {
                        XmlNode CatNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute LabelAttr = objXMLResultDoc.CreateAttribute("label");
                        LabelAttr.Value = dStart.AddDays(i).ToString("yyyy-MM-dd");
                        CatNode.Attributes.Append(LabelAttr);
                        CategoriesNode.AppendChild(CatNode);
                    }

                    for (int i = 0; i <= Rlength; i++)
                    {
                        XmlAttribute TemplateAttr = objXMLResultDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLResultDoc.CreateAttribute("total");
                        totalAttr.Value = Rows[i]["count"].ToString();
                        TemplateAttr.Value = XmlEncode(Rows[i]["template"].ToString());
                        XmlNode SetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        SetNode.Attributes.Append(TemplateAttr);
                        SetNode.Attributes.Append(totalAttr);

                        for (int j = 0; dStart.AddDays(j) <= dEnd; j++)
                        {
                            // The lookup date comes from re-parsing sstartdate, which for the
                            // preset ranges is the same midnight as dStart.
                            DataRow[] SubRows = Result.Select("flag=1 and template='" + SQLEncode((Rows[i]["template"].ToString())) + "' and startTime='" + System.Convert.ToDateTime(sstartdate).AddDays(j).ToString(this.GetSQLDateFormat()) + "'");
                            XmlNode ValueNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "set", "");

                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("value");
                            if (SubRows.Length == 0)
                            {
                                ValueAttr.Value = "0";
                            }
                            else
                            {
                                ValueAttr.Value = SubRows[0]["count"].ToString();
                            }
                            ValueNode.Attributes.Append(ValueAttr);
                            SetNode.AppendChild(ValueNode);
                        }
                        ChartNode.AppendChild(SetNode);
                    }
                }
                // Weekly view: DayOfWeek counts Sunday as 0, so AddDays(1 - day) moves to a
                // Monday. A Wednesday (3) goes back 2 days to its Monday, while a Sunday (0) moves
                // forward one day to the following Monday. Both ends are snapped this way, and the
                // loop steps 7 days at a time from the start Monday through the end Monday
                // inclusive.
                if (datatype == "3")
                {
                    int dsDayOfWeek = Convert.ToInt32(dStart.DayOfWeek);
                    DateTime dWeekBegin = dStart.AddDays(1 - dsDayOfWeek);
                    int deDayOfWeek = Convert.ToInt32(dEnd.DayOfWeek);
                    DateTime dWeekEnd = dEnd.AddDays(1 - deDayOfWeek);
                    for (int i = 0; dWeekBegin.AddDays(i * 7) <= dWeekEnd; i++)
                    {
                        XmlNode CatNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "category", "");
                        XmlAttribute LabelAttr = objXMLResultDoc.CreateAttribute("label");
                        // The first week, which starts on or before dStart, is labelled with
                        // dStart itself; each later week is labelled with the day before its
                        // Monday.
                        if (dWeekBegin.AddDays(i * 7) <= dStart)
                        {
                            LabelAttr.Value = dStart.ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            LabelAttr.Value = dWeekBegin.AddDays(i * 7 - 1).ToString("yyyy-MM-dd");
                        }
                        CatNode.Attributes.Append(LabelAttr);
                        CategoriesNode.AppendChild(CatNode);
                    }

                    for (int i = 0; i <= Rlength; i++)
                    {
                        XmlAttribute TemplateAttr = objXMLResultDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLResultDoc.CreateAttribute("total");
                        totalAttr.Value = Rows[i]["count"].ToString();
                        TemplateAttr.Value = XmlEncode(Rows[i]["template"].ToString());
                        XmlNode SetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        SetNode.Attributes.Append(TemplateAttr);
                        SetNode.Attributes.Append(totalAttr);

                        for (int j = 0; dWeekBegin.AddDays(j * 7) <= dWeekEnd; j++)
                        {
                            // Weekly points are looked up by the Monday start time, not by the
                            // label, so a flag=1 row is found only when its startTime is that
                            // Monday; otherwise the point is 0.
                            DataRow[] SubRows = Result.Select("flag=1 and template='" + SQLEncode((Rows[i]["template"].ToString())) + "' and startTime='" + dWeekBegin.AddDays(j * 7).ToString(this.GetSQLDateFormat()) + "'");
                            XmlNode ValueNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "set", "");

                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("value");

                            if (SubRows.Length == 0)
                            {
                                ValueAttr.Value = "0";
                            }
                            else
                            {
                                ValueAttr.Value = SubRows[0]["count"].ToString();
                            }

                            ValueNode.Attributes.Append(ValueAttr);
                            SetNode.AppendChild(ValueNode);
                        }
                        ChartNode.AppendChild(SetNode);
                    }
                }
                // Monthly view, reached only through the user range path with datapointdaterange
                // "4". dBeginMonth is the first of dStart's month, built by formatting and
                // re-parsing under the current culture. Each step adds one month while the result
                // stays at or before the capped end.
                if (datatype == "4")
                {
                    DateTime dBeginMonth = Convert.ToDateTime(dStart.ToString("yyyy-MM-01"));
                    for (int i = 0; dBeginMonth.AddMonths(i) <= dEnd; i++)
                    {
                        // The month containing dStart is labelled with dStart's date; later months
                        // are labelled with their first day.
                        if (dBeginMonth.AddMonths(i) <= dStart)
                        {
                            XmlNode CatNode1 = objXMLResultDoc.CreateNode(XmlNodeType.Element, "category", "");
                            XmlAttribute LabelAttr = objXMLResultDoc.CreateAttribute("label");
                            LabelAttr.Value = dStart.ToString("yyyy-MM-dd");
                            CatNode1.Attributes.Append(LabelAttr);
                            CategoriesNode.AppendChild(CatNode1);
                        }
                        else
                        {
                            XmlNode CatNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "category", "");
                            XmlAttribute LabelAttr = objXMLResultDoc.CreateAttribute("label");
                            LabelAttr.Value = dBeginMonth.AddMonths(i).ToString("yyyy-MM-01");
                            CatNode.Attributes.Append(LabelAttr);
                            CategoriesNode.AppendChild(CatNode);
                        }
                    }

                    for (int i = 0; i <= Rlength; i++)
                    {
                        XmlAttribute TemplateAttr = objXMLResultDoc.CreateAttribute("seriesName");
                        XmlAttribute totalAttr = objXMLResultDoc.CreateAttribute("total");
                        totalAttr.Value = Rows[i]["count"].ToString();
                        TemplateAttr.Value = XmlEncode(Rows[i]["template"].ToString());

                        XmlNode SetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                        SetNode.Attributes.Append(TemplateAttr);
                        SetNode.Attributes.Append(totalAttr);

                        for (int j = 0; dBeginMonth.AddMonths(j) <= dEnd; j++)
                        {
                            // Monthly points are matched against a date-only yyyy-MM-01 string
                            // rather than the GetSQLDateFormat text used by the other views.
                            DataRow[] SubRows = Result.Select("flag=1 and template='" + SQLEncode((Rows[i]["template"].ToString())) + "' and startTime='" + System.Convert.ToDateTime(dBeginMonth).AddMonths(j).ToString("yyyy-MM-01") + "'");
                            XmlNode ValueNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "set", "");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("value");
                            if (SubRows.Length == 0)
                            {
                                ValueAttr.Value = "0";
                            }
                            else
                            {
                                ValueAttr.Value = SubRows[0]["count"].ToString();
                            }
                            ValueNode.Attributes.Append(ValueAttr);
                            SetNode.AppendChild(ValueNode);
                        }
                        ChartNode.AppendChild(SetNode);
                    }
                }
                // The root is attached to the document only after all its children are built;
                // InnerXml then returns the whole document as one string.
                objXMLResultDoc.AppendChild(objRootNode);
                return objXMLResultDoc.InnerXml;
            }
            catch (Exception exp)
            {
                // Any failure, including parse and conversion errors from bad request values,
                // returns the message text in place of XML.
                return exp.Message.ToString();
            }
        }

        /// <summary>
        /// Returns XML for a single template's counts between a start and end given directly in the
        /// request, with granularity chosen by the viewtype value. Unlike TemplateMatch, it echoes
        /// the reference key as RFKEY and reports one grand total in a summary node. Each slot
        /// becomes its own dataset (label in seriesName, count in total), and the categories
        /// element is left empty.
        /// </summary>
        public string TemplateMatchByTemplate(WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, HttpRequest Request, WFCommader.WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            DateTime fixedtime = CurrentTime.ToLocalTime();
            // The outer try covers building the reference key and reading the user values; the
            // inner try covers everything from reading the request to returning the XML. Both
            // catches return the exception message.
            try
            {
                WFCMScope CMScope = new WFCMScope();
                string ReferenceKey = CMScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                string SelectType = iUserSelection.ToString("d");
                string UserGuid = CmUser.UserGuid.ToString();
                string referencekey = ReferenceKey;
                string UserSelection = iUserSelection.ToString("d");


                try
                {
                    string queryValue = getRequestValue(Request, "module");
                    string WorkflowID = getRequestValue(Request, "WID");
                    string groupby = getRequestValue(Request, "G");
                    string sortdirection = getRequestValue(Request, "SORTDIRECTION");
                    string sortfield = getRequestValue(Request, "SORTFIELD");
                    string dtype = getRequestValue(Request, "D");
                    string viewtype = getRequestValue(Request, "V");
                    string startdate = getRequestValue(Request, "F");
                    string enddate = getRequestValue(Request, "T");
                    string sviewtype = getRequestValue(Request, "viewtype");
                    string sstartdate = getRequestValue(Request, "startdate");
                    // Unlike TemplateMatch, no time suffix is appended here, so a date-only end
                    // value parses to midnight of that day.
                    string senddate = getRequestValue(Request, "enddate");
                    // The template name is read under the key "lable". It is used both as the
                    // @TemplatelList parameter and as the Template value matched in the flag=1
                    // rows.
                    string templatelist = getRequestValue(Request, "lable");
                    string stotal = getRequestValue(Request, "total");
                    string datapointdaterange = getRequestValue(Request, "datapointdaterange");


                    WFXML common = new WFXML();
                    XmlDocument objXMLResultDoc = common.CreateXMLDoc();
                    XmlNode objRootNode = common.CreateXMLNode(ref objXMLResultDoc, "DLP");
                    this.AddGMTNode(ref objXMLResultDoc, ref objRootNode, CurrentTime, System.DateTime.Now);

                    XmlElement rfkey = objXMLResultDoc.CreateElement("RFKEY");
                    rfkey.InnerText = ReferenceKey;
                    objRootNode.AppendChild(rfkey);

                    // Dates are parsed with Convert.ToDateTime under the current culture, then the
                    // end is capped at the current local time, as in TemplateMatch.
                    DateTime dStart = System.Convert.ToDateTime(sstartdate);
                    DateTime dEnd = System.Convert.ToDateTime(senddate);
                    dEnd = (dEnd >= fixedtime) ? fixedtime : dEnd;
                    string Cmd = string.Format("select * from fn_DLP_TemplateMatchByLine(@dStart, @dEnd, @viewtype, @TemplatelList, @UserGuid, @ReferenceKey, @UserSelection);");
                    SqlCommand objQueryCmd = new SqlCommand();
                    objQueryCmd.CommandText = Cmd;

                    SqlParameter INdStart = objQueryCmd.Parameters.Add("@dStart", SqlDbType.DateTime);
                    // These DateTime parameters receive strings formatted by GetSQLDateFormat
                    // rather than DateTime values, and SqlClient converts them to the declared
                    // type.
                    INdStart.Value = dStart.ToString(this.GetSQLDateFormat());

                    SqlParameter INdEnd = objQueryCmd.Parameters.Add("@dEnd", SqlDbType.DateTime);
                    INdEnd.Value = dEnd.ToString(this.GetSQLDateFormat());

                    SqlParameter INviewtype = objQueryCmd.Parameters.Add("@viewtype", SqlDbType.Int);
                    // Int32.Parse throws on an empty or non-numeric viewtype, which lands in the
                    // inner catch.
                    INviewtype.Value = Int32.Parse(sviewtype);

                    SqlParameter INTemplatelList = objQueryCmd.Parameters.Add("@TemplatelList", SqlDbType.NVarChar);
                    INTemplatelList.Value = templatelist;

                    SqlParameter parmUserGuid = objQueryCmd.Parameters.Add("@UserGuid", SqlDbType.VarChar);
                    parmUserGuid.Value = UserGuid;

                    SqlParameter parmReferenceKey = objQueryCmd.Parameters.Add("@ReferenceKey", SqlDbType.VarChar);
                    parmReferenceKey.Value = ReferenceKey;

                    SqlParameter parmUserSelection = objQueryCmd.Parameters.Add("@UserSelection", SqlDbType.Int);
                    // UserSelection holds the enum's number as text, so parsing it back yields the
                    // same int that TemplateMatch binds directly.
                    parmUserSelection.Value = Int32.Parse(UserSelection);

                    DataTable Result = WFUtility.GetDBResult(objQueryCmd);

                    // Only the first flag=0 row's count is reported as the total. If the result
                    // has no flag=0 row, Rows[0] throws IndexOutOfRangeException and the method
                    // returns that message.
                    DataRow[] Rows = Result.Select("flag=0");
                    XmlElement summarysnode = objXMLResultDoc.CreateElement("summarys");
                    XmlAttribute totalAttr = objXMLResultDoc.CreateAttribute("total");
                    totalAttr.Value = Rows[0]["count"].ToString();

                    XmlNode summaryNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "summary", "");
                    summaryNode.Attributes.Append(totalAttr);
                    summarysnode.AppendChild(summaryNode);
                    objRootNode.AppendChild(summarysnode);
                    XmlElement ChartNode = objXMLResultDoc.CreateElement("chart");

                    XmlNode CategoriesNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "categories", "");
                    ChartNode.AppendChild(CategoriesNode);
                    objRootNode.AppendChild(ChartNode);



                    // viewtype "0": three consecutive one-hour slots starting at dStart's hour; a
                    // start of 14:00 gives slots labelled 14, 15 and 16.
                    if (sviewtype == "0")
                    {
                        int startHour = dStart.Hour;
                        for (int j = 0; j < 3; j++)
                        {
                            // As in TemplateMatch, a slot with no matching flag=1 row gets total
                            // 0, and only the first matching row is read.
                            DataRow[] SubRows = Result.Select("flag=1 and Template='" + SQLEncode(templatelist) + "' and startTime='" + dStart.AddHours(j).ToString(this.GetSQLDateFormat()) + "'");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("seriesName");
                            XmlAttribute totalDataSetAttr = objXMLResultDoc.CreateAttribute("total");
                            if (SubRows.Length == 0)
                            {
                                totalDataSetAttr.Value = "0";
                            }
                            else
                            {
                                totalDataSetAttr.Value = SubRows[0]["count"].ToString();
                            }
                            ValueAttr.Value = dStart.AddHours(j).Hour.ToString();
                            XmlNode DataSetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            DataSetNode.Attributes.Append(ValueAttr);
                            DataSetNode.Attributes.Append(totalDataSetAttr);
                            ChartNode.AppendChild(DataSetNode);
                        }
                    }
                    else if (sviewtype == "1") //每3小时记录一次
                    {
                        // Eight 3-hour slots from dStart, labelled by clock hour. With a midnight
                        // start they read 0, 3, ..., 21; with a 10:00 start they wrap past
                        // midnight to 10, 13, 16, 19, 22, 1, 4, 7.
                        for (int j = 0; j <= 21; j += 3)
                        {
                            DataRow[] SubRows = Result.Select("flag=1 and Template='" + SQLEncode(templatelist) + "' and startTime='" + dStart.AddHours(j).ToString(this.GetSQLDateFormat()) + "'");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("seriesName");
                            XmlAttribute totalDataSetAttr = objXMLResultDoc.CreateAttribute("total");
                            if (SubRows.Length == 0)
                            {
                                totalDataSetAttr.Value = "0";
                            }
                            else
                            {
                                totalDataSetAttr.Value = SubRows[0]["count"].ToString();
                            }
                            ValueAttr.Value = dStart.AddHours(j).Hour.ToString();
                            XmlNode DataSetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            DataSetNode.Attributes.Append(ValueAttr);
                            DataSetNode.Attributes.Append(totalDataSetAttr);
                            ChartNode.AppendChild(DataSetNode);
                        }
                    }
                    else if (sviewtype == "2") //每天
                    {
                        // Daily slots from dStart through the capped end. The lookup time is
                        // re-parsed from sstartdate, which gives the same instant as dStart
                        // because both come from Convert.ToDateTime of that string.
                        for (int j = 0; dStart.AddDays(j) <= dEnd; j++)
                        {
                            DataRow[] SubRows = Result.Select("flag=1 and Template='" + SQLEncode(templatelist) + "' and startTime='" + System.Convert.ToDateTime(sstartdate).AddDays(j).ToString(this.GetSQLDateFormat()) + "'");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("seriesName");
                            XmlAttribute totalDataSetAttr = objXMLResultDoc.CreateAttribute("total");
                            if (SubRows.Length == 0)
                            {
                                totalDataSetAttr.Value = "0";
                            }
                            else
                            {
                                totalDataSetAttr.Value = SubRows[0]["count"].ToString();
                            }
                            ValueAttr.Value = dStart.AddDays(j).ToString("yyyy-MM-dd");
                            XmlNode DataSetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            DataSetNode.Attributes.Append(ValueAttr);
                            DataSetNode.Attributes.Append(totalDataSetAttr);
                            ChartNode.AppendChild(DataSetNode);
                        }
                    }
                    else if (sviewtype == "3") //每一周
                    {
                        // Week anchors are computed exactly as in TemplateMatch's weekly view,
                        // with the same labelling: dStart for the first week, then the day before
                        // each later Monday.
                        int dsDayOfWeek = Convert.ToInt32(dStart.DayOfWeek);
                        DateTime dWeekBegin = dStart.AddDays(1 - dsDayOfWeek);
                        int deDayOfWeek = Convert.ToInt32(dEnd.DayOfWeek);
                        DateTime dWeekEnd = dEnd.AddDays(1 - deDayOfWeek);
                        for (int j = 0; dWeekBegin.AddDays(j * 7) <= dWeekEnd; j++)
                        {
                            DataRow[] SubRows = Result.Select("flag=1 and Template='" + SQLEncode(templatelist) + "' and startTime='" + dWeekBegin.AddDays(j * 7).ToString(this.GetSQLDateFormat()) + "'");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("seriesName");
                            XmlAttribute totalDataSetAttr = objXMLResultDoc.CreateAttribute("total");
                            if (SubRows.Length == 0)
                            {
                                totalDataSetAttr.Value = "0";
                            }
                            else
                            {
                                totalDataSetAttr.Value = SubRows[0]["count"].ToString();
                            }
                            if (dWeekBegin.AddDays(j * 7) <= dStart)
                            {
                                ValueAttr.Value = dStart.ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                ValueAttr.Value = dWeekBegin.AddDays(j * 7 - 1).ToString("yyyy-MM-dd");
                            }
                            XmlNode DataSetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            DataSetNode.Attributes.Append(ValueAttr);
                            DataSetNode.Attributes.Append(totalDataSetAttr);
                            ChartNode.AppendChild(DataSetNode);
                        }
                    }
                    else if (sviewtype == "4") //每月
                    {
                        DateTime dBeginMonth = Convert.ToDateTime(dStart.ToString("yyyy-MM-01"));
                        for (int j = 0; dBeginMonth.AddMonths(j) <= dEnd; j++)
                        {
                            // Unlike TemplateMatch's monthly view, this lookup formats the month
                            // start with GetSQLDateFormat. The first month is labelled with dStart
                            // and later months with their first day.
                            DataRow[] SubRows = Result.Select("flag=1 and Template='" + SQLEncode(templatelist) + "' and startTime='" + dBeginMonth.AddMonths(j).ToString(this.GetSQLDateFormat()) + "'");
                            XmlAttribute ValueAttr = objXMLResultDoc.CreateAttribute("seriesName");
                            XmlAttribute totalDataSetAttr = objXMLResultDoc.CreateAttribute("total");
                            if (SubRows.Length == 0)
                            {
                                totalDataSetAttr.Value = "0";
                            }
                            else
                            {
                                totalDataSetAttr.Value = SubRows[0]["count"].ToString();
                            }
                            if (dBeginMonth.AddMonths(j) <= dStart)
                            {
                                ValueAttr.Value = dStart.ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                ValueAttr.Value = dBeginMonth.AddMonths(j).ToString("yyyy-MM-01");
                            }

                            XmlNode DataSetNode = objXMLResultDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            DataSetNode.Attributes.Append(ValueAttr);
                            DataSetNode.Attributes.Append(totalDataSetAttr);
                            ChartNode.AppendChild(DataSetNode);
                        }
                    }
                    objXMLResultDoc.AppendChild(objRootNode);
                    return objXMLResultDoc.InnerXml;
                }
                catch (Exception exp)
                {
                    return exp.Message.ToString();
                }

            }
            catch (Exception exp0)
            {
                // Reached only when building the reference key or reading the user values fails,
                // because the inner catch handles everything after them.
                return exp0.Message.ToString();
            }
        }
        #endregion  Template Matching
    }
}
