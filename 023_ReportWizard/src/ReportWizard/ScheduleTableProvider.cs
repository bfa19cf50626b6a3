/*
 * Lists scheduled report subscriptions as page-and-table XML, one row per subscription. Each row
 * has a name, description, readable frequency, created, last-generated and next-run times, a
 * history link and an enable/disable switch. GetDocument reads v_ReportSchedule, and
 * ReviseResultTable reshapes its positional columns into the fixed layout that the sort
 * expressions and GenerateTableContent rely on. A DataView then sorts the rows, and the base
 * class's paging values choose which ones are written. The constructor fixes two date formats from
 * a configuration setting, and every row shares them. GetFrequency, GetDay and GetMonthlyDate turn
 * the schedule columns into localized TableResource text.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    using System;
    using System.Data;
    using System.Xml;
    using System.Text;
    using System.Data.SqlClient;
    using AlmeZo.CALLEDOR.Utilities.Web;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
    public class ScheduleTableProvider : AlmeZo.CALLEDOR.Utilities.Web.TableDataProvider
        {
        /// <summary>
        /// Sort keys are header column positions held as strings: 1 Name, 3 Frequency, 4 Created, 5
        /// Last generated, 6 Next schedule; GetDocument matches the sorting argument against them
        /// and parses them into the sortable list.
        /// </summary>
        private const string SORT_NAME = "1";
        private const string SORT_FREQUENCY = "3";
        private const string SORT_CREATED_TIME = "4";
        private const string SORT_GENERATED_TIME = "5";
        private const string SORT_NEXT_SCHEDULE = "6";

        /// <summary>
        /// Written only by RequestPage; GetDocument takes the page from its own requestpage
        /// argument.
        /// </summary>
        private int currentpage;
        /// <summary>
        /// A string to hold the formatting value for the date.
        /// </summary>
        private string strDateTimeFormat =  "";
        /// <summary>
        /// Format for the time of day placed inside the frequency text that GetFrequency builds.
        /// </summary>
        private string strDateTimeFormatForFreq = "";

        /// <summary>
        /// The default view is newest-created first: descending on column 4.
        /// </summary>
        public ScheduleTableProvider(string connStr, string userGuid)
        {
            conn = new SqlConnection();
            conn.ConnectionString = connStr;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            this.userGuid = userGuid;
            this.default_SortingASC = false;
            this.default_SortingFieldIndex = int.Parse(ScheduleTableProvider.SORT_CREATED_TIME);

            //
            // Load TableDateTimePattern from cgi setting.
            //
            SystemConfigurationXmlWrapper cgi = new SystemConfigurationXmlWrapper();
            cgi.LoadFromFile("");
            // Only the value "1" switches both patterns to 24-hour form; null, empty or any other
            // value keeps the resource patterns unchanged.
            string strEnable24H = cgi.GetValueByParameterName("m_iTableDateTimePatternEnable24H");
            if ( strEnable24H == null || strEnable24H == "" )
            {
                strDateTimeFormat = global::AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard.TableResource.TableDateTimePattern;
                strDateTimeFormatForFreq = global::AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard.TableResource.TableHeader_TimeFormat;
            }


            if( strEnable24H == "1")
            {
                // hh (12-hour) becomes HH (24-hour) and the tt AM/PM designator is dropped; for
                // example, a pattern "hh:mm tt" would become "HH:mm " with its trailing space
                // kept.
                strDateTimeFormat = TableResource.TableDateTimePattern.Replace("hh", "HH");
                strDateTimeFormat = strDateTimeFormat.Replace("tt", "");
                strDateTimeFormatForFreq = TableResource.TableHeader_TimeFormat.Replace("hh", "HH");
                strDateTimeFormatForFreq = strDateTimeFormatForFreq.Replace("tt", "");
            }
            else
            {
                strDateTimeFormat = global::AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard.TableResource.TableDateTimePattern;
                strDateTimeFormatForFreq = global::AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard.TableResource.TableHeader_TimeFormat;
            }

        }
        public int RequestPage
        {
            set
            {
                currentpage = value;
            }
        }

        /// <summary>
        /// On SqlException the error text goes to message, and the page is still returned with
        /// headers and paging but no data rows.
        /// </summary>
        public override System.Xml.XmlDocument GetDocument(int perpage, int requestpage, string sorting, bool asc,string[] checkedlist)
        {
            StringBuilder builderTable = new StringBuilder();
            StringBuilder builderContent = new StringBuilder();

            XmlDocument doc = new XmlDocument();

            try
            {
                string sqlstr = "Select * From v_ReportSchedule ";
                // When IsDisableCM25Report is set, rows whose RPT_Version equals
                // TemplateVersion.CM25 are excluded in the query.
                if( ReportVersionAccessControl.IsDisableCM25Report)
                        sqlstr += "Where RPT_Version <> " + (int) TemplateVersion.CM25 + " ";
                conn.Open();
                SqlDataAdapter myAdapter = new SqlDataAdapter(sqlstr,this.conn);
                DataTable myDT = new DataTable();
                myAdapter.Fill(myDT);
                // Reshaping comes before sorting because the sort expressions below name the
                // revised columns.
                myDT = ReviseResultTable(ref myDT);

                // An empty key means no sort was requested, so both the column and the direction
                // fall back to the defaults, overriding the asc argument.
                if ( sorting == string.Empty )
                {
                    asc = default_SortingASC;
                    sorting = default_SortingFieldIndex.ToString();
                }

                string param_sort = @"{0} {1} ";
                string param_asc = "ASC";

                if ( ! asc  )
                    param_asc = "DESC";

                // For example, sorting "3" with asc true gives "[Frequency] ASC ", which sorts by
                // the generated frequency text, since the revised column is a string; an unknown
                // key leaves Sort empty and keeps the query's row order.
                switch ( sorting )
                {
                    case ScheduleTableProvider.SORT_NAME:
                        param_sort = string.Format( param_sort , "[ReportName]" , param_asc );
                        break;

                    case ScheduleTableProvider.SORT_FREQUENCY:
                        param_sort = string.Format( param_sort , "[Frequency]" , param_asc );
                        break;

                    case ScheduleTableProvider.SORT_CREATED_TIME:
                        param_sort = string.Format( param_sort , "[RPT_CreatedDate]" , param_asc );
                        break;

                    case ScheduleTableProvider.SORT_GENERATED_TIME:
                        param_sort = string.Format( param_sort , "[LastGeneratedDate]" , param_asc );
                        break;

                    case ScheduleTableProvider.SORT_NEXT_SCHEDULE:
                        param_sort = string.Format( param_sort , "[NextSubmitTime]" , param_asc );
                        break;

                        default:
                        param_sort = string.Empty;
                        break;
                }

                DataView myView = new DataView(myDT);
                myView.Sort = param_sort;
                // ToTable materializes the sorted order, so the Rows indices used for paging
                // follow it.
                myDT = myView.ToTable();

                int totalrecordcount = myDT.Rows.Count;
                // Appended to each row's status-change link so that the current page, page size,
                // sort key and direction travel with the request.
                string param_status = "&amp;current=" + requestpage + "&amp;paging=" + perpage.ToString() + "&amp;sort=" + sorting + "&amp;asc=" + asc.ToString().ToLower();

                // startrecord and endrecord, read right after this call, are passed on as the row
                // range to write.
                InitPagingInfo(totalrecordcount,perpage,requestpage);
                if ( totalrecordcount != 0  )
                {
                    GenerateTableContent( ref builderContent , ref myDT , startrecord , endrecord , param_status );
                }
            }
            catch (SqlException e)
            {
                message = e.Message;
                // Defaults are reapplied here because int.Parse(sorting) below still needs a
                // numeric key when the query failed before they were set.
                if ( sorting == string.Empty )
                {
                    asc = default_SortingASC;
                    sorting = default_SortingFieldIndex.ToString();
                }
            }
            finally
            {
                // Runs after both success and failure, so the connection is closed either way.
                conn.Close();
            }
            string[] header = new string[] { 
                String.Empty , 
                TableResource.TableHeader_Name, 
                TableResource.TableHeader_Description,
                TableResource.TableHeader_Frequency , 
                TableResource.TableHeader_CreatedTime, 
                TableResource.TableHeader_LastGenTime ,
                TableResource.TableHeader_NextSchedule,
                TableResource.TableHeader_History,
                TableResource.TableHeader_EnableStatus};

            string[] type ={   TableHeaderType.CheckBox , 
                               TableHeaderType.Data , 
                               TableHeaderType.Data , 
                               TableHeaderType.Data , 
                               TableHeaderType.Data , 
                               TableHeaderType.Data , 
                               TableHeaderType.Data , 
                               TableHeaderType.Data,
                               TableHeaderType.Enabled};

            // These positions match the header array: Name 1, Frequency 3, Created 4, Last
            // generated 5, Next schedule 6.
            int[] sortable = new int[]{ 
                int.Parse(ScheduleTableProvider.SORT_NAME) , 
                int.Parse(ScheduleTableProvider.SORT_FREQUENCY) , 
                int.Parse(ScheduleTableProvider.SORT_CREATED_TIME) , 
                int.Parse(ScheduleTableProvider.SORT_GENERATED_TIME) , 
                int.Parse(ScheduleTableProvider.SORT_NEXT_SCHEDULE) };

            string link = "ScheduleSubscription.aspx";

            // Parses the key settled above so the header can mark the sorted column.
            int sorting_index = int.Parse(sorting);

            builderTable.AppendLine("<Page>");
            builderTable.AppendLine(GetPagingControlXml(perpage , requestpage));
            builderTable.AppendLine("<Table> ");
            builderTable.AppendLine(GetHeaders(header, type, sortable, link , sorting_index , asc , perpage));

            builderTable.Append(builderContent.ToString());
            builderTable.AppendLine("</Table>");
            builderTable.AppendLine("</Page>");

            doc.LoadXml(builderTable.ToString());

            return doc;
        }
        /// <summary>
        /// iStart is 1-based and iEnd inclusive: with iStart 11 and iEnd 20 the loop reads Rows[10]
        /// through Rows[19]; columns are read by position in ReviseResultTable's layout.
        /// </summary>
        private void GenerateTableContent( ref StringBuilder outputBuilder , ref DataTable tableContent, int iStart, int iEnd, string param_status)
        {

            for (int i = iStart - 1; i < iEnd; i++)
            {
                 DataRow row = tableContent.Rows[i];

                 string lblReportName = row[1].ToString();
                 string subscriberid = row[0].ToString();
                 string lblDescription = row[2].ToString();
                
                DateTime tempdatetime;
                tempdatetime = new DateTime();

                string lblLastGeneratedDate = TableResource.TableHeader_NA;
                // A DBNull date renders as an empty string, so a missing date shows TableHeader_NA
                // instead of being cast.
                if (row[4].ToString() != "")
                {
                    tempdatetime = (DateTime)row[4];
                    lblLastGeneratedDate = tempdatetime.ToString(strDateTimeFormat);
                }

                string lblFrequency = row[3].ToString();

                int version = (int)row[6];

                string lblNextSubmitTime = TableResource.TableHeader_NA;
                if (row[5].ToString() != "")
                {
                    tempdatetime = (DateTime)row[5];
                    lblNextSubmitTime = tempdatetime.ToString(strDateTimeFormat);
                }

                string lblReportCreatedTime = TableResource.TableHeader_NA;
                if (row[8].ToString() != "")
                {
                    tempdatetime = (DateTime)row[8];
                    lblReportCreatedTime = tempdatetime.ToString(strDateTimeFormat);
                }

                string imgSwitch = string.Empty;
                string mainSwitch = string.Empty;
                string imgText = string.Empty;
                
                // Status 0 shows the value "enable" and its link requests switch=disable; any
                // other status shows "disable" and its link requests switch=enable.
                if ((int)row[7] == 0)
                {
                    mainSwitch = "enable";
                    imgSwitch = "disable";
                    imgText = TableResource.TableAlt_Enable;
                }
                else
                {
                    mainSwitch = "disable";
                    imgSwitch = "enable";
                    imgText = TableResource.TableAlt_Disable;
                }

                StringBuilder objectContent = new StringBuilder();

                objectContent.AppendLine("<Object>");
                // The checkbox ID joins subscription id and version with a semicolon; for example,
                // subscription 42 with version 2 gives "42;2".
                objectContent.Append(
                    "<Data " + RowAttribute.Type + "=\"checkbox\" "
                    + RowAttribute.GroupName + "=\""
                    + this.m_CheckBoxName + "\"  "
                    + RowAttribute.ID  + "=\"" 
                    + subscriberid + ";" 
                    + version 
                    + "\" " + RowAttribute.Check
                    + "=\"none\"/>"
                    );

                objectContent.Append(
                    "<Data " + RowAttribute.Type + "=\""
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + SanitizeXmlAttribute( lblReportName )
                    + "\" "                    
                    + RowAttribute.HREF + "=\"SubscriptionTemplate.aspx?type=S&amp;version=" + version + "&amp;subid=" 
                    + subscriberid + "\" />");
                      
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\"" 
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + SanitizeXmlAttribute( lblDescription )
                    + "\"/> ");
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\""
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + lblFrequency + "\"/> ");
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\""
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + lblReportCreatedTime +"\" />");
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\""
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + lblLastGeneratedDate +"\" />");
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\""
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + lblNextSubmitTime +"\" />");
                // The history link passes the version through GetUIVersionString rather than as
                // the raw number used in the name link.
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\""
                    + TypeFieldValue.Data + "\" "
                    + RowAttribute.Value + "=\""
                    + TableResource.TableHeader_View
                    +"\" " 
                    + RowAttribute.HREF + "=\"History.aspx?"
                    + "version=" + ReportTableUtility.GetUIVersionString(version) 
                    + "&amp;rptid=" + subscriberid
                    + "\" />");
                // This call leaves the Data element open; the next call adds HREF and closes it,
                // so the two must stay together and in this order.
                objectContent.AppendLine(
                      "<Data " + RowAttribute.Type + "=\"enable\" "
                    + RowAttribute.Value + "=\""
                    + mainSwitch +"\" "
                    + RowAttribute.Alt + "=\""
                    + imgText + "\" "
                    );
                objectContent.AppendLine(
                    "" 
                    + RowAttribute.HREF + "=\"RPTProcessor.aspx?Action=ChangeStatus&amp;switch=" 
                    + imgSwitch + "&amp;rptid=" + subscriberid 
                    + "&amp;version=" + ReportTableUtility.GetUIVersionString(version)
                    + param_status
                    + "\" />");
                objectContent.AppendLine("</Object> ");
                
                outputBuilder.Append(objectContent.ToString());
            }
        }

        /// <summary>
        /// Reads the view's columns by position: 0 id, 1 name, 2 description, 3 to 5 frequency
        /// type, interval and option, 6 last generated, 7 next submit, 8 version, 9 status, 10
        /// created; it returns them in the named layout that the sorting and row code use.
        /// </summary>
        private DataTable ReviseResultTable( ref DataTable table )
        {

            DataTable newTable = new DataTable(table.TableName);
            newTable.Columns.Add("ReportID", typeof(string));
            newTable.Columns.Add("ReportName", typeof(string));
            newTable.Columns.Add("Description", typeof (string));
            newTable.Columns.Add("Frequency", typeof(string));
            newTable.Columns.Add("LastGeneratedDate", typeof(DateTime));
            newTable.Columns.Add("NextSubmitTime", typeof(DateTime));
            newTable.Columns.Add("RPT_Version", typeof(int));
            newTable.Columns.Add("RPT_Status", typeof(int));
            newTable.Columns.Add("RPT_CreatedDate", typeof(DateTime));

            foreach( DataRow row in table.Rows )
            {
                DataRow newRow = newTable.NewRow();
                
                newRow[1] = row[1];
                newRow[0] = row[0];
                newRow[2] = row[2];
                // Frequency text is built only when a next submit time exists, and that time
                // supplies the hour shown; otherwise the cell stays empty.
                if( row[7].ToString() != string.Empty )
                    newRow[3] = GetFrequency((DateTime)row[7],(int)row[3],(int)row[4],(int)row[5]);
                else 
                    newRow[3] = string.Empty;

                // Source columns 6, 7, 9, 8 and 10 land in target columns 4, 5, 7, 6 and 8, so
                // version and status swap order relative to the source.
                newRow[4] = row[6];
                newRow[5] = row[7];
                newRow[7] = row[9];
                newRow[6] = row[8];
                newRow[8] = row[10];

                newTable.Rows.Add(newRow);
            }

            return newTable;

        }

        
        /// <summary>
        /// dayValue 0 to 6 selects Week1 to Week7; any other value throws IndexOutOfRangeException.
        /// </summary>
        private string GetDay (int dayValue)
        {
            string[] weekday ={TableResource.TableHeader_Week1, 
                               TableResource.TableHeader_Week2, 
                               TableResource.TableHeader_Week3, 
                               TableResource.TableHeader_Week4, 
                               TableResource.TableHeader_Week5, 
                               TableResource.TableHeader_Week6, 
                               TableResource.TableHeader_Week7};
            

            return weekday[dayValue];
        }
        /// <summary>
        /// Only the seven listed codes have text; any other value returns an empty string, leaving
        /// that slot blank in the frequency text.
        /// </summary>
        private string GetMonthlyDate(int value)
        {
            switch (value)
            {
                case 1:
                    return TableResource.TableHeader_Month1;
                case 15:
                    return TableResource.TableHeader_Month2;
                case 32:
                    return TableResource.TableHeader_Month3;
                case 5:
                    return TableResource.TableHeader_Month4;
                case 10:
                    return TableResource.TableHeader_Month5;
                case 20:
                    return TableResource.TableHeader_Month6;
                case 25:
                    return TableResource.TableHeader_Month7;
                default :
                    return string.Empty;
            }
        }
        /// <summary>
        /// hour is the schedule time in the frequency format; daily text puts it straight into
        /// FrequencyStringFormat, while weekly and monthly text nest it with a day inside
        /// FrequencyTime.
        /// </summary>
        private string GetFrequency(DateTime schedule, int freq, int freqX, int freqOpt)
        {
            string hour = schedule.ToString(strDateTimeFormatForFreq);
            string result = string.Empty;

            switch ( freq )
            {
                case (int) ScheduleType.Daily :
                    // For example, freqX 3 gives the inner text "OnceDays1 3 OnceDays2", built
                    // from those resource strings around the number.
                    result = string.Format(TableResource.TableHeader_FrequencyStringFormat, string.Format("{0} {1} {2}" ,TableResource.TableHeader_OnceDays1 , freqX , TableResource.TableHeader_OnceDays2 ) , hour );

                    break;

                case (int) ScheduleType.Weekly :
                    // freqX 1 gives the Weekly label; any other value gives BiWeekly.
                    if ( freqX == 1 ) // once per week
                        result = string.Format(TableResource.TableHeader_FrequencyStringFormat , TableResource.TableHeader_Weekly , string.Format(TableResource.TableHeader_FrequencyTime ,GetDay ( freqOpt ) , hour )); 
                    else 
                        result = string.Format(TableResource.TableHeader_FrequencyStringFormat ,  TableResource.TableHeader_BiWeekly  , string.Format(TableResource.TableHeader_FrequencyTime ,GetDay ( freqOpt ) , hour ));	
                    break;

                case (int) ScheduleType.Monthly :
                    result = string.Format(TableResource.TableHeader_FrequencyStringFormat , TableResource.TableHeader_Monthly , string.Format(TableResource.TableHeader_FrequencyTime ,GetMonthlyDate( freqOpt ) , hour )); 
                    break;
                
                default :
                    result = TableResource.TableHeader_Unknown;
                    break;
            }

            return result;
        }

    }
}
