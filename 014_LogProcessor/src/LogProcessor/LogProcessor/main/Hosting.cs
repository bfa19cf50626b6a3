using System;
using System.Diagnostics;
using System.IO;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using Microsoft.Win32;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.IPC;
using AlmeZo.CALLEDOR.Utilities.Web;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>The log processor's own logger (configured by LogProcessor.exe.config), also handed to the job engine.</summary>
    public static class Logger
    {
        static readonly ILog s_log = LogManager.GetLogger("LogProcessor");

        public static ILog Instance { get { return s_log; } }
    }

    /// <summary>Values under HKLM\SOFTWARE\AlmeZo\TVCS&lt;subKey&gt;; the default when the key or value is absent.</summary>
    public static class CALLEDORRegistry
    {
        public static object GetValue(string subKey, string valueName, object defaultValue)
        {
            // subKey is appended as is, so it must start with a backslash or be empty: "\Setup"
            // reads SOFTWARE\AlmeZo\TVCS\Setup.
            return RegistryValue(@"SOFTWARE\AlmeZo\TVCS" + subKey, valueName, defaultValue);
        }

        internal static object RegistryValue(string key, string valueName, object defaultValue)
        {
            // A missing key gives the default rather than an exception, and the opened key is
            // disposed after the one read.
            using (RegistryKey found = Registry.LocalMachine.OpenSubKey(key))
                return found == null ? defaultValue : found.GetValue(valueName, defaultValue);
        }
    }

    /// <summary>Values of the OfficeScan server installed on this machine: HKLM\SOFTWARE\AlmeZo\OfficeScan&lt;subKey&gt;.</summary>
    public static class OSCERegistry
    {
        public static object GetValue(string subKey, string valueName, object defaultValue)
        {
            return CALLEDORRegistry.RegistryValue(@"SOFTWARE\AlmeZo\OfficeScan" + subKey, valueName, defaultValue);
        }
    }

    /// <summary>A CALLEDOR unique id: a GUID written as its 32 hexadecimal digits in upper case, without separators.</summary>
    public class Tuid
    {
        readonly Guid m_guid;

        Tuid(Guid guid) { m_guid = guid; }

        public static Tuid ConvertGuidToTuid(Guid guid) { return new Tuid(guid); }

        public static Tuid NewTUID() { return new Tuid(Guid.NewGuid()); }

        /// <summary>
        /// The "N" format drops the four hyphens of the 36-character form, leaving 32 digits.
        /// </summary>
        public override string ToString() { return m_guid.ToString("N").ToUpperInvariant(); }
    }

    /// <summary>This server's identity (tb_SystemInfo.SYS_SystemID), for the $CMGUID value of the logs.</summary>
    public static class CALLEDORInfo
    {
        static Guid s_guid;

        /// <summary>
        /// A malformed string throws FormatException here; GUID keeps its previous value then.
        /// </summary>
        public static void SetGUID(string guid) { s_guid = new Guid(guid); }

        public static Guid GUID { get { return s_guid; } }
    }

    /// <summary>
    /// Listens on 127.0.0.1 on LogProcessor's port of tb_ProcessInfo (ID_LOG_PROCESSOR) for the process manager's
    /// requests in the IPC framing (see IPCClient): SC_UNLOAD_REQUEST is answered SC_UNLOAD_REPLY, 0 and sets the stop
    /// event; any other request is answered its id + 1, -1.
    /// </summary>
    public class IPCMessageHandler
    {
        public const string ProcessName = "ID_LOG_PROCESSOR";
        readonly ManualResetEvent m_stopEvent;
        readonly TcpListener m_listener;

        public IPCMessageHandler(ManualResetEvent stopEvent)
        {
            m_stopEvent = stopEvent;
            int port = ProcessInfoTable.GetProcessInfoTable(new WebConnectionStrings("db_CMConnectionString")).ProcessesInfo[ProcessName].Port;
            // Binding to loopback alone keeps the port closed to other machines.
            m_listener = new TcpListener(IPAddress.Loopback, port);
            // Started before the thread, so a port already taken fails this constructor, not the
            // background thread.
            m_listener.Start();
            Logger.Instance.InfoFormat("Listening for IPC requests on 127.0.0.1:{0}", port);
            // A background thread does not keep the process alive once the main thread ends.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            while (true)
            {
                // Each connection carries one request: it is read, answered and closed before the
                // next accept.
                using (TcpClient client = m_listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        BinaryReader input = new BinaryReader(stream);
                        // A frame is a 4-byte little-endian length followed by that many bytes;
                        // the request id is the first UInt16 popped from them.
                        ushort command = new IPCBufferReader(input.ReadBytes(input.ReadInt32())).PopUInt16();
                        bool unload = command == (ushort)SystemInternalMessage.SC_UNLOAD_REQUEST;
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        // The reply id is the request id plus one, kept to 16 bits: 65535 is
                        // answered 0.
                        writer.Write((ushort)(command + 1));
                        // 0 and -1 are int literals, so the status takes 4 bytes.
                        writer.Write(unload ? 0 : -1);
                        BinaryWriter output = new BinaryWriter(stream);
                        // Every reply frame is therefore length 6 (2 bytes of id, 4 of status) and
                        // its 6 bytes.
                        output.Write((int)reply.Length);
                        output.Write(reply.ToArray());
                        if (unload)
                        {
                            Logger.Instance.Info("Stop requested over IPC");
                            // The reply is already written, so the requester gets its answer;
                            // returning ends the thread, and later connections are refused.
                            m_listener.Stop();
                            m_stopEvent.Set();
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed request is only logged; the client is still disposed and the
                        // loop waits for the next one.
                        Logger.Instance.Warn("Unable to handle an IPC request", e);
                    }
                }
            }
        }
    }

    /// <summary>Names of the log processor's performance counters.</summary>
    public static class PerfCounter
    {
        public const string CategoryLogPerformance = "CALLEDOR Log Processor";
        public const string NameOfLogProcessRate = "Logs processed/sec";
        public const string NameOfAvgLogProcessTime = "Average log process time";
        public const string NameOfAvgLogProcessTimeBase = "Average log process time base";
        public const string NameOfLogDequeueRate = "Logs dequeued/sec";
        public const string NameOfConnectionsInUse = "Database connections in use";
    }

    /// <summary>A performance counter of the log processor's category, or nothing where the category does not exist.</summary>
    class Counter
    {
        readonly PerformanceCounter m_counter;

        public Counter(string name, string instance)
        {
            // Where the category or counter is not installed this throws; m_counter stays null and
            // every increment does nothing.
            try { m_counter = new PerformanceCounter(PerfCounter.CategoryLogPerformance, name, instance, false); }
            catch (Exception e) { Logger.Instance.Warn("Unable to create the performance counter " + name + " for " + instance, e); }
        }

        public void IncrementBy(long value)
        {
            // Errors are swallowed so counting never stops log processing.
            try { if (m_counter != null) m_counter.IncrementBy(value); }
            catch (Exception) { }
        }
    }

    /// <summary>Counts the database connections taken from the pool and not yet given back.</summary>
    public class ConnectionPoolCounter
    {
        /// <summary>
        /// Every connection event updates the one instance "LogProcessor".
        /// </summary>
        readonly Counter m_inUse = new Counter(PerfCounter.NameOfConnectionsInUse, "LogProcessor");

        public void OnConnectionAcquired(object sender, EventArgs e)
        {
            m_inUse.IncrementBy(1);
        }

        public void OnConnectionReleased(object sender, EventArgs e)
        {
            m_inUse.IncrementBy(-1);
        }
    }

    /// <summary>Counts the logs taken from one queue.</summary>
    public class LogDequeueCounter
    {
        readonly Counter m_rate;

        public LogDequeueCounter(string queueName)
        {
            // One instance per queue, named by the queue's name.
            m_rate = new Counter(PerfCounter.NameOfLogDequeueRate, queueName);
        }

        public void OnLogDequeued(object sender, ReceiveCompletedEventArgs e)
        {
            m_rate.IncrementBy(1);
        }

        public void OnBatchLogDequeued(object sender, int count)
        {
            m_rate.IncrementBy(count);
        }
    }
}
