/*
 * Builds the XML page model for the list of one-time report subscriptions. GetDocument composes a
 * query over v_ReportOnetime and lets SQL do the sorting. It fills a table, asks the
 * TableDataProvider base for paging bounds, and then GenerateTableContent writes the rows of the
 * requested page as Object elements. Each row links its name to the subscription template page
 * and, once the report is complete, links its status to the report output. The date pattern picked
 * in the constructor is shared by every time shown in the table.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Text;
#region customized namespace
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
#endregion

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Summary description for OnetimeTableProvider.
    /// </summary>
    public class OnetimeTableProvider : TableDataProvider
    {
        //==================================================
        // Database Initialization
        //==================================================

        #region Declaration

        private const string SORT_NAME = "1";
        /// <summary>
        /// Sort codes double as the header column positions given to GetHeaders: 1 is Name, 4
        /// Created time and 5 Generated time. No other column offers sorting.
        /// </summary>
        private const string SORT_CREATED_TIME = "4";
        private const string SORT_GENERATED_TIME = "5";

        /// <summary>
        /// Date-time pattern for the period, created and generated times, fixed by the constructor
        /// and used for every version.
        /// </summary>
        private string strDateTimeFormat = "";
        
        #endregion

        /// <summary>
        /// Only the connection is prepared here; GetDocument builds its own data adapter on each
        /// call. The default order is most recently created first.
        /// </summary>
        public OnetimeTableProvider(string connStr, String userGuid)
        {
            conn = new SqlConnection();
            conn.ConnectionString = connStr;
            this.userGuid = userGuid;

            default_SortingASC = false;
            default_SortingFieldIndex = int.Parse(OnetimeTableProvider.SORT_CREATED_TIME);

            SystemConfigurationXmlWrapper xmlWrapper = new SystemConfigurationXmlWrapper();
            xmlWrapper.LoadFromFile("");
            // Works the same way as the history table: "1" gives a 24-hour pattern with the AM/PM
            // marker removed, and anything else keeps the resource pattern.
            string AU24H = xmlWrapper.GetValueByParameterName("m_iTableDateTimePatternEnable24H");
            if ((AU24H == null) || (AU24H == ""))
            {
                // Temp Solution for Multi-Server Installation Issues.
                strDateTimeFormat = TableResource.TableDateTimePattern;
            }
            if (AU24H == "1")
            {
                strDateTimeFormat = TableResource.TableDateTimePattern.Replace("hh","HH");
                strDateTimeFormat = strDateTimeFormat.Replace("tt", "");
            }
            else
            {
                strDateTimeFormat = TableResource.TableDateTimePattern;                
            }
        }

        /// <summary>
        /// Pages over the rows SQL returns already sorted and returns a Page document with paging
        /// control, headers and one Object per visible subscription. checkedlist is not read here.
        /// </summary>
        public override XmlDocument GetDocument(int perpage, int requestpage, string sorting, bool asc, string[] checkedlist)
        {
            StringBuilder strOutput = new StringBuilder();
            StringBuilder strbPublicOutput = new StringBuilder();

            XmlDocument xdDoc = new XmlDocument();

            // An empty sort code means a first load, so the default column and direction override
            // asc.
            if (sorting == string.Empty)
            {
                asc = default_SortingASC;
                sorting = default_SortingFieldIndex.ToString();
            }

            string strQuery = "Select *  From v_ReportOnetime ";

            // When 2.5 reports are disabled, the query excludes their version; only an integer
            // constant is appended to the text.
            if (ReportVersionAccessControl.IsDisableCM25Report)
            {
                strQuery = strQuery + "Where RPT_Version <> " + (int)TemplateVersion.CM25 +" ";
            }

            // The ORDER BY template wraps the whole query, so formatting it yields a complete
            // statement. For example, sorting "1" with asc false gives "Select *  From
            // v_ReportOnetime Order by [RPT_Name] DESC ".
            string strOrderBy = strQuery + "Order by {0} {1} ";

            if (sorting != string.Empty)
            {
                string strSortType = "ASC";
                if (!asc)
                {
                    strSortType = "DESC";
                }

                // A code other than 1, 4 or 5 leaves strQuery without an ORDER BY clause.
                switch (sorting)
                {
                    case OnetimeTableProvider.SORT_NAME:
                        strQuery = string.Format(strOrderBy, "[RPT_Name]", strSortType);
                        break;

                    case OnetimeTableProvider.SORT_CREATED_TIME:
                        strQuery = string.Format(strOrderBy, "[RPT_CreatedDate]", strSortType);
                        break;

                    case OnetimeTableProvider.SORT_GENERATED_TIME:
                        strQuery = string.Format(strOrderBy, "[RPT_LatestUpdateTime]", strSortType);
                        break;
                }
            }

            try
            {
                conn.Open();

                SqlDataAdapter pub_DataAdapter = new SqlDataAdapter(strQuery, conn);
                DataTable pub_DataTable = new DataTable();
                // Every matching row is loaded; paging only decides which of them are written.
                pub_DataAdapter.Fill(pub_DataTable);

                int publicRecordNumber = pub_DataTable.Rows.Count;

                InitPagingInfo(publicRecordNumber, perpage, requestpage);

                if (publicRecordNumber != 0)
                {
                    GenerateTableContent(ref strbPublicOutput, ref pub_DataTable, this.startrecord, this.endrecord);
                }
            }
            catch (SqlException sqlE)
            {
                // A SQL error, including one from Open, is kept in message, and the page is still
                // built with no rows.
                this.message = sqlE.Message;
            }
            finally
            {
                conn.Close();
            }

            // The nine headers match the nine Data elements per row; the last one holds the status
            // text and link.
            string[] headers = { 
                                   string.Empty, 
                                   TableResource.TableHeader_Name,
                                   TableResource.TableHeader_Description,
                                   TableResource.TableHeader_Period,
                                   TableResource.TableHeader_CreatedTime,
                                   TableResource.TableHeader_GenTime,
                                   TableResource.TableHeader_Format,
                                   TableResource.TableHeader_Size,
                                   TableResource.TableHeader_View
                               };
            string[] headerTypes = { 
                                       TableHeaderType.CheckBox,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data,
                                       TableHeaderType.Data
                                   };
            int[] hyperlinks = {
                                   int.Parse(OnetimeTableProvider.SORT_NAME),
                                   int.Parse(OnetimeTableProvider.SORT_CREATED_TIME),
                                   int.Parse(OnetimeTableProvider.SORT_GENERATED_TIME)
                               };
            string strOperationURL = "OnetimeSubscription.aspx";

            // sorting must be numeric text here or int.Parse throws.
            int currentIndex = int.Parse(sorting);

            strOutput.AppendLine("<Page>");
            //Paging part
            strOutput.AppendLine(GetPagingControlXml(perpage, requestpage));

            strOutput.AppendLine("<Table> ");
            //Header part
            strOutput.Append(GetHeaders(headers, headerTypes, hyperlinks, strOperationURL, currentIndex, asc, perpage));

            strOutput.Append(strbPublicOutput.ToString());

            strOutput.AppendLine("</Table>");
            strOutput.AppendLine("</Page>");

            // The page is built as text and parsed once, so a value with unescaped markup makes
            // LoadXml throw.
            xdDoc.LoadXml(strOutput.ToString());
            return xdDoc;
        }

        /// <summary>
        /// Maps a stored schedule code to its display label. A code outside the four known
        /// schedules gets the Unknown label instead of failing.
        /// </summary>
        private string GetFrequency(int input)
        {
            string strReturn = "";
            ScheduleType eDBFreq = (ScheduleType)input;
            switch (eDBFreq)
            {
                case ScheduleType.Daily:
                    strReturn = TableResource.TableHeader_Daily;
                    break;
                case ScheduleType.Weekly:
                    strReturn = TableResource.TableHeader_Weekly;
                    break;
				case ScheduleType.Once2Weeks:
					strReturn = TableResource.TableHeader_BiWeekly;
					break;
                case ScheduleType.Monthly:
                    strReturn = TableResource.TableHeader_Monthly;
                    break;
                default:
                    strReturn = TableResource.TableHeader_Unknown;
                    break;                
            }
            return strReturn;
        }

        /// <summary>
        /// Writes rows iStart through iEnd, 1-based and inclusive, reading view columns by
        /// position. Column 1 is the name, 2 the description, 3 and 4 the period ends, 6 the
        /// generated time, 7 the version, 8 the output format, 9 the size and 10 the status. Column
        /// 11 is the fallback location, 12 the created time and 13 the instance key.
        /// </summary>
        private void GenerateTableContent(ref StringBuilder outputBuilder, ref DataTable tableContent, int iStart, int iEnd)
        {
            // A begin date of 1 January 1900 marks a period covering all dates.
            DateTime dt = new DateTime(1900,1,1);
            for (int i = iStart - 1; i < iEnd; ++i)
            {
                DataRow aRow = tableContent.Rows[i];
                string name = aRow[1].ToString().Trim();
                string creationGuid = aRow[13].ToString();
                string templateID = aRow[0].ToString();

                string strDescription = string.Empty;
                // ToString turns DBNull into an empty string, so these checks treat null columns
                // as missing.
                if (aRow[2].ToString() != "")
                {
                    strDescription = aRow[2].ToString().Trim();
                }

                string strPeriodStart = string.Empty;
                if (aRow[11].ToString() != string.Empty)
                {
                    strPeriodStart = aRow[11].ToString();
                }

                string strPeriod = TableResource.TableHeader_NA;
                // Both period ends must be present; otherwise the period stays N/A.
                if ((aRow[3].ToString() != string.Empty) && (aRow[4].ToString() != string.Empty))
                {
                    // CM3.5 known issue begin
                    if ((DateTime)aRow[3] == dt)
                    {
                        strPeriod = TableResource.TableHeader_AllDates;
                    }
                    else
                    {
                        DateTime piBegin = (DateTime)aRow[3];
                        DateTime piEnd = (DateTime)aRow[4];
                        strPeriod = string.Format(TableResource.TableHeader_DatePeriod, piBegin.ToString(strDateTimeFormat), piEnd.ToString(strDateTimeFormat));
                    }
                    // CM3.5 known issue end
                }

                // The version column must hold a number, since it is parsed without a null check.
                // It is reused for the format, the checkbox ID and the template link.
                int nVersion = int.Parse(aRow[7].ToString());

                string strCreatedTime = TableResource.TableHeader_NA;
                if (aRow[12].ToString() != string.Empty)
                {
                    DateTime piCreatedTime = (DateTime)aRow[12];
                    strCreatedTime = piCreatedTime.ToString(strDateTimeFormat);
                }

                string strGeneratedTime = TableResource.TableHeader_NA;
                if (aRow[6].ToString() != string.Empty)
                {
                    DateTime piGeneratedTime = (DateTime)aRow[6];
                    strGeneratedTime = piGeneratedTime.ToString(strDateTimeFormat);
                }
           
                string strFormat = ReportTableUtility.GetUIFormatString(nVersion, int.Parse(aRow[8].ToString()));
                                          
                string strSize = TableResource.TableHeader_NA;
                // A size of 0 shows N/A, the same as a null size.
                if ((aRow[9].ToString() != string.Empty) && (aRow[9].ToString() != "0"))
                {
                    strSize = ReportUtility.GetFileSizeOutput(int.Parse(aRow[9].ToString()));                
                }

                string strStatus = TableResource.TableHeader_NA;
                // A null status is passed on to GetUIStatusString as -1.
                int iStatus = -1;
                if (aRow[10].ToString() != string.Empty)
                {
                    iStatus = int.Parse(aRow[10].ToString());
                }
                strStatus = ReportTableUtility.GetUIStatusString(iStatus);

                StringBuilder strbOneRow = new StringBuilder();
                strbOneRow.Append("<Object>");

                // The checkbox ID joins template ID and version with a semicolon, so a selection
                // identifies both: ID 42 with version 3 gives "42;3".
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"checkbox\" " + RowAttribute.GroupName + "=\"" + m_CheckBoxName + "\"  "
                                        + RowAttribute.ID + "=\"" + templateID + ";" + nVersion + "\" " + RowAttribute.Check + "=\"none\"/>");

                // The name links to the template page with type O, passing the version and
                // template ID; the ampersands are escaped because the URL sits inside XML.
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + SanitizeXmlAttribute(name) + "\" " + RowAttribute.HREF + "=\"SubscriptionTemplate.aspx?type=O&amp;version=" + nVersion + "&amp;subid=" + templateID + "\" />");

                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + SanitizeXmlAttribute(strDescription) + "\"/> ");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strPeriod + "\"/> ");
                
				strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strCreatedTime + "\"/> ");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strGeneratedTime + "\"/> ");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strFormat + "\" />");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strSize + "\" />");
                // The status element stays unclosed; the branch below finishes it with or without
                // link attributes.
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strStatus + "\" ");

                if (iStatus == (int)InstanceStatus.Complete)
                {
                    String strURL = "Report.aspx?InstID=@id&amp;Format=@format&amp;Location=@location";
                    // The key loses everything from its last dot before URL-encoding; a key with
                    // no dot makes Remove throw, since LastIndexOf then returns -1. Without a key,
                    // column 11 fills @id.
                    if (!string.IsNullOrEmpty(creationGuid))
                    {
                        int extPos = creationGuid.LastIndexOf('.');
                        strURL = strURL.Replace("@id", HttpUtility.UrlEncode(creationGuid.Remove(extPos)));
                    }
                    else
                    {
                        strURL = strURL.Replace("@id", strPeriodStart);
                    }
                    string strOutputFormatKey = ReportTableUtility.GetOutputFormatKey(int.Parse(aRow[7].ToString()), int.Parse(aRow[8].ToString()));
                    strURL = strURL.Replace("@format", strOutputFormatKey);
                    // Location always comes from column 11, whichever value filled @id.
                    strURL = strURL.Replace("@location", strPeriodStart);

                    // HTML output opens in a new window; other formats target the frame named
                    // hiddenFrm.
                    if ((int)aRow[8] == (int)OutputFormat.HTML)
                    {
                        strbOneRow.Append("HREF=\"" + strURL + "\" target=\"_blank\" />");
                    }
                    else
                    {
                        strbOneRow.Append("HREF=\"" + strURL + "\" target=\"hiddenFrm\" />");
                    }
                }
                else
                {
                    strbOneRow.Append(" />");
                }

                strbOneRow.Append("</Object> ");

                outputBuilder.Append(strbOneRow.ToString());
            }
        }
    }
}
