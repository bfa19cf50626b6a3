using System;
using System.Configuration;
using System.IO;
using System.Messaging;
using McpMessage = AlmeZo.CALLEDOR.MCP.Message;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the server's log receivers do for LogProcessor.exe: each log as an MCP message in its log's byte order
    /// (LogMeta.5.5.xml), labelled "msgID,major,minor", into its queue; here three virus logs (one by one), fifty
    /// spyware logs (batch) and one message that is no MCP message. The broker is App.config's MessageQueueMachine.
    /// </summary>
    static class Logs
    {
        public static void Run(string[] args)
        {
            string machine = ConfigurationManager.AppSettings["MessageQueueMachine"];
            string endpoint = args.Length > 1 ? args[1] : "00000000-0000-0000-0000-000000000001";
            using (MessageQueue oneByOne = new MessageQueue(machine + "\\private$\\calledor_logs"))
            using (MessageQueue batch = new MessageQueue(machine + "\\private$\\calledor_batchlogs"))
            {
                string[][] viruses = { new[] { "WORM", "NETSKY", "VLF_DeleteSuccess" }, new[] { "TROJ", "AGENT", "VLF_CleanSuccess" }, new[] { "EICAR", "TEST", "VLF_MoveSuccess" } };
                foreach (string[] virus in viruses)
                {
                    McpMessage log = new McpMessage();
                    log.Add(1, endpoint);
                    log.Add(2, virus[0]);
                    log.Add(3, virus[1]);
                    log.Add(4, virus[2]);
                    Send(oneByOne, "2001,1,0", log.ToNetworkStream());
                }
                for (int i = 0; i < 50; i++)
                {
                    McpMessage log = new McpMessage();
                    log.Add(1, endpoint);
                    McpMessage spyware = new McpMessage();
                    spyware.Add(101, "ADW_TOOLBAR_" + i);
                    spyware.Add(102, i % 3);
                    log.Add(100, spyware);
                    Send(batch, "2002,1,0", log.ToHostStream());
                }
                Send(oneByOne, "2001,1,0", new byte[] { 1, 2, 3 });
            }
            Console.WriteLine("sent 3 virus logs to calledor_logs, 50 spyware logs to calledor_batchlogs and 1 malformed virus log, on {0}", machine);
            Environment.Exit(0); // Mono's RabbitMQ provider keeps its connections' foreground threads
        }

        static void Send(MessageQueue queue, string label, byte[] body)
        {
            queue.Send(new Message { BodyStream = new MemoryStream(body), Label = label });
        }
    }
}
