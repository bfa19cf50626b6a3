/*
 * Turns a query result XML file into DataTables and builds sorted, top-N summaries from them.
 * ResultAnalyizer reads each VIEW element into a table. It builds that table either from ITEM and
 * FIELD records or, for reference views, as a list of time-bucket labels between two dates. For
 * every record table, it then runs ResultFilter once for each category and series field not
 * grouped by time. ResultFilter sums the numeric column per distinct value of one column, keeps
 * the first colour seen per value, sorts, cuts to TopN and can append an others row. All tables go
 * into one list in the order they are produced, which GetTableAt and GetTableByName read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using log4net;
using log4net.Config;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Class ResultFilter
    /// Provide bulled function about aggregated result according to spective index. 
    /// </summary>
    public class ResultFilter
    {
        /// <summary>
        /// Column whose values become the group keys.
        /// </summary>
        private int m_ColumnIndex;
        /// <summary>
        /// Column holding the numbers to sum: the last column, or the one before it when the last
        /// is named Color.
        /// </summary>
        private int m_DataIndex;
        private DataTable m_Table = null;
        /// <summary>
        /// Label for the row that sums everything past TopN.
        /// </summary>
        private string m_OthersAlias = FactoryResource.TextReport_Others;
        /// <summary>
        /// Name of a temporary integer sort column added for version fields; it never reaches the
        /// output table.
        /// </summary>
        private string VersionOfComponent = "VersionOfComponent";
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ResultFilter));

        /// <summary>
        /// Constructor
        /// </summary>
        public ResultFilter(ref DataTable sourceTable, int columnIndex)
        {
            // Reconfigures log4net from the configured file on every construction.
            InitLog4net();

            // The caller's table is referenced, not copied, and is only read by this class.
            m_Table = sourceTable;
            m_ColumnIndex = columnIndex;
            m_DataIndex = sourceTable.Columns.Count - 1;
            m_logger.Info(String.Format("Constructor of ResultFilter: Num of row in result={0}, Index of target field={1}, Index of count value={2}", 
                m_Table.Columns.Count, m_ColumnIndex, m_DataIndex));
            // For columns Name, Count, Color the data index starts at 2 and drops to 1; the log
            // line above reports the index before this adjustment.
            if (sourceTable.Columns[sourceTable.Columns.Count-1].ColumnName == "Color")
            {
                m_DataIndex--;
            }
        }

        /// <summary>
        /// Initialize logger
        /// </summary>
        public void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(ReportUtility.GetLoggerLocation()));
        }

        /// <summary>
        /// Convert {Description, Count} as table.
        /// </summary>
        /// <returns>Subset of source table has been group by source field.</returns>
        private DataTable DoSumup( string tablename )
        {
            m_logger.Info(String.Format("START DoSumup()", 0));

            float value = 0;
            // Sums per key, while keyVsColor keeps the colour of the first numeric row for each
            // key. For rows (A,3,red), (B,n/a,blue), (A,2,green), the result is A=5 with red, and
            // B is dropped because its value is not numeric.
            Dictionary<string, float> ct = new Dictionary<string, float>();
            Dictionary<string, string> keyVsColor = new Dictionary<string, string>();
            for (int index = 0; index < m_Table.Rows.Count; index++)
            {
                if (float.TryParse(m_Table.Rows[index][m_DataIndex].ToString(), out value) == false)
                {
                    m_logger.Debug(String.Format("Counted result (\"{0}\")is not numeric, SKIP", m_Table.Rows[index][m_DataIndex].ToString()));
                    // if count value is not numeric, bypass the counting.
                    continue;
                }

                string curColor = "";
                // True only when a column follows the data column, which after the constructor's
                // adjustment means the Color column is present.
                if (m_DataIndex < m_Table.Columns.Count && m_DataIndex + 1 < m_Table.Columns.Count)
                {
                    curColor = (string)m_Table.Rows[index][m_DataIndex + 1];
                    try
                    {
                        // A repeated key makes Add throw; the catch logs it and the first colour
                        // stays.
                        keyVsColor.Add(m_Table.Rows[index][m_ColumnIndex].ToString(), curColor);
                    }
                    catch
                    {
                        m_logger.Info(String.Format("DataTable DoSumup:Get exception", 0));
                    }
                    
                }

                AddValue(ref ct, m_Table.Rows[index][m_ColumnIndex].ToString(), value);
            }


            // Create a table as return;
            DataTable rTable = new DataTable(tablename);
            // With no numeric rows, the returned table has neither columns nor rows, which
            // OutputResultTable treats as no output.
            if (ct.Count > 0)
            {
                DataColumn tmp = rTable.Columns.Add();
                tmp.ColumnName = m_Table.Columns[m_ColumnIndex].ColumnName;
                tmp.Caption = m_Table.Columns[m_ColumnIndex].Caption;
                // The key column copies the source name, caption and type; the value column is
                // forced to float and Color to string. This gives the fixed three-column layout
                // that OutputAggregatedTable indexes by position.
                tmp.DataType = m_Table.Columns[m_ColumnIndex].DataType;

                tmp = rTable.Columns.Add();
                tmp.ColumnName = m_Table.Columns[m_DataIndex].ColumnName;
                tmp.Caption = m_Table.Columns[m_DataIndex].Caption;
                tmp.DataType = typeof(float);

                tmp = rTable.Columns.Add();
                tmp.ColumnName = "Color";
                tmp.Caption = "Color";
                tmp.DataType = typeof(string);

                string dicColor = "";
                // Repeat: Convert ColumnValue(from dictionation) to DataTable.
                foreach (string key in ct.Keys)
                {
                    DataRow row = rTable.NewRow();
                    row[0] = key;
                    row[1] = ct[key];

                    dicColor = "";
                    bool ret = keyVsColor.TryGetValue(key, out dicColor);
                    if (ret == true)
                    {
                        row[2] = dicColor;
                    }
                    else
                    {
                        // Keys without a recorded colour, such as those from tables with no Color
                        // column, get an empty string.
                        row[2] = "";
                    }
                    rTable.Rows.Add(row);
                }
            }

            m_logger.Info(String.Format("FINISH DoSumup(): ", 0));
            return rTable;
        }

        /// <summary>
        /// Output aggregation result as target table.
        /// </summary>
        public void OutputResultTable(string OutputTableName, SortedOn sortedOn, string SortKey, int TopN, bool isAggregated, out DataTable resultTable)
        {
            m_logger.Info(String.Format("START OutputResultTable()", 0));
            // The out table is assigned before the early return, so callers always get a non-null
            // table, with no columns when nothing was numeric.
            DataTable aTable = DoSumup(OutputTableName);
            resultTable = new DataTable(OutputTableName);

            if (aTable.Rows.Count == 0)
            {
                m_logger.Info(String.Format("FINISH no output result()", 0));
                return;
            }

            m_logger.Info(String.Format("FINISH OutputResultTable(): Call OutputAggregatedReuslt()", 0));
            OutputAggregatedTable(ref aTable, sortedOn, SortKey, TopN, isAggregated, out resultTable);
        }

        /// <summary>
        /// Sort and re-group result. To describe data set as limited number items.
        /// </summary>
        /// <param name="aTable">Result table which has been grouped until index.</param>
        private void OutputAggregatedTable(ref DataTable aTable, SortedOn sortedon, string SortKey, int TopN, bool isAggregated, out DataTable resultTable)
        {
            m_logger.Info(String.Format("START OutputAggregatedReuslt()", 0));
            // Sorted on which field? Fiter need Descending sort.
            string sortString = String.Empty;
            // The sort expression names the chosen primary column followed by SortKey as its
            // direction, then the other column in ascending order. Sorting by value with SortKey
            // DESC over columns Count and Name gives ' [Count] DESC, [Name] '. The names come from
            // m_Table but match aTable because DoSumup copied them.
            if( sortedon == SortedOn.Value )
            {
                sortString = string.Format(" [{0}] {1}, [{2}] ", m_Table.Columns[m_DataIndex].ColumnName, SortKey, m_Table.Columns[m_ColumnIndex].ColumnName);
            }
            else
            {
                // Version columns sort numerically through a helper column built by removing the
                // dots: 1.2.3 becomes 123, and an empty value becomes 0. A part that is not a
                // digit string makes Convert.ToInt32 throw.
                if (m_Table.Columns[m_ColumnIndex].ColumnName.Equals("Pattern/Rule Version") || m_Table.Columns[m_ColumnIndex].ColumnName.Equals("Engine Version"))
                {
                    aTable.Columns.Add(VersionOfComponent, typeof(int));
                    foreach (DataRow dr in aTable.Rows)
                    {
                        string engine = dr[m_Table.Columns[m_ColumnIndex].ColumnName].ToString();
                        if (engine.Length > 0)
                        {
                            engine = String.Join("", (engine).Split('.'));
                            m_logger.Debug(String.Format("VersionOfComponent ={0}", engine));
                            dr[VersionOfComponent] = Convert.ToInt32(engine);
                        }
                        else
                        {
                            dr[VersionOfComponent] = 0;
                        }

                    }

                    sortString = string.Format(" [{0}] {1}, [{2}] ", VersionOfComponent, SortKey, m_Table.Columns[m_DataIndex].ColumnName);
                }
                else
                {
                    sortString = string.Format(" [{0}] {1}, [{2}] ", m_Table.Columns[m_ColumnIndex].ColumnName, SortKey, m_Table.Columns[m_DataIndex].ColumnName);
                }
            }
            aTable.AcceptChanges();

            m_logger.Debug(String.Format("Sored string ={0}", sortString));
            System.Data.DataView view = new System.Data.DataView(aTable);
            view.Sort = sortString;
            // ToTable materialises the sorted order so rows can be read by position.
            DataTable sortedView = view.ToTable();

            resultTable = new DataTable(aTable.TableName);
            // Output columns are named after captions and typed as string, and each value is
            // copied through ToString.
            resultTable.Columns.Add(aTable.Columns[0].Caption, typeof(string));
            resultTable.Columns.Add(aTable.Columns[1].Caption, typeof(string));
            resultTable.Columns.Add(aTable.Columns[2].Caption, typeof(string));
            int outputRows = sortedView.Rows.Count;
            // A TopN of 0 means every row; otherwise the row count is capped, so 10 sorted rows
            // with TopN 3 output the first 3.
            if (TopN != 0)
            {
                if (sortedView.Rows.Count > TopN)
                {
                    outputRows = TopN;
                }
            }
            m_logger.Debug(String.Format("Display {0} items", outputRows));

            // Main loop:transfer data.
            for (int count = 0; count < outputRows; count++)
            {
                DataRow resultRow = resultTable.NewRow();
                resultRow[0] = sortedView.Rows[count][0].ToString();
                resultRow[1] = sortedView.Rows[count][1].ToString();
                resultRow[2] = sortedView.Rows[count][2].ToString();
                resultTable.Rows.Add(resultRow);
            }

            // With aggregation, the remaining values are summed into one row labelled with the
            // others text and an empty colour; in the 10-row example, rows 4 to 10 are summed. The
            // row is added even when nothing is left over, with value 0.
            if (TopN != 0)
            {
                if (isAggregated)
                {
                    // Aggregate rest items as a value.
                    m_logger.Debug(String.Format("Aggregation rest items ", 0));
                    float resultValue = 0;
                    for (int count = outputRows; count < sortedView.Rows.Count; count++)
                    {
                        // Values round-trip through ToString and float.Parse under the current
                        // culture.
                        resultValue += float.Parse(sortedView.Rows[count][1].ToString());
                    }

                    DataRow resultRow = resultTable.NewRow();
                    resultRow[0] = m_OthersAlias;
                    resultRow[1] = resultValue.ToString();
                    resultRow[2] = "";
                    resultTable.Rows.Add(resultRow);
                }
            }

            m_logger.Info(String.Format("FINISH OutputAggregatedReuslt()", 0));
        }

        /// <summary>
        /// Add value to original count result.
        /// </summary>
        /// <param name="storage">Dictionary type(target)</param>
        /// <param name="key">Key value</param>
        /// <param name="value">Add value</param>
        private void AddValue(ref Dictionary<string, float> storage, string key, float value)
        {
            // Adds to an existing total or starts a new one, so every occurrence of a key
            // contributes.
            if (storage.ContainsKey(key))
            {
                storage[key] = storage[key] + value;
            }
            else
            {
                storage.Add(key, value);
            }
        }
        
    }

    /// <summary>
    /// Class ResultAnalyizer
    /// Provide functions to get result content and save to target table.
    /// </summary>    
    class ResultAnalyizer
    {
        private XmlReader xReader;
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ResultAnalyizer));

        /// <summary>
        /// Original result table.
        /// </summary>
        List<DataTable> m_Tables = new List<DataTable>();
        /// <summary>
        /// Stays empty when built with the unit-only constructor, and SourceFile then returns an
        /// empty string.
        /// </summary>
        private string filePath = "";
        /// <summary>
        /// Supplies the category and series fields and the sort properties used by AggregateResult.
        /// </summary>
        private ContentUnit aUnit;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filepath">Full path of xml</param>
        /// <param name="unit">Content information</param>
        public ResultAnalyizer(string filepath, ContentUnit unit)
        {
            InitLog4net();
            filePath = filepath;
            aUnit = unit;
            m_logger.Info(String.Format("Construct ResultAnalyizer, Unit priority ={0}, result file path = {1} ", aUnit.Priority, filePath));
            // An empty path only logs and leaves no tables; a non-empty path reads the file at
            // once, so a missing or malformed file throws from the constructor.
            if (filePath != string.Empty)
            {
                ReadViews();
            }
            else
            {
                m_logger.Fatal(String.Format("Construct ResultAnalyizer error, filePaht is empty", 0));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ResultAnalyizer(ContentUnit unit)
        {
            InitLog4net();
            aUnit = unit;
            m_logger.Info(String.Format("Construct ResultAnalyizer, Unit priority ={0}, assign DataTable  ", aUnit.Priority));
  
        }

        /// <summary>
        /// Meant for the unit-only constructor; a later ReadViews replaces the list and drops these
        /// tables.
        /// </summary>
        public void AddTable(DataTable table)
        {
            m_Tables.Add(table);
        }

        private void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(ReportUtility.GetLoggerLocation()));
        }

        /// <summary>
        /// Getter for output filed that contains number of Views.
        /// </summary>
        public int Count
        {
            get
            {
                // Counts raw view tables and summary tables together.
                return m_Tables.Count;
            }
        }

        /// <summary>
        /// Getter function that to get result source file path.
        /// </summary>
        public string SourceFile
        {
            get
            {
                return filePath;
            }
        }

        /// <summary>
        /// Indexes follow insertion order: each record view's raw table is followed by its
        /// Category_n and then its Series_n summaries. An index outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public DataTable GetTableAt(int index)
        {
            return m_Tables[index];
        }

        /// <summary>
        /// Get a result table via name
        /// </summary>
        /// <param name="tableName">Name of the result table</param>
        public DataTable GetTableByName(string tableName)
        {
            // Returns the first table with that name; a missing name yields a new empty table,
            // never null.
            for (int i = 0; i < m_Tables.Count; i++)
            {
                if (m_Tables[i].TableName == tableName)
                {
                    return m_Tables[i];
                }
            }
            return new DataTable(tableName);
        }

        /// <summary>
        /// Read file, store status as member information
        /// </summary>
        public void ReadViews()
        {
            try
            {
                FileStream xmlReader = new FileStream(filePath, FileMode.Open);
                XmlTextReader textReader = new XmlTextReader(xmlReader);
                // External resources referenced by the document are not resolved.
                textReader.XmlResolver = null;
                xReader = textReader;
                // Source result must be read into DataTable.                
                m_Tables = new List<DataTable>();

                //point to root
                xReader.MoveToContent();
                // Each VIEW sibling becomes at most one raw table, visited in document order.
                if (xReader.ReadToDescendant("VIEW"))
                {
                    do
                    {
                        DataTable newTable = new DataTable();
                        // DisplayName is read only when the element has attributes; otherwise the
                        // table stays unnamed.
                        if (xReader.HasAttributes)
                        {
                            newTable.TableName = xReader.GetAttribute("DisplayName");
                        }

                        // Check if this is reference result
                        if (xReader.GetAttribute("IsRef") != null && 
                            xReader.GetAttribute("IsRef") == "false")
                        {// Normal <VIEW> format
                            // Record views require IsRef to be exactly "false". The first ITEM
                            // defines the columns from each FIELD's DisplayName and also supplies
                            // the first data row, with empty elements stored as empty strings.
                            if (xReader.ReadToDescendant("ITEM"))
                            {
                                List<string> FieldNames = new List<string>();
                                // PIE: <VIEW>\<ITEM>\<FIELD>
                                if (xReader.ReadToDescendant("FIELD"))
                                {
                                    do
                                    {
                                        DataColumn newColumn = newTable.Columns.Add();
                                        newColumn.ColumnName = xReader.GetAttribute("DisplayName");
                                        newColumn.DataType = typeof(string);
                                        if (xReader.IsEmptyElement)
                                        {
                                            FieldNames.Add(string.Empty);
                                        }
                                        else
                                        {
                                            FieldNames.Add(xReader.ReadString());
                                        }

                                    } while (xReader.ReadToNextSibling("FIELD"));
                                }

                                //add first row, this row describe table header
                                DataRow newRow = newTable.NewRow();
                                for (int i = 0; i < FieldNames.Count; i++)
                                {
                                    newRow[i] = FieldNames[i];
                                }
                                newTable.Rows.Add(newRow);

                                // Loop for records. <ITEM>
                                while (xReader.ReadToNextSibling("ITEM"))
                                {
                                    // New row.
                                    newRow = newTable.NewRow();
                                    // Later ITEMs fill columns by position, so a FIELD beyond the
                                    // first ITEM's count throws and the read fails through the
                                    // catch below.
                                    int subPos = 0;

                                    // Loop for fields. <FIELD>
                                    if (xReader.ReadToDescendant("FIELD"))
                                    {
                                        do
                                        {
                                            // Save values for every field.
                                            newRow[subPos] = xReader.ReadString();
                                            subPos++;
                                        } while (xReader.ReadToNextSibling("FIELD"));
                                    }

                                    newTable.Rows.Add(newRow);
                                }
                                // Loop for records. <ITEM>
                            }

                            // Aggregation process will happen here
                            m_Tables.Add(newTable);

                            // The raw table is added before its summaries, which fixes the order
                            // GetTableAt relies on.
                            if (newTable.Rows.Count > 0)
                            {
                                AggregateResult(ref newTable );
                            }
                        }
                        else if (xReader.IsEmptyElement &&
                            xReader.GetAttribute("GroupType") != null)
                        {
                            // Reference format
                            newTable.Columns.Add( xReader.GetAttribute("FieldName"), typeof(string) );
                            // Reference views must be empty elements with a GroupType attribute,
                            // parsed by name or numeric text. From and To are parsed with the
                            // current culture, and each time bucket becomes one row holding its
                            // label. Views matching neither form are skipped.
                            GroupType theGroupType = (GroupType)Enum.Parse(typeof(GroupType), xReader.GetAttribute("GroupType"));
                            DateTime from = DateTime.Parse(xReader.GetAttribute("From"));
                            DateTime to = DateTime.Parse(xReader.GetAttribute("To"));
                            Dictionary<string, TimeRange> list = GetTimeGroupList(theGroupType, from, to);
                            foreach (string key in list.Keys)
                            {
                                DataRow newRow = newTable.NewRow();
                                newRow[0] = key; // StartTime
                                newTable.Rows.Add(newRow);
                            }

                            m_Tables.Add(newTable);
                        }

                    } while (xReader.ReadToNextSibling("VIEW"));
                }
                xReader.Close();
            }

            catch (Exception e)
            {
                // Any failure is logged as fatal and rethrown to the caller.
                m_logger.Fatal(String.Format("Result file is not expected format.", 0), e);
                throw e;
            }
        }

        /// <summary>
        /// Aggregate details of countable result
        /// </summary>
        /// <param name="resultTable"></param>
        public void AggregateResult(ref DataTable resultTable)
        {
            m_logger.Debug(String.Format("Start AggregateResult()", 0));
            for(int n = 0; n < aUnit.CategoryCount; n++)
            {
                // GroupType 0 marks a field not grouped by time; only such fields get a summary
                // table.
                if (aUnit.CategoryField[n].GroupType == 0)
                {
                    m_logger.Debug(String.Format("Field  ={0} is not Time Field  ", aUnit.CategoryField[n]));
                    // One property set covers all category fields. Top stays 0, meaning all rows,
                    // unless a sort field type is set and filtering is on.
                    Property aProp = aUnit.GetProperties(FieldType.Category);
                    int top = 0;
                    if (aProp.SortedFieldType != FieldType.Unknown)
                    {
                        m_logger.Debug(String.Format("Category/Row Property = {0} ", aProp.OuterXml));
                        if (aProp.IsFiltered)
                        {
                            top = aProp.TopN;
                        }
                    }
     
                    int key = n;
                    // Category field n is column n of the record table.
                    ResultFilter theFilter = new ResultFilter(ref resultTable, key);
                    DataTable rTable;
                    theFilter.OutputResultTable("Category_" + n.ToString(), aProp.TypeOfSortedOn, aProp.OrderBy.ToString(), top, aProp.IsAggregated, out rTable);
                    m_Tables.Add(rTable);
                }
            }

            for (int n = 0; n < aUnit.SeriesCount; n++)
            {
                if (aUnit.SeriesField[n].GroupType == 0)
                {
                    m_logger.Debug(String.Format("Field  ={0} is not Time Field  ", aUnit.SeriesField[n]));
                    Property aProp = aUnit.GetProperties(FieldType.Series);
                    int top = 0;
                    if (aProp.SortedFieldType != FieldType.Unknown)
                    {
                        m_logger.Debug(String.Format("Series/Column Property = {0} ", aProp.OuterXml));
                        if (aProp.IsFiltered)
                        {
                            top = aProp.TopN;
                        }
                    }

                    // Series columns follow the category columns, so with 2 category fields,
                    // series 0 is column 2.
                    int key = aUnit.CategoryCount + n;
                    ResultFilter theFilter = new ResultFilter(ref resultTable, key);
                    DataTable rTable;
                    theFilter.OutputResultTable("Series_" + n.ToString(), aProp.TypeOfSortedOn, aProp.OrderBy.ToString(), top, aProp.IsAggregated, out rTable);
                    m_Tables.Add(rTable);
                }
            }
        }

        /// <summary>
        /// Share group algorithm as time group library.
        /// </summary>
        private Dictionary<string, TimeRange> GetTimeGroupList(GroupType type, DateTime from, DateTime to)
        {
            m_logger.Info(String.Format("START GetTimeGroupList(), GroupType = {0}, Time range From {1} to {2}", type.ToString(), from.ToString(), to.ToString() ));
            Dictionary<string, TimeRange> retList = new Dictionary<string, TimeRange>();
            DateTime checkPoint = from;
            string key;
            TimeRange tmpRange;

            // Aligns the start to its bucket boundary: Hour drops the minutes but keeps the
            // seconds, Day goes to midnight, Week goes back to Sunday, and Month goes to the first
            // day. Other types start at from unchanged.
            switch (type)
            {
                case GroupType.Hour:
                    // 0, 15, 30, 45 in one hour.
                    checkPoint = checkPoint.AddMinutes(-checkPoint.Minute);
                break;
                case GroupType.Day:
                    checkPoint = checkPoint.Date;
                break;
                case GroupType.Week:
                    checkPoint = checkPoint.AddDays(-(int)checkPoint.DayOfWeek).Date;
                break;
                case GroupType.Month:
                    checkPoint = new DateTime(checkPoint.Year, checkPoint.Month, 1);
                break;
            }

            m_logger.Info(String.Format("Start from check point ={0}  ", checkPoint.ToString() ));

            tmpRange = new TimeRange();
            // Each step moves by as many hours as the group type's numeric value, or by one
            // calendar month. A bucket is stored with its next boundary as End only while that
            // boundary is before to. The bucket that reaches or passes to is added after the loop
            // with End set to to. From Jan 15 to Mar 10 by month, this gives Jan, Feb and Mar
            // buckets, the last ending on Mar 10.
            while (true)
            {
                tmpRange = new TimeRange();
                tmpRange.Start = checkPoint;
                key = GetTimeLabel(type, tmpRange);

                if (type != GroupType.Month)
                {// hour
                    checkPoint = checkPoint.AddHours((int)type);
                }
                else
                {// month
                    checkPoint = checkPoint.AddMonths(1);
                }

                // if add one-step, does still less than "to", next loop
                if (checkPoint < to)
                {
                    tmpRange.End = checkPoint;
                    retList.Add(key, tmpRange);
                }
                else
                {
                    break;
                }
            }
            tmpRange.End = to;
            // Dictionary.Add throws if two buckets produce the same label.
            retList.Add(key, tmpRange);

            return retList;
        }

        /// <summary>
        /// Get Time expression
        /// </summary>
        private string GetTimeLabel(GroupType gType, TimeRange pair)
        {
            // Hour buckets use the start time label, and all other types use the start day label.
            if (gType == GroupType.Hour)
            {
                return pair.StartTime;
            }
            else
            {
                return pair.StartDay;
            }
        }


    }
}
