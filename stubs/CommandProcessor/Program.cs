// Stand-in for the CALLEDOR command processor and CAS processor, the native services that the console's
// IPC clients (AlmeZo.CALLEDOR.Utilities.IPC) talk to over TCP; the wire format is IPCClient's (README "IPC").
// It listens on 127.0.0.1 on each port given and answers each request from the request itself:
// - licence requests as a licence server that knows no valid activation code: it always refuses.
//   GetACInfo (8503) replies 8504 with return 1 when the AC is not 31 letters and digits (dashes aside),
//   else 2 (not a licensed AC); DeployAC (8505) replies 8506 with PR_INVALID_FORMAT (1) for an ill-formed AC,
//   else LICENSE_MGMT_NOT_EXIST_IN_FAKE_CHECK_LIST (4);
// - report schedules: ReloadOldReportSchedule (8703) and ReloadNewReportSchedule (8705) are counted and printed,
//   and answered 0 (reloaded); the scheduler itself is not here;
// - cascading: IsCascadingChild (8801) answers whether the stand-in was started as a child of a cascading
//   parent (--cascading-child); DeletetReportAtServer (8707) answers 0 (the delete list goes up) for a child,
//   else -1 (no parent server);
// - QueryUserInfo (8701): the mail addresses of the asked users (comma-separated ids) that the users file given
//   at its start lists (--users <file>, lines "<id> <mail>"), as <UserInfo><User Id Mail/>..</UserInfo>;
// - AD user requests (86xx) as the command processor enumerates Active Directory: a search of the directory given
//   at its start (--ldap ldap://host:port/<domain DN>, read anonymously) for users (not computers) by account or
//   name (QueryADUsersInfo: the description with its '*' wildcards, under the base DN or the domain, at most the
//   number asked), by account in a domain (SearchADUserInfo: NetBIOS or DNS name), by object GUID (QueryADUsersStatus);
//   each user as <user><id/><domain/> (NetBIOS)<bdn/> (DN)<objectguid/> (hex of the 16 bytes)<status/> (1 enabled)
//   under <xml><response><resultcode><return/><ldap/>: return 0, or -1 when the directory does not answer or
//   without --ldap (not supported).
//   mono CommandProcessorStandIn.exe [--cascading-child] [--users <file>] [--ldap <url>] <port> [<port> ...]
// As the server's process manager, it also asks a CALLEDOR process to stop (SC_UNLOAD_REQUEST) and prints the reply:
//   mono CommandProcessorStandIn.exe --unload <port>
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.IPC;

namespace CommandProcessorStandIn
{
    public class CommandProcessor : IDisposable
    {
        readonly TcpStandIn host;
        readonly bool cascadingChild;
        readonly string usersFile;
        public string Ldap;
        public int OldScheduleReloads, NewScheduleReloads;

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--unload")
            {
                IPCBufferReader reply = new IPCBufferReader(ProcessManager.Unload(int.Parse(args[1])));
                Console.WriteLine("unload reply {0}, return {1}", reply.PopUInt16(), reply.PopInt32());
                return 0;
            }
            bool child = args.Contains("--cascading-child");
            int users = Array.IndexOf(args, "--users"), ldap = Array.IndexOf(args, "--ldap");
            string[] ports = args.Where((a, i) => a != "--cascading-child" && i != users && i != ldap && (users < 0 || i != users + 1) && (ldap < 0 || i != ldap + 1)).ToArray();
            if (ports.Length < 1)
            {
                Console.WriteLine("usage: CommandProcessorStandIn.exe [--cascading-child] [--users <file>] [--ldap <url>] <port> [<port> ...]");
                return 1;
            }
            foreach (string port in ports)
            {
                new CommandProcessor(int.Parse(port), child, users < 0 ? null : args[users + 1]) { Ldap = ldap < 0 ? null : args[ldap + 1] };
                Console.WriteLine("CALLEDOR command processor stand-in listening on 127.0.0.1:" + port);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public CommandProcessor(int port) : this(port, false, null) { }

        public CommandProcessor(int port, bool cascadingChild, string usersFile)
        {
            this.cascadingChild = cascadingChild;
            this.usersFile = usersFile;
            host = new TcpStandIn(port, Serve);
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                BinaryReader input = new BinaryReader(stream);
                IPCBufferReader request = new IPCBufferReader(input.ReadBytes(input.ReadInt32()));
                byte[] reply = Answer(request);
                BinaryWriter output = new BinaryWriter(stream);
                output.Write(reply.Length);
                output.Write(reply);
            }
        }

