// Stand-in for an SMTP server (the mail relay that the report deliverer sends through): listens on 127.0.0.1
// on the port given, speaks the SMTP commands a mail client uses (HELO/EHLO, MAIL, RCPT, DATA, RSET, NOOP, QUIT),
// and writes each accepted message, as received, to <folder>/<n>.eml, so a run can read what was sent.
//   mono SmtpServerStandIn.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpServerStandIn
{
    public class SmtpServer : IDisposable
    {
        readonly TcpStandIn host;
        readonly string folder;
        int messages;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SmtpServerStandIn.exe <port> <folder>");
                return 1;
            }
            new SmtpServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SMTP server stand-in listening on 127.0.0.1:" + args[0] + ", mail to " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public SmtpServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            host = new TcpStandIn(port, Serve);
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader input = new StreamReader(stream, Encoding.ASCII);
                StreamWriter output = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                output.WriteLine("220 127.0.0.1 SMTP stand-in");
                bool sender = false, recipient = false;
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    // Only the first four letters choose the command, and the rest of the line is
                    // never read. So MAIL and RCPT accept any address or none, where a real relay
                    // rejects malformed FROM: and TO: arguments.
                    string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "HELO" || verb == "EHLO" || verb == "NOOP")
                        output.WriteLine("250 OK");
                    else if (verb == "MAIL")
                    {
                        sender = true;
                        recipient = false;
                        output.WriteLine("250 OK");
                    }
                    else if (verb == "RCPT")
                    {
                        recipient = sender;
                        output.WriteLine(sender ? "250 OK" : "503 MAIL first");
                    }
                    else if (verb == "RSET")
                    {
                        sender = recipient = false;
                        output.WriteLine("250 OK");
                    }
                    else if (verb == "DATA")
                    {
                        if (!recipient)
                        {
                            output.WriteLine("503 RCPT first");
                            continue;
                        }
                        output.WriteLine("354 end with <CRLF>.<CRLF>");
                        StringBuilder message = new StringBuilder();
                        while ((line = input.ReadLine()) != null && line != ".")
                            message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        int n = Interlocked.Increment(ref messages);
                        File.WriteAllText(Path.Combine(folder, n + ".eml"), message.ToString());
                        sender = recipient = false;
                        output.WriteLine("250 OK message " + n);
                    }
                    else if (verb == "QUIT")
                    {
                        output.WriteLine("221 bye");
                        return;
                    }
                    else
                        output.WriteLine("502 not implemented");
                }
            }
        }

        public void Dispose() { host.Dispose(); }
    }
}
