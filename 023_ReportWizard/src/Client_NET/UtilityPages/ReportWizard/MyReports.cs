/*
 * Builds the XML page for the current user's list of generated reports, with a paging control,
 * column headers and one row per report on the requested page. The constructor picks a 12- or
 * 24-hour date pattern from system configuration. GetDocument runs a stored procedure for the
 * user. It then passes the rows through ReviseResultTable, which turns the two period dates into
 * one display string, and sorts them in memory. GenerateTableContent then writes only the rows in
 * the paging range. A database error is kept in message and still yields a page with headers but
 * no rows.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Data.Sql;
using System.Data.Common;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Supplies the report list table for MyReports.aspx. The sort keys below are the string forms
    /// of the column indexes the page sends back as its sorting argument.
    /// </summary>
    public class MyReportTableProvider: TableDataProvider
    {
        private const string SORT_NAME = "0";               // column: Report name    
        private const string SORT_PERIOD = "1";             // column: Period    
        private const string SORT_SUBMITTED_TIME = "2";     // column: Submitted Time
        private const string SORT_GENERATED_TIME = "3";     // column: Generated Time

        private string strDateTimeFormat = "";
 
        /// <summary>
        /// The connection is opened and closed again inside each GetDocument call. With no sort
        /// chosen, the table falls back to submitted time, newest first.
        /// </summary>
        public MyReportTableProvider(string connStr, string userGuid)
        {
            conn = new SqlConnection();
            conn.ConnectionString = connStr;
            this.userGuid = userGuid;
           
            default_SortingASC = false;
            default_SortingFieldIndex = int.Parse(MyReportTableProvider.SORT_SUBMITTED_TIME);

            //Get 24-hours format setting 
            SystemConfigurationXmlWrapper sysCfg = new SystemConfigurationXmlWrapper();
            sysCfg.LoadFromFile(string.Empty);
            string sys24HTag = sysCfg.GetValueByParameterName("m_iTableDateTimePatternEnable24H");
            // Only the value "1" changes the pattern; the else branch below sets the resource
            // pattern again for every other value, so this empty check changes nothing. For a
            // pattern such as "MM/dd/yyyy hh:mm tt", "1" gives "MM/dd/yyyy HH:mm ", with the AM/PM
            // marker removed.
            if (sys24HTag == null || sys24HTag == "")
            {
                strDateTimeFormat = TableResource.TableDateTimePattern;
            }
            if (sys24HTag == "1")
            {
                strDateTimeFormat = TableResource.TableDateTimePattern.Replace("hh", "HH");
                strDateTimeFormat = strDateTimeFormat.Replace("tt", "");
            }
            else
            {
                strDateTimeFormat = TableResource.TableDateTimePattern;
            }
        }

        /// <summary>
        /// Returns a Page element holding the paging control and a Table of headers and rows. The
        /// checkedlist argument is not read here.
        /// </summary>
        public override XmlDocument GetDocument(int perpage, int requestpage, String sorting, bool asc, String[] checkedlist)
        {
            // Initialize
            StringBuilder outputBuilder = new StringBuilder();
            StringBuilder strBuilder = new StringBuilder();
            XmlDocument xmlDocument = new XmlDocument();

            String orderBy = "ASC";
            String orderByFormat = "{0} {1}";

            // An empty sort argument also replaces the caller's direction, so the default view is
            // always descending by submitted time.
            if (sorting == string.Empty)
            {
                sorting = default_SortingFieldIndex.ToString();
                asc = default_SortingASC;
            }

            if(!asc)
            {
                orderBy = "DESC";
            }
            
            // Produces a DataView sort expression such as "[RPT_SubmittedTime] DESC". The names
            // are those of the revised table, not of the stored procedure's output.
            switch (sorting)
            {
                case MyReportTableProvider.SORT_NAME:
                    orderByFormat = string.Format(orderByFormat, "[RPT_Name]", orderBy);
                    break;
                case MyReportTableProvider.SORT_PERIOD:
                    orderByFormat = string.Format(orderByFormat, "[RPT_Period]", orderBy);
                    break;
                case MyReportTableProvider.SORT_SUBMITTED_TIME:
                    orderByFormat = string.Format(orderByFormat, "[RPT_SubmittedTime]", orderBy);
                    break;
                case MyReportTableProvider.SORT_GENERATED_TIME:
                    orderByFormat = string.Format(orderByFormat, "[RPT_CompletedTime]", orderBy);
                    break;
            }

            
            string sqlstr = "";

            try
            {
                sqlstr = "exec sp_ACL_GetMyReportInstanceList @UserGuid";

                conn.Open();
                SqlDataAdapter SqlAdapter = new SqlDataAdapter(sqlstr, conn);
                // The user GUID goes in as a parameter; a null GUID is sent as an empty string.
                SqlAdapter.SelectCommand.Parameters.AddWithValue("@UserGuid", userGuid ?? string.Empty);
                DataTable tableContent = new DataTable();
                SqlAdapter.Fill(tableContent);

                // Re-create dataview to display name & type
                tableContent = ReviseResultTable(ref tableContent);

                // sorting was filled with the default index above, so this check is always true
                // here.
                if (sorting != string.Empty)
                {
                    DataView SortView = new DataView(tableContent);
                    SortView.Sort = orderByFormat;

                    tableContent = SortView.ToTable();
                }
                
                int recordCount = tableContent.Rows.Count;

                // Computes startrecord and endrecord for the requested page from the full, already
                // sorted row count. They are used as a 1-based inclusive range.
                base.InitPagingInfo(recordCount, perpage, requestpage);
                if (recordCount != 0)
                {
                    GenerateTableContent(ref strBuilder, ref tableContent, startrecord, endrecord);
                }
            }
            catch (SqlException e)
            {
                message = e.Message;
            }
            finally
            {
                conn.Close();
            }
            
            String[] sHeaders = new string[] {TableResource.TableHeader_Name,
                TableResource.TableHeader_Period,
                TableResource.TableHeader_SubmittedTime,
                TableResource.TableHeader_GenTime,
                TableResource.TableHeader_Format,
                TableResource.TableHeader_Size,
                TableResource.TableHeader_View};
            String[] sHeaderType = new string[] {TableHeaderType.Data,
                TableHeaderType.Data,
                TableHeaderType.Data,
                TableHeaderType.Data,
                TableHeaderType.Data,
                TableHeaderType.Data,
                TableHeaderType.Data};
             
            int[] columnToSortMap = new int[] {int.Parse(SORT_NAME),
                int.Parse(SORT_PERIOD),
                int.Parse(SORT_SUBMITTED_TIME),
                int.Parse(SORT_GENERATED_TIME)
            };

            String sortingPage = "MyReports.aspx";
            // The header row uses this to mark the sorted column. It is parsed after the try
            // block, so it runs even when the query failed.
            int showingSortedColumn = int.Parse(sorting);

            outputBuilder.AppendLine("<Page>");
		    outputBuilder.AppendLine(this.GetPagingControlXml(perpage, requestpage));
		    outputBuilder.AppendLine("<Table> ");

            outputBuilder.Append(this.GetHeaders(sHeaders, sHeaderType, columnToSortMap, sortingPage, showingSortedColumn, asc, perpage));
            outputBuilder.Append(strBuilder.ToString());

            outputBuilder.AppendLine("</Table>");
            outputBuilder.AppendLine("</Page>");

            // Return xmldocument
            xmlDocument.LoadXml(outputBuilder.ToString());

            return xmlDocument;
        }

        /// <summary>
        /// Re-create result table into a new table that be customized display name and type
        /// adding and removing columns and rows.
        /// </summary>
        /// <param name="table">Data table retrieved from database</param>
        /// <returns>Result table with display name and type</returns>
        private DataTable ReviseResultTable(ref DataTable table)
        {
            DateTime defaultDate = new DateTime(1900, 1, 1);
            DataTable revisiontable = new DataTable(table.TableName);

            /* Natural
             * 0 => RPT_InstanceID
             * 1 => RPT_ID
             * 2 => RPT_Name
             * 3 => RPT_Period
             * 4 => RPT_OutputFormat
             * 5 => RPT_Version
             * 6 => RPT_Type
             * 7 => RPT_Size
             * 8 => RPT_Status
             * 9 => RPT_SubmittedTime
             * 10=> RPT_CompletedTime
             * 11=> RPT_IsUseCalendarDay
             * 12=> RPT_InstanceLocation
            */

            revisiontable.Columns.Add("RPT_InstanceID",typeof(string));
            revisiontable.Columns.Add("RPT_ID", typeof(string));
            revisiontable.Columns.Add("RPT_Name", typeof(string));
            revisiontable.Columns.Add("RPT_Period", typeof(string));
            revisiontable.Columns.Add("RPT_OutputFormat", typeof(int));
            revisiontable.Columns.Add("RPT_Version", typeof(int));
            revisiontable.Columns.Add("ReportType", typeof(string));
            revisiontable.Columns.Add("RPT_Size", typeof(int));
            revisiontable.Columns.Add("RPT_Status", typeof(int));
            revisiontable.Columns.Add("RPT_SubmittedTime", typeof(DateTime));
            revisiontable.Columns.Add("RPT_CompletedTime", typeof(DateTime));
            revisiontable.Columns.Add("RPT_IsUseCalendarDay", typeof(int));
            revisiontable.Columns.Add("RPT_InstanceLocation", typeof(string));

            foreach (DataRow row in table.Rows)
            {
                DataRow newRow = revisiontable.NewRow();
                newRow[1] = row[1];
                newRow[0] = row[0];
                newRow[2] = row[2];

                // Built layout rows.
                
                if (row[3].ToString() != "" && row[4].ToString() != "")
                {
                    if ((DateTime)row[3] == defaultDate)
                    {
                        newRow[3] = TableResource.TableHeader_AllDates;
                    }
                    else
                    {
                        DateTime start = (DateTime)row[3];
                        DateTime end = (DateTime)row[4];

                        // The two event report types show dates only. Every other type shows date
                        // and time in the 12- or 24-hour pattern.
                        if ((Int32)row[7] != (int)ReportTable.ReportType.ReportForExceptionEvents && (Int32)row[7] != (int)ReportTable.ReportType.ReportForEvents)
                        {
                            newRow[3] = string.Format(TableResource.TableHeader_DatePeriod,
                                start.ToString(strDateTimeFormat),
                                end.ToString(strDateTimeFormat));
                        }
                        else
                        {
                            newRow[3] = string.Format(TableResource.TableHeader_DatePeriod,
                                start.ToString(TableResource.TableDatePattern),
                                end.ToString(TableResource.TableDatePattern));
                        }
                    }
                }
                else
                {
                    // Not define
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

                revisiontable.Rows.Add(newRow);
            }

            return revisiontable;
        }

        /// <summary>
        /// Generate table content
        /// </summary>
        /// <param name="outputBuilder">string output cache</param>
        /// <param name="tableContent">Data table output string</param>
        /// <param name="iStart">Display range start</param>
        /// <param name="iEnd">Display range end</param>
        private void GenerateTableContent(ref StringBuilder outputBuilder, ref DataTable tableContent, int iStart, int iEnd)
        {
            for (int iRecordLoop = iStart - 1; iRecordLoop < iEnd; iRecordLoop++)
            {
                DataRow value = tableContent.Rows[iRecordLoop];

                string strRptName = value[2].ToString().Trim();
                // Column 12 holds the instance location. The name strRptType stands as is.
                string strRptType = value[12].ToString().Trim();
                string strRptInstanceID = value[0].ToString();

                string strPeriod = value[3].ToString();

                string strSubmittedTime = TableResource.TableHeader_NA;
                if(value[9].ToString() != string.Empty)
                {
                    DateTime TimeValue = (DateTime)value[9];
                    strSubmittedTime = TimeValue.ToString(strDateTimeFormat);
                }
                
                string strGenerated = TableResource.TableHeader_NA;
                if (value[10].ToString() != string.Empty)
                {
                    DateTime TimeValue = (DateTime)value[10];
                    strGenerated = TimeValue.ToString(strDateTimeFormat);
                }

                // The UI format text is built from column 5 (version) and column 4 (output
                // format), in that order.
                string strRptFilaFormat = ReportTableUtility.GetUIFormatString(int.Parse(value[5].ToString()), int.Parse(value[4].ToString()));

                string strSize = TableResource.TableHeader_NA;
                // A missing size or a size of 0 shows as not available.
                if (value[7].ToString() != string.Empty && value[7].ToString()!="0")
                {
                    strSize = ReportUtility.GetFileSizeOutput(int.Parse(value[7].ToString()));
                }

                string strStatus = TableResource.TableHeader_NA;
                
                // A missing status is passed on as -1, so GetUIStatusString still receives a
                // number.
                int iStatus = -1;
                if (value[8].ToString() != "")
                {
                    iStatus = int.Parse(value[8].ToString());
                }

                strStatus = ReportTableUtility.GetUIStatusString(iStatus);
           
                
                // Padding table row.
                StringBuilder sbRecord = new StringBuilder();
                sbRecord.Append("<Object>");
                // Only the report name is run through SanitizeXmlAttribute; the other cell values
                // are inserted as they are.
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + SanitizeXmlAttribute(strRptName) + "\"/> ");
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strPeriod + "\"/> ");
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strSubmittedTime + "\" />");
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strGenerated + "\" />");
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strRptFilaFormat + "\" />");
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strSize + "\" />");
                // This last cell is left without its closing "/>", so that a download link can be
                // added below before the tag is closed.
                sbRecord.Append("<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + strStatus + "\" ");
                
                // Dont allow download if it is not still generated
                if (iStatus == 110)
                {
                    // The ampersands are written as &amp; because the URL ends up inside an XML
                    // attribute.
                    String urlFormat = "Report.aspx?InstID=@id&amp;Format=@format&amp;Location=@location";

                    if (!string.IsNullOrEmpty(strRptType))
                    {
                        //We make the file name blur.
                        int i = strRptType.LastIndexOf('.');
                        urlFormat = urlFormat.Replace("@id", HttpUtility.UrlEncode(i >= 0 ? strRptType.Remove(i) : strRptType));
                    }
                    else
                    {
                        urlFormat = urlFormat.Replace("@id", strRptInstanceID);
                    }

                    string sFormat = ReportTableUtility.GetOutputFormatKey(int.Parse(value[5].ToString()), int.Parse(value[4].ToString()));

                    urlFormat = urlFormat.Replace("@format", sFormat);
                    urlFormat = urlFormat.Replace("@location", strRptInstanceID);
                    // HTML output opens in a new browser window. Other formats load into the frame
                    // named hiddenFrm.
                    if ((int)value[4] == (int)OutputFormat.HTML)
                    {
                        sbRecord.Append("HREF=\"" + urlFormat + "\" target=\"_blank\" />");
                    }
                    else
                    {
                        sbRecord.Append("HREF=\"" + urlFormat + "\" target=\"hiddenFrm\" />");
                    }
                }
                else
                {
                    sbRecord.Append(" />");
                }

                sbRecord.Append("</Object> ");
                
                outputBuilder.Append(sbRecord.ToString());
            }
        }

    }
}
