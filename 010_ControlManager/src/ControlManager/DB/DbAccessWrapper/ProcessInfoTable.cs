/*
 * Caches, per connection-string key, one loaded copy of tb_ProcessInfo together with a lookup of
 * its rows by process name. The private constructor calls Reload, which resolves the provider
 * through DbProviderFactories and builds a data adapter. That adapter has a fixed five-column
 * SELECT plus insert, update and delete commands generated by a command builder, and Reload then
 * refills the DataTable and rebuilds the dictionary. Callers edit ProcessesInfoTable and call
 * Update to write the changes back. The ProcessesInfo dictionary is rebuilt only by Reload, so it
 * reflects the last load rather than later edits.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;

using AlmeZo.CALLEDOR.Utilities.Configuration;
#pragma warning disable 618

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// Thrown by ProcessInfoTable when the connection key is empty.
    /// </summary>
    public class DbAccessException : CalledorException
    {
        public DbAccessException(string message) : base(message) { }
    }

    /// <summary>
    /// This class is a wrapper for DataTable - tb_ProcessInfo
    /// </summary>
    public class ProcessInfoTable : IDisposable, IProcessInfoTable
    {
        /// <summary>
        /// Name-keyed entry. ProcessName is filled from PI_FileName, while PI_State and PI_HostName
        /// are kept only in the DataTable.
        /// </summary>
        public struct ProcessInfo
        {
            public ProcessInfo(string name, string processName, int port)
            {
                Name = name;
                ProcessName= processName;
                Port = port;
            }
            public string Name;
            public string ProcessName;
            public int Port;
        }
        /// <summary>
        /// Name-to-entry lookup; the initial capacity-5 instance is replaced on every Reload.
        /// </summary>
        private Dictionary<string, ProcessInfo> m_processInfo = new Dictionary<string,ProcessInfo>(5);
        DataTable m_processInfoTable = new DataTable();
        private IConnectionString m_connStrReader;
        private string m_connStrKey;
        private DbDataAdapter m_adapter;
        /// <summary>
        /// Process-wide cache: one instance per key, created on the first request and shared by
        /// every later caller using the same key.
        /// </summary>
        private static Dictionary<string, ProcessInfoTable> s_processInfoTable = new Dictionary<string, ProcessInfoTable>();
        public static ProcessInfoTable GetProcessInfoTable(IConnectionString connStrReader, string connStrKey)
        {
            // An empty key is rejected before the cache is consulted; later calls with a known key
            // get the cached instance without any reload.
            if (connStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }
            if (!s_processInfoTable.ContainsKey(connStrKey))
            {
                s_processInfoTable.Add(connStrKey, new ProcessInfoTable(connStrReader, connStrKey));
            }
            return s_processInfoTable[connStrKey];
        }
        public static ProcessInfoTable GetProcessInfoTable(IConnectionString connStrReader)
        {
           // Uses the reader's own key as the cache key.
           return GetProcessInfoTable(connStrReader, connStrReader.ConnStrKey);
        }
        private ProcessInfoTable(IConnectionString connStrReader, string connStrKey)
        {
            m_connStrKey = connStrKey;
            m_connStrReader = connStrReader;
            // Loading in the constructor means a failed load throws out of GetProcessInfoTable
            // before the Add, so nothing is cached for that key.
            Reload(connStrReader, connStrKey);
        }
        /// <summary>
        /// Reload
        /// </summary>
        /// <param name="connStrReader"></param>
        /// <param name="connStrKey"></param>
        public void Reload(IConnectionString connStrReader, string connStrKey)
        {
            if (connStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }
            string providerName;
            string connStr = connStrReader.GetConnectionString(connStrKey, out providerName);
            
            Reload(providerName, connStr);
        }
        /// <summary>
        /// Reload
        /// </summary>
        /// <param name="connStrReader"></param>
        public void Reload(IConnectionString connStrReader)
        {
            if (connStrReader.ConnStrKey == "")
            {
                throw new DbAccessException("Error: dbConnName as key is empty.");
            }
            string providerName = null;
            // Here the reader resolves its own key, so only its ConnStrKey is checked for
            // emptiness.
            string connStr = connStrReader.GetConnectionString(out providerName);
            Reload(providerName, connStr);
        }
        /// <summary>
        /// Reload
        /// </summary>
        /// <param name="providerName"></param>
        /// <param name="connStr"></param>
        public void Reload(string providerName, string connStr)
        {
            // The provider name returned with the connection string selects the factory, so any
            // registered ADO.NET provider can serve the load.
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
            DbConnection conn = factory.CreateConnection();
            DbCommandBuilder cmdBuilder = factory.CreateCommandBuilder();

            conn.ConnectionString = connStr;
            m_adapter = factory.CreateDataAdapter();
            cmdBuilder.DataAdapter = m_adapter;
            m_adapter.SelectCommand = conn.CreateCommand();
            m_adapter.SelectCommand.CommandText = "SELECT PI_Name,PI_State,PI_FileName,PI_ListenPort,PI_HostName FROM tb_ProcessInfo";
            // The command builder derives these from the SELECT above, so changing that column
            // list also changes the generated write commands.
            m_adapter.InsertCommand = cmdBuilder.GetInsertCommand();
            m_adapter.UpdateCommand = cmdBuilder.GetUpdateCommand();
            m_adapter.DeleteCommand = cmdBuilder.GetDeleteCommand();
            // Cleared first so that a repeated Reload replaces the rows instead of appending a
            // second copy.
            m_processInfoTable.Clear();
            m_adapter.Fill(m_processInfoTable);
            m_processInfo = new Dictionary<string, ProcessInfo>(m_processInfoTable.Rows.Count);
            foreach (DataRow row in m_processInfoTable.Rows)
            {
                // For duplicate PI_Name rows only the first is kept. The casts require PI_Name,
                // PI_FileName and PI_ListenPort to be non-null, or an InvalidCastException is
                // thrown.
                if (!m_processInfo.ContainsKey((string)row["PI_Name"]))
                {
                    m_processInfo.Add((string)row["PI_Name"],
                                      new ProcessInfo((string)row["PI_Name"],
                                                      (string)row["PI_FileName"],
                                                      (int)row["PI_ListenPort"]));
                }
            }
        }
        public DataTable ProcessesInfoTable
        {
            get { return m_processInfoTable; }
        }
        public Dictionary<string, ProcessInfo> ProcessesInfo
        {
            get { return m_processInfo; }
        }
        public void Update()
        {
            // Update database
            if (m_adapter != null)
            {
                // Sends the DataTable's pending inserts, edits and deletions through the generated
                // commands; the dictionary is not refreshed.
                m_adapter.Update(m_processInfoTable);
            }
        }
        public void Dispose()
        {
            m_adapter.Dispose();
        }
    }
}
