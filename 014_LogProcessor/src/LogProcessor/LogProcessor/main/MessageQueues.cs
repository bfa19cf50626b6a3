/*
 * Moves log messages from message queues into the database. CALLEDORQueueInfo reads the queue
 * paths from the log meta file and splits them into batch and one-by-one queues. For a one-by-one
 * queue, MQOneByOneDispatcher.OnMessageReceived fits MessageQueue.ReceiveCompleted: it picks the
 * log's NonBatchHandlerProxy by label and runs its steps on a pooled connection. For batch queues,
 * MQBatchReader polls each queue every interval within Throttle.Available and raises
 * MessageReceiveHandler, whose shape BatchInsertDispatcher.OnMessageReceived fits; it fills tables
 * and bulk-copies them in one transaction. Each queue's Pending count rises in BatchRead and falls
 * in BatchProcessed, and Throttle sums these counts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Messaging;
using System.Reflection;
using System.Threading;
using System.Xml;
using AlmeZo.CALLEDOR.LogProcessor.InsertAction;
using AlmeZo.CALLEDOR.Utilities.DB;
using McpMessage = AlmeZo.CALLEDOR.MCP.Message;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// count is the number of messages in the batch just read.
    /// </summary>
    public delegate void BatchEventHandler(object sender, int count);
    /// <summary>
    /// ticks are TimeSpan ticks of 100 ns taken from Stopwatch.Elapsed, not raw Stopwatch ticks.
    /// </summary>
    public delegate void BatchProcessedEventHandler(object sender, int count, long ticks);
    public delegate void MessageReceiveHandler(CALLEDORQueue queue, List<Message> messages);

    /// <summary>
    /// The queues that LogMeta.5.5.xml names (&lt;Queue name batch="true|false"/&gt; under its root), private queues of the
    /// machine that LogProcessor.exe.config's appSetting MessageQueueMachine gives ("." when absent).
    /// </summary>
    public class CALLEDORQueueInfo
    {
        readonly List<CALLEDORQueue> m_batch = new List<CALLEDORQueue>(), m_nonBatch = new List<CALLEDORQueue>();

        public CALLEDORQueueInfo(string logMetaFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(logMetaFile);
            string machine = ConfigurationManager.AppSettings["MessageQueueMachine"] ?? ".";
            // Only Queue elements directly under the root count; batch must be exactly "true", so
            // "True" or a missing attribute makes a one-by-one queue. Machine "." and name "logs"
            // give the path ".\private$\logs".
            foreach (XmlElement queue in doc.SelectNodes("/*/Queue"))
                (queue.GetAttribute("batch") == "true" ? m_batch : m_nonBatch).Add(new CALLEDORQueue(machine + "\\private$\\" + queue.GetAttribute("name")));
        }

        public IEnumerable<CALLEDORQueue> BatchQueues { get { return m_batch; } }
        public IEnumerable<CALLEDORQueue> NonBatchQueues { get { return m_nonBatch; } }
    }

    /// <summary>One log queue; counts the logs read from it and not yet processed.</summary>
    public class CALLEDORQueue
    {
        readonly string m_path;
        MessageQueue m_queue;
        /// <summary>
        /// Messages read by MQBatchReader and not yet processed; changed only through Interlocked
        /// in BatchRead and BatchProcessed.
        /// </summary>
        int m_pending;

        public event BatchEventHandler OnBatchRead;
        public event BatchProcessedEventHandler OnBatchProcessed;

        public CALLEDORQueue(string path)
        {
            m_path = path;
        }

        /// <summary>
        /// The text after the last backslash, so ".\private$\logs" gives "logs"; a path without a
        /// backslash gives LastIndexOf -1 and the whole path.
        /// </summary>
        public string QueueName { get { return m_path.Substring(m_path.LastIndexOf('\\') + 1); } }
        /// <summary>
        /// Null until Open has run.
        /// </summary>
        public MessageQueue MessageQueue { get { return m_queue; } }
        public int Pending { get { return m_pending; } }

        /// <summary>Opens the queue, creating it when it does not exist.</summary>
        public void Open()
        {
            if (!MessageQueue.Exists(m_path)) MessageQueue.Create(m_path);
            m_queue = new MessageQueue(m_path);
            // Mono's MessageQueue does not pass its provider's ReceiveCompleted on: join them, the queue as the sender, as .NET does.
            PropertyInfo provider = typeof(MessageQueue).GetProperty("DelegateQueue", BindingFlags.Instance | BindingFlags.NonPublic);
            // When the property is absent, as on .NET, nothing is joined and the queue is used as
            // it is.
            if (provider != null)
            {
                object inner = provider.GetValue(m_queue, null);
                EventInfo completed = inner.GetType().GetEvent("ReceiveCompleted");
                MethodInfo raise = typeof(MessageQueue).GetMethod("DelegateReceiveCompleted", BindingFlags.Instance | BindingFlags.NonPublic);
                // Calls the queue's own raising method with the queue as the sender, so handlers
                // see a MessageQueue and can cast it as MQOneByOneDispatcher does.
                Action<object, EventArgs> forward = (sender, e) => raise.Invoke(m_queue, new object[] { m_queue, e });
                // The lambda's target and method are bound to the event's own handler type, since
                // the lambda's Action type cannot be added directly.
                completed.AddEventHandler(inner, Delegate.CreateDelegate(completed.EventHandlerType, forward.Target, forward.Method));
            }
            Logger.Instance.InfoFormat("Queue {0} opened", m_path);
        }

        internal void BatchRead(int count)
        {
            // Adds the count atomically before the handler runs, so Throttle.Available already
            // sees these messages as pending.
            Interlocked.Add(ref m_pending, count);
            if (OnBatchRead != null) OnBatchRead(this, count);
        }

        internal void BatchProcessed(int count, long ticks)
        {
            // Must be called with the same count that BatchRead added, or Pending drifts and the
            // throttle stays too tight or too loose.
            Interlocked.Add(ref m_pending, -count);
            if (OnBatchProcessed != null) OnBatchProcessed(this, count, ticks);
        }
    }

    /// <summary>At most OfflineBatchThrottleLimit batch logs are read and not yet processed, over all batch queues.</summary>
    public static class Throttle
    {
        static List<CALLEDORQueue> s_queues = new List<CALLEDORQueue>();
        /// <summary>
        /// int.MaxValue means no limit until SetThrottleLimit is called.
        /// </summary>
        static int s_limit = int.MaxValue;

        public static void SetQueues(IEnumerable<CALLEDORQueue> batchQueues, IEnumerable<CALLEDORQueue> nonBatchQueues)
        {
            // Only the batch queues' pending counts are summed against the limit.
            s_queues = batchQueues.ToList();
        }

        public static void SetThrottleLimit(int limit)
        {
            s_limit = limit;
            Logger.Instance.InfoFormat("Throttle limit: {0} logs", limit);
        }

        /// <summary>How many more logs may be read now.</summary>
        public static int Available
        {
            // With a limit of 1000 and queues pending 300 and 800, 1000 - 1100 = -100, clamped to
            // 0, so nothing more is read until a batch is processed.
            get { return Math.Max(0, s_limit - s_queues.Sum(q => q.Pending)); }
        }
    }

    /// <summary>Handles one log message of a one-by-one queue on a database connection.</summary>
    public interface IMQMessageHandler
    {
        /// <summary>
        /// The connection is open and owned by the caller, which disposes it after Handle returns.
        /// </summary>
        void Handle(SqlConnection conn, Message message);
    }

    /// <summary>The handler of a label that no log of LogMeta.5.5.xml has: the message is dropped.</summary>
    public class NullMQMsgHandler : IMQMessageHandler
    {
        public void Handle(SqlConnection conn, Message message)
        {
            // The message has already been received, so logging is all that happens to it.
            Logger.Instance.WarnFormat("No log has the label '{0}': message dropped", message.Label);
        }
    }

    /// <summary>The handler of each one-by-one log, by the queue message's label ("msgID,major,minor").</summary>
    public class MQMessageHandlerFactory
    {
        readonly IMQMessageHandler m_default;
        readonly Dictionary<string, IMQMessageHandler> m_handlers = new Dictionary<string, IMQMessageHandler>();

        public MQMessageHandlerFactory(IMQMessageHandler defaultHandler)
        {
            m_default = defaultHandler;
        }

        public void Register(string label, NonBatchHandlerProxy handler)
        {
            // A repeated label replaces the earlier handler.
            m_handlers[label] = handler;
        }

        public IMQMessageHandler GetHandler(string label)
        {
            IMQMessageHandler handler;
            // Labels with no registered handler get the default handler rather than an exception.
            return m_handlers.TryGetValue(label, out handler) ? handler : m_default;
        }
    }

    /// <summary>Takes each message of the one-by-one queues to its log's handler, then waits for the next.</summary>
    public class MQOneByOneDispatcher
    {
        readonly MQMessageHandlerFactory m_factory;
        readonly TmConnectionPool m_pool;

        public MQOneByOneDispatcher(MQMessageHandlerFactory factory, TmConnectionPool pool)
        {
            m_factory = factory;
            m_pool = pool;
        }

        public void OnMessageReceived(object sender, ReceiveCompletedEventArgs e)
        {
            MessageQueue queue = (MessageQueue)sender;
            try
            {
                // EndReceive completes the asynchronous receive that BeginReceive started and
                // yields the message.
                Message message = queue.EndReceive(e.AsyncResult);
                // Disposing the connection after the handler raises the pool's released event.
                using (IAutoConn conn = m_pool.GetConnection())
                    m_factory.GetHandler(message.Label).Handle(conn.SqlConn, message);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Unable to process a log of " + queue.QueueName, ex);
            }
            finally
            {
                // Posts the next receive whether or not this message succeeded; without it the
                // queue would stop being read after the first message.
                queue.BeginReceive();
            }
        }
    }

    /// <summary>A one-by-one log: its &lt;Dequeue&gt; steps run on each of its messages, with a context of their own.</summary>
    public class NonBatchHandlerProxy : IMQMessageHandler
    {
        public delegate void ProcessedEventHandler(object sender, Message msg, long ticks);

        public event ProcessedEventHandler OnMessageProcessed;

        readonly LogSignature m_signature;
        readonly ByteOrder m_byteOrder;
        readonly List<ICommand> m_commands = new List<ICommand>();

        /// <summary>
        /// ReadLogMeta reports each step it builds through OnCommandCreatedHandler, so m_commands
        /// holds them in creation order, which is the order they run; no table factory is given
        /// here.
        /// </summary>
        public NonBatchHandlerProxy(string logMetaFile, LogSignature signature)
        {
            m_signature = signature;
            LogMetaHelper meta = new LogMetaHelper(logMetaFile);
            meta.OnCommandCreatedHandler += m_commands.Add;
            meta.ReadLogMeta(signature, null);
            m_byteOrder = meta.GetLogByteOrder(signature);
        }

        public void Handle(SqlConnection conn, Message message)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A fresh ProcessingContext for each message, so nothing carries over from one message
            // to the next.
            ICommandArgs args = new CommandArgs(new OneByOneCommandArgs(conn, new ProcessingContext()), McpMessageOf(message, m_byteOrder), message);
            try
            {
                foreach (ICommand command in m_commands)
                    command.Execute(args);
            }
            catch (Exception e)
            {
                // Wraps the failure with the log's signature; MQOneByOneDispatcher catches and
                // logs it.
                throw new Exception("Log " + m_signature + " not processed", e);
            }
            // Raised only when every step succeeded.
            if (OnMessageProcessed != null) OnMessageProcessed(this, message, watch.Elapsed.Ticks);
        }

        /// <summary>The MCP message in a queue message's body, in the log's byte order.</summary>
        internal static McpMessage McpMessageOf(Message message, ByteOrder byteOrder)
        {
            byte[] body = new byte[message.BodyStream.Length];
            // Rewinds first, since the body stream may already have been read; the whole body is
            // then copied.
            message.BodyStream.Position = 0;
            message.BodyStream.Read(body, 0, body.Length);
            // HostOrder decodes in host byte order; any other value decodes in network order.
            return byteOrder == ByteOrder.HostOrder ? McpMessage.FromHostStream(body, 0, body.Length) : McpMessage.FromNetworkStream(body, 0, body.Length);
        }
    }

    /// <summary>Every interval, reads what the batch queues hold (at most maxRead a queue, within the throttle) and hands it on.</summary>
    public class MQBatchReader
    {
        readonly TimeSpan m_interval;
        readonly int m_maxRead;
        readonly List<CALLEDORQueue> m_queues;

        public event MessageReceiveHandler MessageReceiveHandler;

        public MQBatchReader(TimeSpan interval, int maxRead, IEnumerable<CALLEDORQueue> queues)
        {
            m_interval = interval;
            m_maxRead = maxRead;
            m_queues = queues.ToList();
        }

        /// <summary>Reads until the stop event is set.</summary>
        public void StartAndWaitforExit(ManualResetEvent stopEvent)
        {
            Logger.Instance.Info("Log processor started; waiting for logs");
            do
            {
                foreach (CALLEDORQueue queue in m_queues)
                {
                    List<Message> messages = new List<Message>();
                    // With maxRead 500 and 120 available, at most 120 are read; with 0 available
                    // the loop is skipped and the queue is passed over this round.
                    int most = Math.Min(m_maxRead, Throttle.Available);
                    try
                    {
                        while (messages.Count < most)
                            messages.Add(queue.MessageQueue.Receive(TimeSpan.FromMilliseconds(200)));
                    }
                    catch (MessageQueueException) { } // nothing more now
                    if (messages.Count == 0) continue;
                    // Marked pending before the handler, which must call BatchProcessed with the
                    // same count when done.
                    queue.BatchRead(messages.Count);
                    if (MessageReceiveHandler != null) MessageReceiveHandler(queue, messages);
                }
            }
            while (!stopEvent.WaitOne(m_interval));
            Logger.Instance.Info("Log processor stopping");
        }
    }

    /// <summary>
    /// Runs each batch log's &lt;Dequeue&gt; steps on its messages (by label), collecting rows in a table per destination,
    /// then writes the tables with SqlBulkCopy in one transaction. A message whose steps fail is logged and its rows are left out;
    /// a batch that the database does not take goes back to its queue.
    /// </summary>
    public class BatchInsertDispatcher : IDataTableFactory
    {
        readonly TmConnectionPool m_pool;
        /// <summary>
        /// By label: the log's byte order and its steps in order.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<ByteOrder, List<ICommand>>> m_logs = new Dictionary<string, KeyValuePair<ByteOrder, List<ICommand>>>();
        /// <summary>
        /// Tables by destination name, kept across batches and cleared after each batch.
        /// </summary>
        readonly DataTableMap m_tables = new DataTableMap();

        public int BulkTimeoutSec { get; set; }

        public BatchInsertDispatcher(TmConnectionPool pool, string logMetaFile)
        {
            m_pool = pool;
            BulkTimeoutSec = 30;
            foreach (LogSignature signature in new LogMetaHelper(logMetaFile).FindAllBatchLogs())
            {
                // A helper per log, so this log's list receives only the steps created while
                // reading this log.
                LogMetaHelper meta = new LogMetaHelper(logMetaFile);
                List<ICommand> commands = new List<ICommand>();
                meta.OnCommandCreatedHandler += commands.Add;
                // Passes this dispatcher as the table factory, so the steps fill tables obtained
                // through GetDataTable.
                meta.ReadLogMeta(signature, this);
                m_logs[signature.Label] = new KeyValuePair<ByteOrder, List<ICommand>>(meta.GetLogByteOrder(signature), commands);
            }
        }

        public DataTable GetDataTable(string destination)
        {
            DataTable table;
            if (!m_tables.TryGetValue(destination, out table))
            {
                table = new DataTable(destination);
                using (IAutoConn conn = m_pool.GetConnection())
                    new SqlDataAdapter("SELECT TOP 0 * FROM " + destination, conn.SqlConn).FillSchema(table, SchemaType.Source);
                m_tables[destination] = table;
            }
            return table;
        }

        public void OnMessageReceived(CALLEDORQueue queue, List<Message> messages)
        {
            Stopwatch watch = Stopwatch.StartNew();
            foreach (Message message in messages)
            {
                // Row counts before this message, used to undo its rows if any step fails.
                Dictionary<DataTable, int> before = m_tables.Values.ToDictionary(t => t, t => t.Rows.Count);
                try
                {
                    KeyValuePair<ByteOrder, List<ICommand>> log;
                    if (!m_logs.TryGetValue(message.Label, out log))
                        throw new KeyNotFoundException("No batch log has the label '" + message.Label + "'");
                    ICommandArgs args = new CommandArgs(new BatchCommandArgs(), NonBatchHandlerProxy.McpMessageOf(message, log.Key), message);
                    foreach (ICommand command in log.Value)
                        command.Execute(args);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Batch log '" + message.Label + "' of " + queue.QueueName + " not processed", e);
                    foreach (DataTable table in m_tables.Values)
                        while (table.Rows.Count > (before.ContainsKey(table) ? before[table] : 0)) table.Rows.RemoveAt(table.Rows.Count - 1);
                }
            }
            try
            {
                // One connection and one transaction, so all tables are committed together or none
                // is.
                using (IAutoConn conn = m_pool.GetConnection())
                using (SqlTransaction tx = conn.SqlConn.BeginTransaction())
                {
                    foreach (DataTable table in m_tables.Values.Where(t => t.Rows.Count > 0))
                        using (SqlBulkCopy bulk = new SqlBulkCopy(conn.SqlConn, SqlBulkCopyOptions.Default, tx) { DestinationTableName = table.TableName, BulkCopyTimeout = BulkTimeoutSec })
                        {
                            foreach (DataColumn column in table.Columns)
                                if (!column.AutoIncrement) bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                            bulk.WriteToServer(table);
                            Logger.Instance.InfoFormat("{0} rows written to {1}", table.Rows.Count, table.TableName);
                        }
                    tx.Commit();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Unable to write the batch of " + queue.QueueName, e);
                try
                {
                    foreach (Message message in messages)
                    {
                        // Rewinds each body and sends the whole batch back to its queue, including
                        // messages whose rows were left out.
                        message.BodyStream.Position = 0;
                        queue.MessageQueue.Send(message);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Unable to return the batch to " + queue.QueueName, ex);
                }
            }
            finally
            {
                // Runs on success and failure alike: tables are emptied for the next batch and
                // Pending drops, so the throttle frees up even when the write failed.
                foreach (DataTable table in m_tables.Values) table.Clear();
                queue.BatchProcessed(messages.Count, watch.Elapsed.Ticks);
            }
        }
    }
}
