/*
 * Builds the XML page model for the run history of one report subscription. GetDocument loads the
 * instance rows that match the ID and Version set beforehand. ReviseResultTable reshapes them into
 * a fixed 13-column table with the period already rendered as text. A DataView sorts that table in
 * memory, and GenerateTableContent writes only the rows of the requested page as Object elements.
 * The TableDataProvider base supplies the paging control, headers and checkbox group name, and
 * owns the connection, command and paging fields this class fills in. The date pattern chosen once
 * in the constructor is shared by the period text and the time columns.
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
    /// Summary description for HistoryTableProvider.
    /// </summary>
    public class HistoryTableProvider : TableDataProvider
    {
        #region Declaration
        /// <summary>
        /// Each sort code is both the value callers pass as sorting and the header column position
        /// handed to GetHeaders as a clickable column: 1 is Name, 2 Period, 3 Submitted time and 4
        /// Generated time.
        /// </summary>
        private const string SORT_NAME = "1";
        private const string SORT_PERIOD = "2";
        private const string SORT_SUBMITTED_TIME = "3";
        private const string SORT_GENERATED_TIME = "4";
        /// <summary>
        /// Date-time pattern for every formatted time in the table, fixed by the constructor and
        /// also used for period text of versions other than 2.5 and 3.0.
        /// </summary>
        private string strDateTimeFormat = "";
        /// <summary>
        /// Subscription key matched against RPT_ID. It must be set through ID before GetDocument
        /// runs, because the query binds it as a 36-character fixed-length parameter.
        /// </summary>
        private string m_SubID = String.Empty;
        /// <summary>
        /// Template version matched against RPT_Version. It starts at CM50, so a provider whose
        /// Version is never set queries 5.0 instances. It also chooses the period date pattern in
        /// ReviseResultTable.
        /// </summary>
        private int m_Version = ((int)TemplateVersion.CM50);
        #endregion

        /// <summary>
        /// Only prepares the connection and command; nothing is opened until GetDocument. The
        /// default order is most recently submitted first.
        /// </summary>
        public HistoryTableProvider(string connStr, String userGuid)
        {
            conn = new SqlConnection();
            conn.ConnectionString = connStr;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            this.userGuid = userGuid;

            default_SortingASC = false;
            default_SortingFieldIndex = int.Parse(HistoryTableProvider.SORT_SUBMITTED_TIME);

            SystemConfigurationXmlWrapper xmlWrapper = new SystemConfigurationXmlWrapper ();
            xmlWrapper.LoadFromFile("");
            // A value of "1" switches the table to a 24-hour clock. Any other value, a missing one
            // included, keeps the resource pattern unchanged.
            string AU24H = xmlWrapper.GetValueByParameterName("m_iTableDateTimePatternEnable24H");
            if ((AU24H == null) || (AU24H == ""))
            {
                // Temp Solution for Multi-Server Installation Issues.
                strDateTimeFormat = TableResource.TableDateTimePattern;
            }
            if (AU24H == "1")
            {
                // For example, a pattern such as "MM/dd/yyyy hh:mm tt" becomes "MM/dd/yyyy HH:mm
                // ". The hour turns 24-hour, the AM/PM marker is dropped and its separating space
                // stays behind.
                strDateTimeFormat = TableResource.TableDateTimePattern.Replace("hh","HH");
                strDateTimeFormat = strDateTimeFormat.Replace("tt", "");
            }   
            else
            {
                strDateTimeFormat = TableResource.TableDateTimePattern;                
            }
        }

        public string ID
        {
            set
            {
                m_SubID = value;
            }
            get
            {
                return m_SubID;
            }
        }
        
        /// <summary>
        /// Accepts "2.5", "3.0" or "5.0"; any other text, null included, falls back to 5.0 rather
        /// than failing. The getter returns the display string derived from the stored number, and
        /// that string is what the header sort links carry back.
        /// </summary>
        public string Version
        {
            set
            {
                switch (value)
                {
                    case "2.5":
                        m_Version = (int)TemplateVersion.CM25;
                        break;
                    case "3.0":
                        m_Version = (int)TemplateVersion.CM30;
                        break;
                    case "5.0":
                        m_Version = (int)TemplateVersion.CM50;
                        break;
                    default:
                        m_Version = (int)TemplateVersion.CM50;;
                        break;
                }
            }
            get
            {
                return ReportTableUtility.GetUIVersionString(m_Version);
            }
        }

        /// <summary>
        /// Runs the query, sorts and pages in memory, and returns a Page document. The document
        /// holds the paging control, the header row and one Object per visible instance.
        /// checkedlist is not read here.
        /// </summary>
        public override XmlDocument GetDocument(int perpage, int requestpage, string sorting, bool asc, string[] checkedlist)
        {
            XmlDocument xdDoc = new XmlDocument();
            StringBuilder strbXML = new StringBuilder();
            StringBuilder strbPublicOutput = new StringBuilder();

            // Both filters are bound as parameters, so ID and Version must already hold the wanted
            // subscription.
            string strQuery = "Select * from v_ReportInstance where RPT_ID= @m_SubID and RPT_Version =@version ";

            // Open and Fill run before the try block, so a failure there propagates to the caller
            // instead of being stored in message.
            conn.Open();
            cmd.CommandText = strQuery;
            cmd.Parameters.Add("@m_SubID", SqlDbType.Char, 36).Value = m_SubID;
            cmd.Parameters.Add("@version", SqlDbType.Int).Value = m_Version;

            SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd);
            DataTable table = new DataTable();
            dataAdapter.Fill(table);
            // From here on only the reshaped table is used; its column names are the ones the sort
            // expressions below refer to.
            DataTable publicTable = ReviseResultTable(ref table);

            string strOrderBy = "{0} {1}";
            string strSortType = "ASC";
            // An empty sort code means a first load: the default column and direction replace
            // whatever asc was passed.
            if (sorting == string.Empty)
            {
                sorting = default_SortingFieldIndex.ToString();
                asc = default_SortingASC;
            }
            if(!asc)
            {
                strSortType = "DESC";
            }

            try
            {
                switch (sorting)
                {
                    case HistoryTableProvider.SORT_NAME:
                        strOrderBy = string.Format(strOrderBy, "[RPT_Name]", strSortType);
                        break;
                    case HistoryTableProvider.SORT_PERIOD:
                        strOrderBy = string.Format(strOrderBy, "[RPT_Period]", strSortType);
                        break;
                    case HistoryTableProvider.SORT_SUBMITTED_TIME:
                        strOrderBy = string.Format(strOrderBy, "[RPT_SubmittedTime]", strSortType);
                        break;
                    case HistoryTableProvider.SORT_GENERATED_TIME:
                        strOrderBy = string.Format(strOrderBy, "[RPT_CompletedTime]", strSortType);
                        break;
                }

                // Sorting happens in memory through a DataView, and ToTable copies the rows in
                // view order so that index-based paging follows the chosen order. RPT_Period is a
                // text column, so a period sort orders by its rendered text.
                if (sorting != string.Empty)
                {
                    DataView dataView = new DataView(publicTable);
                    dataView.Sort = strOrderBy;
                    publicTable = dataView.ToTable();
                }

                int publicRecordNumber = publicTable.Rows.Count;

                // The base computes startrecord and endrecord for the requested page from the
                // total row count.
                InitPagingInfo(publicRecordNumber, perpage, requestpage);

                // With zero rows no content is generated, but the document still carries the
                // paging control and headers.
                if (publicRecordNumber != 0)
                {
                    GenerateTableContent(ref strbPublicOutput, ref publicTable, this.startrecord, this.endrecord);
                }
            }
            catch (SqlException sqlE)
            {
                // A SQL error leaves the page empty and exposes its text through message; the
                // finally block closes the connection either way.
                this.message = sqlE.Message;
            }
            finally
            {
                conn.Close();
            }

            // The eight headers line up with the eight Data elements each row emits: checkbox,
            // name, period, submitted, generated, format, size, and the view column that carries
            // the status text and link.
            string[] headers = { 
                                   string.Empty, 
                                   TableResource.TableHeader_Name, 
                                   TableResource.TableHeader_Period, 
                                   TableResource.TableHeader_SubmittedTime, 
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
                                       TableHeaderType.Data
                                   };
            int[] hyperlinks = {
                                   int.Parse(HistoryTableProvider.SORT_NAME), 
                                   int.Parse(HistoryTableProvider.SORT_PERIOD), 
                                   int.Parse(HistoryTableProvider.SORT_SUBMITTED_TIME),
                                   int.Parse(HistoryTableProvider.SORT_GENERATED_TIME)
                               };
            // The ampersand is written as &amp; because the URL is embedded in XML text that
            // LoadXml parses.
            string strOperationURL = "History.aspx?rptid=" + ID + "&amp;version=" + Version;

            // sorting must hold digits here or int.Parse throws; after the empty-string default
            // above it holds at least the default code.
            int currentIndex = int.Parse(sorting);

            strbXML.Append("<Page>");            
            //Paging part
            strbXML.Append(GetPagingControlXml(perpage, requestpage));
            //Table part
            strbXML.Append("<Table> ");
            //Header part
            strbXML.Append(GetHeaders(headers, headerTypes, hyperlinks, strOperationURL, currentIndex, asc, perpage));

            //Data part
            strbXML.Append(strbPublicOutput.ToString());
            strbXML.Append("</Table> </Page>");
            
            // The whole page is built as text and parsed once, so any unescaped markup in a value
            // makes LoadXml throw.
            xdDoc.LoadXml(strbXML.ToString());
            return xdDoc;
        }

        /// <summary>
        /// Writes rows iStart through iEnd of the revised table, taking iStart as 1-based and iEnd
        /// as inclusive: for 11 and 20 the loop reads indexes 10 to 19. Columns are read by
        /// position in the layout ReviseResultTable defines.
        /// </summary>
        private void GenerateTableContent(ref StringBuilder outputBuilder, ref DataTable tableContent, int iStart, int iEnd)
        {
            for (int i = iStart - 1; i < iEnd; ++i)
            {
                DataRow aRow = tableContent.Rows[i];
                string name = aRow[2].ToString().Trim();
                // Column 12 is RPT_InstanceLocation, used as the instance key for the report link.
                string instanceGuid = aRow[12].ToString().Trim();
                string instanceID = aRow[0].ToString().Trim();
                string period = TableResource.TableHeader_NA;
                
                period = aRow[3].ToString();
                string submittedTime = TableResource.TableHeader_NA;
                // ToString turns DBNull into an empty string, so this test skips null times and
                // leaves the N/A label.
                if (aRow[9].ToString() != string.Empty)
                {
                    DateTime piSubmittedTime = (DateTime)aRow[9];
                    submittedTime = piSubmittedTime.ToString(strDateTimeFormat);
                }

                string generatedTime = TableResource.TableHeader_NA;
                if (aRow[10].ToString() != string.Empty)
                {
                    DateTime piGeneratedTime = (DateTime)aRow[10];
                    generatedTime = piGeneratedTime.ToString(strDateTimeFormat);
                }

                // In the revised layout, column 5 is RPT_Version and column 4 is RPT_OutputFormat.
                string format = ReportTableUtility.GetUIFormatString(int.Parse(aRow[5].ToString()), int.Parse(aRow[4].ToString()));

                // Size
                string size = TableResource.TableHeader_NA;
                if (aRow[7].ToString() != string.Empty)
                {
                    size = ReportUtility.GetFileSizeOutput(int.Parse(aRow[7].ToString()));
                }

                string status = TableResource.TableHeader_NA;
                // A null status is passed on to GetUIStatusString as -1.
                int iStatus = -1;
                if (aRow[8].ToString() != string.Empty)
                {
                    iStatus = int.Parse(aRow[8].ToString());
                }
                status = ReportTableUtility.GetUIStatusString(iStatus);

                StringBuilder strbOneRow = new StringBuilder();
                strbOneRow.Append("<Object> ");

                // The checkbox carries the instance ID so a selected row can be tied back to its
                // instance.
                strbOneRow.Append("<Data Type=\"checkbox\" Groupname=\"" + m_CheckBoxName + "\"  " +
                    RowAttribute.ID + "=\"" + instanceID + "\" " + RowAttribute.Check + "=\"none\"/>");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + SanitizeXmlAttribute(name) + "\"/> ");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + period + "\"/> ");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + submittedTime + "\" />");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + generatedTime + "\" />");
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + format + "\" />");
                
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + size + "\" />");
                // The status element is left unclosed; the branch below either adds link
                // attributes and closes it, or closes it bare.
                strbOneRow.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + status + "\" ");
               
                // Only completed instances get a link to their output.
                if (iStatus == (int)InstanceStatus.Complete)
                {
                    String strURL = "Report.aspx?InstID=@id&amp;Format=@format&amp;Location=@location";
                    if (!string.IsNullOrEmpty(instanceGuid))
                    {
                        // Everything from the last dot onward is removed before URL-encoding. A
                        // value with no dot makes LastIndexOf return -1, which Remove rejects with
                        // an exception.
                        int extPos = instanceGuid.LastIndexOf('.');
                        strURL = strURL.Replace("@id", HttpUtility.UrlEncode(instanceGuid.Remove(extPos)));
                    }
                    else
                    {
                        //compatible with the old format of instance guid
                        strURL = strURL.Replace("@id", instanceID);
                    }
                    string strOutputFormatKey = ReportTableUtility.GetOutputFormatKey(int.Parse(aRow[5].ToString()), int.Parse(aRow[4].ToString()));
                    strURL = strURL.Replace("@format", strOutputFormatKey);
                    // Location always carries the instance ID, whichever key filled @id.
                    strURL = strURL.Replace("@location", instanceID);

                    // HTML output opens in a new window; other formats target the frame named
                    // hiddenFrm.
                    if ((int)aRow[4] == (int)OutputFormat.HTML)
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

        /// <summary>
        /// Copies each view row into a table with fixed names and types and folds the two period
        /// columns 3 and 4 into one text column. Every column after them therefore shifts down by
        /// one: source 5 lands in 4, and source 13 lands in 12.
        /// </summary>
        private DataTable ReviseResultTable(ref DataTable table)
        {
            // A begin date of 1 January 1900 marks a period that covers all dates.
            DateTime dt = new DateTime(1900, 1, 1);
            DataTable newtable = new DataTable(table.TableName);
            newtable.Columns.Add("RPT_InstanceID", typeof(string));            
            newtable.Columns.Add("RPT_ID", typeof(string));
            newtable.Columns.Add("RPT_Name", typeof(string));
            newtable.Columns.Add("RPT_Period", typeof(string));
            newtable.Columns.Add("RPT_OutputFormat", typeof(int));
            newtable.Columns.Add("RPT_Version", typeof(int));
            newtable.Columns.Add("ReportType", typeof(string));
            newtable.Columns.Add("RPT_Size", typeof(int));
            newtable.Columns.Add("RPT_Status", typeof(int));
            newtable.Columns.Add("RPT_SubmittedTime", typeof(DateTime));
            newtable.Columns.Add("RPT_CompletedTime",typeof(DateTime));
            newtable.Columns.Add("RPT_IsUseCalendarDay", typeof(int));
            newtable.Columns.Add("RPT_InstanceLocation", typeof(string));
            
            foreach (DataRow row in table.Rows)
            {
                DataRow newRow = newtable.NewRow();
                newRow[1] = row[1];
                newRow[0] = row[0];
                newRow[2] = row[2];

                // The period is rendered only when both ends are non-null; otherwise it reads N/A.
                if ((row[3].ToString() != "") && (row[4].ToString() != ""))
                {
                    // CM3.5 known issue begin
                    if ((DateTime)row[3] == dt)
                    {
                        newRow[3] = TableResource.TableHeader_AllDates;
                    }
                    else
                    {
                        DateTime piBegin = (DateTime)row[3];
                        DateTime piEnd = (DateTime)row[4];
                        // Versions 2.5 and 3.0 show the date-only pattern; every other version
                        // shows the configured date-time pattern.
                        if (m_Version == (int)TemplateVersion.CM25 || m_Version == (int)TemplateVersion.CM30)
                        {
                            newRow[3] = string.Format(TableResource.TableHeader_DatePeriod, piBegin.ToString(TableResource.TableDatePattern), piEnd.ToString(TableResource.TableDatePattern));
                        }
                        else
                        {
                            newRow[3] = string.Format(TableResource.TableHeader_DatePeriod, piBegin.ToString(strDateTimeFormat), piEnd.ToString(strDateTimeFormat));
                        }
                    }
                    // CM3.5 known issue end
                }
                else
                {
                    newRow[3] = TableResource.TableHeader_NA;
                }
                newRow[4] = row[5];
                newRow[5] = row[6];
                newRow[6] = row[7];
                newRow[7] = row[8];
                newRow[8] = row[9];
                newRow[9] = row[10];
                newRow[10] = row[11];
                newRow[11] = row[12];
                newRow[12] = row[13];
                
                newtable.Rows.Add(newRow);
            }
            return newtable;
        }
    }
}
