/*
 * Runs the queries behind each content unit of a report template and writes their results to files
 * in a per-instance export folder. The constructor fixes the instance's date range and loads the
 * UI metadata and the translator. IntiQueryEngine must then create the query engine before Execute
 * is called. Execute loads the template, and for every chart or table unit QueryMajorResult builds
 * and runs a query job and reads the result XML into a DataTable: raw, grouped by the database, or
 * grouped by time in memory. ComposeQueryDocs then translates and sorts that table and writes it
 * as XML, or as tab-separated text for CSV grid units. Fields carry shared state between these
 * steps, such as the effective start date of time buckets and the ready flag.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Data Collector class
    /// </summary>
    public class ReportDataCollector
    {
        /// <summary>
        /// Operator association ID that marks a field as a date. Columns of such fields are typed
        /// DateTime when result tables are built, and are typed DateTime again in the copy that
        /// GetSortedQueryResult sorts.
        /// </summary>
        private const string OP_ASS_DATE_WIZARD = "OP_ASS_DATE_WIZARD";
        /// <summary>
        /// Functor association ID that marks a field as numeric. Such fields get Single columns in
        /// the regular and timed result tables instead of string columns.
        /// </summary>
        private const string NUMERIC_FTASS = "FT_ASS_NUMERIC";
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(typeof(ReportDataCollector));

        /// <summary>
        /// Static, so one instance is shared by every collector. It decides which column names are
        /// color-tab categories and maps a status number to a color for them.
        /// </summary>
        private static ChartColorTab m_ColorTabChart = new ChartColorTab();
        /// <summary>
        /// Sentinel start date. When the instance's DateFrom equals it, QueryMajorResult queries
        /// the earliest time value of the view and uses that as the start of the time buckets.
        /// </summary>
        private DateTime m_Mintime = new DateTime(1900, 1, 1);
        private string m_tempId; //template id;
        private string m_InstId;
        private ReportInstance m_Instance;
        private string m_IssuerGuid;
        /// <summary>
        /// Start used for time buckets and time reference descriptions. It begins equal to
        /// DateFrom, and QueryMajorResult may replace it for each time-grouped unit, so its value
        /// can change from unit to unit.
        /// </summary>
        private DateTime m_ActuralDateFromForUnit; 
        private Template m_Template;
        /// <summary>
        /// Reader of the most recently executed job. QueryMajorResult sets it back to null once a
        /// result has been read or a failure has been logged.
        /// </summary>
        private QueryResultReader m_AdhocQueryReader;
        private string m_strAppDataDir;
        private string m_strQueryResultExportDir;
        private UIMetaQuery m_UMeta;
        private UITranslator m_UTranslator;
        private IConnectionString m_iConnStr;
        private AdHocQuery.AdHocQuery m_AdHocQuery;
        /// <summary>
        /// Starts true. ComposeQueryDocs sets it for each unit, and OutputXMLResult clears it on a
        /// write error. It therefore shows the state left by the last unit processed, not a summary
        /// over all units.
        /// </summary>
        private bool m_ResultIsReady = true;
        private DateTime m_startTime;
        private TimeSpan m_expendedTime;
        /// <summary>
        /// Default functor for data fields that have no functor association. It is also the case
        /// name that counts rows in ReadTimedResultToTable.
        /// </summary>
        private string MAGIC_COUNT = "FT_COUNT"; // for category and row field unit type
        private string m_ErrorMessage = string.Empty;
        /// <summary>
        /// Column name and alias of the aggregated value. The summarized and timed readers add it
        /// as the last column of their tables.
        /// </summary>
        private string m_CountAlias = "TotalCount"; //for Count(*) agg function
        /// <summary>
        /// Field separator of the grid-table export. Every line also ends with one, so each line
        /// carries a trailing tab.
        /// </summary>
        protected string m_StrToken = "\t";
        /// <summary>
        /// Per-column translate flags filled by TranslateResultResultTable, indexed the same way as
        /// the table's columns. An extra false is appended when a Color column is added, so the
        /// indexes stay aligned with the columns.
        /// </summary>
        private System.Collections.Generic.List<bool> m_isTransColumnArray = new System.Collections.Generic.List<bool>();

        /// <summary>
        /// Passed to the UITranslator, so it must hold its value before IntiRequiredInfo runs.
        /// </summary>
        private string m_CodePage; 

        /// <summary>
        /// Fixes the date range on the report instance and loads metadata. The query engine is not
        /// created here, so IntiQueryEngine has to be called before Execute, which reaches the
        /// engine through ExecutJob.
        /// </summary>
        public ReportDataCollector(IConnectionString connStr,  ReportInstance instance, string issuerguid, string codePage)
        {
            InitLog4net();

            m_iConnStr = connStr;
            m_Instance = instance;
            m_InstId = m_Instance.ID; 
            m_IssuerGuid = issuerguid;

            m_logger.Info(string.Format("[InstanceID = {0}] Report data period is from {1} to {2}, IsUseCalendarDay={3}, OutputFormat=={4}, Issuer={5}",
                                                                                                                                            m_InstId, 
                                                                                                                                            m_Instance.DateFrom.ToLongDateString(),
                                                                                                                                            m_Instance.DateTo.ToLongDateString(),
                                                                                                                                            m_Instance.IsUseCalendarDay,
                                                                                                                                            m_Instance.Format.ToString(),
                                                                                                                                            m_IssuerGuid));
            // Rewrites DateFrom and DateTo on m_Instance, pulling DateTo back by one millisecond,
            // and seeds the bucket start date with DateFrom.
            CalculateDataRange(m_Instance.DateFrom, m_Instance.DateTo, m_Instance.IsUseCalendarDay);
            // Set before IntiRequiredInfo because the translator built there takes the code page.
            m_CodePage = codePage;
            IntiRequiredInfo();
        }

        private void InitLog4net()
        {
            // Reconfigures log4net from the logger file on every construction. The static logger
            // of the class uses whatever configuration was loaded last.
            FileInfo logfileinfo = new FileInfo(ReportUtility.GetLoggerLocation());

            log4net.Config.XmlConfigurator.Configure(logfileinfo);
        }

        /// <summary>
        /// Creates the reader-pool engine used by both ExecutJob overloads. It points the engine at
        /// the given metadata, schema and logging files and at the connection string source passed
        /// to the constructor.
        /// </summary>
        public void IntiQueryEngine(string uimetapath, string xsdpath, string log4netconfigpath)
        {
            AdHocQueryConfigurationWrapper _QueryConfig = new AdHocQueryConfigurationWrapper();
            _QueryConfig.SetConfiguration("UI_Metadata_File_Path", uimetapath);
            _QueryConfig.SetConfiguration("XML_Schema_File_Path", xsdpath);
            _QueryConfig.SetConfiguration("Log4Net_Config_File_Path", log4netconfigpath);
            _QueryConfig.SetConfiguration("Connection_String_Reader", m_iConnStr);
            m_AdHocQuery = new AdHocQuery.AdHocQuery(_QueryConfig, PoolType.READER);
        }

        private void CalculateDataRange(DateTime from, DateTime to, bool isusecalendar)
        {
            m_Instance.IsUseCalendarDay = isusecalendar;
            m_Instance.DateFrom = from;
            m_ActuralDateFromForUnit = from; //m_ActuralDateFromForUnit may be different from m_Instance.DateFrom in functions ReadTimedResultToTable.

            m_Instance.DateTo = to;
            // Moves the end just before the given instant. For example, an end at midnight becomes
            // 23:59:59.999 of the previous day, so both the query period and the last time bucket
            // stop short of it.
            m_Instance.DateTo = m_Instance.DateTo.AddMilliseconds(-1.0);

            m_logger.Info(string.Format("[InstanceID = {0}] Calculate date range, actural date range is from {1} to {2}, ", m_InstId,
                                                                                                                                                 m_Instance.DateFrom.ToLongDateString(),
                                                                                                                                                 m_Instance.DateTo.ToLongDateString())); 
        }

        /// <summary>
        /// Builds fixed paths under the install path and the report export directory. It then loads
        /// the UI metadata and the translator from three XML files in App_Data.
        /// </summary>
        private void IntiRequiredInfo()
        {
            m_strAppDataDir = ReportUtility.GetInstallPath() + "WebUI/WebApp/App_Data/";
            // Every result of this instance goes into a folder named after the instance ID. Both
            // the job result file and the per-unit output files are written there.
            m_strQueryResultExportDir = ReportUtility.GetReportExportDirectory() + m_InstId + "/";

            string uiPath       = m_strAppDataDir + @"UIMeta.xml";
            string IdMappingPath  = m_strAppDataDir + @"IDMapping.xml";   
            string StringTablePath    = m_strAppDataDir + @"StringTable.xml";
            m_UMeta             = new UIMetaQuery(uiPath);
            m_UTranslator       = new UITranslator(uiPath,StringTablePath,IdMappingPath, m_CodePage);
            // Leaves translated text unencoded. Where that text reaches the XML output,
            // XmlTextWriter.WriteString escapes it as it writes.
            m_UTranslator.SetXmlEncode(false);

            m_logger.Debug(string.Format("[InstanceID = {0}] Report output folder : {1}, ", m_InstId, m_strQueryResultExportDir));
        }

        /// <summary>
        /// Loads the template by ID and runs each of its units. Only XML and SQL errors are logged
        /// here before being rethrown; any other exception passes straight to the caller without a
        /// log entry from this method.
        /// </summary>
        public void Execute(string tempid)
        {           
            try
            {
                m_tempId= tempid;
                TemplateWrapper wrapper = new TemplateWrapper(m_iConnStr);
                m_Template= wrapper.GetTemplate(m_tempId);
                m_logger.Info(string.Format("[InstanceID = {0}] Read templateID={1},  name = : {2}.  ", m_InstId, m_tempId, m_Template.Title));
                m_logger.Info(string.Format("[InstanceID = {0}] Start a new query task for templateID={1})", m_InstId, m_tempId));

                DateTime expendedtime = DateTime.Now;
                StartQueryJob();
                TimeSpan ts = DateTime.Now.Subtract(expendedtime);
                m_logger.Debug(string.Format("[InstanceID = {0}] Complete a query task for templateID={1}), Expended seconds ={2} ", m_InstId, m_tempId, ts.TotalSeconds.ToString()));
            
            }
            catch(XmlException xe)
            {
                m_logger.Error(string.Format("[InstanceID = {0}] Execute() ", m_InstId), xe); 
                throw xe;
            }
            catch(System.Data.SqlClient.SqlException se)
            {
                m_logger.Error(string.Format("[InstanceID = {0}] Execute() ", m_InstId), se);
                throw se;
            }
        }

        public bool IsResultReady
        {
            get{ return m_ResultIsReady; }
        }

        /// <summary>
        /// Walks the units in order. The template indexes units from 1 while document names count
        /// from 0, so the first unit comes from GetUnitAt(1) and produces files named with doc_0.
        /// </summary>
        private void StartQueryJob()
        {
            int unitCount = m_Template.UnitCount;
           
            // A template with no units produces no files and leaves the ready flag unchanged.
            if (0 == unitCount)
                return;

            for (int _Index = 0; _Index < unitCount; _Index++)
            {
                int currentIndex = _Index + 1;
                ContentUnit aUnit = m_Template.GetUnitAt(currentIndex);

                string docName = "doc_" + _Index.ToString();
                m_logger.Info(string.Format("[InstanceID = {0}] CurrentUnit({1} out of{2}), Current unit name={3}, type={4}", m_InstId, currentIndex, unitCount, aUnit.Title, aUnit.MyType.ToString()));
                // Only the six chart and table types are queried. Unknown and any other type are
                // skipped without a log entry beyond the unit line above.
                switch (aUnit.MyType)
                {
                    case ContentType.Unknown:
                        break;
                    
                    case ContentType.GroupPieChart:
                    case ContentType.PieChart:
                    case ContentType.BarChart:
                    case ContentType.LineChart:
                    case ContentType.GridTable:
                    case ContentType.DynamicTable:

                        m_logger.Info(string.Format("[InstanceID = {0}] Start to compose query document. query document name= {1}", m_InstId, docName));
                        DateTime startTime = DateTime.Now;
                        ComposeQueryDocs(ref aUnit, docName);
                        TimeSpan ts = DateTime.Now.Subtract(startTime);
                        m_logger.Info(string.Format("[InstanceID = {0}] Complete query for a unit . Expended seconds = {1}", m_InstId, ts.TotalSeconds.ToString()));
                        break;

                    default:
                        break;
                    
                }                
            }    
        }

        /// <summary>
        /// Runs a job over all dates, with the report scope filter on and the date filter off. Both
        /// overloads set the filters on the shared engine before running, so each one sets both
        /// filters and does not inherit the date filter of an earlier call.
        /// </summary>
        private void ExecutJob(out QueryResultReader qReader, ref QueryJobWrapper qJob)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] Execute queryjob: query all, not set time priod ", m_InstId));
            m_AdHocQuery.EnableScopeSubscription(m_Instance.ReportID);
            m_AdHocQuery.DisableDateSubscription();
            qReader = m_AdHocQuery.ExecuteJob(qJob, PoolType.READER);
        }

        /// <summary>
        /// Runs a job limited to the given period. QueryMajorResult passes the bounds as strings in
        /// yyyy-MM-ddTHH:mm:ss form.
        /// </summary>
        private void ExecutJob(out QueryResultReader qReader, ref QueryJobWrapper qJob, string datefrom, string dateto)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] Execute queryjob: data period from {1} to {2} ", m_InstId, datefrom, dateto));
            m_AdHocQuery.EnableScopeSubscription(m_Instance.ReportID);
            m_AdHocQuery.EnableDateSubscription(datefrom, dateto);
            qReader = m_AdHocQuery.ExecuteJob(qJob, PoolType.READER);
        }

        /// <summary>
        /// With a CustomViewID, loads the creator's saved query untranslated and takes it over
        /// under the new name and the issuer's GUID. With an empty ID, starts an empty document.
        /// Loading errors are logged and rethrown to the caller.
        /// </summary>
        private QueryDocWrapper InitQueryDocWrapper(string queryDocName, ContentUnit aUnit )
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START InitQueryDocWrapper() ", m_InstId));
            QueryDocWrapper aQueryDocWrapper;
            if (aUnit.CustomViewID != string.Empty)
            {
                try
                {
                    m_logger.Debug(string.Format("[InstanceID = {0}] Load saved query document, CustomViewID = {1} ", m_InstId, aUnit.CustomViewID));
                    aQueryDocWrapper = AdHocQuery.AdHocQuery.LoadUntranslatedSavedQueryDoc(aUnit.CreatorGuid, aUnit.CustomViewID, m_iConnStr);
                    aQueryDocWrapper.Name = queryDocName;
                    aQueryDocWrapper.UserGuid = m_IssuerGuid;
                }
                catch (Exception e)
                {
                    m_logger.Error(string.Format("[InstanceID = {0}] Exception occurs. ", m_InstId), e);
                    throw e;
                }
            }
            else
            {
                m_logger.Debug(string.Format("[InstanceID = {0}] CustomViewID is empty. Create new query document instance.", m_InstId));
                aQueryDocWrapper = new QueryDocWrapper();
                // CustomViewID is empty in this branch, so the new document gets an empty ViewID.
                aQueryDocWrapper.ViewID = aUnit.CustomViewID;
                aQueryDocWrapper.Name = queryDocName;
                aQueryDocWrapper.UserGuid = m_IssuerGuid;
            }
          
            m_logger.Info(string.Format("[InstanceID = {0}] Finish InitQueryDocWrapper() ", m_InstId));
            return aQueryDocWrapper;
        }

        /// <summary>
        /// Builds a reference-view description as name=value pairs joined by ';', which
        /// OutputXMLResult splits into attributes of a VIEW element. The DisplayName pair carries
        /// the table name, such as Category_0, and FieldName carries the field's display name.
        /// Pairs are split on ';' and each value is taken up to the next '=', so none of the values
        /// may contain either character. The period runs from the bucket start date to the instance
        /// end.
        /// </summary>
        private string OutputTimeRefDoc(string tableName, string fieldID, GroupType type)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START OutputTimeRefDoc(), Field name= {1}, Group type ={2}", m_InstId, fieldID, type.ToString()));
            string sDisplayName = m_UTranslator.GetFieldDisplayNameById(fieldID);
            StringBuilder strOut = new StringBuilder();
            strOut.Append(string.Format("DisplayName={0};IsRef=true;FieldName={1};GroupType={2};From={3};To={4}", 
                                                                                         tableName, sDisplayName, type.ToString(), m_ActuralDateFromForUnit.ToString(), m_Instance.DateTo.ToString()));
            m_logger.Info(string.Format("[InstanceID = {0}] Finish OutputTimeRefDoc, writing to RefView DisplayName {1}", m_InstId, tableName));
            return strOut.ToString();
        }
    
        /// <summary>
        /// Writes a grid table as tab-separated UTF-16 text. The first line is '#' followed by the
        /// column captions, then there is one line per row starting with its 1-based number. For
        /// example, topN 5 with 12 rows writes rows 1 to 5, while topN 0 or topN 20 writes all 12.
        /// A table with no rows gets the no-data text instead of data lines.
        /// </summary>
        private void OutputGridTableToCSV(ref DataTable qTable, string outputfile, int topN)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] Start OutputGridTableToCSV(), Write CSV file to {1}", m_InstId, outputfile));

            StringBuilder strout = new StringBuilder();
            
            DataColumnCollection columns = qTable.Columns;
            // Example: columns captioned Name and Count give a header of #, tab, Name, tab, Count,
            // tab.
            string line = "#" + m_StrToken; 

            for (int col = 0; col < columns.Count; col++)
            {
                line = line + columns[col].Caption + m_StrToken;
            }

            strout.AppendLine(line);
            m_logger.Debug(string.Format("[InstanceID = {0}] {1}", m_InstId, line));

            int recordCount = qTable.Rows.Count;


            if (topN > 0 && topN < recordCount)
                recordCount = topN;

            if (recordCount > 0)
            {
                for (int row = 0; row < recordCount; row++)
                {
                    DataRow aRow = qTable.Rows[row];
                    line = (row + 1) + m_StrToken; //Index 
                    for (int col = 0; col < columns.Count; col++)
                    {
                        // DateTime cells use the full report pattern. Every other cell, DBNull
                        // included, goes through ToString, so an empty cell becomes an empty field
                        // between two tabs.
                        line = line + ((aRow[col].GetType() == System.Type.GetType("System.DateTime")) ? ((DateTime)aRow[col]).ToString(FactoryResource.ReportDateTimeFullPattern) + m_StrToken : aRow[col].ToString() + m_StrToken);
                    }

                    strout.AppendLine(line);
                    m_logger.Debug(string.Format("[InstanceID = {0}] {1}", m_InstId, line));
                }
            }
            else
            {
                strout.AppendLine(FactoryResource.Pivot_NoData);
            }
                

            StreamWriter sw;

            try 
            {
                // FileMode.Create replaces any file of the same name left by an earlier run.
                sw = new StreamWriter(new FileStream(outputfile,FileMode.Create),Encoding.Unicode);
                sw.Write(strout.ToString());
                sw.Close();
                m_logger.Debug(string.Format("[InstanceID = {0}] Write to CSV", m_InstId));
            }
            catch (System.IO.IOException ex) 
            {
                m_logger.Error(string.Format("[InstanceID = {0}] Error occurs in OutputGridTableToCSV()", m_InstId), ex);
                throw ex;
            }
            m_logger.Info(string.Format("[InstanceID = {0}] FINISH OutputGridTableToCSV(),  Complete CSV file convertion", m_InstId));
        }

        /// <summary>
        /// InitStartTime and GetExpendedTime form a pair: the second reports the seconds elapsed
        /// since the last call to the first.
        /// </summary>
        private void InitStartTime()
        {
            m_startTime = DateTime.Now;
        }

        private string GetExpendedTime()
        {
            m_expendedTime = DateTime.Now.Subtract(m_startTime);
            return m_expendedTime.TotalSeconds.ToString();
        }

        /// <summary>
        /// Handles one unit from start to finish: query and read, translate, then sort and write. A
        /// null table means the query failed; that clears the ready flag and nothing is written for
        /// the unit.
        /// </summary>
        private void ComposeQueryDocs(ref ContentUnit aUnit, string docName)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START ComposeQueryDocs()",m_InstId));
            InitStartTime();

            DataTable firstTable;
            // Example: template ID T1 and document doc_0 give the export folder of this instance
            // followed by T1_doc_0.xml.
            string filePath = m_strQueryResultExportDir +  m_tempId + "_" + docName  + ".xml";
            QueryMajorResult(ref aUnit,docName, out firstTable);
            m_logger.Debug(string.Format("[InstanceID = {0}] expended time of query major document  {1}, Output file path =  {2}", m_InstId, GetExpendedTime(), filePath));
            if (null != firstTable)
            {
                m_ResultIsReady = true;
            }
            else
            {
                m_logger.Error(string.Format("[InstanceID = {0}] Error!!! Query failure. ", m_InstId));
                m_ResultIsReady = false;
                return;
            }
            // Translation runs before sorting, so both the grid sort and GetSortedQueryResult
            // order rows by display values rather than by stored IDs.
            TranslateResultResultTable(ref firstTable); //Translate string and counter
            // An empty result writes no XML. Only a grid unit in CSV format still gets a file,
            // holding the header line and the no-data line.
            if (0 == firstTable.Rows.Count)
            {
                m_logger.Info(string.Format("[InstanceID = {0}] Result is Empty. Count of Row is 0",m_InstId));
                m_logger.Info(string.Format("[InstanceID = {0}] FINISH ComposeQueryDocs() ",m_InstId));
                if (m_Instance.Format == OutputFormat.CSV && aUnit.MyType == ContentType.GridTable)
                {
                    // Cuts the path at its first dot, so the export directory must contain no dots
                    // for this to give the same name ending in .csv.
                    string outputfile = filePath.Substring(0, filePath.IndexOf(".")) + ".csv";
                    OutputGridTableToCSV(ref firstTable, outputfile, aUnit.GetProperties(FieldType.Data).TopN);
                }
                return;
            }
            List<string> refData = new List<string>();
            List<DataTable> tstRefDocs = new List<DataTable>();
            DateTime endTime = DateTime.Now;
            if (aUnit.MyType == ContentType.GridTable)
            {
                // The display-name form goes into the XML as a reference view. The ID form
                // supplies the sort expression, because the result columns are named by field ID.
                tstRefDocs.Add(GetGirdTableRefView(ref aUnit, true));   // for displayname
                DataTable resultTable = GetGirdTableRefView(ref aUnit, false);// for their original name and orderby string
               
                // Cell [0][1] is the SortingString column of the single row. An empty string
                // leaves the rows in the order they were read.
                if(resultTable.Rows[0][1].ToString() != string.Empty)
                {
                    DataView pivotView = new DataView(firstTable);
                    pivotView.Sort = resultTable.Rows[0][1].ToString();
                    firstTable = pivotView.ToTable();
                }
                
                if (m_Instance.Format == OutputFormat.CSV)
                {
                    string outputfile = filePath.Substring(0,filePath.IndexOf(".")) + ".csv";
                    m_logger.Info(string.Format("[InstanceID = {0}] Unit is GridTable, Write to CSV", m_InstId));
                    OutputGridTableToCSV(ref firstTable, outputfile, aUnit.GetProperties(FieldType.Data).TopN);
                    // CSV grid output ends here: no XML file and no reference views are written
                    // for it.
                    return;                        
                }                
            }
            else
            {                
                // Replaces the table with a sorted copy; from here on firstTable refers to that
                // copy.
                firstTable = GetSortedQueryResult(ref aUnit, ref firstTable); //Sorting result                
                m_logger.Debug(string.Format("[InstanceID = {0}]  Number of Category/Row  fields = {1} ",m_InstId, aUnit.CategoryCount));
                 
                // Each time-grouped category field adds one reference description named Category_
                // plus its index; series fields below use Series_ plus their index.
                for (int i = 0; i < aUnit.CategoryCount; i++)
                {
                    if (aUnit.CategoryField[i].GroupType != GroupType.None)
                    {
                        m_logger.Debug(string.Format("[InstanceID = {0}]  Field  ={1} is  Time Field ,GroupType={2} ",m_InstId, aUnit.CategoryField[i].Name, (int)aUnit.CategoryField[i].GroupType));
                        string timeDisplayDoc = OutputTimeRefDoc("Category_" + i.ToString(), aUnit.CategoryField[i].Name, aUnit.CategoryField[i].GroupType);
                        refData.Add(timeDisplayDoc);
                    }
                }

                m_logger.Debug(string.Format("[InstanceID = {0}]  Number of Series fields = {1}",m_InstId, aUnit.SeriesField.Count));
                for (int j = 0; j < aUnit.SeriesCount; j++)
                {
                    if (aUnit.SeriesField[j].GroupType != GroupType.None)
                    {
                        m_logger.Debug(string.Format("[InstanceID = {0}]  Field  ={1} is Time Field  ,GroupType={2} ",m_InstId, aUnit.SeriesField[j].Name, (int)aUnit.SeriesField[j].GroupType));
                        string timeDisplayDoc = OutputTimeRefDoc("Series_" + j.ToString(), aUnit.SeriesField[j].Name, aUnit.SeriesField[j].GroupType);
                        refData.Add(timeDisplayDoc);
                    }
                }

                m_logger.Debug(string.Format("[InstanceID = {0}]  Save final result to XML file = {1}",m_InstId, filePath));
            }
            // Grid units pass one reference table and no time descriptions. Chart units pass no
            // tables and one description per time-grouped field.
            OutputXMLResult(filePath, ref firstTable, ref tstRefDocs, ref refData, ref aUnit); // format result;            
            
            TimeSpan ts = DateTime.Now.Subtract(endTime);
            m_logger.Info(string.Format("[InstanceID = {0}] FINISH ComposeQueryDocs(),  Total expended time of  sorting and filtering  = {1}", m_InstId, ts.TotalSeconds.ToString()));
        }
        
        /// <summary>
        /// Writes a QueryResults element with one main VIEW (IsRef false), then each reference
        /// table as a VIEW with IsRef true, then each description string as an attribute-only VIEW.
        /// Returns false and clears the ready flag on any exception.
        /// </summary>
        private bool OutputXMLResult(string filePath, ref DataTable resultTable, ref List<DataTable> refViews, ref List<string> refData, ref ContentUnit aUnit)
        {
            try
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(filePath, Encoding.Unicode);
                xmlWriter.WriteStartDocument(true);
                xmlWriter.WriteStartElement("QueryResults");

                xmlWriter.WriteStartElement("VIEW");
                xmlWriter.WriteAttributeString("DisplayName", resultTable.TableName);
                xmlWriter.WriteAttributeString("IsRef", "false");

                int rowCount = resultTable.Rows.Count;
                // Only grid units are capped by TopN. For example, TopN 3 with 10 rows writes 3
                // ITEMs, and TopN 0 writes all 10.
                if (aUnit.MyType == ContentType.GridTable)
                {
                    int topN = aUnit.GetProperties(FieldType.Data).TopN;
                    if (0 < topN && topN < rowCount)
                        rowCount = topN;
                }

                int cur = 0;

                foreach (DataRow aTableRow in resultTable.Rows)
                {
                    xmlWriter.WriteStartElement("ITEM");
                    for (int _Index = 0; _Index < resultTable.Columns.Count; _Index++)
                    {
                        xmlWriter.WriteStartElement("FIELD");
                        xmlWriter.WriteAttributeString("DisplayName", resultTable.Columns[_Index].Caption);

                        // The field's group type decides the formatting. It is looked up by column
                        // name, which is the field ID, or TotalCount for the aggregate.
                        GroupType aGroupType = aUnit.GetGroupTypeByField(resultTable.Columns[_Index].ColumnName);
                        string value = string.Empty;

                        switch (aGroupType)
                        {
                            case GroupType.None:
                            case GroupType.Unknown:
                                // For ungrouped or unknown fields, an empty value becomes the
                                // no-data text, a date uses the full pattern, and everything else
                                // its string form.
                                if (aTableRow[_Index] == null || aTableRow[_Index].ToString() == string.Empty)
                                {
                                    value = FactoryResource.NullData;
                                }
                                else
                                {
                                    value = (aTableRow[_Index].GetType() == System.Type.GetType("System.DateTime")) ? ((DateTime)aTableRow[_Index]).ToString(FactoryResource.ReportDateTimeFullPattern) : aTableRow[_Index].ToString();
                                }
                                break;
                            case GroupType.Hour:
                                // Hour buckets keep the time of day; every other group type prints
                                // only the date. Both casts need the cell to hold a DateTime
                                // value.
                                value = ((DateTime)aTableRow[_Index]).ToString(FactoryResource.ReportDateTimePattern);
                                break;
                            default:
                              value = ((DateTime)aTableRow[_Index]).ToString(FactoryResource.ReportDatePattern);
                              break;
                        }
                        xmlWriter.WriteString(value);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                    // The count is checked after writing, so at least one ITEM is always written.
                    // ComposeQueryDocs only reaches this method with a non-empty table.
                    cur++;
                    if (cur >= rowCount)
                        break;
                }
                xmlWriter.WriteEndElement();

                //Write to ref
                foreach (DataTable aTableRef in refViews)
                {
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteAttributeString("DisplayName", aTableRef.TableName);
                    xmlWriter.WriteAttributeString("IsRef", "true");
                   
                    foreach (DataRow aTableRow in aTableRef.Rows)
                    {
                        xmlWriter.WriteStartElement("ITEM");
                        for (int _Index = 0; _Index < aTableRef.Columns.Count; _Index++)
                        {
                            xmlWriter.WriteStartElement("FIELD");
                            xmlWriter.WriteAttributeString("DisplayName", aTableRef.Columns[_Index].Caption);
                            xmlWriter.WriteString(aTableRow[_Index].ToString());
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                    }
                }

                //Write Ref from VIEW COUNT fields....
                foreach (string viewString in refData)
                {
                    xmlWriter.WriteStartElement("VIEW");
                    // Each name=value pair becomes one attribute, so IsRef=true gives an IsRef
                    // attribute with the value true.
                    foreach (string fieldString in viewString.Split(';'))
                    {
                        string[] name2value = fieldString.Split('=');
                        xmlWriter.WriteAttributeString(name2value[0], name2value[1]);
                    }
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
                xmlWriter.Close();
            }
            catch (Exception e)
            {
                m_logger.Error(string.Format("[{0}]Error occurs while writing result to file {1}", m_InstId, filePath),e);
                m_ResultIsReady = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a one-row table describing the grid. CategorizedOrder lists the categorized data
        /// fields separated by commas, SortingString lists the sorted data fields with their order,
        /// and TopN comes from the data properties. Display-name mode wraps names in brackets; ID
        /// mode does not. Example: sorted fields F1 ASC and F2 DESC give F1 ASC,F2 DESC in ID mode.
        /// </summary>
        private DataTable GetGirdTableRefView(ref ContentUnit aUnit, bool useDisplayedName)
        {
            DataTable cDetailTable = new DataTable("GridTable");                        
            cDetailTable.Columns.Add("CategorizedOrder", typeof(string));
            cDetailTable.Columns.Add("SortingString", typeof(string));
            cDetailTable.Columns.Add("TopN", typeof(int));
            
            string categoryString = string.Empty;
            string sortingString = string.Empty;

            List<ReportField> aFields = aUnit.GetCategorizedDataField();
            for (int i = 0; i < aFields.Count; i++)
            {
                if (useDisplayedName)
                    categoryString += m_UTranslator.GetFieldDisplayNameById(aFields[i].Name) + ",";
                else
                    categoryString += aFields[i].Name + ",";
            }
            categoryString = categoryString.TrimEnd(',');

            aFields = aUnit.GetSortedDataField();
            for (int i = 0; i < aFields.Count; i++)
            {
                if (useDisplayedName)
                    sortingString += string.Format("[{0}] {1},", m_UTranslator.GetFieldDisplayNameById(aFields[i].Name), aFields[i].OrderBy); 
                else
                    sortingString += string.Format("{0} {1},", aFields[i].Name, aFields[i].OrderBy);
            }
            // With no sorted fields, the first data field sorts ascending. With no data fields
            // either, the string stays empty and ComposeQueryDocs applies no sort.
            if ((sortingString == string.Empty) && (aUnit.DataField.Count > 0))
                sortingString = string.Format("{0} {1} ", aUnit.DataField[0].Name, OrderType.ASC);
            else
                sortingString = sortingString.TrimEnd(',');

            
            Property pivotProperty = aUnit.GetProperties(FieldType.Data);
            

            DataRow dr = cDetailTable.NewRow();
            dr[0] = categoryString;
            dr[1] = sortingString;
            dr[2] = pivotProperty.TopN;
            cDetailTable.Rows.Add(dr);
            return cDetailTable;
        }

        /// <summary>
        /// Maps hour, day, week and month grouping to their group functor IDs. Any other group type
        /// gives an empty string.
        /// </summary>
        private string GetGroupFunctorID(GroupType gType)
        {
            string functorID;
            switch (gType)
            {
                case GroupType.Hour:
                    functorID = "FT_GROUP_HOUR";
                    break;
                case GroupType.Day:
                    functorID = "FT_GROUP_DAY";
                    break;
                case GroupType.Week:
                    functorID = "FT_GROUP_WEEK";
                    break;
                case GroupType.Month:
                    functorID = "FT_GROUP_MONTH";
                    break;
                default:
                    functorID = string.Empty;
                    break;
            }
            return functorID;
        }
       
        /// <summary>
        /// Builds one query document for the unit and runs it as a job over the instance period.
        /// The result is written to a file named after the template ID in the export folder and
        /// read into qTable by one of three readers. Returns the result file path. On a reported
        /// failure, qTable is disposed and set to null; on an exception, the exception is rethrown.
        /// </summary>
        private string QueryMajorResult(ref ContentUnit aUnit, string docName, out DataTable qTable)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START QueryMajorResult(), Query Document Name = {1}", m_InstId, docName));
            QueryJobWrapper newJob = InitNewQueryJobWrapper(m_tempId, m_Instance.Format, true);
            QueryDocWrapper queryDoc = InitQueryDocWrapper(docName, aUnit);

            List<AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery.FunctorInfo> functorInfos;
            List<string> columnNames = new List<string>();
            bool aggregationIsNeeded = false;

            // Any time field switches the query to raw rows. No GROUP BY and no functor are added,
            // and ReadTimedResultToTable groups and aggregates the rows in memory instead.
            if (aUnit.TimeFields.Count > 0)
                aggregationIsNeeded = true;

            try
            {
                // The order of columnNames follows the select order. The readers depend on this
                // order to map each FIELD, by position, to a column.
                for (int category = 0; category < aUnit.CategoryCount; category++)
                {
                    queryDoc.AddSelectField(aUnit.GetCategoryFieldAt(category).Name);

                    if (!aggregationIsNeeded)
                        queryDoc.AddGroupByItem(aUnit.GetCategoryFieldAt(category).Name);
                    
                    columnNames.Add(aUnit.GetCategoryFieldAt(category).Name);
                }

                for (int series = 0; series < aUnit.SeriesCount; series++)
                {
                    queryDoc.AddSelectField(aUnit.GetSeriesFieldAt(series).Name);

                    if (!aggregationIsNeeded)
                        queryDoc.AddGroupByItem(aUnit.GetSeriesFieldAt(series).Name);

                    columnNames.Add(aUnit.GetSeriesFieldAt(series).Name);     
                    
                }

                // Grid tables select the data fields as plain values. Group-by items were still
                // added above when the unit has no time field.
                if (aUnit.MyType == ContentType.GridTable)
                {
                    for (int data = 0; data < aUnit.DataCount; data++)
                    {
                        queryDoc.AddSelectField(aUnit.GetDataFieldAt(data).Name);
                        columnNames.Add(aUnit.GetDataFieldAt(data).Name);
                    }
                }
                else
                {
                    if (!aggregationIsNeeded)
                    {

                        for (int data = 0; data < aUnit.DataCount; data++)
                        {
                            // Without functor associations the count functor is used; otherwise
                            // FunctorIndex picks the chosen entry from the field's list. Every
                            // data field gets the same TotalCount alias and column name.
                            string functor = MAGIC_COUNT;

                            m_UMeta.GetFunctorAssociationsByFieldID(aUnit.GetDataFieldAt(data).Name, out functorInfos);
                            if (functorInfos.Count > 0)
                            {
                                functor = functorInfos[aUnit.GetDataFieldAt(data).FunctorIndex].FunctorID;
                            }

                            queryDoc.AddSelectField(aUnit.GetDataFieldAt(data).Name, functor, m_CountAlias);

                            columnNames.Add(m_CountAlias);
                        }
                    }
                    else
                    {
                        for (int data = 0; data < aUnit.DataCount; data++)
                        {
                            queryDoc.AddSelectField(aUnit.GetDataFieldAt(data).Name);
                            columnNames.Add(aUnit.GetDataFieldAt(data).Name);
                        }
                    }
                }

                // Distinct selection is off, so identical raw rows are each kept, which the
                // in-memory counting of the timed reader relies on.
                queryDoc.SelectDistinct = false;
            }
            catch (Exception e)
            {
                m_logger.Error(string.Format("[InstanceID = {0}] Error occurs during creating query document.", m_InstId), e);
                throw e;
            }
            newJob.AddQueryDoc(queryDoc);

            string filepath = string.Empty;
            // The table is named by the view's display name and set to that name again at the end,
            // because the readers overwrite TableName with the DisplayName of the VIEW element.
            string tableName = m_UTranslator.GetViewDisplayNameById(aUnit.ViewID);
            qTable = new DataTable(tableName);
            try
            {
                // en-US formatting with a fixed pattern keeps the period strings independent of
                // the server's culture.
                string userDateFrom = m_Instance.DateFrom.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US", true));
                string userDateTo = m_Instance.DateTo.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US", true));

                ExecutJob(out m_AdhocQueryReader, ref newJob, userDateFrom, userDateTo);
                if (null != m_AdhocQueryReader && string.Empty == m_AdhocQueryReader.FailReason)
                {
                    filepath = m_AdhocQueryReader.GetResultByName(docName).FilePath;
                    if (aUnit.MyType == ContentType.GridTable)
                    {
                        //Get the whole table 
                        ReadRegularResultToTable(ref aUnit, filepath, columnNames.ToArray(), ref qTable);
                    }
                    else if (aggregationIsNeeded)
                    {
                        // With the sentinel start, a second in-memory job fetches the minimum time
                        // key of the view, so the buckets begin at the earliest record instead of
                        // at the sentinel.
                        if (m_Instance.DateFrom == m_Mintime)
                        {             
                           
                            newJob = InitMemoryQueryJobWrapper(m_InstId, OutputFormat.Unknown, false);
                            // Preset to the end date, so a failed or empty minimum query still
                            // leaves a start date for the buckets and the reference descriptions.
                            m_ActuralDateFromForUnit = m_Instance.DateTo;
                            string minQueryName = docName + "_min";
                            QueryDocWrapper queryDocMin = InitQueryDocWrapper(minQueryName, aUnit);
                            string timeFieldKey = m_UMeta.GetTimeKeyByViewID(aUnit.ViewID);

                            // Selects the view's time key through FT_MIN under the alias MinTime.
                            queryDocMin.AddSelectField(timeFieldKey, "FT_MIN","MinTime");
                            newJob.AddQueryDoc(queryDocMin);

                            // Runs under the same period and scope filters as the main query.
                            ExecutJob(out m_AdhocQueryReader, ref newJob, userDateFrom, userDateTo);
                            
                            if (null != m_AdhocQueryReader && string.Empty == m_AdhocQueryReader.FailReason)
                            {
                                DataTable aTimeValueTable =  m_AdhocQueryReader.GetResultByName(minQueryName).GetResultTable();
                                DateTime userTime;
                                // Both an empty table and an unreadable value leave the start at
                                // DateTo; a readable value is parsed with the current culture's
                                // rules.
                                if ( (aTimeValueTable.Rows.Count > 0 && aTimeValueTable.Rows[0][0] != null) && DateTime.TryParse(aTimeValueTable.Rows[0][0].ToString(), out userTime) )
                                {
                                    m_ActuralDateFromForUnit = userTime;
                                }
                            }

                        }
                        else
                        { 
                          // A real start date is used unchanged as the start of the buckets.
                          m_ActuralDateFromForUnit = m_Instance.DateFrom;
                        }
                        
                        //Group Record by Time
                        ReadTimedResultToTable(ref aUnit, filepath, columnNames.ToArray(), ref qTable);
                    }
                    else
                    {
                        ReadSummarizedResultToTable(ref aUnit, filepath, columnNames.ToArray(), ref qTable);
                    }

                    m_logger.Debug(string.Format("[InstanceID = {0}] Execute queryjob Success!! TableName ={1}", m_InstId, qTable.TableName));
                    // Cleared here, so ClearResult only finds a reader that was left behind by an
                    // exception.
                    m_AdhocQueryReader = null;
                }
                else
                {
                    if (null == m_AdhocQueryReader)
                    {
                        m_logger.Error(string.Format("[InstanceID = {0}] Error AdhocQueryReader is null", m_InstId));
                    }
                    else
                    {
                        m_logger.Error(string.Format("[InstanceID = {0}] Error reported from AdhocQueryReader: {1}", m_InstId, m_AdhocQueryReader.FailReason));
                    }
                    m_AdhocQueryReader = null;
                    qTable.Dispose();
                    qTable = null;
                    return filepath;
                }
            }
            catch (Exception ae)
            {
                if (null == m_AdhocQueryReader)
                {
                    m_logger.Error(string.Format("[InstanceID = {0}] Error AdhocQueryReader is null", m_InstId));
                }
                else
                {
                    m_logger.Error(string.Format("[InstanceID = {0}] Error reported from AdhocQueryReader: {1}", m_InstId, m_AdhocQueryReader.FailReason));
                }

                if (null != qTable)
                    qTable.Dispose();

                m_logger.Error(string.Format("[InstanceID = {0}] Error occurred while executed query ",m_InstId), ae);
                throw ae;
            }
            qTable.TableName = tableName;
            m_logger.Info(string.Format("[InstanceID = {0}] FINISH QueryMajorResult() , Filepath = {1}", m_InstId, filepath));
            return filepath;
        }

        /// <summary>
        /// Reads the grid result XML into resultTable, keeping only the ITEMs whose 0-based
        /// position is in the index array from GridTopNRowIndexCollector. Column types follow the
        /// field metadata: the numeric functor association gives Single, the date operator
        /// association gives DateTime, and anything else gives string.
        /// </summary>
        private void ReadRegularResultToTable(ref ContentUnit aUnit, string sourceFilePah, string[] fieldIDs, ref DataTable resultTable)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START ReadRegularResultToTable(), sourceFilePath = {1}", m_InstId, sourceFilePah));

            int rCount = 0;
            GridTopNRowIndexCollector gridTopCollector = new GridTopNRowIndexCollector(m_InstId, sourceFilePah, m_UTranslator, m_UMeta);
            System.Array array = gridTopCollector.GetTopNRowIndexArray(ref aUnit, ref fieldIDs);


            //Construct columns of table
            for (int i = 0; i < fieldIDs.Length; i++)
            {
                Type type;
                string functorAssociationID = m_UMeta.GetFunctorAssociationIDByFieldID(fieldIDs[i]);
                if (functorAssociationID == NUMERIC_FTASS)
                {
                    type = typeof(Single);
                }
                else
                {
                    string operatorAssociationID = m_UMeta.GetOperatorAssociationIDByFieldID(fieldIDs[i]);
                    if (operatorAssociationID != OP_ASS_DATE_WIZARD)
                    {
                        type = typeof(System.String);
                    }
                    else
                    {
                        type = typeof(System.DateTime);
                    }
                }
                DataColumn newColumn = resultTable.Columns.Add(fieldIDs[i], type);
                newColumn.Caption = m_UTranslator.GetFieldDisplayNameById(fieldIDs[i]);
            }

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(new FileStream(sourceFilePah, FileMode.Open));
                // A null resolver stops the reader from fetching external resources such as a DTD.
                reader.XmlResolver = null;
                if ((reader != null) && (reader.ReadToDescendant("VIEW")))
                {
                    //Get the name of View

                    if (reader.HasAttributes)
                    {
                        // The table takes the DisplayName of the VIEW element; QueryMajorResult
                        // restores its own name afterwards.
                        resultTable.TableName = reader.GetAttribute("DisplayName");
                    }

                    if (reader.ReadToDescendant("ITEM"))
                    {
                        do
                        {
                            // rCount counts every ITEM, kept or not. For example, indexes {0, 2}
                            // keep the first and third ITEM.
                            if (-1 != Array.IndexOf(array, rCount))// Number rCount is in our array.
                            {
                                DataRow freshRow1 = resultTable.NewRow();

                                int colIndex = 0;
                                if (reader.ReadToDescendant("FIELD"))
                                {
                                    do
                                    {
                                        string value = reader.ReadString();                                        
                                        // Blank values get a default that fits the column type:
                                        // the no-data text for strings, 0 for numbers, and DBNull
                                        // for dates. Other values are converted by the row to the
                                        // column type when assigned.
                                        if (value.Trim() == string.Empty)
                                        {
                                            Type itemType = resultTable.Columns[colIndex].DataType;
                                            if (itemType == typeof(string))
                                            {
                                                freshRow1[colIndex] = FactoryResource.NullData;
                                            }
                                            else if (itemType == typeof(Single))
                                            {
                                                freshRow1[colIndex] = 0;
                                            }
                                            else if (itemType == typeof(System.DateTime))
                                            {
                                                freshRow1[colIndex] = DBNull.Value;
                                            }
                                        }
                                        else
                                        {
                                            freshRow1[colIndex] = value;
                                        }
                                        

                                        // FIELDs map to columns by position, so the result must
                                        // list them in the order of columnNames.
                                        colIndex++;

                                    }while(reader.ReadToNextSibling("FIELD"));
                                }
                                // An ITEM with fewer FIELDs than columns is still added; its
                                // missing cells stay unset.
                                resultTable.Rows.Add(freshRow1);
                            }
                            rCount++;
                        } while (reader.ReadToNextSibling("ITEM"));                       
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Debug(string.Format("[InstanceID = {0}] Error on reading Grid Table result", m_InstId), e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }         
            m_logger.Info(string.Format("[InstanceID = {0}] Finish ReadRegularResultToTable()",m_InstId));
        }

        //
        //Assume result query only have one table
        private void ReadSummarizedResultToTable(ref ContentUnit aUnit, string sourceFilePah, string[]  fieldIDs, ref DataTable resultTable)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START ReadSummarizedResultToTable(), sourceFilePath = {1}", m_InstId, sourceFilePah));

            int numOfFileds = aUnit.SeriesCount + aUnit.CategoryCount + aUnit.DataField.Count;
            int numOfColumns = numOfFileds - 1;

            //Construct columns of table
            if (numOfFileds > 1)
            {
                for (int i = 0; i < numOfFileds - 1; i++)
                {
                    DataColumn newColumn = resultTable.Columns.Add(fieldIDs[i], typeof(System.String));
                    newColumn.Caption = m_UTranslator.GetFieldDisplayNameById(fieldIDs[i]);

                }
            }
            DataColumn aggregationColumu = resultTable.Columns.Add(m_CountAlias, typeof(Single));
            aggregationColumu.Caption = m_CountAlias;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(new FileStream(sourceFilePah, FileMode.Open));
                reader.XmlResolver = null;
                if ((reader != null) && (reader.ReadToDescendant("VIEW")))
                {
                    //Get the name of View
                    if (reader.HasAttributes)
                    {
                        resultTable.TableName = reader.GetAttribute("DisplayName");
                    }

                    if (reader.ReadToDescendant("ITEM"))
                    {
                        do
                        {                            
                            DataRow freshRow1 = resultTable.NewRow();                            

                            if (reader.ReadToDescendant("FIELD"))
                            {
                                int colIndex = 0;
                                    do
                                    {
                                        string value = reader.ReadString();
                                        // Empty values become the no-data text before parsing, so
                                        // an empty aggregate fails TryParse and its row is
                                        // dropped.
                                        if ( value == string.Empty)
                                        {
                                            value = FactoryResource.NullData;
                                        }

                                        if (colIndex < numOfColumns)
                                        {
                                            freshRow1[colIndex] = value;                                            
                                        }
                                        else
                                        {
                                            Single newValue = 0f;
                                            if (!Single.TryParse(value, out newValue))
                                            {
                                                m_logger.Debug(string.Format("[InstanceID = {0}] value of aggregation column  is null. SKIP", m_InstId));
                                            }
                                            else
                                            {
                                                // A row is added only when its aggregate parses;
                                                // rows with a non-numeric last value are left out
                                                // entirely.
                                                freshRow1[numOfColumns] = newValue;
                                                resultTable.Rows.Add(freshRow1);
                                            }
                                        }
                                        colIndex++;
                                    } while (reader.ReadToNextSibling("FIELD"));
                            }
                        } while (reader.ReadToNextSibling("ITEM"));
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Debug(string.Format("[InstanceID = {0}] Error on Sumarized result", m_InstId), e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }   
            m_logger.Info(string.Format("[InstanceID = {0}] Finish ReadSummarizedResultToTable()", m_InstId));   
        }
                
        //
        // Hour  : value minue Second or Millisecond
        // Day   : value minus 00:00:00 24 hour. en-US. eg. 3/12/2007
        // Week  : Monday 00:00:00 $DateValue   format The Begin of week
        // Month : 1 $YEAR $MONTH
        private void ReadTimedResultToTable(ref ContentUnit aUnit, string sourceFilePah, string[] fieldIDs, ref DataTable resultTable)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START ReadTimedResultToTable()",m_InstId));

            // One bucket map per non-aggregate column. Entries stay null for columns that are not
            // time fields.
            Dictionary<string, TimeRange>[] __TimeGrouping = new Dictionary<string, TimeRange>[fieldIDs.Length];
            for (int i = 0; i < fieldIDs.Length-1; i++)
            {
                if (aUnit.TimeFields.ContainsKey(fieldIDs[i]))
                {
                    m_logger.Debug(string.Format("[InstanceID = {0}] Tiime field ={1}.", m_InstId, fieldIDs[i]));
                    // Buckets run from the effective start date to DateTo, and every time field
                    // gets its own map for its group type.
                    __TimeGrouping[i] = GetTimeGroupList(aUnit.TimeFields[fieldIDs[i]], m_ActuralDateFromForUnit, m_Instance.DateTo);
                }
            }

            int numOfColumns = aUnit.SeriesCount + aUnit.CategoryCount + aUnit.DataField.Count;
            int aggregationColumn = numOfColumns - 1;


            if (numOfColumns > 1)
            {
                for (int i = 0; i < numOfColumns - 1; i++)
                {
                    Type type;
                    string functorAssociationID = m_UMeta.GetFunctorAssociationIDByFieldID(fieldIDs[i]);
                    if (functorAssociationID == NUMERIC_FTASS)
                    {
                        type = typeof(Single);
                    }
                    else
                    {
                        string operatorAssociationID = m_UMeta.GetOperatorAssociationIDByFieldID(fieldIDs[i]);
                        if (operatorAssociationID != OP_ASS_DATE_WIZARD)
                        {
                            type = typeof(System.String);
                        }
                        else
                        {
                            type = typeof(System.DateTime);
                        }
                    }
                    DataColumn newColumn = resultTable.Columns.Add(fieldIDs[i], type);
                    newColumn.Caption = m_UTranslator.GetFieldDisplayNameById(fieldIDs[i]);
                }
            }

            // The aggregate column is Single whatever the functor is.
            DataColumn countColumn = resultTable.Columns.Add(m_CountAlias, typeof(Single));
            countColumn.Caption = m_CountAlias;

            // Only the functor of the first data field is used, matching the single aggregate
            // column per row.
            string functor = MAGIC_COUNT;
            List<AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery.FunctorInfo> functorInfos;
            m_UMeta.GetFunctorAssociationsByFieldID(aUnit.GetDataFieldAt(0).Name, out functorInfos);
            if (functorInfos.Count > 0)
            {
                functor = functorInfos[aUnit.GetDataFieldAt(0).FunctorIndex].FunctorID;
            }

            m_logger.Debug(string.Format("[InstanceID = {0}] Functor ID ={1}", m_InstId, functor));


            // __TempKeyArray holds one key per table row, in the same order as the rows, so a
            // key's index is also its row's index. __DistinctCountArray remembers the
            // key-and-value pairs already counted.
            List<string> __TempKeyArray = new List<string>();
            List<string> __DistinctCountArray = new List<string>();
            Single value = 0f;
            

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(new FileStream(sourceFilePah, FileMode.Open));
                reader.XmlResolver = null;

                if ((reader != null) && (reader.ReadToDescendant("VIEW")))
                {
                    //Get the name of View
                    if (reader.HasAttributes)
                    {
                        resultTable.TableName = reader.GetAttribute("DisplayName");
                    }

                    if (reader.ReadToDescendant("ITEM"))
                    {
                        do
                        {                            
                            DataRow freshRow1 = resultTable.NewRow();
                            string matchTimeKey = string.Empty;
                            string value1 = string.Empty;

                            if (reader.ReadToDescendant("FIELD"))
                            {
                               int colIndex = 0;
                                    do
                                    {
                                        value1 = reader.ReadString();

                                        if (colIndex < numOfColumns - 1)
                                        {
                                            if (resultTable.Columns[colIndex].DataType == typeof(System.DateTime))
                                            {
                                                // Dates are replaced by the label of their bucket,
                                                // so values in the same hour, day, week or month
                                                // share a key. DateTime.Parse throws on a blank or
                                                // unreadable value, which ends the read and rethrows
                                                // the exception.
                                                string matchTime = GetMatchTime(ref __TimeGrouping[colIndex], aUnit.TimeFields[fieldIDs[colIndex]], DateTime.Parse(value1));
                                                freshRow1[colIndex] = matchTime;
                                                // The key joins every grouping value, each followed
                                                // by '$'. Example: category A and bucket label L1
                                                // give A$L1$.
                                                matchTimeKey += matchTime + "$"; 
                                            }
                                            else
                                            {
                                                matchTimeKey += value1 + "$";
                                                freshRow1[colIndex] = value1;
                                                
                                            }
                                        }
                                        else
                                        {                                            
                                            switch (functor)
                                            {
                                                case "FT_SUM":
                                                    // A non-numeric value jumps to the loop test, so
                                                    // this ITEM adds nothing to the table.
                                                    if (!Single.TryParse(value1, out value))
                                                    {
                                                        m_logger.Debug(string.Format("[InstanceID = {0}] value of aggregation column  is null. SKIP", m_InstId));
                                                        continue;
                                                    }//Summation of data field

                                                    // Example: two ITEMs with key A$L1$ and values 3 and
                                                    // 5 give one row holding 8. The new row built for
                                                    // the second ITEM is dropped in favour of the stored
                                                    // one.
                                                    if (__TempKeyArray.Contains(matchTimeKey))
                                                    {
                                                        int index = __TempKeyArray.IndexOf(matchTimeKey);
                                                        freshRow1 = resultTable.Rows[index];

                                                        freshRow1[numOfColumns - 1] = (float)freshRow1[numOfColumns - 1] + value;

                                                    }
                                                    else
                                                    {
                                                        __TempKeyArray.Add(matchTimeKey);                                                       
                                                        freshRow1[numOfColumns - 1] = value;                                                        
                                                        resultTable.Rows.Add(freshRow1);
                                                    }


                                                    break;
                                                // Each ITEM adds 1 to the row of its key. For
                                                // example, three ITEMs with the same key give 3.
                                                case "FT_COUNT":
                                                    if (!__TempKeyArray.Contains(matchTimeKey))
                                                    {
                                                        __TempKeyArray.Add(matchTimeKey);                                                        
                                                        freshRow1[numOfColumns - 1] = 1;                                                        
                                                        resultTable.Rows.Add(freshRow1);
                                                    }
                                                    else
                                                    {
                                                        int index = __TempKeyArray.IndexOf(matchTimeKey);
                                                        freshRow1 = resultTable.Rows[index];
                                                        freshRow1[numOfColumns - 1] = (Single)freshRow1[numOfColumns - 1] + 1;
                                                    }
                                                    break;
                                                // Counts each value once per key. For example,
                                                // values x, x and y under the same key give 2.
                                                case "FT_DISTINCT_COUNT":
                                                    string distinctKey = matchTimeKey + value1;
                                                    if (__DistinctCountArray.Contains(distinctKey))
                                                        break;

                                                    if (!__TempKeyArray.Contains(matchTimeKey))
                                                    {
                                                        __TempKeyArray.Add(matchTimeKey);
                                                        freshRow1[numOfColumns - 1] = 1;                                                      
                                                        resultTable.Rows.Add(freshRow1);
                                                    }
                                                    else
                                                    {
                                                        int index = __TempKeyArray.IndexOf(matchTimeKey);
                                                        freshRow1 = resultTable.Rows[index];
                                                        freshRow1[numOfColumns - 1] = (float)freshRow1[numOfColumns - 1] + 1;
                                                    }

                                                    // The pair is recorded only after counting, so a
                                                    // repeat of it under the same key stops at the check
                                                    // above.
                                                    __DistinctCountArray.Add(distinctKey);
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        colIndex++;

                                    } while (reader.ReadToNextSibling("FIELD"));//To make sure some (len(item) != len(row header))
                            }
                        } while (reader.ReadToNextSibling("ITEM"));
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Debug(string.Format("[InstanceID = {0}] Error on Sumarized result", m_InstId), e);
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            
            m_logger.Info(string.Format("[InstanceID = {0}] Finish ReadTimedResultToTable()",m_InstId));                       
        }
        
        /// <summary>
        /// Creates a job whose result is kept in memory rather than written to a file; it serves
        /// the minimum-time query.
        /// </summary>
        private QueryJobWrapper InitMemoryQueryJobWrapper(string jobID, OutputFormat fileformat, bool hasTranslator)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START InitMemoryQueryJobWrapper()",m_InstId));
            QueryJobWrapper someqj = AdHocQuery.AdHocQuery.CreateJob(jobID);
            //Set Connection String
            string providerName;
            someqj.DBProfile_ConnectionString = m_iConnStr.GetConnectionString(m_iConnStr.ConnStrKey,out providerName);
            someqj.DBProfile_ProviderName = providerName;
            someqj.ResultSerializerType = ResultSerializeType.MEMORY;
            if (hasTranslator)
                someqj.ITranslator = m_UTranslator;

           return someqj;
        }
       
        /// <summary>
        /// Creates a job that streams its result as XML to a file named after jobID in the export
        /// folder; the readers then open that file by path.
        /// </summary>
        private QueryJobWrapper InitNewQueryJobWrapper(string jobID, OutputFormat fileformat, bool hasTranslator)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START InitNewQueryJobWrapper()",m_InstId));
            QueryJobWrapper someqj = AdHocQuery.AdHocQuery.CreateJob(jobID);            
            string providerName;
            someqj.DBProfile_ConnectionString = m_iConnStr.GetConnectionString(m_iConnStr.ConnStrKey, out providerName);
            someqj.DBProfile_ProviderName = providerName;
            someqj.ResultSerializerFilePath = m_strQueryResultExportDir + jobID + ".xml";
            someqj.ResultSerializerType = ResultSerializeType.XML_STREAM;
            if(hasTranslator)
                someqj.ITranslator = m_UTranslator;
           
            return someqj;
        }

        ////////////////////
        /// Time_Grouping
        ///
        /// below function using string to define the time group
        /// which is base on consideration a human reader
        /// pass this range into comparation.
        /// 20070321~20070327
        #region GroupingByTimeRange
        private string GetTimeLabel(GroupType gType, TimeRange pair)
        {
            string res;
            switch (gType)
            {
                case GroupType.Hour:
                    res = pair.StartTime;
                    break;
                default:
                    res = pair.StartDay;
                    break;
            }

            return res;
        }
        
        /// <summary>
        /// Builds the buckets between from and to. The start is first aligned down: the hour case
        /// removes minutes but keeps seconds, the day case goes to midnight, the week case goes
        /// back to Sunday midnight, and the month case goes to the 1st. Each step then adds the
        /// group type's integer value as hours, or one month. Each bucket covers its start up to
        /// the next start, and the last one ends at to.
        /// </summary>
        private Dictionary< string,TimeRange > GetTimeGroupList(GroupType type, DateTime from, DateTime to)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START GetTimeGroupList(), GroupType = {1}, Time range From {2} to {3}", m_InstId, type, from.ToString(), to.ToString()));
            Dictionary<string, TimeRange> __TimeGroup = new Dictionary<string, TimeRange>();
            //Get first timeGroup
            DateTime check_point = from;
            switch (type)
            {
                case GroupType.Hour:                         
                    check_point = check_point.AddMinutes(-check_point.Minute);                    
                    break;
                case GroupType.Day:
                    check_point = check_point.Date;
                    break;
                case GroupType.Week:
                    // DayOfWeek counts from Sunday as 0, so a Wednesday moves back three days.
                    check_point =check_point.AddDays(-(int)check_point.DayOfWeek).Date;
                    break;
                case GroupType.Month:
                    check_point = new DateTime(check_point.Year, check_point.Month, 1);
                    break;
                default:
                    break;
            }
            m_logger.Info(string.Format("[InstanceID = {0}] Start from check point ={1}  ", m_InstId, check_point.ToString()));
            string dateTimeStr;
            TimeRange tempPair = new TimeRange();
            while (true)
            {
                tempPair = new TimeRange();                
                tempPair.Start = check_point;
                dateTimeStr = GetTimeLabel(type, tempPair);
                if (type != GroupType.Month)
                    check_point = check_point.AddHours((int)type);
                else
                    check_point = check_point.AddMonths(1);
                // Stops before storing the bucket that reaches to; that bucket is stored after the
                // loop with its end set to to.
                if (check_point >= to)
                    break;

                tempPair.End = check_point;

                //Key in dictionay is only a index for TimeRange
                __TimeGroup.Add(dateTimeStr, tempPair);                
            }

            //last timegroup
            tempPair.End = to;
            // The pending bucket gets to as its end. If the first step already reaches to, this is
            // the only bucket.
            __TimeGroup.Add(dateTimeStr, tempPair);

            m_logger.Info(string.Format("[InstanceID = {0}] FINISH GetTimeGroupList() ", m_InstId));
            return __TimeGroup;
        }

        /////
        /// use dictionary to perform the compare action
        ///
        //
        private string GetMatchTime(ref Dictionary<string, TimeRange> __TimeGrouping, GroupType type, DateTime target)
        {
            Dictionary<string, TimeRange>.KeyCollection __timeGrouingKeys = __TimeGrouping.Keys;

            foreach (string key in __timeGrouingKeys)
            {
                TimeRange   tempTimeRange = __TimeGrouping[key];
                string compareDateStart ;
                string compareDateEnd;

                if (type == GroupType.Hour)
                {
                    compareDateStart = tempTimeRange.StartTime;
                    compareDateEnd = tempTimeRange.EndTime;
                }
                else
                {
                    compareDateStart = tempTimeRange.StartDay;
                    compareDateEnd = tempTimeRange.EndDay;
                }

                if((target.CompareTo(tempTimeRange.Start)>=0) && 
                 (target.CompareTo(tempTimeRange.End)<0))
                {
                    return key;
                }
            }
            //if not found , return  current string
            return target.ToString(FactoryResource.ReportDateTimePattern);   
        }
        #endregion
       
        // Sorting query result twice [Pivot + Proerty]
        private DataTable GetSortedQueryResult(ref ContentUnit aUnit, ref DataTable aTable)
        {
            m_logger.Info(string.Format("[InstanceID = {0}] START SortingQueryResult() ", m_InstId));
            Property property = aUnit.GetProperties(FieldType.Category);
            int timeColumn = aUnit.CategoryCount + aUnit.SeriesCount;
            string sortfield = string.Empty;
            //Sorting by pivot first
            if (property.SortedFieldType != FieldType.Unknown)
            {
                if (aUnit.CategoryCount > 0)
                {
                    string temp = string.Empty;
                    for (int index = 0; index < aUnit.CategoryCount; index++)
                    {
                        if (aUnit.CategoryField[index].GroupType != GroupType.None)
                            temp += string.Format(" [{0}] {1},", aTable.Columns[index].ColumnName, "ASC");
                        else if (property.TypeOfSortedOn == SortedOn.Value)
                            temp += string.Format(" [{0}] {1},", aTable.Columns[timeColumn].ColumnName, property.OrderBy);
                        else
                            temp += string.Format(" [{0}] {1},", aTable.Columns[index].ColumnName, property.OrderBy);  
                    }
                    sortfield = temp;
                }
            }
            
            Property propertySeries = aUnit.GetProperties(FieldType.Series);
            if(propertySeries.SortedFieldType != FieldType.Unknown)
            {
                if(aUnit.SeriesCount > 0)
                {
                    string temp = string.Empty;
                    for(int index = 0; index < aUnit.SeriesCount; index++)
                    {
                        if(aUnit.SeriesField[index].GroupType == GroupType.None)
                            temp += string.Format(" [{0}] {1},", aTable.Columns[aUnit.CategoryCount + index ].ColumnName, propertySeries.OrderBy);
                        else
                        {
                            // For time-grouped series, value sorting adds the aggregate column
                            // only when the category sort is not already on value.
                            if (propertySeries.TypeOfSortedOn != SortedOn.Value)
                                temp += string.Format(" [{0}] {1},", aTable.Columns[aUnit.CategoryCount + index].ColumnName, propertySeries.OrderBy);
                            else
                            {
                                if (property.TypeOfSortedOn != SortedOn.Value)
                                temp += string.Format(" [{0}] {1},", aTable.Columns[timeColumn].ColumnName, propertySeries.OrderBy);
                            }
                        }
                    }                   
                    sortfield += temp;
                }
            }
                       

            sortfield = sortfield.TrimEnd(',');
            m_logger.Debug(string.Format("[InstanceID = {0}] Sorting string = {1} ", m_InstId, sortfield));

            // Sorting runs on a copy in which date-wizard columns are DateTime, so dates compare
            // in time order rather than as text. Values that do not parse become DBNull.
            DataTable dtCopyTable = new DataTable(aTable.TableName);
            ///// the following code is a workaround to fix the datetime type value miss matching issue.
            if (aTable.Rows.Count > 0)
            {
                for (int i = 0; i < aTable.Columns.Count; i++)
                {


                    string functorAssociationID = m_UMeta.GetOperatorAssociationIDByFieldID(aTable.Columns[i].ColumnName);
                    DataColumn newColumn;
                    if (functorAssociationID == OP_ASS_DATE_WIZARD)
                    {
                        newColumn = new System.Data.DataColumn(aTable.Columns[i].ColumnName, typeof(System.DateTime));
                    }
                    else
                    {
                        // Other columns keep their type, so numeric aggregates still sort as
                        // numbers.
                        newColumn = new System.Data.DataColumn(aTable.Columns[i].ColumnName, aTable.Columns[i].DataType);
                    }
                    newColumn.Caption = aTable.Columns[i].Caption;

                    dtCopyTable.Columns.Add(newColumn);
                    m_logger.Debug(string.Format("[InstanceID = {0}] Column  Name  = {1}, Type ={2} ", m_InstId, newColumn.ColumnName, newColumn.DataType.ToString()));
                }

                for (int i = 0; i < aTable.Rows.Count; i++)
                {
                    DataRow srcRow = aTable.Rows[i];
                    DataRow destRow = dtCopyTable.NewRow();
                    for (int j = 0; j < aTable.Columns.Count; j++)
                    {
                        Type dt = dtCopyTable.Columns[j].DataType;
                        if (dt == typeof(System.DateTime))
                        {
                            DateTime headerTime;
                            // The cell's text form is parsed again, so it must be readable by
                            // DateTime.TryParse in the current culture.
                            if (DateTime.TryParse(srcRow[j].ToString(), out headerTime))
                            {
                                destRow[j] = headerTime;
                            }
                            else
                            {
                                destRow[j] = DBNull.Value;
                            }
                        }
                        else
                        {
                            destRow[j] = srcRow[j];
                        }

                    }
                    dtCopyTable.Rows.Add(destRow);
                }

                DataView dView = new DataView(dtCopyTable);
                // A blank sort expression leaves the rows in their current order.
                dView.Sort = sortfield;
                return dView.ToTable();
            }
            else
            {
                // An empty table is sorted as it is, with no copy.
                DataView aView = new DataView(aTable); 
                aView.Sort = sortfield;
                return aView.ToTable();
            }
        }

        //translate the count in ID representation into readable string
        private void TranslateResultResultTable(ref DataTable resultTable)
        {
            bool isColorTab = false;
            int colorTabIdx = -1;
            // Cleared for each table so flags never carry over from an earlier unit.
            m_isTransColumnArray.Clear();

            // Check whether the table is for ColorTab or not
            // and cache the translate flag of each column
            foreach (DataColumn column in resultTable.Columns)
			{
                if (m_ColorTabChart.bIsHandledCategory(column.ColumnName))
                {
                    isColorTab = true;
                    // If several columns qualify, the last one sets the index used for the color
                    // lookup.
                    colorTabIdx = m_ColorTabChart.IndexForCategoryName(column.ColumnName);
                }

                // Flags are computed once per column, so the row loops below do not ask the
                // translator again.
                m_isTransColumnArray.Add(m_UTranslator.IsTranslatableField(column.ColumnName));
			}

            // Translate for ColorTab
            if (isColorTab)
            {
                // Add the new color column if any row data available
                if (resultTable.Rows.Count > 0)
                {
                    // Added only when there are rows; its flag is false, so it is never
                    // translated.
                    resultTable.Columns.Add("Color");
                    m_isTransColumnArray.Add(false);
                }

                foreach (DataRow row in resultTable.Rows)
                {
                    for (int c = 0; c < resultTable.Columns.Count; c++)
                    {
                        if (m_isTransColumnArray[c] && row[c].ToString() != FactoryResource.NullData)
                        {
                            // The status is read as an integer before translation replaces it. An
                            // empty color map leaves the Color cell unset.
                            string colorMap = m_ColorTabChart.GetColorMapForStatus(colorTabIdx, Convert.ToInt32(row[c]));
                            if (colorMap != "")
                                row["Color"] = colorMap;

                            row[c] = m_UTranslator.GetValueDisplayNameByValue(resultTable.Columns[c].ColumnName, row[c].ToString());
                        }
                    }
                }
            }
            // General translate 
            else
            {
                foreach (DataRow row in resultTable.Rows)
                {
                    for (int c = 0; c < resultTable.Columns.Count; c++)
                    {
                        if (m_isTransColumnArray[c] && row[c].ToString() != FactoryResource.NullData)
                            row[c] = m_UTranslator.GetValueDisplayNameByValue(resultTable.Columns[c].ColumnName, row[c].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Frees the results of a reader that is still held. After normal runs QueryMajorResult has
        /// already set the reader to null, so there is nothing to clear.
        /// </summary>
        public void ClearResult()
        {
            if (null != m_AdhocQueryReader)
            {
                m_AdhocQueryReader.ClearAllResult();
            }
        }
    }
}
