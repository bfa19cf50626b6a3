/*
 * Runs the collection jobs against the servers named in appSettings and prints what reaches the
 * database. The AD tree is enumerated with the configured login and written through a pooled
 * connection into tb_ADOuComputerRelation. A second AD connection collects NetBIOS names and
 * person users. OfficeScan is logged into with a wrong password and then the right one; the
 * domains and each domain's clients are fetched and written. The DSM hosts are read and printed,
 * then ADUserQueryModule looks users up directly and through the command processor, with the
 * status query reusing the users found by the wildcard search. Settings is separate and rewrites
 * tb_ADServiceSetting; the two Print overloads format a user and the rows of a raw query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.DirectoryServices;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the AD/OfficeScan/DSM collection (005) and the console's AD user import (006) do: the OU and computer
    /// tree of the directory into tb_ADOuComputerRelation, the directory's users and NetBIOS names, the OfficeScan
    /// server's domains and clients into tb_ADComputerOfOSCE, the Deep Security Manager's hosts, and AD user lookups
    /// directly and through the command processor. The servers are the appSettings of App.config.
    /// </summary>
    static class ActiveDirectory
    {
        public static void Run()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            // One pool serves both database writes below; each write takes and disposes its own
            // connection.
            TmConnectionPool pool = new TmConnectionPool(connection);
            string ad = ConfigurationManager.AppSettings["AD.Server"], adLogin = ConfigurationManager.AppSettings["AD.LoginID"], adPassword = ConfigurationManager.AppSettings["AD.Password"];

            // The three-argument constructor is used here; EnumerateOUAndMachineByADPath fills
            // OuComputerList, and the wrapper is disposed only after that list has been written.
            ADServerWrapper tree = new ADServerWrapper(ad, adLogin, adPassword);
            tree.EnumerateOUAndMachineByADPath();
            // The using block disposes the pooled connection right after the single update; 1 is
            // the type argument here and 2 for OfficeScan below.
            using (IAutoConn conn = pool.GetConnection())
                ADServerDataWrapper.UpdateDatabase(conn, 1, tree.OuComputerList);
            tree.Dispose();
            Console.WriteLine("tb_ADOuComputerRelation (TYPE 1 OU or Computers container, 2 computer):");
            // The self-join on PARENTGUID is a LEFT JOIN, so entries with no parent row still
            // print, with ISNULL turning the absent parent name into '-'.
            Print(connection, "SELECT r.NAME, r.TYPE, ISNULL(p.NAME, '-') FROM tb_ADOuComputerRelation r LEFT JOIN tb_ADOuComputerRelation p ON p.GUID = r.PARENTGUID ORDER BY r.TYPE, r.NAME", "  {0} ({1}) under {2}");

            // This connection is opened with SIMPLE_PASSWORD binding, unlike the tree enumeration
            // above.
            ADServerWrapper users = new ADServerWrapper(ad, adLogin, adPassword, ADServiceConnectType.SIMPLE_PASSWORD);
            // The collection runs before DomainNetBIOSNameMap is read, and its return value is
            // printed as it comes.
            Console.WriteLine("NetBIOS names collected: {0}", users.CollectDomainName2NetBiosName());
            foreach (KeyValuePair<string, string> domain in users.DomainNetBIOSNameMap)
                Console.WriteLine("  {0} -> {1}", domain.Key, domain.Value);
            // Three attributes are requested with 100 as the last argument; mail and manager are
            // read only when the result contains them and print '-' otherwise.
            foreach (SearchResult user in users.QueryADUserObj("(&(objectClass=user)(objectCategory=person)(samAccountType=805306368))", new List<string> { "sAMAccountName", "mail", "manager" }, 100))
                Console.WriteLine("  user {0} <{1}> manager {2}", user.Properties["sAMAccountName"][0], user.Properties.Contains("mail") ? user.Properties["mail"][0] : "-",
                    user.Properties.Contains("manager") ? user.Properties["manager"][0] : "-");
            users.Dispose();

            string osceHost = ConfigurationManager.AppSettings["OSCE.Host"];
            // int.Parse throws on a port setting that is not a number, before any OfficeScan call
            // is made.
            int oscePort = int.Parse(ConfigurationManager.AppSettings["OSCE.Port"]);
            // A separate wrapper with a wrong password shows what Login returns and what LoggedIn
            // reports when login fails.
            OSCEServerWrapper wrong = new OSCEServerWrapper("root", "wrong", false, osceHost, oscePort);
            Console.WriteLine("OfficeScan login with a wrong password: version {0}, logged in {1}", wrong.Login(true), wrong.LoggedIn);
            OSCEServerWrapper osce = new OSCEServerWrapper("root", ConfigurationManager.AppSettings["OSCE.Password"], false, osceHost, oscePort);
            Console.WriteLine("OfficeScan login: version {0}, logged in {1}", osce.Login(true), osce.LoggedIn);
            // GetDomain fills DomainEntities; GetClients then runs once per domain, all before the
            // single database write.
            osce.GetDomain();
            foreach (string domain in osce.DomainEntities)
                osce.GetClients(domain);
            using (IAutoConn conn = pool.GetConnection())
                OSCEServerDataWrapper.UpdateDatabase(conn, 2, osce);
            Console.WriteLine("domains {0}, clients {1}; tb_ADComputerOfOSCE:", osce.DomainEntities.Count, osce.ClientRecords.Count);
            // The composite format {3:yyyy-MM-dd HH:mm} prints PATTERNLUT as a date and time; the
            // other columns print with their default formatting.
            Print(connection, "SELECT GUID, ENGINE, PATTERN, PATTERNLUT, PROGRAMVERSION, VDI, SETTINGID FROM tb_ADComputerOfOSCE ORDER BY GUID", "  {0} engine {1} pattern {2} ({3:yyyy-MM-dd HH:mm}) program {4} VDI {5} setting {6}");

            DSMServerWrapper dsm = new DSMServerWrapper("admin", ConfigurationManager.AppSettings["DSM.Password"], ConfigurationManager.AppSettings["DSM.Host"],
                int.Parse(ConfigurationManager.AppSettings["DSM.Port"]), false);
            // RetriveAll is called with true before HostData is read.
            dsm.RetriveAll(true);
            foreach (KeyValuePair<string, object> host in dsm.HostData)
            {
                // Each host value is cast to a string dictionary; a value of any other type throws
                // InvalidCastException here.
                Dictionary<string, string> item = (Dictionary<string, string>)host.Value;
                Console.WriteLine("DSM host {0}: {1}", host.Key, string.Join(", ", new List<string>(item.Keys).ConvertAll(k => k + "=" + item[k])));
            }
            dsm.Dispose();

            ADUserQueryModule module = new ADUserQueryModule();
            // The result structure is passed by ref so GetUserInfo fills its fields; an empty
            // string is the first argument and the call's return value is printed first.
            ADUserQueryModule.UserADInfo direct = new ADUserQueryModule.UserADInfo();
            Console.WriteLine("direct lookup of alice: {0}, {1} <{2}> tel {3} pager {4} SIP {5} GUID {6} active {7}", module.GetUserInfo("", "alice", ref direct),
                direct.strObjectBaseDN, direct.strMail, direct.strTelNo, direct.strPager, direct.strMSN, direct.strObjectGUID, direct.bIsActive);
            ADUserInfo found = new ADUserInfo();
            // The direct search, unlike SearchUserInfo below, is passed "CORP" as domain and fills
            // found by ref.
            Console.WriteLine("direct search of carol: code {0}", module.SearchUserInfoWithoutIPC("carol", "CORP", ref found).CALLEDORReturnCode);
            Print(found);
            ArrayList list = new ArrayList();
            // The wildcard pattern "*o*" fills list by ref; the same list feeds the status query
            // below.
            Console.WriteLine("command processor, users matching '*o*': code {0}", module.QueryUsersInfo(ref list, "*o*", "").CALLEDORReturnCode);
            foreach (ADUserInfo user in list) Print(user);
            found = new ADUserInfo();
            Console.WriteLine("command processor, alice in CORP: code {0}", module.SearchUserInfo("alice", "CORP", ref found).CALLEDORReturnCode);
            Print(found);
            // Three parallel lists are built from list, accounts as Domain\AccountID, and
            // guids.Count is passed as the count, so all lengths agree.
            ArrayList statuses = new ArrayList(), accounts = new ArrayList(), guids = new ArrayList(), dns = new ArrayList();
            foreach (ADUserInfo user in list) { accounts.Add(user.Domain + "\\" + user.AccountID); guids.Add(user.ObjectGuid); dns.Add(user.BaseDN); }
            Console.WriteLine("command processor, status of {0} users: code {1}", guids.Count, module.QueryUserStatus(ref statuses, guids.Count, ref accounts, ref guids, ref dns).CALLEDORReturnCode);
            foreach (ADUserInfo user in statuses) Print(user);
            found = new ADUserInfo();
            // A name expected not to exist; the account ID left in found is printed next to the
            // return code.
            Console.WriteLine("command processor, nobody in CORP: code {0}, account '{1}'", module.SearchUserInfo("nobody", "CORP", ref found).CALLEDORReturnCode, found.AccountID);
        }

        /// <summary>
        /// What the console's directory settings page stores for LogProcessor's jobs (tb_ADServiceSetting, passwords
        /// through EncryptDecrypt): the AD server's tree (1), the OfficeScan server (2), the DSM (3), the AD user sync (4).
        /// </summary>
        public static void Settings()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            string ad = ConfigurationManager.AppSettings["AD.Server"];
            EncryptDecrypt cipher = new EncryptDecrypt();
            // Every row is deleted first, so repeated runs leave exactly the four rows inserted
            // below.
            Sql.Exec(connection, "DELETE FROM tb_ADServiceSetting");
            // Each entry is URL, user name, plain password and server type; OfficeScan and DSM are
            // stored as host:port, and the AD server appears twice with types 1 and 4.
            foreach (object[] server in new[] {
                new object[] { ad, ConfigurationManager.AppSettings["AD.LoginID"], ConfigurationManager.AppSettings["AD.Password"], 1 },
                new object[] { ConfigurationManager.AppSettings["OSCE.Host"] + ":" + ConfigurationManager.AppSettings["OSCE.Port"], "root", ConfigurationManager.AppSettings["OSCE.Password"], 2 },
                new object[] { ConfigurationManager.AppSettings["DSM.Host"] + ":" + ConfigurationManager.AppSettings["DSM.Port"], "admin", ConfigurationManager.AppSettings["DSM.Password"], 3 },
                new object[] { ad, ConfigurationManager.AppSettings["AD.LoginID"], ConfigurationManager.AppSettings["AD.Password"], 4 } })
                Sql.Exec(connection, "INSERT INTO tb_ADServiceSetting (ServerURL, Username, Password, ServerType) VALUES (@p0, @p1, @p2, @p3)", server[0], server[1], cipher.NewEncryptStr((string)server[2]), server[3]);
            Console.WriteLine("tb_ADServiceSetting holds the AD, OfficeScan, DSM and AD user sync servers, due now");
        }

        static void Print(ADUserInfo user)
        {
            Console.WriteLine("  {0}\\{1} {2} GUID {3} active {4}", user.Domain, user.AccountID, user.BaseDN, user.ObjectGuid, user.IsActivate);
        }

        static void Print(string connection, string query, string format)
        {
            // Each call opens its own connection and reads every row of the query.
            using (SqlConnection conn = new SqlConnection(connection))
            {
                conn.Open();
                using (SqlDataReader reader = new SqlCommand(query, conn).ExecuteReader())
                    while (reader.Read())
                    {
                        // A row's values fill the format's placeholders by position, so the format
                        // may not use an index above FieldCount - 1 without a FormatException.
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        Console.WriteLine(format, values);
                    }
            }
        }
    }
}
