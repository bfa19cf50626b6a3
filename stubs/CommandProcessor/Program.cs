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
// - AD user (86xx) requests: "not supported", in their reply's format.
//   mono CommandProcessorStandIn.exe [--cascading-child] [--users <file>] <port> [<port> ...]
using System;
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
        readonly TcpListener listener;
        readonly bool cascadingChild;
        readonly string usersFile;
        public int OldScheduleReloads, NewScheduleReloads;

        public static int Main(string[] args)
        {
            bool child = args.Contains("--cascading-child");
            int users = Array.IndexOf(args, "--users");
            string[] ports = args.Where((a, i) => a != "--cascading-child" && a != "--users" && (users < 0 || i != users + 1)).ToArray();
            if (ports.Length < 1)
            {
                Console.WriteLine("usage: CommandProcessorStandIn.exe [--cascading-child] [--users <file>] <port> [<port> ...]");
                return 1;
            }
            foreach (string port in ports)
            {
                new CommandProcessor(int.Parse(port), child, users < 0 ? null : args[users + 1]);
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
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException) { } // stopped
            catch (ObjectDisposedException) { }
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
                    byte[] xml = Encoding.Unicode.GetBytes("<xml><response><resultcode><return>-1</return></resultcode></response></xml>");
                    w.Write((ushort)1);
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

        static bool WellFormed(string ac)
        {
            string plain = ac.Replace("-", "");
            return plain.Length == 31 && plain.All(char.IsLetterOrDigit);
        }

        public void Dispose() { listener.Stop(); }
    }
}