        byte[] Answer(IPCBufferReader request)
        {
            ushort command = request.PopUInt16();
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            switch (command)
            {
                case CALLEDORLicenseManagementIPC.GET_AC_INFO:
                    w.Write((ushort)(command + 1));
                    w.Write(WellFormed(request.PopUnicodeStr()) ? 2 : 1);
                    break;
                case CALLEDORLicenseManagementIPC.DEPLOY_AC:
                    w.Write((ushort)(command + 1));
                    w.Write(WellFormed(request.PopUnicodeStr()) ? 4 : 1);
                    break;
                case CALLEDORQueryADUserInfoIPC.QUERY_AD_USERS_INFO:
                case CALLEDORQueryADUserInfoIPC.SEARCH_AD_USER_INFO:
                case CALLEDORQueryADUserInfoIPC.QUERY_AD_USERS_STATUS:
                    byte[] xml = Encoding.Unicode.GetBytes(ADUsers(command, request));
                    w.Write((ushort)(command + 1));
                    w.Write(xml.Length);
                    w.Write(xml);
                    break;
                case CALLEDORReportServerIPC.RELOAD_OLD_REPORT_SCHEDULE:
                case CALLEDORReportServerIPC.RELOAD_NEW_REPORT_SCHEDULE:
                    bool old = command == CALLEDORReportServerIPC.RELOAD_OLD_REPORT_SCHEDULE;
                    int reloads = old ? Interlocked.Increment(ref OldScheduleReloads) : Interlocked.Increment(ref NewScheduleReloads);
                    Console.WriteLine("reload of the {0} report schedules ({1})", old ? "old" : "new", reloads);
                    w.Write((ushort)(command + 1));
                    w.Write(0);
                    break;
                case CALLEDORReportServerIPC.QUERY_USER_INFO:
                    string[] asked = request.PopUnicodeStr().Split(',');
                    var known = (usersFile == null ? new string[0] : File.ReadAllLines(usersFile)).Select(l => l.Split(new[] { ' ' }, 2)).Where(u => u.Length == 2 && asked.Contains(u[0]));
                    byte[] list = Encoding.Unicode.GetBytes("<UserInfo>" + string.Concat(known.Select(u => "<User Id=\"" + SecurityElement.Escape(u[0]) + "\" Mail=\"" + SecurityElement.Escape(u[1].Trim()) + "\" />")) + "</UserInfo>");
                    w.Write((ushort)(command + 1));
                    w.Write(0);
                    w.Write(list.Length);
                    w.Write(list);
                    break;
                case CALLEDORReportServerIPC.DELETE_REPORT_AT_SERVER:
                    Console.WriteLine("upload of the report delete list: {0}", cascadingChild ? "to the parent" : "no parent server");
                    w.Write((ushort)(command + 1));
                    w.Write(cascadingChild ? 0 : -1);
                    break;
                case CALLEDORCasProcessorIPC.IS_CASCADING_CHILD:
                    w.Write((ushort)(command + 1));
                    w.Write(0);
                    w.Write(cascadingChild ? 1 : 0);
                    break;
                default:
                    w.Write((ushort)(command + 1));
                    w.Write(-1);
                    break;
            }
            return reply.ToArray();
        }

