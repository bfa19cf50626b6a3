/*
 * Runs the log processor executable under Mono against a RabbitMQ broker, then checks what it did
 * through the database and its log file. MessageBroker starts one broker per test class on a free
 * port through a shell script and stops it on dispose. LogProcessorRun copies the processor's
 * build and a set of server files into a new temp folder, rewrites the connection string and
 * broker address in its config, and starts it with the copied server folder as its working
 * directory. Tests send queue messages as the log receivers do, start the servers its scheduled
 * jobs talk to, and poll tables or the log until rows or lines appear. Tests that change the
 * registry or the install folder's SystemConfiguration.xml put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text.RegularExpressions;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.IPC;
using BifServerStandIn;
using CommandProcessorStandIn;
using DeepSecurityManagerStandIn;
using Microsoft.Win32;
using Xunit;
using McpMessage = AlmeZo.CALLEDOR.MCP.Message;

namespace CALLEDOR.Tests
{
    /// <summary>rabbitmq-server on a free port of 127.0.0.1 (server/rabbitmq.sh), the broker of LogProcessor's queues.</summary>
    public sealed class MessageBroker : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Port is chosen before the start
        /// script receives it.
        /// </summary>
        public readonly int Port = Database.FreePort();
        /// <summary>
        /// A folder unique to this broker, passed to both start and stop.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "calledor-tests", "rabbitmq-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Start gets the port and the folder.
        /// </summary>
        public MessageBroker() { Script("start " + Port + " " + folder); }

        /// <summary>
        /// Stop gets only the folder, the same one that start was given.
        /// </summary>
        public void Dispose() { Script("stop " + folder); }

        void Script(string arguments)
        {
            // The script path and arguments are joined into one bash command line and run on the
            // host.
            ToolRunner.RunHostProgram("bash", Path.Combine(Database.RepoRoot, "server", "rabbitmq.sh") + " " + arguments);
        }
    }

    /// <summary>
    /// LogProcessor.exe as the server starts it: in a copy of server/ (its current folder), from a copy of its build whose
    /// configuration points at a database and a broker of the test.
    /// </summary>
    public sealed class LogProcessorRun : IDisposable
    {
        /// <summary>
        /// Server is the copied server folder and the process's working directory. Log is the log
        /// file the process writes under bin.
        /// </summary>
        public readonly string Server, Log;
        public readonly Process Process;

        public LogProcessorRun(string connectionString, int brokerPort, Action<string> prepare = null)
        {
            // Each run gets its own root, with the build in bin and the server files beside it.
            string root = Path.Combine(Path.GetTempPath(), "calledor-tests", "logprocessor-" + Guid.NewGuid().ToString("N")), bin = Path.Combine(root, "bin");
            Server = Path.Combine(root, "server");
            string build = Path.Combine(Database.RepoRoot, "014_LogProcessor", "bin", "Debug", "net48"), server = Path.Combine(Database.RepoRoot, "server");
            Directory.CreateDirectory(bin);
            // Copies only the top-level files of the Debug net48 build output; subfolders are not
            // copied.
            foreach (string file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            // Each entry keeps its relative path. Nested entries, such as the DLP files under
            // WebUI, get their folders created first.
            foreach (string file in new[] { "LogMeta.5.5.xml", "ScheduleJobSetting.xml", "SystemConfiguration.xml", "idmapping.xml", "stringtable.xml", "MenuList.xml",
                "ComplianceTemplateSeverityLocalizationMapping.xml", "ADUserSyncFilter.config", "WebUI/download/dlp/Private/DlpClc.xml", "WebUI/download/dlp/ComplianceTemplate/en_US/Compliance Template.xml" })
            {
                // CreateDirectory makes any missing levels of the entry's folder.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Server, file)));
                File.Copy(Path.Combine(server, file), Path.Combine(Server, file));
            }
            // The config comes from the repository's server folder, not from the build output.
            string config = File.ReadAllText(Path.Combine(server, "LogProcessor.exe.config"));
            // Every connectionString attribute gets the test's connection string, each one
            // replaced separately because [^"]* stops at the closing quote.
            config = Regex.Replace(config, "connectionString=\"[^\"]*\"", "connectionString=\"" + connectionString + "\"");
            config = config.Replace("value=\"127.0.0.1:5673\"", "value=\"127.0.0.1:" + brokerPort + "\"");
            File.WriteAllText(Path.Combine(bin, "LogProcessor.exe.config"), config);
            // The same edited config is written both next to the executable and in the working
            // directory.
            File.WriteAllText(Path.Combine(Server, "LogProcessor.exe.config"), config);
            // This is only the path; the file appears once the process starts logging.
            Log = Path.Combine(bin, "data", "logs", "LogProcessor.log");
            // The hook runs after all files are copied and before the process starts, so it can
            // edit or delete them, as EverySecond and the filter deletion do.
            if (prepare != null) prepare(Server);
            // EnvironmentVariables only takes effect with UseShellExecute false. The child
            // inherits this process's variables, including MONO_REGISTRY_PATH.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "LogProcessor.exe") + "\"") { WorkingDirectory = Server, UseShellExecute = false };
            // Selects RabbitMQ as the System.Messaging provider in the child process.
            start.EnvironmentVariables["MONO_MESSAGING_PROVIDER"] = "rabbitmq";
            Process = Process.Start(start);
        }

        public string LogText
        {
            get
            {
                // Returns empty text until the process has created the log.
                if (!File.Exists(Log)) return "";
                // FileShare.ReadWrite lets the file be read while the process still has it open
                // for writing. Each read returns the whole file.
                using (StreamReader reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        public bool WaitForLog(string text, int seconds)
        {
            // Rereads the whole log every 100 ms, seconds × 10 times at most. For example, 60
            // seconds gives up to 600 reads.
            for (int i = 0; i < seconds * 10 && !LogText.Contains(text); i++) Thread.Sleep(100);
            return LogText.Contains(text);
        }

        public void Dispose()
        {
            // A process that has already exited, for example after an unload, is left alone.
            if (!Process.HasExited) Process.Kill();
        }
    }

    /// <summary>
    /// xUnit builds one MessageBroker for all tests of this class and disposes it after the last
    /// one.
    /// </summary>
    public class LogProcessorTests : IClassFixture<MessageBroker>
    {
        readonly MessageBroker broker;

        public LogProcessorTests(MessageBroker broker)
        {
            this.broker = broker;
        }

        [Fact]
        public void StartSyncsItsTablesWatchesDlpClcAndStopsOnRequest()
        {
            using (Database db = new Database())
            {
                // The port is written into ID_LOG_PROCESSOR's row before the start, so Unload
                // below can reach the running process there.
                int ipc = Database.FreePort();
                Database.Rows(db.ConnectionString, "UPDATE tb_ProcessInfo SET PI_ListenPort = " + ipc + " WHERE PI_Name = 'ID_LOG_PROCESSOR'");
                using (LogProcessorRun run = new LogProcessorRun(db.ConnectionString, broker.Port))
                {
                    // Passing the log text as the message shows it when the wait fails.
                    Assert.True(run.WaitForLog("waiting for logs", 60), run.LogText);
                    Assert.Contains("Scheduled job AD user sync started", run.LogText);
                    // These values come from the copied XML files, which the processor loads into
                    // the tables at start.
                    Assert.Equal(new[] { "7" }, Database.Rows(db.ConnectionString, "SELECT Value FROM tb_SystemConfiguration WHERE Name = 'm_BIFConnectRepeatIntervalInDays'"));
                    Assert.Equal(new[] { "CALLEDOR-Server" }, Database.Rows(db.ConnectionString, "SELECT Text FROM tb_L10nCALLEDOR WHERE TableName = 'ProductType' AND Name = 'CALLEDOR' AND CodePage = 'de_DE'"));
                    Assert.Equal(new[] { "2100 2000 3", "4200 4000 8" }, Database.Rows(db.ConnectionString, "SELECT MenuID, ParentMenuID, MenuOrder FROM tb_MenuList WHERE MenuID IN ('2100', '4200') ORDER BY MenuID"));
                    Assert.Equal(new[] { "1 PCI-DSS 3", "2 HIPAA 3", "3 GLBA 2" }, Database.Rows(db.ConnectionString, "SELECT TemplateID, Name, Severity FROM tb_DataLossPreventionComplianceTemplate ORDER BY TemplateID"));
                    Assert.Equal(new[] { "Hoch" }, Database.Rows(db.ConnectionString, "SELECT Name FROM tb_DLPComplianceTemplateSeverityL10n WHERE Severity = 3 AND Language = 'de_DE'"));
                    Assert.Equal(new[] { "en_US PCI-DSS (Payment Card Industry)" }, Database.Rows(db.ConnectionString, "SELECT Language, Name FROM tb_DataLossPreventionComplianceTemplateL10n WHERE TemplateID = 1"));

                    string dlpClc = Path.Combine(run.Server, "WebUI", "download", "dlp", "Private", "DlpClc.xml");
                    // A fourth template is appended to the watched file while the process runs.
                    File.WriteAllText(dlpClc, File.ReadAllText(dlpClc).Replace("</DlpClc>", "<ComplianceTemplate ID=\"4\" Name=\"SOX\" Severity=\"1\" Description=\"\" /></DlpClc>"));
                    // Polls up to 100 times, 100 ms apart, for the new template's row.
                    for (int i = 0; i < 100 && Database.Rows(db.ConnectionString, "SELECT Name FROM tb_DataLossPreventionComplianceTemplate WHERE TemplateID = 4").Count == 0; i++) Thread.Sleep(100);
                    Assert.Equal(new[] { "SOX" }, Database.Rows(db.ConnectionString, "SELECT Name FROM tb_DataLossPreventionComplianceTemplate WHERE TemplateID = 4"));

                    // The reply holds a UInt16 message id followed by an Int32 result, popped in
                    // that order.
                    IPCBufferReader reply = new IPCBufferReader(ProcessManager.Unload(ipc));
                    Assert.Equal((ushort)SystemInternalMessage.SC_UNLOAD_REPLY, reply.PopUInt16());
                    Assert.Equal(0, reply.PopInt32());
                    // Waits up to 30 s for the process to exit on its own after the unload.
                    Assert.True(run.Process.WaitForExit(30000));
                    Assert.Equal(0, run.Process.ExitCode);
                    Assert.Contains("Log processor stopping", run.LogText);
                }
            }
        }

        /// <summary>Sends logs as the server's log receivers do: the MCP message in its log's byte order, labelled by the log.</summary>
        void Send(string queue, string label, byte[] body)
        {
            // Set in this process too, so the System.Messaging calls here reach the same broker as
            // the processor.
            Environment.SetEnvironmentVariable("MONO_MESSAGING_PROVIDER", "rabbitmq");
            // The path is host:port, then private$, then the queue name.
            using (MessageQueue q = new MessageQueue("127.0.0.1:" + broker.Port + "\\private$\\" + queue))
                q.Send(new System.Messaging.Message { BodyStream = new MemoryStream(body), Label = label });
        }

        /// <summary>
        /// A log without an action field still goes to the queue; the test expects it not to be
        /// written.
        /// </summary>
        static McpMessage VirusLog(string endpoint, string family, string variant, string action)
        {
            McpMessage log = new McpMessage();
            log.Add(1, endpoint);
            log.Add(2, family);
            log.Add(3, variant);
            if (action != null) log.Add(4, action);
            return log;
        }

        /// <summary>
        /// Each name becomes its own group 100, holding the name and its length, and the length
        /// becomes ActionResult. For example, ADW_BB gives 6. With no names, the message has no
        /// group 100 at all.
        /// </summary>
        static McpMessage SpywareLog(string endpoint, params string[] names)
        {
            McpMessage log = new McpMessage();
            log.Add(1, endpoint);
            foreach (string name in names)
            {
                McpMessage spyware = new McpMessage();
                spyware.Add(101, name);
                spyware.Add(102, name.Length);
                log.Add(100, spyware);
            }
            return log;
        }

        static bool WaitForRows(string connection, string query, int count)
        {
            // Polls up to 300 times, 100 ms apart (about 30 s), while fewer than count rows exist.
            for (int i = 0; i < 300 && Database.Rows(connection, query).Count < count; i++) Thread.Sleep(100);
            // Requires exactly count rows, so extra rows fail the check as well.
            return Database.Rows(connection, query).Count == count;
        }

        [Fact]
        public void OneByOneAndBatchLogsAreWrittenFromTheirQueues()
        {
            using (Database db = new Database())
            using (LogProcessorRun run = new LogProcessorRun(db.ConnectionString, broker.Port))
            {
                Assert.True(run.WaitForLog("waiting for logs", 60), run.LogText);
                // A new uppercase GUID as the endpoint picks out this test's rows in the queries
                // below.
                string endpoint = Guid.NewGuid().ToString().ToUpper();
                Send("calledor_logs", "2001,1,0", VirusLog(endpoint, "WORM", "NETSKY", "VLF_DeleteSuccess").ToNetworkStream());
                Send("calledor_logs", "2001,1,0", VirusLog(endpoint, "TROJ", "AGENT", null).ToNetworkStream()); // no action: not written
                Send("calledor_logs", "2001,1,0", new byte[] { 1, 2, 3 });                                       // no MCP message
                Send("calledor_logs", "2001,1,0", VirusLog(endpoint, "EICAR", "TEST", "VLF_CleanSuccess").ToNetworkStream());
                Send("calledor_batchlogs", "2002,1,0", SpywareLog(endpoint, "ADW_A", "ADW_BB").ToHostStream());
                Send("calledor_batchlogs", "2002,1,0", SpywareLog(endpoint).ToHostStream());                     // no spyware group: not written
                Send("calledor_batchlogs", "2002,1,0", SpywareLog(endpoint, "ADW_CCC").ToHostStream());

                // Of the four one-by-one messages, only the two with an action become rows.
                Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_VirusLog", 2), run.LogText);
                // Two batches with names give 2 + 1 = 3 rows, and the empty batch gives none.
                Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_SpywareLog", 3), run.LogText);
                Assert.Equal(new[] { "EICAR.TEST VLF_CleanSuccess", "WORM.NETSKY VLF_DeleteSuccess" },
                    Database.Rows(db.ConnectionString, "SELECT VirusName, Action FROM tb_VirusLog WHERE EntityGuid = '" + endpoint + "' AND LogTime > DATEADD(minute, -5, GETDATE()) ORDER BY VirusName"));
                Assert.Equal(new[] { "ADW_A 5", "ADW_BB 6", "ADW_CCC 7" },
                    Database.Rows(db.ConnectionString, "SELECT SpywareName, ActionResult FROM tb_SpywareLog WHERE EntityGuid = '" + endpoint + "' AND LogTime > DATEADD(minute, -5, GETDATE()) ORDER BY SpywareName"));
                // Exactly two "Unable to process a log of" lines are expected among the seven
                // messages sent.
                Assert.Equal(2, Regex.Matches(run.LogText, "Unable to process a log of").Count);
                Assert.Contains("Required group does not exist: 100", run.LogText);

                // A batch that the database cannot take stays in its queue and is written once it can be.
                Database.Rows(db.ConnectionString, "DROP TABLE tb_SpywareLog");
                // This batch arrives while its table is missing.
                Send("calledor_batchlogs", "2002,1,0", SpywareLog(endpoint, "ADW_DDDD").ToHostStream());
                Assert.True(run.WaitForLog("Unable to write the batch", 30), run.LogText);
                // Takes the single-line CREATE TABLE tb_SpywareLog statement from
                // db/240_Widgets.sql, up to the end of its line, and runs it.
                Database.Rows(db.ConnectionString, Regex.Match(File.ReadAllText(Path.Combine(Database.RepoRoot, "db", "240_Widgets.sql")), "CREATE TABLE tb_SpywareLog [^\r\n]*").Value);
                // The batch that failed earlier is written without being sent again.
                Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_SpywareLog WHERE SpywareName = 'ADW_DDDD'", 1), run.LogText);
            }
        }

        [Fact]
        public void TheThrottleLimitsTheBatchLogsReadAtOnce()
        {
            // Reading Install.Folder sets MONO_REGISTRY_PATH, so the key below and the child
            // process share one registry.
            Assert.NotNull(Install.Folder); // Mono's registry of the tests, which LogProcessor.exe inherits
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlmeZo\TVCS\Package\CALLEDOR\LogProcessor"))
                key.SetValue("OfflineBatchThrottleLimit", 10);
            try
            {
                using (Database db = new Database())
                {
                    // All 35 batches are queued before the processor starts, so they are waiting
                    // when it begins reading.
                    for (int i = 0; i < 35; i++)
                        Send("calledor_batchlogs", "2002,1,0", SpywareLog("00000000-0000-0000-0000-000000000001", "ADW_" + i).ToHostStream());
                    using (LogProcessorRun run = new LogProcessorRun(db.ConnectionString, broker.Port))
                    {
                        Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_SpywareLog", 35), run.LogText);
                        // 35 rows with a limit of 10 are written as 10, 10, 10 and then 5, one log
                        // line each.
                        Assert.Equal(new[] { 10, 10, 10, 5 }, Regex.Matches(run.LogText, "(\\d+) rows written to tb_SpywareLog").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
                    }
                }
            }
            finally
            {
                // Removes the value even when the test fails, so later runs use the default limit.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlmeZo\TVCS\Package\CALLEDOR\LogProcessor"))
                    key.DeleteValue("OfflineBatchThrottleLimit");
            }
        }

        /// <summary>The directory servers of the jobs, due now (passwords through EncryptDecrypt, as the settings page keeps them).</summary>
        static void AddServers(string connection, params object[][] servers)
        {
            // Each array is URL, user and type. The type is inserted unquoted, as a number, and
            // every server gets the same encrypted password.
            foreach (object[] server in servers)
                Database.Rows(connection, "INSERT INTO tb_ADServiceSetting (ServerURL, Username, Password, ServerType) VALUES ('" + server[0] + "', '" + server[1] + "', '"
                    + new EncryptDecrypt().NewEncryptStr("calledor") + "', " + server[2] + ")");
        }

        /// <summary>The jobs of ScheduleJobSetting.xml every second.</summary>
        static void EverySecond(string server)
        {
            // Edits the copy's job file before the process starts.
            string jobs = Path.Combine(server, "ScheduleJobSetting.xml");
            // Changes every interval="60" to interval="1"; jobs with any other interval are left
            // as they are.
            File.WriteAllText(jobs, File.ReadAllText(jobs).Replace("interval=\"60\"", "interval=\"1\""));
        }

        [Fact]
        public void ScheduledJobsSyncUsersCollectTheServersAndPostTheBifInformation()
        {
            // The original text is kept so the finally block can restore the install folder's
            // file.
            string config = Path.Combine(Install.Folder, "SystemConfiguration.xml"), original = File.ReadAllText(config);
            int bif = Database.FreePort(), osce = Database.FreePort(), dsm = Database.FreePort();
            // The folder where the BIF server writes what it receives; the first post is 1.xml.
            string received = Path.Combine(Path.GetTempPath(), "calledor-tests", "bif-" + Guid.NewGuid().ToString("N"));
            // Turns BIF connect on, sets its start time 15 seconds ahead, and points its URL at
            // the local port. For example, at 14:03:50 the start time becomes 14:04:05.
            File.WriteAllText(config, original.Replace("\"m_BIFConnectEnable\" Value=\"0\"", "\"m_BIFConnectEnable\" Value=\"1\"")
                .Replace("\"m_BIFConnectStartTime\" Value=\"02:00:00\"", "\"m_BIFConnectStartTime\" Value=\"" + DateTime.Now.AddSeconds(15).ToString("HH:mm:ss") + "\"")
                .Replace("http://127.0.0.1:8099/bif", "http://127.0.0.1:" + bif + "/bif"));
            // The OfficeScan stand-in runs as a process: its System.Web would turn this process's configuration into the web one.
            Process osceServer = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Database.RepoRoot, "stubs", "OfficeScanServer", "bin", "Debug", "net48", "OfficeScanServerStandIn.exe")
                + "\" " + osce + " \"" + Path.Combine(Database.RepoRoot, "stubs", "OfficeScanServer", "osce.txt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The osce process is started before the try, so the finally block always has a
            // process to kill.
            try
            {
                using (new DirectoryServer())
                using (new DeepSecurityManager(dsm, Path.Combine(Database.RepoRoot, "stubs", "DeepSecurityManager", "dsm.txt")))
                using (new BifServer(bif, received))
                using (Database db = new Database())
                {
                    // Blocks until the process prints its first line, so it is listening before
                    // the jobs run.
                    osceServer.StandardOutput.ReadLine(); // listening
                    // Four servers; the directory server is added twice with different types.
                    AddServers(db.ConnectionString, new object[] { DirectoryServer.Domain, DirectoryServer.Admin, 1 }, new object[] { "127.0.0.1:" + osce, "root", 2 },
                        new object[] { "127.0.0.1:" + dsm, "admin", 3 }, new object[] { DirectoryServer.Domain, DirectoryServer.Admin, 4 });
                    // This row is expected to come back in the BIF post.
                    Database.Rows(db.ConnectionString, "INSERT INTO tb_BIFInfo (Category, Name, Value, UseCount, LastUsed) VALUES ('Widget', 'AntiVirusSummary', '7', 3, GETDATE())");
                    using (LogProcessorRun run = new LogProcessorRun(db.ConnectionString, broker.Port, EverySecond))
                    {
                        // All four servers must show an update with no failure before the results
                        // are read.
                        Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_ADServiceSetting WHERE LastUpdateTime IS NOT NULL AND FailType = 0", 4), run.LogText);
                        Assert.Equal(new[] { "alice 2 CN=Bob Chen,CN=Users,DC=corp,DC=local CORP", "bob 1  CORP" }, Database.Rows(db.ConnectionString, "SELECT SAMAccountName, Type, ManagerDN, Domain FROM tb_AD_AllUserTmp ORDER BY SAMAccountName"));
                        Assert.Equal(new[] { "00000012-AAAA-4BBB-8CCC-000000000012 1 bob@corp.local", "00000012-AAAA-4BBB-8CCC-000000000012 2 b.chen@corp.local", "00000013-AAAA-4BBB-8CCC-000000000013 1 alice@corp.local" },
                            Database.Rows(db.ConnectionString, "SELECT GUID, Type, Mail FROM tb_AD_ProxyMail_B ORDER BY GUID, Type"));
                        Assert.Equal(new[] { "7" }, Database.Rows(db.ConnectionString, "SELECT COUNT(*) FROM tb_ADOuComputerRelation"));
                        Assert.Equal(new[] { "00000006-aaaa-4bbb-8ccc-000000000006 2", "00000009-aaaa-4bbb-8ccc-000000000009 2" }, Database.Rows(db.ConnectionString, "SELECT GUID, SETTINGID FROM tb_ADComputerOfOSCE ORDER BY GUID"));
                        Assert.Equal(new[] { "db01 1 3", "vdi07 2 3", "web01 2 3" }, Database.Rows(db.ConnectionString, "SELECT NAME, GROUPID, SETTINGID FROM tb_ADComputerOfDSM ORDER BY NAME"));
                        string post = Path.Combine(received, "1.xml");
                        // Waits up to about 30 s for the first post to appear.
                        for (int i = 0; i < 300 && !File.Exists(post); i++) Thread.Sleep(100);
                        // Gives the writer time to finish, so a file that exists but is still
                        // being written is read whole.
                        Thread.Sleep(200);
                        Assert.Contains("<Item Category=\"Widget\" Name=\"AntiVirusSummary\" Value=\"7\" UseCount=\"3\"", File.ReadAllText(post));
                    }
                }
            }
            finally
            {
                // Kills the osce process and restores the config even when an assertion fails.
                osceServer.Kill();
                File.WriteAllText(config, original);
            }
        }

        [Fact]
        public void TheAdUserSyncFailsWithoutItsFilterAndWithItsServerDown()
        {
            // The AD user sync reads its system configuration from the install folder that this
            // read seeds.
            Assert.NotNull(Install.Folder); // the system configuration that the AD user sync reads
            using (Database db = new Database())
            {
                AddServers(db.ConnectionString, new object[] { DirectoryServer.Domain, DirectoryServer.Admin, 4 });
                // The prepare hook below makes the jobs run every second and deletes the filter
                // file before the start.
                using (new DirectoryServer())
                using (LogProcessorRun run = new LogProcessorRun(db.ConnectionString, broker.Port, server => { EverySecond(server); File.Delete(Path.Combine(server, "ADUserSyncFilter.config")); }))
                {
                    // FailType 1 marks the failed sync.
                    Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_ADServiceSetting WHERE FailType = 1", 1), run.LogText);
                    Assert.Contains("Incorrect AD filter string", run.LogText);
                }
                // Clears the failure and points the URL at a free port where nothing listens,
                // keeping the DN after the slash.
                Database.Rows(db.ConnectionString, "UPDATE tb_ADServiceSetting SET FailType = 0, ServerURL = '127.0.0.1:" + Database.FreePort() + "/DC=corp,DC=local'");
                using (LogProcessorRun run = new LogProcessorRun(db.ConnectionString, broker.Port, EverySecond))
                {
                    Assert.True(WaitForRows(db.ConnectionString, "SELECT * FROM tb_ADServiceSetting WHERE FailType = 1", 1), run.LogText);
                    Assert.Contains("ADSyncWorker failed", run.LogText);
                    // The failed sync leaves no users behind.
                    Assert.Equal(new[] { "0" }, Database.Rows(db.ConnectionString, "SELECT COUNT(*) FROM tb_AD_AllUserTmp"));
                }
            }
        }

        [Fact]
        public void WithTheDatabaseDownTheStartEndsWithAFatalError()
        {
            // Nothing listens on a free port, and Connect Timeout=1 makes each try give up after
            // one second.
            using (LogProcessorRun run = new LogProcessorRun("Data Source=127.0.0.1," + Database.FreePort() + ";Initial Catalog=CALLEDOR;User ID=sa;Password=calledor;Connect Timeout=1", broker.Port))
            {
                // Allows up to 150 s for the process to end on its own.
                Assert.True(run.Process.WaitForExit(150000)); // nine tries, five seconds apart
                Assert.Contains("FATAL LogProcessor - LogProcessor shutdown unexpectedly", run.LogText);
                Assert.Contains("Connect to database is failed", run.LogText);
            }
        }
    }
}
