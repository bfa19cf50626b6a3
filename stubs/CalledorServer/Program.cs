// Stand-in for the CALLEDOR server's client CGI, the endpoint that MCPKernel posts C.P.M. messages to:
//   POST /ControlManager/ClientCGI/cgiDelegate.dll
//   body:   "Action=<n>&SLF_ProductGUID=<guid>&MsgVer=3.5\r\n", then messages, each an int32 big-endian
//           length and the message in network order
//   answer: a first line, the return code line, then messages framed the same way.
// Return code 0 when the request parses, 1 when it is ill-formed. QueryCommand (1) answers the commands
// queued for the sender (given at start); any other action answers one receipt message:
// 1001 sender GUID, 1 the action, 2 the number of messages received.
//   mono CalledorServerStandIn.exe <port> [commands file: lines "<entity guid> <command id>"]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using AlmeZo.CALLEDOR.MCP;

namespace CalledorServerStandIn
{
    public class CalledorServer : IDisposable
    {
        public const string Path = "/ControlManager/ClientCGI/cgiDelegate.dll";
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Queue<Message>> commands = new Dictionary<string, Queue<Message>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What was received: action, sender and messages, in order.</summary>
        public readonly List<KeyValuePair<string, List<Message>>> Received = new List<KeyValuePair<string, List<Message>>>();

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: CalledorServerStandIn.exe <port> [commands file]");
                return 1;
            }
            CalledorServer server = new CalledorServer(int.Parse(args[0]));
            if (args.Length > 1)
                foreach (string line in File.ReadAllLines(args[1]))
                {
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2) server.QueueCommand(parts[0], uint.Parse(parts[1]));
                }
            Console.WriteLine("CALLEDOR server stand-in listening on http://127.0.0.1:" + args[0] + Path);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public CalledorServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>A command for an entity, handed out at its next command query.</summary>
        public void QueueCommand(string entityGuid, uint commandId)
        {
            Message command = new Message();
            command.Add(1001, entityGuid);
            command.Add(2, commandId);
            lock (commands)
            {
                if (!commands.ContainsKey(entityGuid)) commands[entityGuid] = new Queue<Message>();
                commands[entityGuid].Enqueue(command);
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                new Thread(() => Answer(context)) { IsBackground = true }.Start();
            }
        }

        void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != Path)
                {
                    response.StatusCode = 404;
                    return;
                }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                int code = 0;
                List<Message> answer = new List<Message>();
                try
                {
                    answer = Handle(body.ToArray());
                }
                catch (Exception e) when (e is FormatException || e is MCPException || e is EndOfStreamException || e is ArgumentException)
                {
                    code = 1;
                }
                MemoryStream output = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(output);
                writer.Write(Encoding.ASCII.GetBytes("CALLEDOR\r\n" + code + "\r\n"));
                foreach (Message m in answer)
                {
                    byte[] raw = m.ToNetworkStream();
                    writer.Write(IPAddress.HostToNetworkOrder(raw.Length));
                    writer.Write(raw);
                }
                writer.Flush();
                response.ContentType = "application/octet-stream";
                response.OutputStream.Write(output.ToArray(), 0, (int)output.Length);
            }
        }

        List<Message> Handle(byte[] body)
        {
            int end = Array.IndexOf(body, (byte)'\n');
            if (end < 1 || body[end - 1] != '\r') throw new FormatException("no header line");
            Dictionary<string, string> header = new Dictionary<string, string>();
            foreach (string pair in Encoding.ASCII.GetString(body, 0, end - 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) throw new FormatException("bad header: " + pair);
                header[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            int action = int.Parse(header["Action"]);
            string sender = header["SLF_ProductGUID"];

            List<Message> messages = new List<Message>();
            BinaryReader reader = new BinaryReader(new MemoryStream(body, end + 1, body.Length - end - 1));
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                int length = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                byte[] raw = reader.ReadBytes(length);
                if (raw.Length != length) throw new EndOfStreamException();
                messages.Add(Message.FromNetworkStream(raw, 0, length));
            }
            lock (Received) Received.Add(new KeyValuePair<string, List<Message>>(action + " " + sender, messages));

            List<Message> answer = new List<Message>();
            if (action == (int)MessageAction.QueryCommand)
            {
                lock (commands)
                {
                    Queue<Message> queue;
                    if (commands.TryGetValue(sender, out queue))
                        while (queue.Count > 0) answer.Add(queue.Dequeue());
                }
                return answer;
            }
            Message receipt = new Message();
            receipt.Add(1001, sender);
            receipt.Add(1, (uint)action);
            receipt.Add(2, (uint)messages.Count);
            answer.Add(receipt);
            return answer;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
