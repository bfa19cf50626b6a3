/*
 * Writes a report instance to a Unicode XML file by running each of its templates and serializing
 * every content unit. The constructor loads the instance's template IDs and names. CreateReport
 * then prepares the output folder and a data collector, and writes the report header through
 * WriteReportInfo. For each template it runs the collector and walks the template's units in
 * priority order: grid tables are copied from a per-unit XML file in the result folder, and other
 * unit types go to WriteContentToFile. That method writes static text, chart series or, through
 * WriteDyanamicTableResult, a pivot-style table with subtotals and grand totals, and one
 * XmlTextWriter is passed by reference through every writer.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;

using log4net;
using log4net.Config;

using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Produces the XML output format of a report, reusing the folder, naming, instance and label
    /// fields inherited from TextReportCreator.
    /// </summary>
    public class XMLReportCreator : TextReportCreator
    {
        /// <summary>
        /// One static logger is shared by every instance, so all log lines from this class carry
        /// the instance ID in their message text to tell runs apart.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(XMLReportCreator));

        /// <summary>
        /// Setup order matters: logging is configured first, then the instance fields are stored,
        /// and the template lists are fetched last because they need the connection string set just
        /// above.
        /// </summary>
        public XMLReportCreator(ReportInstance instance, string issuerguid, IConnectionString connStr)
        {
            // log4net is reconfigured from the configuration file on every construction, not once
            // per process.
            InitLog4net();
            m_logger.Info(string.Format("[InstanceID = {0}] Start XMLReportCreator constructor", instance.ID));
            m_Instance = instance;
            m_InstID = instance.ID;
            m_issuerGuid = issuerguid;
            base.GetStortedFolder();
            m_iConnStr = connStr;
            InstanceWrapper instWrapper = new InstanceWrapper(m_iConnStr);
            // Fills m_TempIDList and m_TempNameList as out parameters; CreateReport iterates the
            // IDs and WriteReportInfo lists the names, so both depend on this call.
            instWrapper.GetTemplateInfoByInstanceID(m_InstID, out m_TempIDList, out m_TempNameList);
        }

        /// <summary>
        /// Reads the log4net configuration from the path given by ReportUtility.GetLoggerLocation
        /// and applies it to the whole log4net repository, which also affects the static m_logger.
        /// </summary>
        protected void InitLog4net()
        {
            FileInfo myFilFileInfo = new FileInfo(ReportUtility.GetLoggerLocation());
            XmlConfigurator.Configure(myFilFileInfo);
        }
        
        #region Create Report

        /// <summary>
        /// Returns true only when the whole document was written. Any exception, whether inside one
        /// template or outside the loop, is logged at Debug level and turns into false, which can
        /// leave a partly written file on disk.
        /// </summary>
        public bool CreateReport()
        {
            string outputname =base.GetReportName();
            m_logger.Info(string.Format("[InstanceID = {0}] Start  CreateReport() ", m_InstID));
            m_logger.Info(string.Format("[Output report Nme = {0}] ", outputname));

            // The result folder also holds the per-unit grid table XML files read below, so it
            // must exist before the collector and factory run.
            if (!Directory.Exists(this.m_strResultExDir))
            {
                Directory.CreateDirectory(this.m_strResultExDir);
            }

            m_logger.Debug(string.Format("[InstanceID = {0}] Init ReportDataCollector ", m_InstID));
            // A fresh collector is created for each CreateReport call, and IntiQueryEngine must
            // run before Execute is called for any template.
            m_Collector = new ReportDataCollector(m_iConnStr, m_Instance, m_issuerGuid, m_codePage);
            m_Collector.IntiQueryEngine(m_uimeta, m_xsdpath, m_log4netconfigpath);

            if (!File.Exists(outputname))
            {
                File.Delete(outputname);
            }
            // The writer is opened here, outside the try block, so a failure to create the file
            // propagates to the caller instead of returning false.
            XmlTextWriter falWriter = new XmlTextWriter(outputname, Encoding.Unicode);

            try
            {
                // Resulting layout: CALLEDORReport holds the header elements, then ReportContent,
                // which holds one Template element per template ID with one Content element per
                // unit.
                falWriter.WriteStartDocument(true);
                falWriter.WriteStartElement("CALLEDORReport");

                WriteReportInfo(ref falWriter);
                falWriter.WriteStartElement("ReportContent");

                TemplateWrapper templateWrapper = new TemplateWrapper(m_iConnStr);


                // j advances in step with the foreach, so m_TempIDList[j] is always the same ID as
                // id; it is used to build the grid table file name.
                int j = 0;
                foreach (string id in m_TempIDList)
                {

                    m_logger.Debug(string.Format("[InstanceID = {0}] Call ReportDataCollector.Execute() to execute template content. TemplateID={1} ", m_InstID, id));
                    // The template's query runs before its ReportContentFactory is built and its
                    // units are read.
                    m_Collector.Execute(id);

                    try
                    {

                        ReportContentFactory reportContentFactory = new ReportContentFactory(m_iConnStr, id, this.m_strResultExDir);
                        int unitCount = reportContentFactory.TotalUnitCount;

                        Template template = templateWrapper.GetTemplate(id);
                        falWriter.WriteStartElement("Template");
                        falWriter.WriteAttributeString("Name", template.Title);

                        // The loop count comes from template.UnitCount rather than from the
                        // factory's TotalUnitCount. Units are looked up by one-based priority, so
                        // for UnitCount 3 the keys are "1", "2" and "3".
                        for (int i = 0; i < template.UnitCount; i++)
                        {
                            int realPeroity = i + 1;
                            ContentUnit unit = reportContentFactory.UnitAt(realPeroity.ToString());
                            m_logger.Info(string.Format("[InstanceID={0}] Template ID={1},   Unit Priority ={2}, Type ={3}", m_InstID, id, realPeroity.ToString(), unit.MyType.ToString()));
                            // default is listed first but only catches types other than GridTable;
                            // those go to WriteContentToFile, which writes nothing for types it
                            // does not handle.
                            switch (unit.MyType)
                            {
                                default:
                                    {
                                        m_logger.Debug(string.Format("[InstanceID={0}] Call ReportContentFactory.GetContentData()", m_InstID));
                                        ContentData data = reportContentFactory.GetContentData(realPeroity.ToString());
                                        WriteContentToFile(realPeroity, ref unit, ref data, ref falWriter);
                                        break;
                                    }
                                case ContentType.GridTable:
                                    {
                                        m_logger.Debug(string.Format("[InstanceID={0}] GridTable, Append XML", m_InstID));
                                        falWriter.WriteStartElement("Content");
                                        falWriter.WriteAttributeString("Priority", realPeroity.ToString());
                                        falWriter.WriteStartElement("Title");
                                        falWriter.WriteString(unit.Title);
                                        falWriter.WriteEndElement();
                                        // The file name uses the zero-based loop index, not the
                                        // priority. For example, the unit with priority 2 of
                                        // template T is read from the result folder as
                                        // T_doc_1.xml.
                                        string xmlname = this.m_strResultExDir + m_TempIDList[j] + "_doc_" + i + ".xml";
                                        if (File.Exists(xmlname))
                                        {
                                            falWriter.WriteStartElement("Result");
                                            FileStream filestream = new FileStream(xmlname, FileMode.Open);
                                            XmlReaderSettings readerSettings = new XmlReaderSettings();
                                            // DTDs are parsed, but with a null XmlResolver no
                                            // external DTD or entity is fetched.
                                            readerSettings.DtdProcessing = DtdProcessing.Parse;
                                            readerSettings.XmlResolver = null;
                                            XPathDocument xpathDoc = new XPathDocument(XmlReader.Create(filestream, readerSettings));
                                            // The stream can be closed here because XPathDocument
                                            // has already loaded the whole document into memory.
                                            filestream.Close();
                                            XPathNavigator navidata = xpathDoc.CreateNavigator();
                                            // Only the QueryResults/VIEW node is copied into the
                                            // report, together with all its children and
                                            // attributes. A missing VIEW node and a VIEW with no
                                            // children both produce the no-data text.
                                            navidata = navidata.SelectSingleNode("QueryResults/VIEW");

                                            if (navidata != null)
                                            {
                                                if (navidata.HasChildren)
                                                    falWriter.WriteNode(navidata, true);
                                                else
                                                    falWriter.WriteString(this.m_StrNoData);
                                            }
                                            else
                                                falWriter.WriteString(this.m_StrNoData);

                                            falWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // A missing grid file is not an error: the unit still
                                            // gets a Result element containing the no-data text.
                                            falWriter.WriteStartElement("Result");
                                            falWriter.WriteString(this.m_StrNoData);
                                            falWriter.WriteEndElement();
                                        }

                                        falWriter.WriteEndElement();

                                        break;
                                    }
                            }
                        }

                        
                        // Closes the Template element only after all of its units are written
                        // successfully.
                        falWriter.WriteEndElement();
                    }
                    catch (Exception ex)
                    {
                        // A failure while writing one template stops the whole report: later
                        // templates are skipped and the method returns false.
                        m_logger.Debug(string.Format("[InstanceID = {0}] Error occurs when warting template result", m_InstID), ex);
                        if (falWriter != null) falWriter.Close();
                        return false;
                    }
                    j++;
                }
                // Closes ReportContent and then the root CALLEDORReport element.
                falWriter.WriteEndElement();
                falWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                m_logger.Debug(string.Format("[InstanceID = {0}] Error occurs when warting template result", m_InstID), ex);
                return false;
            }
            finally
            {
                // Runs on every path, including the early return false from the inner catch, so
                // the file handle is released whatever the outcome.
                if (falWriter != null) falWriter.Close();
            }

            return true;
        }


        #region Write Report content Method

        /// <summary>
        /// Wraps every handled unit in Content(Priority) with a Title. StaticText adds a Message,
        /// while charts and dynamic tables add a Result. The data argument must be a ChartData for
        /// chart types and a TableData for DynamicTable, otherwise the cast throws and CreateReport
        /// fails.
        /// </summary>
        private void WriteContentToFile(int priority, ref ContentUnit unit, ref ContentData data, ref XmlTextWriter xWriter)
        {
            ChartData cData;
            double[] values;
            int i;         
            switch (unit.MyType)
            {
                case ContentType.StaticText:
                    xWriter.WriteStartElement("Content");
                    xWriter.WriteAttributeString("Priority", priority.ToString());
                    xWriter.WriteStartElement("Title");
                    xWriter.WriteString(unit.Title);
                    xWriter.WriteEndElement();
                    xWriter.WriteStartElement("Message");
                    xWriter.WriteString(unit.Message);
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                    break;
                case ContentType.BarChart:
                case ContentType.PieChart:
                case ContentType.LineChart:
                    xWriter.WriteStartElement("Content");
                    xWriter.WriteAttributeString("Priority", priority.ToString());
                    xWriter.WriteStartElement("Title");
                    xWriter.WriteString(unit.Title);
                    xWriter.WriteEndElement();
                    cData = (ChartData)data;
                    // With no chart data, the Result holds only the no-data text, and both Result
                    // and Content are closed here before the early return.
                    if (!cData.HasData)
                    {
                        xWriter.WriteStartElement("Result");
                        xWriter.WriteString(this.m_StrNoData);
                        xWriter.WriteEndElement();
                        xWriter.WriteEndElement();
                        return;
                    }
                    xWriter.WriteStartElement("Result");
                    // Each series becomes one Series element with one Category child per value.
                    // CategoryLabel is indexed by the same position, so it needs at least as many
                    // labels as each series has values.
                    foreach (string serierName in cData.SeriesNames)
                    {
                        xWriter.WriteStartElement("Series");
                        xWriter.WriteAttributeString("DisplayName", serierName);
                        values = cData.GetValue(serierName);
                        for (i = 0; i < values.Length; i++)
                        {
                            xWriter.WriteStartElement("Category");
                            xWriter.WriteAttributeString("DisplayName", cData.CategoryLabel[i]);
                            // Values use the default double ToString, so their formatting follows
                            // the current culture.
                            xWriter.WriteString(values[i].ToString());
                            xWriter.WriteEndElement();
                        }
                        xWriter.WriteEndElement();
                    }
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                    break;
                case ContentType.DynamicTable:
                    xWriter.WriteStartElement("Content");
                    xWriter.WriteAttributeString("Priority", priority.ToString());
                    xWriter.WriteStartElement("Title");
                    xWriter.WriteString(unit.Title);
                    xWriter.WriteEndElement();
                    xWriter.WriteStartElement("Result");
                    TableData tData = (TableData)data;
                    // An empty table yields a Result containing just the no-data text; otherwise
                    // the rows are nested inside the same Result.
                    if (!tData.HasData)
                    {
                        xWriter.WriteString(this.m_StrNoData);
                    }
                    else
                    {
                        WriteDyanamicTableResult(ref tData, ref xWriter);
                    }

                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                    break;
            }
        }

        /// <summary>
        /// Writes a TableData as RowGroup and Column elements, choosing a layout by the number of
        /// series fields (0 or 1) and category fields (0, 1 or 2). Values are fetched by key
        /// strings that join the category names and the series column name with m_StrSplitLetter,
        /// and m_StrEmptyWord fills any missing part. Any other combination matches no branch and
        /// leaves the Result element empty.
        /// </summary>
        private void WriteDyanamicTableResult(ref TableData source, ref XmlTextWriter xWriter)
        {
            
            // With no fields at all there is a single value, looked up by the key made of two
            // empty words, and it is shown as a one-cell total row.
            if (source.NumOfSeriesFields == 0 && source.NumOfCategoryFields == 0)
            {
                xWriter.WriteStartElement("RowGroup");
                xWriter.WriteAttributeString("DisplayName", this.m_StrTotal);
                xWriter.WriteStartElement("Column");
                xWriter.WriteAttributeString("DisplayName", this.m_StrTotal);
                xWriter.WriteString(source.GetValue(m_StrEmptyWord + m_StrSplitLetter + m_StrEmptyWord).ToString());
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                return;
            }
            // One series field with no category gives a single row: one Column per series column,
            // each keyed as empty word plus split letter plus column name, followed by their sum.
            // For example, columns X=2 and Y=3 are followed by a grand total of 5.
            if (source.NumOfSeriesFields == 1 && source.NumOfCategoryFields == 0)
            {
                double total = 0;
                string keyColumnName;
                double tmpValue;
                xWriter.WriteStartElement("RowGroup");
                for(int cp = 0; cp < source.TableColumnCount; cp++)
                {
                    keyColumnName = m_StrEmptyWord + m_StrSplitLetter + source.TableColunmNames[cp];
                    tmpValue = source.GetValue(keyColumnName);
                    
                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", source.TableColunmNames[cp]);
                    xWriter.WriteString(tmpValue.ToString());
                    xWriter.WriteEndElement();
                    total+=tmpValue;
                }

                xWriter.WriteStartElement("Column");
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                xWriter.WriteString(total.ToString());
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                return;
            }
            // One category field with no series writes one row per category value, keyed as
            // category plus split letter plus empty word, then a final row holding the sum of all
            // category values.
            if (source.NumOfSeriesFields == 0 && source.NumOfCategoryFields == 1)
            {
                double total = 0;
                string[] categories = source.FirstCategoryNameList;
                for (int cp = 0; cp < source.FirstCategoryCount; cp++)
                {
                    string keyColumnName = categories[cp] + m_StrSplitLetter + m_StrEmptyWord;
                    double tmpValue = source.GetValue(keyColumnName);

                    xWriter.WriteStartElement("RowGroup");
                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", categories[cp]);
                    xWriter.WriteString(tmpValue.ToString());
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();

                    total += tmpValue;
                }

                xWriter.WriteStartElement("RowGroup");
                xWriter.WriteStartElement("Column");
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                xWriter.WriteString(total.ToString());
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                return;
            }
            // One category and one series produce a full cross table: each category row ends with
            // its row total, and totalResult collects the per-column totals. For example, A: X=1,
            // Y=2 (3) and B: X=4, Y=5 (9) give a total row of X=5, Y=7 with a grand total of 12.
            if (source.NumOfSeriesFields == 1 && source.NumOfCategoryFields == 1)
            {
                double total = 0;
                // Sized by the column count, so it lines up index for index with TableColunmNames
                // in the total row below.
                double [] totalResult = new double[source.TableColumnCount];
                string[] categories = source.FirstCategoryNameList;
                for (int cp = 0; cp < source.FirstCategoryCount; cp++)
                {
                    xWriter.WriteStartElement("RowGroup");
                    xWriter.WriteAttributeString("DisplayName", categories[cp]);
                    double tmpTotal = 0;
                    for (int i = 0; i < source.TableColumnCount; i++)
                    {
                        string keyColumnName = categories[cp] + m_StrSplitLetter + source.TableColunmNames[i];
                        double tmpValue = source.GetValue(keyColumnName);

                        xWriter.WriteStartElement("Column");
                        xWriter.WriteAttributeString("DisplayName", source.TableColunmNames[i]);
                        xWriter.WriteString(tmpValue.ToString());
                        xWriter.WriteEndElement();
                        
                        tmpTotal+=tmpValue;
                        totalResult[i]+=tmpValue;
                    }

                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                    xWriter.WriteString(tmpTotal.ToString());
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                }

                // The last row repeats every column name with its summed value, and its final
                // Column adds those column totals into the grand total.
                xWriter.WriteStartElement("RowGroup");
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                for (int i = 0; i < totalResult.Length; i++)
                {
                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", source.TableColunmNames[i]);
                    xWriter.WriteString(totalResult[i].ToString());
                    xWriter.WriteEndElement();
                    total+=totalResult[i];
                }

                xWriter.WriteStartElement("Column");
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                xWriter.WriteString(total.ToString());
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                return;
            }

            //Second Category
            if (source.NumOfCategoryFields == 2 && source.NumOfSeriesFields == 0)
            {
                // Two category fields with no series: each leaf row is written as its own RowGroup
                // wrapping one RowSubGroup, rather than nested under a shared group. After each
                // first-level category comes a subtotal row whose sub-group name is empty, and a
                // final row with an empty group name carries the overall total.
                double total = 0;
                double[] firstCategoryValue = new double[source.FirstCategoryCount];
                string[] categories = source.FirstCategoryNameList;
                for (int cp = 0; cp < source.FirstCategoryCount; cp++)
                {
                    // The second-level values depend on the first-level value, so each first-level
                    // category can have a different number of sub-rows.
                    string [] secondParameters = source.GetSecondCategory(categories[cp]);
                    for (int z = 0; z < secondParameters.Length; z++)
                    {
                        // A three-part key, for example A + split + a1 + split + empty word,
                        // addresses the cell for first category A and second category a1.
                        string keyColumnName = categories[cp] + m_StrSplitLetter + secondParameters[z] + m_StrSplitLetter + m_StrEmptyWord;
                        double tmpValue = source.GetValue(keyColumnName);

                        xWriter.WriteStartElement("RowGroup");
                        xWriter.WriteAttributeString("DisplayName", categories[cp]);
                        xWriter.WriteStartElement("RowSubGroup");//Second Catergory
                        xWriter.WriteAttributeString("DisplayName", secondParameters[z]);
                        xWriter.WriteStartElement("Column");
                        xWriter.WriteAttributeString("DisplayName", m_StrTotal);
                        xWriter.WriteString(tmpValue.ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteEndElement();
                        xWriter.WriteEndElement();

                        firstCategoryValue[cp] += tmpValue;
                    }
                    //write first category total
                    xWriter.WriteStartElement("RowGroup");
                    xWriter.WriteAttributeString("DisplayName", categories[cp]);
                    xWriter.WriteStartElement("RowSubGroup");//Second Catergory
                    xWriter.WriteAttributeString("DisplayName", "");
                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", this.m_StrTotal);
                    xWriter.WriteString(firstCategoryValue[cp].ToString());
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();

                    // The overall total is the sum of the first-level subtotals. For example, A's
                    // sub-rows 1 and 2 give a subtotal of 3, B's sub-row 4 gives 4, and the last
                    // row shows 7.
                    total += firstCategoryValue[cp];
                }

                xWriter.WriteStartElement("RowGroup");
                xWriter.WriteAttributeString("DisplayName", "");
                xWriter.WriteStartElement("RowSubGroup");//Second Catergory
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                xWriter.WriteStartElement("Column");
                xWriter.WriteAttributeString("DisplayName", this.m_StrTotal);
                xWriter.WriteString(total.ToString());
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                return;
            }

            //Two category fields and one series field
            if (source.NumOfCategoryFields == 2 && source.NumOfSeriesFields == 1)
            {
                // Two category fields with one series field: three levels of totals are kept.
                // thisSecondFieldTotal sums across one leaf row, firstFieldGrandTotal sums each
                // column within one first-level category, and seriesGrandTotal sums each column
                // over all categories.
                double[] seriesGrandTotal = new double[source.TableColumnCount];
                int firstFieldCount = source.FirstCategoryCount;
                string[] categories = source.FirstCategoryNameList;
             
                for (int cp = 0; cp < source.FirstCategoryCount; cp++)
                {
                    // Reset for every first-level category, so each subtotal row covers only that
                    // category's sub-rows.
                    double[] firstFieldGrandTotal = new double[source.TableColumnCount];
                    string[] secondCategories = source.GetSecondCategory(categories[cp]);
                    for (int z = 0; z < secondCategories.Length; z++)
                    {
                        xWriter.WriteStartElement("RowGroup");
                        xWriter.WriteAttributeString("DisplayName", categories[cp]);
                        xWriter.WriteStartElement("RowSubGroup");//Second Catergory
                        xWriter.WriteAttributeString("DisplayName", secondCategories[z]);
                        double thisSecondFieldTotal = 0;
                        for (int i = 0; i < source.TableColumnCount; i++)
                        {
                            string keyColumnName = categories[cp] + m_StrSplitLetter + secondCategories[z] + m_StrSplitLetter + source.TableColunmNames[i];
                            double tmpValue = source.GetValue(keyColumnName);

                            xWriter.WriteStartElement("Column");
                            xWriter.WriteAttributeString("DisplayName", source.TableColunmNames[i]);
                            xWriter.WriteString(tmpValue.ToString());
                            xWriter.WriteEndElement();

                            // Each cell adds into both the current row's total and its column's
                            // subtotal for the current first-level category.
                            thisSecondFieldTotal += tmpValue;
                            firstFieldGrandTotal[i] += tmpValue;//First field set
                        }
                        //Second field set
                        xWriter.WriteStartElement("Column");
                        xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                        xWriter.WriteString(thisSecondFieldTotal.ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteEndElement();
                        xWriter.WriteEndElement();
                    }
                    //write first category grand total
                    xWriter.WriteStartElement("RowGroup");
                    xWriter.WriteAttributeString("DisplayName", categories[cp]);
                    xWriter.WriteStartElement("RowSubGroup");//Second Catergory
                    // The subtotal row is labelled by the total text in the RowSubGroup name, and
                    // its Columns repeat every series column followed by the sum across them.
                    xWriter.WriteAttributeString("DisplayName", this.m_StrTotal);
                    double thisFirstFieldTotal = 0;
                    for (int i = 0; i < firstFieldGrandTotal.Length; i++)
                    {
                        xWriter.WriteStartElement("Column");
                        xWriter.WriteAttributeString("DisplayName", source.TableColunmNames[i]);
                        xWriter.WriteString(firstFieldGrandTotal[i].ToString());
                        xWriter.WriteEndElement();
                        thisFirstFieldTotal += firstFieldGrandTotal[i];
                        // Subtotals add into the overall per-column totals, so the last row equals
                        // the column sums over every leaf row.
                        seriesGrandTotal[i] += firstFieldGrandTotal[i];//Course grand total set
                    }

                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                    xWriter.WriteString(thisFirstFieldTotal.ToString());
                    xWriter.WriteEndElement();

                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();
                }

                //Last grand total row
                xWriter.WriteStartElement("RowGroup");
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                xWriter.WriteStartElement("RowSubGroup");//Second Catergory
                // In the last row the total text sits on RowGroup and the sub-group name is empty,
                // which is the reverse of the per-category subtotal rows.
                xWriter.WriteAttributeString("DisplayName", "");
                double courseGrandTotal = 0;
                for (int i = 0; i < seriesGrandTotal.Length; i++)
                {
                    xWriter.WriteStartElement("Column");
                    xWriter.WriteAttributeString("DisplayName", source.TableColunmNames[i]);
                    xWriter.WriteString(seriesGrandTotal[i].ToString());
                    xWriter.WriteEndElement();
                    courseGrandTotal += seriesGrandTotal[i];
                }
                xWriter.WriteStartElement("Column");
                xWriter.WriteAttributeString("DisplayName", this.m_StrGrandTotal);
                xWriter.WriteString(courseGrandTotal.ToString());
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();

                return;
            }

        }
        #endregion

        /// <summary>
        /// Writes the header elements in this order: ReportName, DataPeriod, CreatedTime, Issuer,
        /// GeneratedBy, Note and TemplateList. It must run before ReportContent is opened, and it
        /// needs the template names loaded by the constructor.
        /// </summary>
        private void WriteReportInfo(ref XmlTextWriter wirter)
        {
            // The displayed end of the period is DateTo plus one second. For example, a DateTo of
            // 23:59:59 is shown as 00:00:00 of the next day, formatted with the report date-time
            // pattern.
            DateTime endTime = m_Instance.DateTo.AddSeconds(1);
            string createdTime = DateTime.Now.ToString(FactoryResource.ReportDateTimePattern);
            string periodTime = string.Empty;

            // A DateFrom equal to m_Mintime means no lower bound was set, so the all-dates text
            // replaces the date range.
            if (m_Instance.DateFrom == m_Mintime)
            {
                periodTime = FactoryResource.MailBody_PeriodAllDates;
            }
            else
            {
                periodTime = String.Format("{0} - {1}", m_Instance.DateFrom.ToString(FactoryResource.ReportDateTimePattern), endTime.ToString(FactoryResource.ReportDateTimePattern));
            }
            
            // The display name of the product tree's root node is read through an SQL-backed ACL
            // provider; when no root node is returned, the name stays empty.
            ACLProvider myACLProvider = new ACLProvider(ACLProvider.ACLProviderType.SQL);
            myACLProvider.Initial(m_iConnStr.GetConnectionString());
            ACLProvider.tb_TreeNodeEntry myCMRoot = myACLProvider.GetProductTreeRootNode();
            string rootCMname = "";
            if (myCMRoot != null) rootCMname = myCMRoot.DisplayName;
 
            string note = FactoryResource.TextReport_Target_CM_Note;
            
            // The note resource is a format string whose {0} receives the root node name; if the
            // resource is null, an empty Note element is written.
            if(note != null)
            {
                note = String.Format(note, rootCMname);
            }
            else
            {
                note = "";
            }
         
            wirter.WriteStartElement("ReportName");
            wirter.WriteString(m_Instance.Name);
            wirter.WriteEndElement();

            wirter.WriteStartElement("DataPeriod");
            wirter.WriteString(periodTime);
            wirter.WriteEndElement();

            wirter.WriteStartElement("CreatedTime");
            wirter.WriteString(createdTime);
            wirter.WriteEndElement();

            wirter.WriteStartElement("Issuer");
            wirter.WriteString(m_Instance.Issuer);
            wirter.WriteEndElement();

            wirter.WriteStartElement("GeneratedBy");
            wirter.WriteString(rootCMname);
            wirter.WriteEndElement();

            wirter.WriteStartElement("Note");
            wirter.WriteString(note);
            wirter.WriteEndElement();

            // Lists every template name in the order returned by the constructor, which is the
            // same order in which CreateReport writes the Template elements.
            wirter.WriteStartElement("TemplateList");
            for (int i = 0; i < m_TempNameList.Count; i++)
            {
                wirter.WriteStartElement("Item");
                wirter.WriteString(m_TempNameList[i]);
                wirter.WriteEndElement();
            }
            wirter.WriteEndElement();
        }
        #endregion

    }
}
