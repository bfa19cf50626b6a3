/*
 * Builds the XML payloads for dashboard chart widgets and the query-string links they carry. The
 * constructor must run first, since it sets up logging and creates the WFUtility helper that every
 * widget method uses for configuration, database queries and sorting. Each public widget method
 * creates a document with a "chart" root and reads the feedback setting. When that setting is not
 * 1, it returns only a "feedbackdisable" notice and, depending on a user setting, a "feedbacklink"
 * flag. Otherwise it runs a SQL table function, turns each row into "set" elements, and finishes
 * with a UTC/day node before returning the document's InnerXml.
 */
using System;
using System.Web;
using System.IO;
using System.Xml;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Globalization;
using System.Web.Security;

using log4net;

using AlmeZo.CALLEDOR.Utilities; 
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        private const int DLP_WEEK_DAYS = 7;
        /// <summary>
        /// Helper for configuration, query execution and row sorting; it stays null until the
        /// constructor assigns it, so no widget method works before construction.
        /// </summary>
        WFXMLUtilty WFUtility = null;

        /// <summary>
        /// Configures log4net from the logger file location and reads the web connection data. It
        /// then records the requested widget type through UpdateBIFInfo.
        /// </summary>
        public WFReporting (string widgetId)
        {
            log4net.Config.XmlConfigurator.Configure (new FileInfo (MemberShipProviderUtility.GetLoggerLocation ()));
            m_strCalledorWebUrl = ReadWebConnectionData();
            WFUtility = new WFXMLUtilty();

            // widgetId must be a decimal integer string: a null value fails at ToString, and a
            // non-numeric one makes Int32.Parse throw, so the object is never built.
            int nWidget = Int32.Parse (widgetId.ToString());

            // Casting to WFRequestType does not check the value, so a number with no matching enum
            // member is recorded as its digits (for example "9999") instead of a member name.
            CALLEDORBifHelper.UpdateBIFInfo ("Widget", ((WFRequestType) nWidget).ToString(), strConnectionStr, null, null);
        }

        /// <summary>
        /// The 'T' is not a custom format specifier, so it is copied literally; a time of 14:05:09
        /// ends the string with "T14:05:09". GetTimeRangeByType uses this format for end dates.
        /// </summary>
        private string GetSQLDateFormat()
        {
            return "yyyy-MM-ddTHH:mm:ss";
        }

        /// <summary>
        /// Appends RFKEY and SELECTION with a leading '&amp;', so the incoming link must already
        /// contain a '?'. It then wraps the whole URL in a javascript:void(window.open('...'))
        /// call, and the result replaces link through the ref parameter.
        /// </summary>
        private void MakeAdHocLink (ref string link, string strReferenceKey, string strUserSelection)
        {
            m_log.DebugFormat ("strReferenceKey = {0}.", strReferenceKey);

            if (strReferenceKey.Contains ("\\"))
            {
                strReferenceKey = strReferenceKey.Replace ("\\", "\\\\");
                m_log.DebugFormat ("After replace,strReferenceKey = {0}.", strReferenceKey);
            }

            link = string.Format ("javascript:void(window.open('{0}&RFKEY={1}&SELECTION={2}'))", link, strReferenceKey, strUserSelection);
        }
        /// <summary>
        /// Same as the three-argument overload, but also adds a WFCount parameter;
        /// FRSTopMalwareDetection passes the row's local detection count here.
        /// </summary>
        private void MakeAdHocLink (ref string link, string strReferenceKey, string strUserSelection, string strWFCount)
        {
            m_log.DebugFormat ("strReferenceKey = {0}.", strReferenceKey);

            if (strReferenceKey.Contains ("\\"))
            {
                strReferenceKey = strReferenceKey.Replace ("\\", "\\\\");
                m_log.DebugFormat ("After replace,strReferenceKey = {0}.", strReferenceKey);
            }

            link = string.Format ("javascript:void(window.open('{0}&RFKEY={1}&SELECTION={2}&WFCount={3}'))", link, strReferenceKey, strUserSelection, strWFCount);
        }
        /// <summary>
        /// Unlike MakeAdHocLink, this neither doubles backslashes nor wraps the URL in JavaScript,
        /// so the result is a plain URL and not an escaped script string.
        /// </summary>
        private void MakeAdHocLink2 (ref string link, string strReferenceKey, string strUserSelection, string strWFCount)
        {
            m_log.DebugFormat ("strReferenceKey = {0}.", strReferenceKey);

            link = string.Format ("{0}&RFKEY={1}&SELECTION={2}&WFCount={3}", link, strReferenceKey, strUserSelection, strWFCount);
        }
        /// <summary>
        /// Each call adds "Key=Value&amp;" with a trailing ampersand so calls can be chained.
        /// Starting from "p.aspx?", adding Severity=2 gives "p.aspx?Severity=2&amp;".
        /// </summary>
        private void MakeLinkiDLPUserStatus (ref string link, string Key, string Value)
        {
            link = link + string.Format ("{0}={1}&", Key, Value);
        }
        /// <summary>
        /// Appends with no separator before SELECTION, so link must already end in '?' or '&amp;'.
        /// The string.Format with "{0}" simply returns the concatenated text.
        /// </summary>
        private void MakeCnCEventLink (ref string link, string iUserSelection, string dayRange, string groupType, string value, string detectionSource, string WID)
        {
            m_log.DebugFormat ("iUserSelection={0}&dayRange={1}&groupType={2}&value={3}&detectionSource={4}&WID={5}", iUserSelection, dayRange, groupType, value, detectionSource, WID);

            link = string.Format ("{0}", link + "SELECTION=" + iUserSelection + "&D=" + dayRange + "&G=" + groupType + "&VALUE=" + value + "&S=" + detectionSource + "&WID=" + WID);

        }

        /// <summary>
        /// Like MakeCnCEventLink, it adds no leading separator, so the caller's link must end in
        /// '?' or '&amp;'. The integer arguments are written with their default ToString.
        /// </summary>
        private void MakeQueryCompromisedHostLogLink (ref string link, int iUserSelection, int dayRange, int lowestSeverity, string MaxTbIds, string WID)
        {
            m_log.DebugFormat ("iUserSelection={0}&dayRange={1}&lowestSeverity={2}&MaxTbIds={3}&WID={4}", iUserSelection, dayRange, lowestSeverity, MaxTbIds, WID);

            link = string.Format ("{0}", link + "SELECTION=" + iUserSelection + "&D=" + dayRange + "&lowestSeverity=" + lowestSeverity + "&MaxTbIds=" + MaxTbIds + "&WID=" + WID);

        }

        /// <summary>
        /// Appends &lt;UTC&gt;&lt;day utctime=".." timeduration=".."/&gt;&lt;/UTC&gt; to node.
        /// utctime is CurrentTime to the minute with its zzz offset, and timeduration is the
        /// milliseconds since StartTime. Neither ref argument is reassigned, so the caller's
        /// references stay the same.
        /// </summary>
        private void AddGMTNode (ref XmlDocument document, ref XmlNode node, DateTime CurrentTime, DateTime StartTime)
        {
            XmlNode UTC = (XmlNode) document.CreateNode (XmlNodeType.Element, "UTC", "");

            XmlNode day = (XmlNode) document.CreateNode (XmlNodeType.Element, "day", "");
            XmlAttribute utctime = document.CreateAttribute ("utctime");
            utctime.Value = CurrentTime.ToString ("yyyy'-'MM'-'dd'T'HH':'mmzzz");
            day.Attributes.Append (utctime);

            XmlAttribute timeduration = document.CreateAttribute ("timeduration");
            // Elapsed time is measured against DateTime.Now, so StartTime must also be a local
            // DateTime.Now taken when the widget method began; otherwise the duration is off by
            // the UTC offset.
            TimeSpan ts = DateTime.Now - StartTime;
            timeduration.Value = ts.TotalMilliseconds.ToString();
            day.Attributes.Append (timeduration);

            UTC.AppendChild (day);

            node.AppendChild (UTC);
        }

        /// <summary>
        /// 拆分日期范围
        /// </summary>
        public void GetTimeRangeByType (DateTime CurrentTime, ref string tstartDate, ref string tendDate, string strDRange)
        {
            // ToLocalTime treats an Unspecified kind as UTC and leaves a Local kind unchanged, so
            // callers should pass a UTC or Local value.
            DateTime tmpCurrentTime = CurrentTime.ToLocalTime();

            // Start dates are date-only strings (midnight), and end dates use the full SQL format.
            // Each range counts today as its first day, so "7" goes back 6 days and covers 7
            // calendar days.
            switch (strDRange)
            {
                case "1":
                    tstartDate = tmpCurrentTime.ToString ("yyyy-MM-dd");
                    tendDate = tmpCurrentTime.ToString (GetSQLDateFormat());
                    break;
                case "7":
                    tstartDate = tmpCurrentTime.AddDays (-(Convert.ToInt32 ("7") - 1)).ToString ("yyyy-MM-dd");
                    tendDate = tmpCurrentTime.ToString (GetSQLDateFormat());
                    break;
                case "14":
                    tstartDate = tmpCurrentTime.AddDays (-(Convert.ToInt32 ("14") - 1)).ToString ("yyyy-MM-dd");
                    tendDate = tmpCurrentTime.ToString (GetSQLDateFormat());
                    break;
                case "30":
                    tstartDate = tmpCurrentTime.AddDays (-(Convert.ToInt32 ("30") - 1)).ToString ("yyyy-MM-dd");
                    tendDate = tmpCurrentTime.ToString (GetSQLDateFormat());
                    break;
                case "90":
                    tstartDate = tmpCurrentTime.AddDays (-(Convert.ToInt32 ("90") - 1)).ToString ("yyyy-MM-dd");
                    tendDate = tmpCurrentTime.ToString (GetSQLDateFormat());
                    break;
                // An unknown code only logs an error and leaves tstartDate and tendDate with
                // whatever values the caller passed in.
                default:
                    m_log.ErrorFormat ("Invalid parameter : {0}", strDRange);
                    break;
            }
        }

        /// <summary>
        /// 生成生成不同类型的dataset
        /// </summary>
        private void GenerateJobWidgetXMLNode (ref XmlNode xmlnode_dataset, ref XmlDocument document, string strSeriesName, string severity, string newCnt, string inprogressCnt, string escalatedCnt, string closedCnt, string totalCnt, string percentage, string strLinkBased)
        {
            // Writes seriesName, severity, the five counts and percentage as attributes on
            // xmlnode_dataset. Unless the series is named "percentage", each count also gets a
            // *Url attribute made from the base link plus Severity and a Status code (0, 1, 2, 3
            // or All). With base "p.aspx?" and severity "High", inprogressUrl becomes the encoded
            // "p.aspx?Severity=High&Status=1&".
            bool bIsPercentage = false;
            if (strSeriesName == "percentage")
                bIsPercentage = true;

            XmlAttribute xAttrSeriesName = document.CreateAttribute ("seriesName");
            xAttrSeriesName.Value = strSeriesName;
            xmlnode_dataset.Attributes.Append (xAttrSeriesName);

            XmlAttribute xAttrSeverity = document.CreateAttribute ("severity");
            xAttrSeverity.Value = severity;
            xmlnode_dataset.Attributes.Append (xAttrSeverity);
            // Severity is appended to strLinkBased itself, so every status URL below shares it.
            // Each status then starts from this value again.
            MakeLinkiDLPUserStatus (ref strLinkBased, "Severity", severity);
            string strTmpLinkBased = strLinkBased;

            XmlAttribute xAttrNew = document.CreateAttribute ("new");
            xAttrNew.Value = newCnt.ToString();
            xmlnode_dataset.Attributes.Append (xAttrNew);
            if (!bIsPercentage)
            {
                MakeLinkiDLPUserStatus (ref strTmpLinkBased, "Status", "0");
                XmlAttribute xAttrNewURL = document.CreateAttribute ("newUrl");
                xAttrNewURL.Value = XmlEncode (strTmpLinkBased);
                xmlnode_dataset.Attributes.Append (xAttrNewURL);
            }

            // Copying the base back before each status keeps one Status pair per URL; without it,
            // inprogressUrl would carry Status=0&Status=1&.
            strTmpLinkBased = strLinkBased;
            XmlAttribute xAttrInprogress = document.CreateAttribute ("inprogress");
            xAttrInprogress.Value = inprogressCnt;
            xmlnode_dataset.Attributes.Append (xAttrInprogress);
            if (!bIsPercentage)
            {
                MakeLinkiDLPUserStatus (ref strTmpLinkBased, "Status", "1");
                XmlAttribute xAttrInprogressURL = document.CreateAttribute ("inprogressUrl");
                xAttrInprogressURL.Value = (System.String) XmlEncode (strTmpLinkBased);
                xmlnode_dataset.Attributes.Append (xAttrInprogressURL);
            }

            strTmpLinkBased = strLinkBased;
            XmlAttribute xAttrEscalated = document.CreateAttribute ("escalated");
            xAttrEscalated.Value = escalatedCnt;
            xmlnode_dataset.Attributes.Append (xAttrEscalated);
            if (!bIsPercentage)
            {
                MakeLinkiDLPUserStatus (ref strTmpLinkBased, "Status", "2");
                XmlAttribute xAttrEscalatedURL = document.CreateAttribute ("escalatedUrl");
                xAttrEscalatedURL.Value = (System.String) XmlEncode (strTmpLinkBased);
                xmlnode_dataset.Attributes.Append (xAttrEscalatedURL);
            }

            strTmpLinkBased = strLinkBased;
            XmlAttribute xAttrClosed = document.CreateAttribute ("closed");
            xAttrClosed.Value = closedCnt.ToString();
            xmlnode_dataset.Attributes.Append (xAttrClosed);
            if (!bIsPercentage)
            {
                MakeLinkiDLPUserStatus (ref strTmpLinkBased, "Status", "3");
                XmlAttribute xAttrClosedURL = document.CreateAttribute ("closedUrl");
                xAttrClosedURL.Value = (System.String) XmlEncode (strTmpLinkBased);
                xmlnode_dataset.Attributes.Append (xAttrClosedURL);
            }

            strTmpLinkBased = strLinkBased;
            XmlAttribute xAttrTotal = document.CreateAttribute ("total");
            xAttrTotal.Value = totalCnt.ToString();
            xmlnode_dataset.Attributes.Append (xAttrTotal);
            if (!bIsPercentage)
            {
                MakeLinkiDLPUserStatus (ref strTmpLinkBased, "Status", "All");
                XmlAttribute xAttrTotalURL = document.CreateAttribute ("totalUrl");
                xAttrTotalURL.Value = (System.String) XmlEncode (strTmpLinkBased);
                xmlnode_dataset.Attributes.Append (xAttrTotalURL);
            }

            // The percentage attribute is always written, whatever the series name, and it never
            // gets a URL.
            XmlAttribute xAttrPercentage = document.CreateAttribute ("percentage");
            xAttrPercentage.Value = percentage;
            xmlnode_dataset.Attributes.Append (xAttrPercentage);
        }

        /// <summary>
        /// Map widget: each row of the detection-map function becomes a &lt;set country value/&gt;
        /// under the chart root, followed by a UTC node.
        /// </summary>
        public string FRSMalwareDetection (DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request)
        {
            DateTime StartTime = DateTime.Now;
            WFCMScope ScopeObj = new WFCMScope();
            WFXML WFWriter = new WFXML();

            XmlDocument document = WFWriter.CreateXMLDoc();
            XmlNode node = WFWriter.CreateXMLNode (ref document, "chart");

            // The feedback setting must parse as a 16-bit integer, or Int16.Parse throws. Any
            // value other than 1 returns an XML document with only the feedback notice and a UTC
            // node and no data.
            int isSPNUsing = System.Int16.Parse (WFUtility.GetFeedBackConfiguration());
            if (isSPNUsing != 1)
            {
                WFWriter.CreateAttribute (ref document, ref node, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                // feedbacklink is added only when IsSettingEnabled approves the given setting
                // number for this user, and it is left out otherwise.
                if (IsSettingEnabled (CmUser, 6210))
                {
                    WFWriter.CreateAttribute (ref document, ref node, "feedbacklink", "true");
                }
                AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                document.AppendChild (node);
                return document.InnerXml;
            }


            #region Prepare XML data
            using (SqlCommand dbCommand = new SqlCommand())
            {
                dbCommand.CommandText = "select * from fn_SPN_GetFrsMalwareDetectionMap();";

                using (System.Data.DataTable dt = WFUtility.GetDBResult (dbCommand))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        XmlNode set = WFWriter.CreateXMLNode (ref document, "set");
                        WFWriter.CreateAttribute (ref document, ref set, "country", dr["CountryCode"].ToString());
                        // Invariant culture keeps decimal values in the form "1.5" whatever the
                        // server culture is, so the chart can parse them.
                        WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["Value"], CultureInfo.InvariantCulture));
                        node.AppendChild (set);
                    }

                    // The UTC node takes its time from the first row's TimeStamp, passed through
                    // ToString and Convert.ToDateTime in the current culture. An empty result
                    // falls back to the caller's CurrentTime.
                    if (dt.Rows.Count > 0)
                    {
                        AddGMTNode (ref document, ref node, Convert.ToDateTime (dt.Rows[0]["TimeStamp"].ToString()), StartTime);
                    }
                    else
                    {
                        AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                    }
                }
            }
            #endregion

            document.AppendChild (node);

            return document.InnerXml;
        }

        /// <summary>
        /// Same flow as FRSMalwareDetection, but the rows come from the bad-actors map function.
        /// </summary>
        public string WRSTopBadActors (DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request)
        {
            DateTime StartTime = DateTime.Now;
            WFCMScope ScopeObj = new WFCMScope();
            WFXML WFWriter = new WFXML();

            XmlDocument document = WFWriter.CreateXMLDoc();
            XmlNode node = WFWriter.CreateXMLNode (ref document, "chart");

            int isSPNUsing = System.Int16.Parse (WFUtility.GetFeedBackConfiguration());
            if (isSPNUsing != 1)
            {
                WFWriter.CreateAttribute (ref document, ref node, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                if (IsSettingEnabled (CmUser, 6210))
                {
                    WFWriter.CreateAttribute (ref document, ref node, "feedbacklink", "true");
                }
                AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                document.AppendChild (node);
                return document.InnerXml;
            }


            #region Prepare XML data
            using (SqlCommand dbCommand = new SqlCommand())
            {
                // The function takes no parameters, so the result does not depend on the user or a
                // day range.
                dbCommand.CommandText = "select * from fn_SPN_GetWrsBadActorsMap();";

                using (System.Data.DataTable dt = WFUtility.GetDBResult (dbCommand))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        XmlNode set = WFWriter.CreateXMLNode (ref document, "set");
                        WFWriter.CreateAttribute (ref document, ref set, "country", dr["CountryCode"].ToString());
                        WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["Value"], CultureInfo.InvariantCulture));
                        node.AppendChild (set);
                    }

                    if (dt.Rows.Count > 0)
                    {
                        AddGMTNode (ref document, ref node, Convert.ToDateTime (dt.Rows[0]["TimeStamp"].ToString()), StartTime);
                    }
                    else
                    {
                        AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                    }
                }
            }
            #endregion

            document.AppendChild (node);

            return document.InnerXml;
        }

        /// <summary>
        /// Same flow as FRSMalwareDetection, but the rows come from the targeted-victims map
        /// function.
        /// </summary>
        public string WRSTopTargetedVictims (DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request)
        {
            DateTime StartTime = DateTime.Now;
            WFCMScope ScopeObj = new WFCMScope();
            WFXML WFWriter = new WFXML();

            XmlDocument document = WFWriter.CreateXMLDoc();
            XmlNode node = WFWriter.CreateXMLNode (ref document, "chart");

            int isSPNUsing = System.Int16.Parse (WFUtility.GetFeedBackConfiguration());
            if (isSPNUsing != 1)
            {
                WFWriter.CreateAttribute (ref document, ref node, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                if (IsSettingEnabled (CmUser, 6210))
                {
                    WFWriter.CreateAttribute (ref document, ref node, "feedbacklink", "true");
                }
                AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                document.AppendChild (node);
                return document.InnerXml;
            }


            #region Prepare XML data
            using (SqlCommand dbCommand = new SqlCommand())
            {
                // The function takes no parameters, so every user gets the same country values.
                dbCommand.CommandText = "select * from fn_SPN_GetWrsTargetedVictimsMap();";

                using (System.Data.DataTable dt = WFUtility.GetDBResult (dbCommand))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        XmlNode set = WFWriter.CreateXMLNode (ref document, "set");
                        WFWriter.CreateAttribute (ref document, ref set, "country", dr["CountryCode"].ToString());
                        WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["Value"], CultureInfo.InvariantCulture));
                        node.AppendChild (set);
                    }

                    if (dt.Rows.Count > 0)
                    {
                        AddGMTNode (ref document, ref node, Convert.ToDateTime (dt.Rows[0]["TimeStamp"].ToString()), StartTime);
                    }
                    else
                    {
                        AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                    }
                }
            }
            #endregion

            document.AppendChild (node);

            return document.InnerXml;
        }

        /// <summary>
        /// Same flow as FRSMalwareDetection, but the rows come from the spam-source map function.
        /// </summary>
        public string ERSSpamSourceMap (DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request)
        {
            DateTime StartTime = DateTime.Now;
            WFCMScope ScopeObj = new WFCMScope();
            WFXML WFWriter = new WFXML();

            XmlDocument document = WFWriter.CreateXMLDoc();
            XmlNode node = WFWriter.CreateXMLNode (ref document, "chart");

            int isSPNUsing = System.Int16.Parse (WFUtility.GetFeedBackConfiguration());
            if (isSPNUsing != 1)
            {
                WFWriter.CreateAttribute (ref document, ref node, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                if (IsSettingEnabled (CmUser, 6210))
                {
                    WFWriter.CreateAttribute (ref document, ref node, "feedbacklink", "true");
                }
                AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                document.AppendChild (node);
                return document.InnerXml;
            }


            #region Prepare XML data
            using (SqlCommand dbCommand = new SqlCommand())
            {
                // The function takes no parameters, so the map does not depend on the user or a
                // day range.
                dbCommand.CommandText = "select * from fn_SPN_GetErsSpamSourceMap();";

                using (System.Data.DataTable dt = WFUtility.GetDBResult (dbCommand))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        XmlNode set = WFWriter.CreateXMLNode (ref document, "set");
                        WFWriter.CreateAttribute (ref document, ref set, "country", dr["CountryCode"].ToString());
                        WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["Value"], CultureInfo.InvariantCulture));
                        node.AppendChild (set);
                    }

                    if (dt.Rows.Count > 0)
                    {
                        AddGMTNode (ref document, ref node, Convert.ToDateTime (dt.Rows[0]["TimeStamp"].ToString()), StartTime);
                    }
                    else
                    {
                        AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                    }
                }
            }
            #endregion

            document.AppendChild (node);

            return document.InnerXml;
        }

        /// <summary>
        /// Table widget: lists malware names with global and local counts, each with an
        /// encyclopedia link and an ad hoc query link. Unlike the map widgets, this queries only
        /// when the feedback setting is 1; it runs the string table lookup either way and returns
        /// only the feedback notice when the setting is off.
        /// </summary>
        public string FRSTopMalwareDetection (DateTime CurrentTime, WFDayRange DayRange, CALLEDOR_MembershipUser CmUser, string strWID, AlphabeticSort SortDirection, string SortField, System.Web.HttpRequest Request)
        {
            DateTime StartTime = DateTime.Now;

            WFCMScope ScopeObj = new WFCMScope();
            // The reference key built from the widget id and user name becomes RFKEY in each row's
            // ad hoc link.
            string strReferenceKey = ScopeObj.MakeReferenceKey (strWID.ToString(), CmUser.UserName.ToString());
            // TreeSelection.ALL written as a decimal number becomes the SELECTION value of every
            // link.
            string userSelection = ((int) WFTMCMScope.TreeSelection.ALL).ToString ("d");

            System.Data.DataTable dt = null;

            int isSPNUsing = System.Int16.Parse (WFUtility.GetFeedBackConfiguration());
            // dt stays null when the setting is not 1. The only code that reads dt is under the
            // same condition further down, so the null never reaches it.
            if (isSPNUsing == 1)
            {
                #region Prepare XML data
                using (SqlCommand dbCommand = new SqlCommand())
                {
                    dbCommand.CommandText = "select * from fn_SPN_GetFrsTopMalwareDetection(@TimeRange,@EndTime,@UserGuid);";
                    dbCommand.Parameters.Add ("@TimeRange", SqlDbType.Int).Value = (int) DayRange;
                    // The end time is sent as local time, matching the local conversion in
                    // GetTimeRangeByType.
                    dbCommand.Parameters.Add ("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
                    dbCommand.Parameters.Add ("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;

                    dt = WFUtility.GetDBResult (dbCommand);
                }
                #endregion
            }

            StringTableXmlWrapper stForEncyclopediaLink = (StringTableXmlWrapper) XmlResourceManager.GetStringTableResource (HttpContext.Current.Server.MapPath ("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
            // If no string table loads, the resource ID text itself becomes the link prefix. If
            // the table has no entry, the lookup returns null and the fixed URL below is used.
            string encyclopediaLink = (stForEncyclopediaLink == null ? "WIDGET_LINK_VINFO" : stForEncyclopediaLink.GetDisplayNameByID ("WIDGET_LINK_VINFO", "WFCategory", "HostType", CALLEDOR_MembershipUser.CodePage));
            if (encyclopediaLink == null)
            {
                encyclopediaLink = "http://threatinfo.example/vinfo/virusencyclo/default5.asp?VName=";
            }

            #region Prepare XML

            WFXML WFWriter = new WFXML();
            XmlDocument document = WFWriter.CreateXMLDoc();
            XmlNode node = WFWriter.CreateXMLNode (ref document, "chart");

            if (isSPNUsing == 1)
            {
                // Add rows
                DataRow[] drs = WFUtility.AlphabeticSort (dt, SortDirection.ToString(), SortField, "");

                // drs is sorted by SortField and SortDirection, so the set elements appear in
                // display order.
                foreach (DataRow dr in drs)
                {
                    XmlNode set = WFWriter.CreateXMLNode (ref document, "set");
                    WFWriter.CreateAttribute (ref document, ref set, "malware", dr["MalwareDetectionName"].ToString());
                    WFWriter.CreateAttribute (ref document, ref set, "global", dr["MalwareDetectionCount"].ToString());
                    WFWriter.CreateAttribute (ref document, ref set, "local", dr["LocalMalwareDetectionCount"].ToString());
                    WFWriter.CreateAttribute (ref document, ref set, "encyclopedialink", encyclopediaLink + dr["MalwareDetectionName"].ToString());

                    string strvirname = string.Empty;
                    // The name is converted to UTF-8 bytes, then Base64, then URL-encoded.
                    // UrlEncode is needed because Base64 can contain '+', '/' and '=', which would
                    // otherwise change meaning in the query string ('+' becomes %2b).
                    byte[] bytesvirname = System.Text.Encoding.GetEncoding ("UTF-8").GetBytes (dr["MalwareDetectionName"].ToString());
                    strvirname = System.Web.HttpUtility.UrlEncode (Convert.ToBase64String (bytesvirname));

                    // The day range is written as its numeric enum value, and virusname carries
                    // the encoded name from above.
                    string strLinkBased = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=" + WFTopXThreat.WFGroupType.TopVirus.ToString() +
                                                        "&dayrange=" + ((int) DayRange).ToString("d") +
                                                        "&virusname=" + strvirname;

                    // Adds RFKEY, SELECTION and WFCount (the local count), then wraps the URL in a
                    // window.open script, so the stored link is JavaScript rather than a plain
                    // URL.
                    MakeAdHocLink (ref strLinkBased, strReferenceKey, userSelection, dr["LocalMalwareDetectionCount"].ToString());

                    WFWriter.CreateAttribute (ref document, ref set, "link", strLinkBased);
                    node.AppendChild (set);
                }

                // Reads the first row of dt, not of the sorted array; it uses only the TimeStamp
                // column, so row order has no effect here.
                if (dt.Rows.Count > 0)
                {
                    AddGMTNode (ref document, ref node, Convert.ToDateTime (dt.Rows[0]["TimeStamp"].ToString()), StartTime);
                }
                else
                {
                    AddGMTNode (ref document, ref node, CurrentTime, StartTime);
                }
            }
            else
            {
                WFWriter.CreateAttribute (ref document, ref node, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                if (IsSettingEnabled (CmUser, 6210))
                {
                    WFWriter.CreateAttribute (ref document, ref node, "feedbacklink", "true");
                }
                AddGMTNode (ref document, ref node, CurrentTime, StartTime);
            }

            #endregion

            document.AppendChild (node);

            return document.InnerXml;
        }

        /// <summary>
        /// Bar widget: each result row produces three set elements labeled local, global and
        /// industry, taken from LocalNumber, GlobalNumber and CategoryNumber. With the feedback
        /// setting off, it writes the feedback notice instead.
        /// </summary>
        public string SPNComponentCompliance (WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string strWID, System.Web.HttpRequest Request)
        {
            DateTime StartTime = DateTime.Now;

            WFCMScope ScopeObj = new WFCMScope();

            // The industry category ID is read before the setting check, so it is fetched even
            // when no query runs.
            string industryCategoryID = WFUtility.GetIndustryCategoryId();

            StringTableXmlWrapper stForEncyclopediaLink = (StringTableXmlWrapper) XmlResourceManager.GetStringTableResource (HttpContext.Current.Server.MapPath ("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

            #region Prepare XML

            XmlDocument document = null;
            XmlNode node = null;
            XmlNode set = null;

            WFXML WFWriter = new WFXML();

            document = WFWriter.CreateXMLDoc();

            node = WFWriter.CreateXMLNode (ref document, "chart");

            int isSPNUsing = System.Int16.Parse (WFUtility.GetFeedBackConfiguration());
            if (isSPNUsing == 1)
            {
                using (SqlCommand dbCommand = new SqlCommand())
                {
                    dbCommand.CommandText = "select * from fn_SPN_GetComponentCompliance(@Range,@EndTime,@UserGuid,@Category);";
                    dbCommand.Parameters.Add ("@Range", SqlDbType.Int).Value = (int) DayRange;
                    dbCommand.Parameters.Add ("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
                    dbCommand.Parameters.Add ("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid;
                    // Convert.ToInt32 turns a null category string into 0, and a non-numeric one
                    // throws a FormatException before the query runs.
                    dbCommand.Parameters.Add ("@Category", SqlDbType.Int).Value = Convert.ToInt32 (industryCategoryID);

                    using (System.Data.DataTable dt = WFUtility.GetDBResult (dbCommand))
                    {
                        // A result with several rows repeats the local, global and industry triple
                        // once per row under the same chart root.
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Create 1st data node for spamLocal
                            set = WFWriter.CreateXMLNode (ref document, "set");
                            WFWriter.CreateAttribute (ref document, ref set, "label", "local");
                            WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["LocalNumber"], CultureInfo.InvariantCulture));
                            node.AppendChild (set);

                            // Create 2nd data node for spamGlobal
                            set = WFWriter.CreateXMLNode (ref document, "set");
                            WFWriter.CreateAttribute (ref document, ref set, "label", "global");
                            WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["GlobalNumber"], CultureInfo.InvariantCulture));
                            node.AppendChild (set);

                            // Create 3rd data node for spamIndustry
                            set = WFWriter.CreateXMLNode (ref document, "set");
                            WFWriter.CreateAttribute (ref document, ref set, "label", "industry");
                            WFWriter.CreateAttribute (ref document, ref set, "value", Convert.ToString (dr["CategoryNumber"], CultureInfo.InvariantCulture));
                            node.AppendChild (set);
                        }
                    }
                }
            }
            else
            {
                WFWriter.CreateAttribute (ref document, ref node, "feedbackdisable", "/webapp/Administration/feedback_settings.aspx");
                if (IsSettingEnabled (CmUser, 6210))
                {
                    WFWriter.CreateAttribute (ref document, ref node, "feedbacklink", "true");
                }
            }

            #endregion

            // Unlike the other widgets, the UTC time here is always the caller's CurrentTime,
            // never a database TimeStamp, and this node is added in both branches.
            AddGMTNode (ref document, ref node, CurrentTime, StartTime);
            document.AppendChild (node);

            return document.InnerXml;
        }
    }
}
