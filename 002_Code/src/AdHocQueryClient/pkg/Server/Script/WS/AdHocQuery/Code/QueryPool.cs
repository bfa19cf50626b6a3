using AlmeZo.CALLEDOR.Utilities.ObjectPooling;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// The query engines of one kind, shared by all callers: the UI pool's engines preview a result of more than
    /// UI_MAX_RECORDS rows with its first UI_PREVIEW_RECORDS, the report pool's return all. An engine reads the
    /// configuration that the first caller of its kind gave: UI_Metadata_File_Path, XML_Schema_File_Path and
    /// Log4Net_Config_File_Path.
    /// </summary>
    public class QueryPool : ObjectPool
    {
        private const int UI_MAX_RECORDS = 10000;
        private const int UI_PREVIEW_RECORDS = 1000;
        private static QueryPool s_uiPool;
        private static QueryPool s_reportPool;

        private readonly AdHocQueryConfigurationWrapper m_configuration;
        private readonly int m_maxRecords;
        private readonly int m_previewRecords;

        private QueryPool(AdHocQueryConfigurationWrapper configuration, int maxRecords, int previewRecords)
        {
            m_configuration = configuration;
            m_maxRecords = maxRecords;
            m_previewRecords = previewRecords;
        }

        public static QueryPool GetUIPool(AdHocQueryConfigurationWrapper configuration)
        {
            lock (typeof(QueryPool))
            {
                return s_uiPool ?? (s_uiPool = new QueryPool(configuration, UI_MAX_RECORDS, UI_PREVIEW_RECORDS));
            }
        }

        public static QueryPool GetReportPool(AdHocQueryConfigurationWrapper configuration)
        {
            lock (typeof(QueryPool))
            {
                return s_reportPool ?? (s_reportPool = new QueryPool(configuration, 0, 0));
            }
        }

        protected override object Create()
        {
            return new QueryPooledObject(new JobManager(
                (string)m_configuration.GetConfiguration("UI_Metadata_File_Path"),
                (string)m_configuration.GetConfiguration("XML_Schema_File_Path"),
                (string)m_configuration.GetConfiguration("Log4Net_Config_File_Path"),
                m_maxRecords, m_previewRecords));
        }
    }

    /// <summary>An engine of a QueryPool.</summary>
    public class QueryPooledObject
    {
        private readonly JobManager m_jobManager;

        public QueryPooledObject(JobManager jobManager)
        {
            m_jobManager = jobManager;
        }

        public QueryResultReader Execute(QueryJobWrapper job)
        {
            return m_jobManager.Execute(job);
        }

        public void Cancel()
        {
            m_jobManager.Cancel();
        }
    }
}