        string ADUsers(ushort command, IPCBufferReader request)
        {
            string code = "<return>-1</return>", users = "";
            if (Ldap != null)
            {
                try
                {
                    DirectoryEntry domain = new DirectoryEntry(Ldap);
                    DirectorySearcher netbios = new DirectorySearcher(domain, "(nETBIOSName=*)", new[] { "nETBIOSName", "dnsRoot" });
                    SearchResult partition = netbios.FindOne();
                    string netbiosName = (string)partition.Properties["nETBIOSName"][0], dnsName = (string)partition.Properties["dnsRoot"][0];
                    var filters = new System.Collections.Generic.List<string>();
                    DirectoryEntry root = domain;
                    int max = int.MaxValue;
                    if (command == CALLEDORQueryADUserInfoIPC.QUERY_AD_USERS_INFO)
                    {
                        string description = Escape(request.PopUnicodeStr()).Replace("\\2a", "*"), baseDN = request.PopUnicodeStr();
                        max = request.PopInt32();
                        if (description.Length == 0) description = "*";
                        filters.Add("(|(sAMAccountName=" + description + ")(cn=" + description + "))");
                        if (baseDN.Length > 0) root = new DirectoryEntry(Ldap.Substring(0, Ldap.IndexOf('/', "ldap://".Length) + 1) + baseDN);
                    }
                    else if (command == CALLEDORQueryADUserInfoIPC.SEARCH_AD_USER_INFO)
                    {
                        string account = request.PopUnicodeStr(), name = request.PopUnicodeStr();
                        if (name.Length == 0 || name.Equals(netbiosName, StringComparison.OrdinalIgnoreCase) || name.Equals(dnsName, StringComparison.OrdinalIgnoreCase))
                            filters.Add("(sAMAccountName=" + Escape(account) + ")");
                    }
                    else
                    {
                        int count = request.PopInt32();
                        for (int i = 0; i < count; i++)
                        {
                            request.PopUnicodeStr();
                            string hex = request.PopUnicodeStr();
                            request.PopUnicodeStr();
                            filters.Add("(objectGUID=" + new Guid(Enumerable.Range(0, 16).Select(b => Convert.ToByte(hex.Substring(2 * b, 2), 16)).ToArray()) + ")");
                        }
                    }
                    if (filters.Count > 0)
                    {
                        DirectorySearcher searcher = new DirectorySearcher(root, "(&(objectClass=user)(!(objectClass=computer))(|" + string.Concat(filters) + "))",
                            new[] { "sAMAccountName", "distinguishedName", "objectGUID", "userAccountControl" });
                        foreach (SearchResult user in searcher.FindAll().Cast<SearchResult>().Take(max))
                            users += "<user><id>" + SecurityElement.Escape((string)user.Properties["sAMAccountName"][0]) + "</id><domain>" + SecurityElement.Escape(netbiosName)
                                + "</domain><bdn>" + SecurityElement.Escape((string)user.Properties["distinguishedName"][0]) + "</bdn><objectguid>"
                                + string.Concat(new Guid((string)user.Properties["objectGUID"][0]).ToByteArray().Select(b => b.ToString("x2")))
                                + "</objectguid><status>" + ((Convert.ToInt32(user.Properties["userAccountControl"][0]) & 2) == 0 ? 1 : 0) + "</status></user>";
                    }
                    code = "<return>0</return><ldap>0</ldap>";
                }
                catch (Exception e)
                {
                    Console.WriteLine("directory search failed: " + e.Message);
                    code = "<return>-1</return>";
                }
            }
            return "<xml><response><resultcode>" + code + "</resultcode>" + users + "</response></xml>";
        }

        // An LDAP filter value (RFC 4515).
        static string Escape(string value)
        {
            return string.Concat(value.Select(c => c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0' ? "\\" + ((int)c).ToString("x2") : c.ToString()));
        }

        static bool WellFormed(string ac)
        {
            string plain = ac.Replace("-", "");
            return plain.Length == 31 && plain.All(char.IsLetterOrDigit);
        }

        public void Dispose() { host.Dispose(); }
    }

    /// <summary>The server's process manager's request to a CALLEDOR process to stop.</summary>
    public class ProcessManager : IPCClient
    {
        public static byte[] Unload(int port)
        {
            return Request(port, (ushort)SystemInternalMessage.SC_UNLOAD_REQUEST);
        }
    }
}
