/*
 * Acts as a product agent for one entity GUID against the server on 127.0.0.1. A first kernel
 * sends logs synchronously, as a list and asynchronously through a registered filter, then polls
 * for queued commands until it is disposed. A log queue is filled until it wants flushing, flushed
 * into a message sink and sent. The unregister command is built into bytes, split into header and
 * messages for printing, and posted unchanged over HTTP. A second kernel aimed at a port with no
 * listener shows the MCPException a failed send raises.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AlmeZo.CALLEDOR.MCP;
using AlmeZo.CALLEDOR.Utilities.MCPUtility;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What a product agent does with 015's MCP client and 016's unregister command, against the CALLEDOR server
    /// (App.config's CALLEDOR.Port on 127.0.0.1): messages sent synchronously, as a list and asynchronously through a
    /// client filter, the commands queued for the entity polled, logs queued and flushed into a message sink, the
    /// unregister request built and posted; then a send to a port where nothing listens.
    /// Arguments: entity GUID, the text the messages carry, the command ids to handle.
    /// </summary>
    static class Mcp
    {
        /// <summary>
        /// Registered before any send, so it sees every message: IsInterested accepts all actions
        /// and modes, and ProcMsg returns NextFilter so the chain goes on after printing.
        /// </summary>
        class PrintingFilter : IClientMsgFilter
        {
            public Priority Priority { get { return Priority.Medium; } }
            public bool IsInterested(MessageAction action, MsgMode mode) { return true; }
            public FollowUpAction ProcMsg(Message msg, ISendMessageAsyncResult ar)
            {
                Console.WriteLine("  filter saw: " + Elements(msg));
                return FollowUpAction.NextFilter;
            }
        }

        public static void Run(string[] args)
        {
            string guid = args.Length > 1 ? args[1] : "6A3F2C10-1B2D-4E5F-8A9B-0C1D2E3F4A5B";
            string text = args.Length > 2 ? args[2] : "hello";
            // The port comes from App.config through int.Parse, so a missing or non-numeric
            // CALLEDOR.Port throws before any kernel is made.
            CALLEDORConnectionInfo server = new CALLEDORConnectionInfo("127.0.0.1", int.Parse(ConfigurationManager.AppSettings["CALLEDOR.Port"]));
            using (MCPKernel kernel = new MCPKernel(guid, server))
            {
                kernel.RegisterClientMsgFilter(new PrintingFilter());
                Console.WriteLine("SendMessage, one message:");
                Print(kernel.SendMessage(MessageAction.SendLog, Log(text, 1), 10));
                Console.WriteLine("SendMessage, two messages:");
                Print(kernel.SendMessage(MessageAction.SendLog, new List<Message> { Log(text, 2), Log(text, 3) }, 10));

                Console.WriteLine("BeginSendMessage / EndSendMessage:");
                // The callback may run after EndSendMessage returns, so the event lets the example
                // wait up to five seconds for it; "async-1" comes back as AsyncState.
                ManualResetEvent called = new ManualResetEvent(false);
                IAsyncResult pending = kernel.BeginSendMessage(MessageAction.SendLog, Log(text, 4),
                    ar => { Console.WriteLine("  handler called, state " + ar.AsyncState); called.Set(); }, "async-1");
                Print(kernel.EndSendMessage(pending));
                called.WaitOne(5000);

                Console.WriteLine("command polling:");
                // Command ids are the arguments from the fourth on, and the handlers are
                // registered before polling starts so commands from the first poll reach them.
                foreach (string id in args.Skip(3))
                    kernel.RegisterServerMsgHandler(uint.Parse(id), queued => Console.WriteLine("  command: " + Elements(queued)));
                kernel.StartQueryCommand(500);
                Thread.Sleep(1800); // four polls: each queued command comes once
            }

            Console.WriteLine("SimpleLogQueue:");
            SimpleLogQueue queue = new SimpleLogQueue(3);
            // Logs numbered 5, 6 and onward are added until the queue, built with 3, reports its
            // flush condition, and nothing else ends the loop.
            for (int i = 5; !queue.ReachFlushCondition(); i++) queue.Add(Log(text, i), null);
            MessageSink sink = MessageSink.Create(guid, MessageAction.SendLog);
            queue.Flush(sink);
            Console.WriteLine("  flushed {0} messages into a message sink, {1} left in the queue", sink.Count, queue.Count);
            sink.SendToDestination(server);
            Print(sink.Response);

            Console.WriteLine("unregister command (016):");
            MemoryStream command = new MemoryStream();
            MCPUtilityHelper.GenUnRegisterCommand(guid, new BinaryWriter(command));
            byte[] bytes = command.ToArray();
            // The header ends at the first newline. If it is at index 40, body is 41, bytes 0 to
            // 40 print as the header and the reader starts at 41. With no newline, body is 0 and
            // the whole array is read as messages.
            int body = Array.IndexOf(bytes, (byte)'\n') + 1;
            Console.WriteLine("  header: " + Encoding.ASCII.GetString(bytes, 0, body).TrimEnd());
            MultiMessageReader reader = new MultiMessageReader(new BinaryReader(new MemoryStream(bytes, body, bytes.Length - body)));
            while (reader.MoveNext()) Console.WriteLine("  message: " + Elements(reader.Current));
            HttpWebRequest post = (HttpWebRequest)WebRequest.Create(server.URL);
            post.Method = "POST";
            // The same bytes, header included, are posted to the server URL, and the reply is read
            // as an MCP response.
            using (Stream content = post.GetRequestStream()) content.Write(bytes, 0, bytes.Length);
            Print(new MCPResponse(post.GetResponse().GetResponseStream()));

            // Binding to port 0 lets the system pick a free port, and stopping the listener at
            // once leaves that port with nothing listening for the second kernel.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Console.WriteLine("SendMessage to 127.0.0.1:{0}, where nothing listens:", port);
            using (MCPKernel kernel = new MCPKernel(guid, new CALLEDORConnectionInfo("127.0.0.1", port)))
            {
                try { kernel.SendMessage(MessageAction.SendLog, Log(text, 9), 10); }
                catch (MCPException e) { Console.WriteLine("  {0}: {1} ({2})", e.GetType().Name, e.Message, e.InnerException.Message); }
            }
        }

        static Message Log(string text, int number)
        {
            Message log = new Message();
            log.Add(1, text);
            log.Add(2, number);
            return log;
        }

        static string Elements(IReadableMessage message)
        {
            return string.Join(", ", message.Elements.Select(e => e.ID + "=" + e.GetString()));
        }

        /// <summary>
        /// Disposes the response after reading its return code and every message in its content.
        /// </summary>
        static void Print(MCPResponse response)
        {
            using (response)
            {
                Console.WriteLine("  return code " + response.ReturnCode);
                MultiMessageReader reader = new MultiMessageReader(response.ContentReader);
                while (reader.MoveNext()) Console.WriteLine("  answer: " + Elements(reader.Current));
            }
        }
    }
}
