/*
 * Runs the AD, OSCE and DSM server wrappers and the AD user query module against servers started
 * by the tests themselves. A directory server is started by a bash script and shared by the whole
 * class as an xUnit class fixture; the OSCE and DSM servers run on free ports from the stub files
 * osce.txt and dsm.txt. What the wrappers collect is written through TmConnectionPool connections
 * into a fresh Database and read back as rows. The OSCE and DSM jobs run in separate application
 * domains through Isolated, which passes data only through domain data slots. The user lookup test
 * points the shared process table's command-processor row at a local CommandProcessor and restores
 * it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using CommandProcessorStandIn;
using DeepSecurityManagerStandIn;
using OfficeScanServerStandIn;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>slapd with the test directory on the port that App.config gives Mono's System.DirectoryServices.</summary>
    public sealed class DirectoryServer : IDisposable
    {
        /// <summary>
        /// Domain is the host and port followed by the base DN, the form ADServerWrapper takes. Its
        /// port must match the port the script starts the server on.
        /// </summary>
        public const string Domain = "127.0.0.1:13890/DC=corp,DC=local", Admin = "CN=admin,DC=corp,DC=local", Password = "calledor";
        /// <summary>
        /// A temporary folder of its own per fixture instance. Start and stop both get it, so the
        /// script stops the server it started.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "calledor-tests", "ad-" + Guid.NewGuid().ToString("N"));

        public DirectoryServer() { Script("start 13890 " + folder); }

        public void Dispose() { Script("stop " + folder); }

        static void Script(string arguments)
        {
            ToolRunner.RunHostProgram("bash", Path.Combine(Database.RepoRoot, "stubs", "ActiveDirectory", "slapd.sh") + " " + arguments);
        }
    }

    /// <summary>005's collectors and 006's AD user lookup against slapd and the OfficeScan, DSM and command-processor stand-ins.</summary>
    [Collection("CommandProcessor")]
    public class ActiveDirectoryTests : IClassFixture<DirectoryServer>
    {
        [Fact]
        public void OuAndComputerTreeIsWrittenToItsTable()
        {
            using (Database db = new Database())
            {
                ADServerWrapper tree = new ADServerWrapper(DirectoryServer.Domain, DirectoryServer.Admin, DirectoryServer.Password);
                tree.EnumerateOUAndMachineByADPath();
                // Rows read back as name, type and parent name. In the expected list containers
                // carry type 1 and computers type 2, and ISNULL turns a missing parent row into
                // '-'.
                using (IAutoConn conn = new TmConnectionPool(db.ConnectionString).GetConnection())
                    ADServerDataWrapper.UpdateDatabase(conn, 1, tree.OuComputerList);
                // Only OUs, the Computers container and computers; the domain's own parent is no row.
                Assert.Equal(new[] { "Computers 1 corp", "corp 1 -", "East 1 Sales", "PC01 2 Computers", "PC02 2 East", "PC03 2 Sales", "Sales 1 corp" },
                    Database.Rows(db.ConnectionString, "SELECT r.NAME, r.TYPE, ISNULL(p.NAME, '-') FROM tb_ADOuComputerRelation r LEFT JOIN tb_ADOuComputerRelation p ON p.GUID = r.PARENTGUID ORDER BY r.NAME"));
                // The GUID column holds the computer's GUID as a dashed string.
                Assert.Contains("00000009-aaaa-4bbb-8ccc-000000000009 PC02", Database.Rows(db.ConnectionString, "SELECT GUID, NAME FROM tb_ADOuComputerRelation"));
            }
        }

        [Fact]
        public void UsersAndNetBiosNamesComeFromTheServerAndAccountGiven()
        {
            // As 014's AD user sync binds (SIMPLE_PASSWORD) and filters (enabled people only).
            ADServerWrapper ad = new ADServerWrapper(DirectoryServer.Domain, DirectoryServer.Admin, DirectoryServer.Password, ADServiceConnectType.SIMPLE_PASSWORD);
            // Returns true here and fills DomainNetBIOSNameMap, which maps the DNS name corp.local
            // to CORP.
            Assert.True(ad.CollectDomainName2NetBiosName());
            Assert.Equal("CORP", ad.DomainNetBIOSNameMap["corp.local"]);
            SearchResultCollection users = ad.QueryADUserObj("(&(objectClass=user)(objectCategory=person)(samAccountType=805306368)(!(UserAccountControl:1.2.840.113556.1.4.803:=2)))",
                new List<string> { "sAMAccountName" }, 1);
            // Only alice and bob pass the filter. carol, whom the lookup test later finds with
            // IsActivate 0, is left out.
            Assert.Equal(new[] { "alice", "bob" }, users.Cast<SearchResult>().Select(u => (string)u.Properties["sAMAccountName"][0]).OrderBy(n => n));

            // The constructor binds at once, so a wrong password fails there rather than on a
            // later query.
            Assert.ThrowsAny<Exception>(() => new ADServerWrapper(DirectoryServer.Domain, DirectoryServer.Admin, "wrong", ADServiceConnectType.SIMPLE_PASSWORD));
        }

        /// <summary>
        /// Runs the job in an application domain of its own and gives the result it set: System.Web (of OSCEServerWrapper,
        /// of the OfficeScan stand-in, of the SOAP client) turns Mono's configuration into the web one, where the other
        /// tests' connection string is not.
        /// </summary>
        static object[] Isolated(CrossAppDomainDelegate job, string connection)
        {
            // The new domain is named after the job method and copies the current setup, so it
            // reads the same configuration file.
            AppDomain domain = AppDomain.CreateDomain(job.Method.Name, null, AppDomain.CurrentDomain.SetupInformation);
            // Unload sits in finally, so the domain goes away even when the job throws.
            try
            {
                domain.SetData("connection", connection);
                // DoCallBack runs the static job inside the new domain. The job reads the
                // 'connection' slot and must set 'result'; an unset slot casts to null.
                domain.DoCallBack(job);
                return (object[])domain.GetData("result");
            }
            finally { AppDomain.Unload(domain); }
        }

        [Fact]
        public void OfficeScanLoginDomainsAndClientsAreWritten()
        {
            // Expected: the wrong login gives version -1 and LoggedIn false, the right one gives
            // 10.6 and true, and three clients are collected. Only two rows reach the table, both
            // with SETTINGID 7, the value the job passes to UpdateDatabase.
            using (Database db = new Database())
            {
                // A wrong password, then the right one under a culture with a decimal comma; one client is in a sub-domain.
                Assert.Equal(new object[] { -1f, false, 10.6f, true, 3 }, Isolated(OfficeScanCollection, db.ConnectionString));
                // The client with no AD GUID is left out.
                Assert.Equal(new[] { "00000006-aaaa-4bbb-8ccc-000000000006 12.345.00 0 7", "00000009-aaaa-4bbb-8ccc-000000000009 12.347.00 1 7" },
                    Database.Rows(db.ConnectionString, "SELECT GUID, PATTERN, VDI, SETTINGID FROM tb_ADComputerOfOSCE ORDER BY GUID"));
            }
        }

        static void OfficeScanCollection()
        {
            // A free port per run. The server answers from osce.txt and is disposed when the job
            // ends.
            int port = Database.FreePort();
            using (new OfficeScanServer(port, Path.Combine(Database.RepoRoot, "stubs", "OfficeScanServer", "osce.txt")))
            {
                OSCEServerWrapper wrong = new OSCEServerWrapper("root", "wrong", false, "127.0.0.1", port);
                float wrongVersion = wrong.Login(true);
                OSCEServerWrapper osce = new OSCEServerWrapper("root", "calledor", false, "127.0.0.1", port);
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // Under de-DE, 10.6 is written 10,6, so getting 10.6 shows that Login's version
                // parsing doesn't follow the thread culture. The finally restores the culture even
                // if Login throws.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                float version;
                try { version = osce.Login(true); }
                finally { Thread.CurrentThread.CurrentCulture = culture; }
                // GetDomain must run first because it fills DomainEntities. GetClients then adds
                // each domain's clients to ClientRecords, three in all.
                osce.GetDomain();
                foreach (string domain in osce.DomainEntities) osce.GetClients(domain);
                // The connection string comes through the 'connection' slot that Isolated set.
                using (IAutoConn conn = new TmConnectionPool((string)AppDomain.CurrentDomain.GetData("connection")).GetConnection())
                    OSCEServerDataWrapper.UpdateDatabase(conn, 7, osce);
                // The test compares this array element by element, so the order of the values
                // matters.
                AppDomain.CurrentDomain.SetData("result", new object[] { wrongVersion, wrong.LoggedIn, version, osce.LoggedIn, osce.ClientRecords.Count });
            }
        }

        [Fact]
        public void DeepSecurityManagerHostsAreRetrieved()
        {
            // No connection is needed, so null goes into the slot. Expected: three hosts; WEB01's
            // name, profile, group, group id, ESX server and protection type; then DB01's profile
            // 'N/A' and the refused login.
            Assert.Equal(new object[] { 3, "web01", "Windows Servers", "Web Farm", "2", "esx01.corp.local", "AGENT", "N/A", true }, Isolated(DeepSecurityManagerHosts, null));
        }

        static void DeepSecurityManagerHosts()
        {
            int port = Database.FreePort();
            using (new DeepSecurityManager(port, Path.Combine(Database.RepoRoot, "stubs", "DeepSecurityManager", "dsm.txt")))
            {
                DSMServerWrapper dsm = new DSMServerWrapper("admin", "calledor", "127.0.0.1", port, false);
                dsm.RetriveAll(true);
                // HostData is keyed by upper-case host names and holds one string dictionary per
                // host.
                Dictionary<string, string> web = (Dictionary<string, string>)dsm.HostData["WEB01"], db = (Dictionary<string, string>)dsm.HostData["DB01"];
                // Disposed before the result is built, yet HostData.Count is still read afterwards
                // and gives 3.
                dsm.Dispose();
                bool refused = false;
                // A wrong password makes Connect throw, and any exception type counts as refused.
                try { new DSMServerWrapper("admin", "wrong", "127.0.0.1", port, false).Connect(); }
                catch (Exception) { refused = true; }
                AppDomain.CurrentDomain.SetData("result", new object[] { dsm.HostData.Count }
                    .Concat(new[] { "NAME", "SECURITYPROFILE", "GROUPNAME", "GROUPID", "ESXSERVERNAME", "PROTECTIONTYPE" }.Select(k => web[k]))
                    .Concat(new object[] { db["SECURITYPROFILE"], refused }).ToArray());
            }
        }

        [Fact]
        public void AdUsersAreLookedUpDirectlyAndThroughTheCommandProcessor()
        {
            // The shared database must exist before its process table is edited.
            Assert.NotNull(Database.Shared);
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            int port = Database.FreePort();
            // Points the ID_CMD_PROCESSOR row at the free port, so the module's command-processor
            // calls reach the CommandProcessor started below. The finally writes 21001 back.
            SetCommandProcessorPort(connStr, port);
            try
            {
                // The CommandProcessor answers lookups from the same directory server through its
                // Ldap URL.
                using (new CommandProcessor(port) { Ldap = "ldap://" + DirectoryServer.Domain })
                {
                    ADUserQueryModule module = new ADUserQueryModule();
                    ADUserQueryModule.UserADInfo direct = new ADUserQueryModule.UserADInfo();
                    // With an empty first argument GetUserInfo queries the directory itself. It
                    // returns the base DN, mail, SIP address and an objectGUID of 32 hex digits
                    // without dashes.
                    Assert.True(module.GetUserInfo("", "alice", ref direct));
                    Assert.Equal(new[] { "CN=Alice Wang,CN=Users,DC=corp,DC=local", "alice@corp.local", "sip:alice@corp.local", "13000000aaaabb4b8ccc000000000013" },
                        new[] { direct.strObjectBaseDN, direct.strMail, direct.strMSN, direct.strObjectGUID });
                    Assert.True(direct.bIsActive);

                    ADUserInfo carol = new ADUserInfo();
                    // Return code 0 means the call worked, not that the user is active: carol
                    // comes back with IsActivate 0.
                    Assert.Equal(0, module.SearchUserInfoWithoutIPC("carol", "CORP", ref carol).CALLEDORReturnCode);
                    Assert.Equal(0, carol.IsActivate);

                    ADUserInfo alice = new ADUserInfo();
                    Assert.Equal(0, module.SearchUserInfo("alice", "corp.local", ref alice).CALLEDORReturnCode);
                    // SearchUserInfo accepts the DNS domain and returns the NetBIOS name CORP and
                    // the same GUID as the direct query.
                    Assert.Equal(new[] { "CORP", "alice", direct.strObjectGUID }, new[] { alice.Domain, alice.AccountID, alice.ObjectGuid });

                    ArrayList found = new ArrayList();
                    // The pattern *o* matches bob and carol but not alice.
                    module.QueryUsersInfo(ref found, "*o*", "");
                    Assert.Equal(new[] { "bob", "carol" }, found.Cast<ADUserInfo>().Select(u => u.AccountID));
                    ArrayList statuses = new ArrayList(), accounts = new ArrayList { "CORP\\carol" }, guids = new ArrayList { carol.ObjectGuid }, dns = new ArrayList { carol.BaseDN };
                    // Statuses come back for the accounts in the given lists; carol gives 'carol
                    // 0'.
                    module.QueryUserStatus(ref statuses, 1, ref accounts, ref guids, ref dns);
                    Assert.Equal("carol 0", string.Join(",", statuses.Cast<ADUserInfo>().Select(u => u.AccountID + " " + u.IsActivate)));

                    ADUserInfo nobody = new ADUserInfo();
                    // An unknown user still returns code 0; the miss shows only as an empty
                    // AccountID.
                    Assert.Equal(0, module.SearchUserInfo("nobody", "CORP", ref nobody).CALLEDORReturnCode);
                    Assert.Equal("", nobody.AccountID);
                }
            }
            finally { SetCommandProcessorPort(connStr, 21001); }
        }

        static void SetCommandProcessorPort(WebConnectionStrings connStr, int port)
        {
            // Single throws unless exactly one row has that name. Update stores the new port
            // before Reload reads the table again through connStr.
            ProcessInfoTable table = ProcessInfoTable.GetProcessInfoTable(connStr);
            table.ProcessesInfoTable.Select("PI_Name = 'ID_CMD_PROCESSOR'").Single()["PI_ListenPort"] = port;
            table.Update();
            table.Reload(connStr);
        }
    }
}
