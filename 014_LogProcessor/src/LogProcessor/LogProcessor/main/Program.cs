/*
 * Runs the log processor service: configures log4net, opens the batch and non-batch queues
 * described by the log metadata file, waits for the database and copies several XML and INI
 * settings into it, then starts the job engine. Non-batch queues get asynchronous receive
 * callbacks that the one-by-one dispatcher routes through a label-keyed handler factory. Batch
 * queues are polled by an MQBatchReader that hands batches to the bulk insert dispatcher. Main
 * blocks in StartAndWaitforExit with the stop event that IPCMessageHandler also holds, then stops
 * the job engine, detaches handlers and exits. Most helpers log and swallow their own errors,
 * while failures in the connection check and the GUID lookup end startup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Messaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using log4net;
using log4net.Config;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.LogProcessor.PerfMeasurement;
using AlmeZo.CALLEDOR.MCP;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class Program
    {
        const int CSIDL_COMMON_STARTMENU = 23;
        /// <summary>
        /// A relative path, resolved against the working directory and shared by the queue setup,
        /// the batch dispatcher and the non-batch handler creation.
        /// </summary>
        const string LOG_META_FILE_PATH = "LogMeta.5.5.xml";
        /// <summary>
        /// Kept in a static field so the watcher stays referenced after PutDlpClcXmlToDB returns.
        /// </summary>
        static FileSystemWatcher m_fswDlpClcWatcher;

        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(
        IntPtr hwndOwner,
        [Out] StringBuilder lpszPath,
        int nFolder,
        bool fCreate);

        /// <summary>
        /// Reads one INI value into retVal and returns the number of characters copied;
        /// PutLocalOSCEGuidToDB uses it.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(
  string section,
 string key,
 string def,
 StringBuilder retVal,
 int size,
 string filePath);

        static void TryConnectDatabase(TmConnectionPool connPool)
        {
            int iRetryTimes = 0;
            // The pre-increment allows at most nine attempts (iRetryTimes 1 to 9) with a 5-second
            // pause after each failure, about 45 seconds in the worst case.
            while (++iRetryTimes < 10)
            {
                try
                {
                    // Try to reserve and release a connection from the connection pool
                    using (connPool.GetConnection())
                    {
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Debug(String.Format("Try to connect to database : {0}", iRetryTimes), e);
                    Thread.Sleep(5000);
                    continue;
                }

                // Connect to DB is ok, we break the loop
                break;
            }

            // Only a ninth failure lets the counter reach 10; a success on attempt k breaks out
            // with iRetryTimes equal to k, which is below 10.
            if (iRetryTimes == 10)
            {
                Logger.Instance.Debug(String.Format("Connect to database is failed, throw a exception to stop LogProcessor.exe !"));
                throw new ApplicationException("Connect to database is failed, throw a exception to stop LogProcessor.exe !");
            }
        }

        static void CreateBIFScheduleTask(TmConnectionPool connPool, CALLEDORJobEngine jobEngine)
        {
            try
            {
                SystemConfigurationXmlWrapper m_sysConfigXML = new SystemConfigurationXmlWrapper(true);
                string enable = m_sysConfigXML.GetValueByParameterName("m_BIFConnectEnable");
                Logger.Instance.InfoFormat("m_BIFConnectEnable: {0}", enable);
                // Only the exact text "1" enables the job; anything else, including a missing
                // value, skips it.
                if (enable == "1")
                {
                    string startTime = m_sysConfigXML.GetValueByParameterName("m_BIFConnectStartTime");
                    string repeatIntervalInDays = m_sysConfigXML.GetValueByParameterName("m_BIFConnectRepeatIntervalInDays");
                    string bIFConnectURL = m_sysConfigXML.GetValueByParameterName("m_BIFConnectURL");
                    Logger.Instance.InfoFormat("StartTime({0}), repeatIntervalInDays({1}), bIFConnectURL({2})",
                                               startTime, repeatIntervalInDays, bIFConnectURL);

                    // int.Parse throws on a non-numeric interval; that failure, like any other
                    // here, is logged at Debug level and swallowed, so the service runs on without
                    // the BIFConnect job.
                    CALLEDORJob jobBIFConnect = jobEngine.JobInfo.RepeatAt(startTime, int.Parse(repeatIntervalInDays), "BIFConnect", "AlmeZo.CALLEDOR.LogProcessor.ScheduleJobs::BIFConnect.Send", connPool, bIFConnectURL);
                    jobBIFConnect.ScheduleRun();

                    Logger.Instance.Info("BIFConnect schedule job started...");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.DebugFormat("Failed to create BIFConnect schedule task: {0}", ex.Message);
            }
        }
        static void Main(string[] args)
        {
            string conFile = "LogProcessor.exe.config";
            try
            {
                // The watch reloads logging settings whenever the config file changes while the
                // service runs.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(conFile));

                // Starts unsignaled and is handed to both IPCMessageHandler and the batch reader,
                // which ties the end of the run to it.
                ManualResetEvent ipcStopEvent = new ManualResetEvent(false);

                CALLEDORQueueInfo queueInfo = new CALLEDORQueueInfo(LOG_META_FILE_PATH);
                // Queues are opened before any handler or counter is attached to them below.
                foreach (CALLEDORQueue q in queueInfo.BatchQueues)
                {
                    q.Open();
                }
                foreach (CALLEDORQueue q in queueInfo.NonBatchQueues)
                {
                    q.Open();
                }

                TmConnectionPool connPool = ConnectionPoolSingleton.Instance().ConnPool;
                if (connPool == null)
                {
                    Logger.Instance.Fatal("LogProcessor shutdown unexpectedly : connPool is null.");
                    // Thrown inside the outer try, so it is logged again as fatal and the process
                    // exits.
                    throw new ApplicationException("LogProcessor shutdown unexpectedly : connPool is null!");
                }

                // make sure the connection pool is well-initialized before any operations
                TryConnectDatabase(connPool);

                // Detect language of SQL Server : We put it here because this operation need to use SqlConnection, which requires the initialization of ConnectionPool
                SQLInfo.DetectSQLLan(connPool.GetConnection().SqlConn);

                // Subscribed after the connection check and language detection, so connections
                // taken during those steps are not counted.
                ConnectionPoolCounter connPoolCounter = new ConnectionPoolCounter();
                connPool.OnConnectionAcquired += new TmConnectionPool.PoolEventHandler(connPoolCounter.OnConnectionAcquired);
                connPool.OnConnectionReleased += new TmConnectionPool.PoolEventHandler(connPoolCounter.OnConnectionReleased);
                // Each Put helper catches and logs its own failure except PutLocalOSCEGuidToDB,
                // which throws and is therefore wrapped here; a failure in any of them leaves
                // startup running.
                PutIdMappingStringTableXmlToDB(connPool);
                PutSystemConfigurationXmlToDB(connPool);
                PutMenuListXmlToDB(connPool);
                try { PutLocalOSCEGuidToDB(connPool); } catch (Exception ex) { Logger.Instance.Warn("Unable to put the local OSCE GUID to DB", ex); }
                PutDlpClcXmlToDB(connPool);

                // Initializes CALLEDOR GUID for BatchFactory
                initCMGuidForBatchFactory(connPool);

                // Created only after the system GUID is set, so jobs and handlers that read
                // CALLEDORInfo.GUID see it.
                CALLEDORJobEngine jobEngine = new CALLEDORJobEngine(CALLEDORJobEngine.ScheduleJobSetting, connPool, System.Reflection.Assembly.GetExecutingAssembly(), Logger.Instance);
                jobEngine.Start();
                // Runs after Start, so the BIFConnect job is added to an engine that is already
                // running.
                CreateBIFScheduleTask(connPool, jobEngine);

                // assign it before creating any handler sine following operation may use it
                Throttle.SetQueues(queueInfo.BatchQueues, queueInfo.NonBatchQueues);
                // 100000 is supplied as the default argument for the registry read.
                int throttleLimit = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "OfflineBatchThrottleLimit", 100000);
                Throttle.SetThrottleLimit(throttleLimit);

                // These static pool assignments precede any queue handler, so code reached from
                // received messages already has a pool.
                ADServiceScheduler.SetConnectionPool(connPool);
                ADUserSyncScheduler.SetConnectionPool(connPool);
                DLPNotification.SetConnectionPool(connPool);
                TMIARetriver.SetConnectionPool(connPool);

                // The factory is built with a NullMQMsgHandler and then gets one registration per
                // non-batch log label.
                IMQMessageHandler nullMsgHandler = new NullMQMsgHandler();
                MQMessageHandlerFactory factory = new MQMessageHandlerFactory(nullMsgHandler);
                createNonBatchQueueHandlers(factory);

                MQOneByOneDispatcher oneByOneDispatcher = new MQOneByOneDispatcher(factory, connPool);
                foreach (CALLEDORQueue q in queueInfo.NonBatchQueues)
                {
                    // Both the dispatcher and a per-queue dequeue counter see each completed
                    // receive; they are attached before BeginReceive so no completion is missed.
                    q.MessageQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(oneByOneDispatcher.OnMessageReceived);
                    q.MessageQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(new LogDequeueCounter(q.QueueName).OnLogDequeued);
                    q.MessageQueue.BeginReceive();
                }

                // Built only for its effect; the instance is not referenced again in Main.
                IPCMessageHandler ipcMsgHandler = new IPCMessageHandler(ipcStopEvent);

                // Setup counters
                foreach (CALLEDORQueue q in queueInfo.BatchQueues)
                {
                    // Counters are attached before the reader starts, so the first batch is
                    // counted.
                    q.OnBatchRead += new BatchEventHandler(new LogDequeueCounter(q.QueueName).OnBatchLogDequeued);
                    q.OnBatchProcessed += new BatchProcessedEventHandler(new LogProcessCounter(q.QueueName).OnBatchLogProcessed);
                }

                // 500 ms between batch reads and 4000 logs per read are the defaults passed for
                // these registry values.
                int messageReadInterval = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor",
                    "BatchReadIntervalMs", 500);
                int maxReadNumber = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor",
                    "BatchReadMaxLogs", 4000);
                MQBatchReader mqListener =
                    new MQBatchReader(TimeSpan.FromMilliseconds(messageReadInterval), maxReadNumber, queueInfo.BatchQueues);

                BatchInsertDispatcher batchInsertDispatcher = new BatchInsertDispatcher(connPool, LOG_META_FILE_PATH);
                // int.MaxValue is supplied as the default bulk timeout in seconds.
                batchInsertDispatcher.BulkTimeoutSec = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "BulkTimeoutSec", int.MaxValue);
                mqListener.MessageReceiveHandler += new MessageReceiveHandler(batchInsertDispatcher.OnMessageReceived);
                // Blocks until the reader returns; the teardown below runs only after that.
                mqListener.StartAndWaitforExit(ipcStopEvent);
                jobEngine.Stop();
                // Removing through a new delegate works because delegates compare equal when they
                // share the same target and method.
                mqListener.MessageReceiveHandler -= new MessageReceiveHandler(batchInsertDispatcher.OnMessageReceived);

                foreach (CALLEDORQueue q in queueInfo.NonBatchQueues)
                {
                    q.MessageQueue.ReceiveCompleted -= new ReceiveCompletedEventHandler(oneByOneDispatcher.OnMessageReceived);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("LogProcessor shutdown unexpectedly.", ex);
            }
            catch
            {
                Logger.Instance.Fatal("LogProcessor shutdown unexpectedly by un-managed exception.");
            }
            // The exit code is 0 whether the run ended normally or through one of the catch
            // blocks.
            Environment.Exit(0); // Mono's message queues leave foreground threads (a pending receive, AMQP heartbeats)
        }

        static void PutSystemConfigurationXmlToDB(TmConnectionPool connPool)
        {
            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    SystemConfigTable table = new SystemConfigTable("SystemConfiguration.xml");
                    table.Update(conn.SqlConn);
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning only; startup continues without the updated configuration
                // rows.
                Logger.Instance.Warn("Unable to put SystemConfoiguration.xml to DB", ex);
            }
        }

        static void PutIdMappingStringTableXmlToDB(TmConnectionPool connPool)
        {
            try
            {
                // Both files are loaded before a connection is taken, so a file error does not
                // hold a pooled connection.
                L10nTable localizer = new L10nTable("idmapping.xml", "stringtable.xml");
                using (IAutoConn conn = connPool.GetConnection())
                {
                    localizer.Update(conn.SqlConn);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Unable to init L10nCALLEDOR table", ex);
            }
        }

        static void PutDlpClcXmlToDB(TmConnectionPool connPool)
        {
            // All four paths are relative to the working directory.
            const string DLPCLC_PATH = "./WebUI/download/dlp/Private/DlpClc.xml";
            const string COMPLIANCETEMPLATE_SEV_MAP_FILE = "./ComplianceTemplateSeverityLocalizationMapping.xml";
            const string COMPLIANCETEMPLATE_DIR = "./WebUI/download/dlp/ComplianceTemplate";
            const string COMPLIANCETEMPLATE_XML_FILENAME = "Compliance Template.xml";

            try
            {
                DlpComplianceTemplateTable tableDlpTemplate = new DlpComplianceTemplateTable(DLPCLC_PATH);
                using (IAutoConn conn = connPool.GetConnection())
                {
                    // The sequence of operations must be kept, for there is interdependency among them.
                    tableDlpTemplate.SyncComplianceTemplateSeverityLocalizationMapping(conn.SqlConn, COMPLIANCETEMPLATE_SEV_MAP_FILE);
                    tableDlpTemplate.SyncComplianceTemplates(conn.SqlConn);
                    tableDlpTemplate.SyncLocalizedComplianceTemplates(conn.SqlConn, COMPLIANCETEMPLATE_DIR, COMPLIANCETEMPLATE_XML_FILENAME);
                }

                // Reached only if the initial sync succeeded; when it throws, no watcher is
                // created and later edits to DlpClc.xml are not picked up.
                m_fswDlpClcWatcher = new FileSystemWatcher();
                // Only last-write changes to the one DlpClc.xml file raise the Changed event.
                m_fswDlpClcWatcher.NotifyFilter = NotifyFilters.LastWrite;
                m_fswDlpClcWatcher.Path = Path.GetDirectoryName(DLPCLC_PATH);
                m_fswDlpClcWatcher.Filter = Path.GetFileName(DLPCLC_PATH);
                m_fswDlpClcWatcher.Changed += new FileSystemEventHandler(HandleDlpClcXmlChangeEvent);
                m_fswDlpClcWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Unable to init table tb_DataLossPreventionComplianceTemplate", ex);
            }
        }
        static void PutMenuListXmlToDB(TmConnectionPool connPool)
        {
            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    MenuListBuilder.SyncMenuList(conn);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Unable to init MenuList table", ex);
            }
        }

        static void PutLocalOSCEGuidToDB(TmConnectionPool connPool)
        {
            int nSize = /* _MAX_FNAME: Maximum length of any path component, */
                /* not including root */
                                         256 ;

            // An empty install path means nothing is looked up or stored.
            string localOSCEPath = OSCERegistry.GetValue(@"\service\information", "Local_Path", "").ToString();
            if(localOSCEPath.Length > 0)
            {
                Logger.Instance.DebugFormat("Local OSCE Install Path: {0}", localOSCEPath);
                string strFilePath = Path.Combine(localOSCEPath, "Private", "ofcserver.ini");
                StringBuilder szguidLocalOSCE = new StringBuilder(nSize);
                // "" is passed as the default, so a missing ServerID leaves the buffer empty; new
                // Guid("") then throws FormatException, which Main logs as a warning.
                int nCount = GetPrivateProfileString("SERVER_HOSTINFO", "ServerID", "", szguidLocalOSCE, nSize, strFilePath);
                Tuid tuidLocalOSCE = Tuid.ConvertGuidToTuid(new Guid(szguidLocalOSCE.ToString()));
                Logger.Instance.DebugFormat("Local OSCE Server Guid : {0}", tuidLocalOSCE.ToString());
                using (IAutoConn conn = connPool.GetConnection())
                {
                    // The local server ID is stored in Tuid form under m_LocalOSCEGuid.
                    SystemConfigTable.InsertIntoSystemConfigTable(conn.SqlConn, "m_LocalOSCEGuid", tuidLocalOSCE.ToString());
                }
                
            }
        }
        /// <summary>
        /// Description : Get CALLEDOR Guid from tb_SystemInfo and assign it to BatchFactory
        /// </summary>
        static void initCMGuidForBatchFactory(TmConnectionPool connPool)
        {
            // ExecuteScalar returns the first column of the first row, or null when the table is
            // empty, and that null is passed to SetGUID; a DBNull value fails the string cast. Any
            // failure is logged and rethrown, which ends startup. SpecialValueProvider's $CMGUID
            // reads the GUID set here.
            string sCMGuid;
            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    using (SqlCommand selectNumberCmd = new SqlCommand())
                    {
                        selectNumberCmd.CommandText = "select SYS_SystemID from tb_SystemInfo";
                        selectNumberCmd.Connection = conn.SqlConn;
                        selectNumberCmd.CommandType = CommandType.Text;

                        sCMGuid = (string)selectNumberCmd.ExecuteScalar();
                        CALLEDORInfo.SetGUID(sCMGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Unable to get CALLEDOR Guid from table SYS_SystemID : throw exception to external", ex);
                throw new Exception("Unable to get CALLEDOR Guid from table SYS_SystemID", ex);
            }
        }

        static void createNonBatchQueueHandlers(MQMessageHandlerFactory factory)
        {
            LogMetaHelper metaHelper = new LogMetaHelper(LOG_META_FILE_PATH);
            // Each non-batch log signature gets its own proxy and its own process counter named
            // after the signature, registered under the signature's label.
            List<LogSignature> signatures = metaHelper.FindAllNonBatchLogs();
            NonBatchHandlerProxy proxy;
            foreach (LogSignature sig in signatures)
            {
                proxy = new NonBatchHandlerProxy(LOG_META_FILE_PATH, sig);
                proxy.OnMessageProcessed += new NonBatchHandlerProxy.ProcessedEventHandler(new LogProcessCounter(sig.ToString()).OnLogProcessed);
                factory.Register(sig.Label, proxy);
            }
        }

        private static void HandleDlpClcXmlChangeEvent(object sender, FileSystemEventArgs e)
        {
            Logger.Instance.Debug("DlpClc.xml is updated");
            try
            {
                // Uses the path from the event, and only the compliance templates are re-synced;
                // the severity mapping and localized templates from startup are not repeated here.
                DlpComplianceTemplateTable tableDlpTemplate = new DlpComplianceTemplateTable(e.FullPath);
                using (IAutoConn conn = ConnectionPoolSingleton.Instance().ConnPool.GetConnection())
                {
                    tableDlpTemplate.SyncComplianceTemplates(conn.SqlConn);
                }
                Logger.Instance.Debug("End to sync compliance template to DB");
            }
            catch (XmlException)
            {
                Logger.Instance.WarnFormat("DlpClc.xml is not a well-formed XML file");
            }
            catch (Exception ex)
            {
                Logger.Instance.ErrorFormat("Exception: {0}", ex);
            }
        }
    }
}
