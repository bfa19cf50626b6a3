/*
 * Writes one report instance to a tab-separated text file. TextReportCreator holds the shared
 * state: the export folders, the instance, the parallel template ID and name lists, and the
 * separator and label strings. Its GetReportName builds the output path from the instance name,
 * submit time and format. CSVReportCreator fills that state in its constructor. CreateReport then
 * writes a header section through WriteCSVHeader, runs the ReportDataCollector for each template
 * in turn, and appends each content unit, either through WriteContentToFile and
 * WriteDyanamicTableResult or by copying a per-unit grid file from the instance's result folder.
 * Call SetQueryConfigurationInfo before CreateReport, because CreateReport passes its paths and
 * code page to the collector.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Base that holds the paths, instance data and formatting strings CSVReportCreator works with;
    /// it writes no output itself.
    /// </summary>
    public class TextReportCreator
    {
        /// <summary>
        /// Per-instance working folder: the export folder plus the instance ID and a trailing
        /// slash. Grid-table files are read from here.
        /// </summary>
        protected string m_strResultExDir;
        protected string m_InstID;

        /// <summary>
        /// Created anew in each CreateReport call; IntiQueryEngine must run on it before Execute.
        /// </summary>
        protected ReportDataCollector m_Collector;
        
        //Report
        protected DateTime m_Mintime;

        //For maintanin templateID with template name order
        protected List<string> m_TempIDList;
        /// <summary>
        /// Parallel to m_TempIDList: entry i is the name of the template whose ID is entry i. The
        /// CSVReportCreator constructor fills both through InstanceWrapper, and they are read
        /// together by the same index.
        /// </summary>
        protected List<string> m_TempNameList;
        protected string m_issuerGuid;
        /// <summary>
        /// Export folder from ReportUtility. The finished report file goes directly in this folder,
        /// not in m_strResultExDir.
        /// </summary>
        protected string m_strExDir;

        protected ReportInstance m_Instance;
        protected AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString m_iConnStr;

        /// <summary>
        /// These four are set only by SetQueryConfigurationInfo and stay null until it is called;
        /// CreateReport passes them to ReportDataCollector.
        /// </summary>
        protected string m_uimeta;
        protected string m_xsdpath;
        protected string m_log4netconfigpath;
        protected string m_codePage;

        protected string m_ErrorMsg;

        /// <summary>
        /// Joins the parts of a TableData lookup key, so category value A with series column X is
        /// looked up as "A$X".
        /// </summary>
        protected string m_StrSplitLetter = "$";
        /// <summary>
        /// Fills the place of a dimension the table lacks, so a table with category value A and no
        /// series field uses the key "A$empty".
        /// </summary>
        protected string m_StrEmptyWord = "empty";
        /// <summary>
        /// Label texts come from FactoryResource and are written into total, grand-total and
        /// no-data rows.
        /// </summary>
        protected String m_StrGrandTotal = FactoryResource.Pivot_GrandTotal;
        protected String m_StrTotal = FactoryResource.Pivot_Total;
        protected String m_StrNoData = FactoryResource.Pivot_NoData;
        /// <summary>
        /// Field separator for every written line, so the content is tab-separated even when the
        /// file ends in .csv.
        /// </summary>
        protected string m_StrToken = "\t";

        /// <summary>
        /// Constructor
        /// </summary>
        public TextReportCreator()
        {
            m_strResultExDir = string.Empty;
            m_InstID = string.Empty;

            //Report
            m_Mintime = new DateTime(1900, 1, 1);

            m_issuerGuid = string.Empty;
            m_strExDir = string.Empty;

            m_ErrorMsg = string.Empty;

            // At this point m_InstID is still empty, so m_strResultExDir is only the export folder
            // plus "/"; CSVReportCreator calls this again once the ID is known.
            GetStortedFolder();
        }

        /// <summary>
        /// Stores the query-engine paths and code page for CreateReport; nothing is checked here.
        /// </summary>
        public void SetQueryConfigurationInfo(string uimetapath, string xsdpath, string log4netconfigpath, string codepage) {
            m_uimeta = uimetapath;
            m_xsdpath = xsdpath;
            m_log4netconfigpath = log4netconfigpath;
            m_codePage = codepage;
        }

        /// <summary>
        /// Get stored folder
        /// </summary>
        protected void GetStortedFolder()
        {
            // The result folder is per instance only if m_InstID is already set: an ID of "42"
            // gives the export folder plus "42/".
            m_strExDir = ReportUtility.GetReportExportDirectory();
            m_strResultExDir = m_strExDir + m_InstID + "/";
        }

        /// <summary>
        /// Builds the report path in the export folder. Without an instance, the path is the
        /// instance ID plus ".UnKnown". With an instance, it is the instance name, then the submit
        /// time as "_yyyy-MM-dd_HH-mm-ss.fff", then an extension chosen from Format. Two
        /// submissions with the same name therefore differ by their time, down to milliseconds.
        /// </summary>
        protected String GetReportName()
        {
            String ext = ".UnKnown";
            String outputFileName = m_strExDir + m_InstID + ext;
            if (m_Instance != null)
            {
                //Decide the filtname extension
                switch (m_Instance.Format)
                {
                    case OutputFormat.PDF:
                        ext = ".pdf";
                        break;
                    case OutputFormat.HTML:
                        ext = ".html";
                        break;
                    case OutputFormat.XML:
                        ext = ".xml";
                        break;
                    case OutputFormat.CSV:
                        ext = ".csv";
                        break;
                    // Any other format keeps ".UnKnown" but still gets the name and time.
                    default:
                        ext = ".UnKnown";
                        break;
                }

                outputFileName = m_strExDir + m_Instance.Name + m_Instance.SubmittedTime.ToString("_yyyy-MM-dd_HH-mm-ss.fff") + ext;
            }

            return outputFileName;
        }
    } // end of class

    #region CSV Creator
    /// <summary>
    /// Writes one report instance as a text file. The constructor binds the object to that
    /// instance's ID, templates and folders, so each object serves one instance.
    /// </summary>
    public class CSVReportCreator : TextReportCreator
    {
        static readonly ILog m_logger = LogManager.GetLogger(typeof(CSVReportCreator));

        #region constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public CSVReportCreator(ReportInstance instance, string issuerguid, AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString connStr)
            : base()
        {
            // Reconfigures log4net from ReportUtility's config file on every construction, before
            // the first log call below.
            InitLog4net();

            // instance must not be null, because its ID is read here first.
            m_logger.Info(String.Format("[InstanceID = {0}] Start CSVReportCreator constructor", instance.ID));
            m_Instance = instance;
            m_InstID = instance.ID;
            m_issuerGuid = issuerguid;

            // Called again now that m_InstID is set, so m_strResultExDir becomes the export folder
            // plus this instance's ID.
            GetStortedFolder();

            m_iConnStr = connStr;

            //Get template info
            InstanceWrapper wrapper = new InstanceWrapper(m_iConnStr);
            // Fills the two parallel lists for this instance; their order is the order in which
            // templates appear in the header list and in the body.
            wrapper.GetTemplateInfoByInstanceID(m_InstID, out m_TempIDList, out m_TempNameList);
        }

        protected void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(ReportUtility.GetLoggerLocation()));
        }

        #endregion

        /// <summary>
        /// Builds the whole report file and returns true if the file exists at the end. A failure
        /// while writing a template is logged, and the method returns false with the file left
        /// partly written. An IOException from WriteCSVHeader is not caught here and reaches the
        /// caller.
        /// </summary>
        public bool CreateReport()
        {
            String outputFileName = GetReportName();

            m_logger.Info(String.Format("[InstanceID = {0}] Start  CreateReport() ", m_InstID));
            m_logger.Info(String.Format("[Output report Nme = {0}] ", outputFileName));

            //Create Report Path
            if (!System.IO.Directory.Exists(m_strResultExDir))
            {
                // The content factory is handed this folder and grid-table files are read from it,
                // so it has to exist before either step.
                System.IO.Directory.CreateDirectory(m_strResultExDir);
            }

            m_logger.Debug(String.Format("[InstanceID = {0}] Init ReportDataCollector ", m_InstID));
            m_Collector = new ReportDataCollector(m_iConnStr, m_Instance, m_issuerGuid, m_codePage);
            // Must run before Execute in the template loop; the arguments are whatever
            // SetQueryConfigurationInfo stored.
            m_Collector.IntiQueryEngine(m_uimeta, m_xsdpath, m_log4netconfigpath);

            //To keep CSV file content
            StringBuilder fileContent = new StringBuilder();

            //Generate header section and write content to CSV
            WriteCSVHeader(outputFileName);

            //Begin to write content to CSV
            if (!System.IO.File.Exists(outputFileName))
            {
                // The header step creates the file with FileMode.Create, so if it is missing there
                // is nothing to append to.
                m_logger.Debug(String.Format("[InstanceID = {0}] CSV file is not existing ", m_InstID));
                return false;
            }

            TemplateWrapper wrapper = new TemplateWrapper(m_iConnStr);
            // Advances in step with the foreach, so it indexes the current template in both
            // parallel lists.
            int tempNameIndex = 0;
            foreach (String tempID in m_TempIDList)
            {
                m_logger.Debug(String.Format("[InstanceID = {0}] Call ReportDataCollector.Execute() to execute template content. TemplateID={1} ", m_InstID, tempID));
                // Runs this template's queries before its content factory is read.
                m_Collector.Execute(tempID);

                // A new writer per template, in append mode and with the same UTF-16 encoding as
                // the header, so each template's output follows the previous one.
                StreamWriter sWriter = new StreamWriter(new FileStream(outputFileName, FileMode.Append), Encoding.Unicode);

                try
                {
                    // The factory gets the result folder, the same folder the grid-table files are
                    // read from below.
                    ReportContentFactory factory = new ReportContentFactory(m_iConnStr, tempID, m_strResultExDir);
                    int contentUnitCount = factory.TotalUnitCount;

                    Template template = wrapper.GetTemplate(tempID);
                    fileContent.AppendLine(this.m_TempNameList[tempNameIndex] + m_StrToken);
                    // Units are fetched by priority, the string form of 1 through
                    // template.UnitCount; a template with 3 units asks for "1", "2" and "3".
                    for (int loop = 0; loop < template.UnitCount; loop++)
                    {
                        Int32 priority = loop + 1;
                        ContentUnit unit = factory.UnitAt(priority.ToString());
                        m_logger.Info(String.Format("[InstanceID={0}] Template ID={1},   Unit Priority ={2}, Type ={3}",
                                            m_InstID, tempID, priority.ToString(), unit.MyType.ToString()));
                        // Grid tables are not rendered here. Their rows already sit in a separate
                        // file, which is copied in line by line.
                        if (unit.MyType != ContentType.GridTable)
                        {
                            //To call reportcontentfactory to generate ContentData
                            m_logger.Debug(String.Format("[InstanceID={0}] Call ReportContentFactory.GetContentData()", m_InstID));
                            ContentData data = factory.GetContentData(priority.ToString());
                            WriteContentToFile(priority, ref unit, ref data, ref sWriter);
                        }
                        else
                        {
                            //GridTable
                            m_logger.Debug(String.Format("[InstanceID={0}] GridTable, Append CSV", m_InstID));

                            String content = priority + m_StrToken + unit.Title;
                            sWriter.WriteLine(content);

                            // The line above uses the 1-based priority, but this file name uses
                            // the 0-based loop index and the template ID, so unit priority 2 reads
                            // "<templateID>_doc_1.csv".
                            String csvFile = m_strResultExDir + m_TempIDList[tempNameIndex] + "_doc_" + loop.ToString() + ".csv";
                            StreamReader reader = new StreamReader(new FileStream(csvFile, FileMode.Open), Encoding.Unicode);
                            while (reader.EndOfStream != true)
                            {
                                sWriter.WriteLine(reader.ReadLine());
                            }
                        }//end of else
                    }//end of for  Template unit 

                    // Flushes and closes this template's writer before the next template reopens
                    // the file for appending.
                    sWriter.Close();

                }
                catch (Exception e)
                {
                    m_logger.Debug("Error occurs while writing CSV file", e);
                    // The first failing template ends the whole report; later templates are not
                    // written.
                    return false;
                }
                finally
                {
                    if (sWriter != null)
                    {
                        sWriter.Close();
                    }
                }
                tempNameIndex++;

            }//end of foreach (Template)

            m_logger.Info(String.Format("[InstanceID = {0}] FINISH CreateReport()   ", m_InstID));

            //Check if output file is existing
            if (System.IO.File.Exists(outputFileName))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one non-grid content unit. StaticText goes on one line with priority, title and
        /// message. Charts and dynamic tables get a priority and title line, then either the
        /// no-data text or their rows. Any other type returns at default without writing anything,
        /// not even the title.
        /// </summary>
        private void WriteContentToFile(Int32 priority, ref ContentUnit unit, ref ContentData data, ref StreamWriter sWriter)
        {
            int seriesTotalDataCount = 1;
            switch (unit.MyType)
            {
                default:
                    return;
                case ContentType.StaticText:
                    sWriter.WriteLine(priority.ToString() + m_StrToken + unit.Title + m_StrToken + unit.Message + m_StrToken);
                    break;
                case ContentType.BarChart:
                case ContentType.LineChart:
                case ContentType.PieChart:
                    // The cast expects the factory to return ChartData for all three chart types.
                    ChartData chartData = (ChartData)data;
                    sWriter.WriteLine(priority.ToString() + m_StrToken + unit.Title);

                    if (!chartData.HasData)
                    {
                        sWriter.WriteLine(m_StrNoData);
                        return;
                    }

                    // Header row: "#", the series title, then each category label, each followed
                    // by a tab.
                    String header = "#" + m_StrToken + chartData.SeriesTitle + m_StrToken;
                    for (int i = 0; i < chartData.CategoryLabel.Length; i++)
                    {
                        header = header + chartData.CategoryLabel[i] + m_StrToken;
                    }
                    sWriter.WriteLine(header);

                    header = string.Empty;
                    foreach (string seriesName in chartData.SeriesNames)
                    {
                        // Rows are numbered by seriesTotalDataCount, which rises only when a row
                        // is written, so the numbers stay consecutive. If series A sums to 0 and B
                        // to 5, only B is written, as row 1.
                        header = seriesTotalDataCount.ToString() + m_StrToken + seriesName + m_StrToken;
                        double[] temp = chartData.GetValue(seriesName);
                        double seriesTotalValue = 0;
                        // Appending a double uses its current-culture ToString, so the decimal
                        // separator follows the thread culture.
                        for (int i = 0; i < temp.Length; i++)
                        {
                            header = header + temp[i] + m_StrToken;
                            seriesTotalValue += temp[i];
                        }
                        // A series whose values sum to zero or less is left out completely.
                        if (seriesTotalValue > 0)
                        {
                            sWriter.WriteLine(header);
                            seriesTotalDataCount++;
                        }
                    }
                    break;
                case ContentType.DynamicTable:
                    sWriter.WriteLine(priority.ToString() + m_StrToken + unit.Title);
                    // The cast expects TableData for a dynamic table.
                    TableData table = (TableData)data;

                    if (!table.HasData)
                    {
                        sWriter.WriteLine(m_StrNoData);
                        return;
                    }

                    // The row layout depends on how many category and series fields the table has.
                    WriteDyanamicTableResult(ref table, ref sWriter);

                    break;
            }
        }

        /// <summary>
        /// Writes a dynamic table as rows with a leading row number, for up to two category fields
        /// and at most one series field; any other combination writes no rows. Each value is read
        /// with a key built from the category values and the series column name joined by "$", with
        /// "empty" for an absent part. Totals are summed as the rows are written.
        /// </summary>
        private void WriteDyanamicTableResult(ref TableData source, ref StreamWriter sWriter)
        {
            if (source.NumOfSeriesFields == 0 && source.NumOfCategoryFields == 0) //single grand total
            {
                // With no fields there is a single value, stored under "empty$empty".
                sWriter.WriteLine("#" + m_StrToken + m_StrToken + m_StrTotal);
                sWriter.WriteLine("0" + m_StrToken + m_StrTotal + m_StrToken + source.GetValue(m_StrEmptyWord + m_StrSplitLetter + m_StrEmptyWord));
            }
            else if (source.NumOfSeriesFields == 1 && source.NumOfCategoryFields == 0) //single series with grand total
            {
                double grandTotal = 0;
                string systemCol = string.Empty;

                systemCol = "#" + m_StrToken + m_StrToken;
                // Header row: "#", an empty category cell, each series column, then the
                // grand-total label.
                for (int loop = 0; loop < source.TableColumnCount; loop++)
                {
                    systemCol += source.TableColunmNames[loop] + m_StrToken;
                }
                systemCol += m_StrGrandTotal;
                sWriter.WriteLine(systemCol);

                systemCol = "0" + m_StrToken + m_StrTotal + m_StrToken;
                for (int loop = 0; loop < source.TableColumnCount; loop++)
                {
                    // Each column's key is "empty$<column>". With columns X = 2 and Y = 3, the row
                    // reads 0, Total, 2, 3, 5.
                    string key = m_StrEmptyWord + m_StrSplitLetter + source.TableColunmNames[loop];
                    double value = source.GetValue(key);
                    systemCol = systemCol + value + m_StrToken;
                    grandTotal += value;
                }
                systemCol += grandTotal.ToString();
                sWriter.WriteLine(systemCol);
            }//end of else if
            else if (source.NumOfSeriesFields == 0 && source.NumOfCategoryFields == 1)
            {
                double grandTotal = 0;

                // One row per first-category value, keyed "<category>$empty" and numbered from 1,
                // then a grand-total row holding their sum.
                String[] categoryNameList = source.FirstCategoryNameList;

                String content = String.Empty;
                content = "#" + m_StrToken + source.CategoryTitle + m_StrToken + m_StrTotal;
                sWriter.WriteLine(content);

                for (int loop = 0; loop < source.FirstCategoryCount; loop++)
                {
                    int no = loop + 1;
                    content = no.ToString() + m_StrToken;
                    string key = categoryNameList[loop] + m_StrSplitLetter + m_StrEmptyWord;
                    double value = source.GetValue(key);
                    content = content + categoryNameList[loop] + m_StrToken;
                    content += value.ToString();
                    sWriter.WriteLine(content);
                    grandTotal += value;
                }
                content = source.FirstCategoryCount + m_StrToken + m_StrGrandTotal + m_StrToken + grandTotal;
                sWriter.WriteLine(content);
            }//if(source.NumOfSeriesFields == 0 && source.NumOfCategoryFields == 1)
            else if (source.NumOfSeriesFields == 1 && source.NumOfCategoryFields == 1)
            {
                double grandTotal = 0L;
                // Per-column totals across all categories, filled as each category row is written
                // and used for the last row.
                double[] seriesGrandTotal = new double[source.TableColumnCount];
                string tableHeaderRow = string.Empty;
                tableHeaderRow = "#" + m_StrToken + source.CategoryTitle + m_StrToken;
                for (int loop = 0; loop < source.TableColumnCount; loop++)
                {
                    tableHeaderRow = tableHeaderRow + source.TableColunmNames[loop] + m_StrToken;
                }
                tableHeaderRow += m_StrGrandTotal;
                sWriter.WriteLine(tableHeaderRow);

                string[] categoryNameList = source.FirstCategoryNameList;
                for (int loop = 0; loop < source.FirstCategoryCount; loop++)
                {
                    int no = loop + 1;
                    tableHeaderRow = no.ToString() + m_StrToken + categoryNameList[loop] + m_StrToken;
                    double seriesTotalCols = 0L;
                    for (int sTotalLoop = 0; sTotalLoop < source.TableColumnCount; sTotalLoop++)
                    {
                        // Key is "<category>$<column>"; each value adds to its row total and its
                        // column total. With categories A and B and one column X holding 1 and 4,
                        // the rows end in 1 and 4, and the last row shows 5 and 5.
                        string key = categoryNameList[loop] + m_StrSplitLetter + source.TableColunmNames[sTotalLoop];
                        double value = source.GetValue(key);
                        tableHeaderRow = tableHeaderRow + value + m_StrToken;
                        seriesTotalCols += value;
                        seriesGrandTotal[sTotalLoop] += value;
                    }
                    tableHeaderRow += seriesTotalCols.ToString();
                    sWriter.WriteLine(tableHeaderRow);
                }

                int result = source.FirstCategoryCount;
                tableHeaderRow = result.ToString() + m_StrToken + m_StrGrandTotal + m_StrToken;
                for (int loop1 = 0; loop1 < seriesGrandTotal.Length; loop1++)
                {
                    tableHeaderRow = tableHeaderRow + seriesGrandTotal[loop1] + m_StrToken;
                    grandTotal += seriesGrandTotal[loop1];
                }
                tableHeaderRow += grandTotal.ToString();
                sWriter.WriteLine(tableHeaderRow);
            }
            else if (source.NumOfCategoryFields == 2 && source.NumOfSeriesFields == 0)
            {
                double grandTotal = 0L;
                // Subtotal per first-category value, indexed like FirstCategoryNameList.
                double[] countSeriesTotalRow = new double[source.FirstCategoryCount];
                String tableHeaderRow = String.Empty;
                tableHeaderRow = "#" + m_StrToken + source.CategoryTitle + m_StrToken + source.SubCategoryTitle + m_StrToken + m_StrTotal;
                sWriter.WriteLine(tableHeaderRow);
                string[] categoryNameList = source.FirstCategoryNameList;

                // num runs across detail, subtotal and grand-total rows. Category A with
                // subcategories x and y, then B with z, gives 1 A x, 2 A y, 3 A Total, 4 B z, 5 B
                // Total, 6 grand total.
                int num = 1;
                for (int loop = 0; loop < source.FirstCategoryCount; loop++)
                {
                    // Second-category values are fetched per first-category value, so each
                    // category can have a different number of rows.
                    string[] fcategoryNameList = source.GetSecondCategory(categoryNameList[loop]);
                    for (int loop2 = 0; loop2 < fcategoryNameList.Length; loop2++)
                    {
                        tableHeaderRow = num.ToString() + m_StrToken + categoryNameList[loop] + m_StrToken;
                        // Three-part key "<category>$<subcategory>$empty", since there is no
                        // series column.
                        string key = categoryNameList[loop]+m_StrSplitLetter+fcategoryNameList[loop2] + m_StrSplitLetter + m_StrEmptyWord;
                        double value = source.GetValue(key);
                        tableHeaderRow = tableHeaderRow + fcategoryNameList[loop2] + m_StrToken + value;
                        sWriter.WriteLine(tableHeaderRow);
                        num++;
                        countSeriesTotalRow[loop] += value;
                    }
                    tableHeaderRow = num.ToString() + m_StrToken + categoryNameList[loop] + m_StrToken + m_StrTotal + m_StrToken + countSeriesTotalRow[loop];
                    sWriter.WriteLine(tableHeaderRow);
                    num++;
                    grandTotal += countSeriesTotalRow[loop];
                }

                tableHeaderRow = num.ToString() + m_StrToken + m_StrGrandTotal + m_StrToken + m_StrToken + grandTotal;
                sWriter.WriteLine(tableHeaderRow);
            }
            else if (source.NumOfCategoryFields == 2 && source.NumOfSeriesFields == 1)
            {
                // Column totals over every detail row; they feed the final grand-total row.
                double[] grandTotalColumn = new double[source.TableColumnCount];
                int fcTotalCount = source.FirstCategoryCount;

                String[] categoryNameList = source.FirstCategoryNameList;
                String tableHeaderRow = String.Empty;
                tableHeaderRow = "#" + m_StrToken + source.CategoryTitle + m_StrToken + source.SubCategoryTitle + m_StrToken;
                for (int i = 0; i < source.TableColumnCount; i++)
                {
                    tableHeaderRow = tableHeaderRow + source.TableColunmNames[i] + m_StrToken;
                }
                tableHeaderRow += m_StrGrandTotal;
                sWriter.WriteLine(tableHeaderRow);

                int num = 1;
                for (int i = 0; i < source.FirstCategoryCount; i++)
                {
                    // Column subtotals for this first-category value only, reset for each one.
                    double[] countSeriesTotalRow = new double[source.TableColumnCount];

                    string[] fcategoryNameList = source.GetSecondCategory(categoryNameList[i]);
                    for (int j = 0; j < fcategoryNameList.Length; j++)
                    {
                        tableHeaderRow = num.ToString() + m_StrToken + categoryNameList[i] + m_StrToken + fcategoryNameList[j] + m_StrToken;
                        double tableGrandTotalPerRow = 0L;
                        for (int k = 0; k < source.TableColumnCount; k++)
                        {
                            // Three-part key "<category>$<subcategory>$<column>"; each value adds
                            // to the row total and to this category's column subtotal.
                            string key = categoryNameList[i] + m_StrSplitLetter + fcategoryNameList[j] + m_StrSplitLetter + source.TableColunmNames[k];
                            double value = source.GetValue(key);
                            tableHeaderRow = tableHeaderRow + value + m_StrToken;
                            tableGrandTotalPerRow += value;
                            countSeriesTotalRow[k] += value;
                        }//end of for k 
                        tableHeaderRow += tableGrandTotalPerRow;
                        sWriter.WriteLine(tableHeaderRow);
                        num++;
                    }//end of for j

                     tableHeaderRow = num.ToString() + m_StrToken + categoryNameList[i] + m_StrToken + m_StrTotal + m_StrToken;
                    double seriesGrandTotal = 0L;
                    for (int m = 0; m < countSeriesTotalRow.Length; m++)
                    {
                        tableHeaderRow = tableHeaderRow + countSeriesTotalRow[m] + m_StrToken;
                        seriesGrandTotal += countSeriesTotalRow[m];
                        grandTotalColumn[m] += countSeriesTotalRow[m];
                    }
                    tableHeaderRow = tableHeaderRow + seriesGrandTotal;
                    sWriter.WriteLine(tableHeaderRow);
                    num++;
                }//end of for i

                // The grand-total row leaves both category cells empty, then lists the column
                // totals and their sum.
                tableHeaderRow = num.ToString() + m_StrToken + m_StrGrandTotal + m_StrToken + m_StrToken;
                double GrandTotalTotal = 0;
                for (int i = 0; i < grandTotalColumn.Length; i++)
                {
                    tableHeaderRow = tableHeaderRow + grandTotalColumn[i] + m_StrToken;
                    GrandTotalTotal += grandTotalColumn[i];
                }
                tableHeaderRow += GrandTotalTotal;
                sWriter.WriteLine(tableHeaderRow);
            }//end of else if
        }

        /// <summary>
        /// Creates or overwrites the output file with the header section. It holds a row of labels,
        /// then a row with the instance name, issuer, data period, creation time and product tree
        /// root name, then the target note, then a numbered list of template names. An IOException
        /// while writing is logged and rethrown.
        /// </summary>
        private void WriteCSVHeader(string outputFileName)
        {
            m_logger.Info(String.Format("[InstanceID = {0}] START  WriteCSVHeader()   ", m_InstID));

            AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider acl;
            // Creation time is the current local time, not the instance's submit time.
            string dateTime = DateTime.Now.ToString(FactoryResource.ReportDateTimePattern);

            // Used as the end of the shown period: DateTo plus one second, so a DateTo ending at
            // 23:59:59 is shown as 00:00:00 of the following day.
            DateTime startTime = m_Instance.DateTo.AddSeconds(1);

            // The display name of the CM product tree root fills the target note and the last cell
            // of the value row; it stays empty when no root node comes back.
            acl = new AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider(AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider.ACLProviderType.CM);
            acl.Initial(m_iConnStr.GetConnectionString());
            AlmeZo.CALLEDOR.Utilities.WebUtilities.ACLProvider.tb_TreeNodeEntry Entry = acl.GetProductTreeRootNode();
            string name = "";
            if (Entry != null)
            {
                name = Entry.DisplayName;
            }
            string target = FactoryResource.TextReport_Target_CM_Note;
            // A missing resource string becomes empty, so the format call is skipped instead of
            // failing.
            if (target != null)
            {
                target = string.Format(target, name);
            }
            else
            {
                target = "";
            }

            string generateBy = FactoryResource.TextReport_GeneratedBy;
            if (generateBy == null)
            {
                generateBy = "";
            }

            StringBuilder strBuilder = new StringBuilder();

            //DataPeroid 
            String period = string.Empty;
            // A DateFrom equal to m_Mintime marks an unbounded period, which is shown with the
            // all-dates text instead of a range.
            if (m_Instance.DateFrom == this.m_Mintime)
            {
                period = FactoryResource.MailBody_PeriodAllDates;
            }
            else
            {
                period = string.Format("{0} - {1}", m_Instance.DateFrom.ToString(FactoryResource.ReportDateTimePattern), startTime.ToString(FactoryResource.ReportDateTimePattern));
            }

            //System infomation( reprt name, issuer, data peroid, createdTime

            strBuilder.AppendLine(
                String.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}",
                FactoryResource.TextReport_CALLEDORReport,
                this.m_StrToken, 
                FactoryResource.TextReport_Issuer,
                this.m_StrToken,
                FactoryResource.TextReport_DataPeriod,
                this.m_StrToken,
                FactoryResource.TextReport_CreatedTime,
                this.m_StrToken,
                generateBy));

            // Values line up under the label row above; the root display name sits in the
            // generated-by column.
            strBuilder.AppendLine(
                m_Instance.Name + this.m_StrToken +
                m_Instance.Issuer + this.m_StrToken +
                period + this.m_StrToken +
                dateTime + this.m_StrToken +
                 name);

            //build Target Section
            strBuilder.AppendLine(target);

            //build Template  Name Section
            strBuilder.AppendLine("#" + m_StrToken + FactoryResource.TextReport_TemplateName);
            // Numbered from 1 in the order of m_TempNameList, which is also the order CreateReport
            // writes the templates in.
            for (int i = 0; i < this.m_TempNameList.Count; i++)
            {
                strBuilder.AppendLine((i + 1) + m_StrToken + this.m_TempNameList[i]);
            }

       
            // FileMode.Create empties an existing file of the same name, so a rerun with the same
            // name and submit time starts the file over.
            StreamWriter sWriter = new StreamWriter(new FileStream(outputFileName, FileMode.Create), Encoding.Unicode);
            try
            {
                sWriter.Write(strBuilder.ToString());
            }
            catch (IOException e)
            {
                if (sWriter != null)
                {
                    m_logger.Debug("Error occurs while writing CSV file", e);
                    throw e;
                }
            }
            finally
            {
                if (sWriter != null)
                {
                    sWriter.Close();
                }
            }

            m_logger.Info(String.Format("[InstanceID = {0}] FINISH  WriteCSVHeader()   ", m_InstID));
        } //  private void WriteCSVHeader(string outputFileName)



    }


    #endregion
}
