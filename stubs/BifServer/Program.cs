// Stand-in for the receiver of the BIF (feature use) information that LogProcessor's BIFConnect job posts to
// (SystemConfiguration.xml m_BIFConnectURL): an HTTP server on 127.0.0.1 that answers any POST 200 and writes its
// body, as received, to <folder>/<n>.xml.
//   mono BifServerStandIn.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace BifServerStandIn
{
    public class BifServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        int received;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: BifServerStandIn.exe <port> <folder>");
                return 1;
            }
            new BifServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("BIF receiver stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public BifServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                using (HttpListenerResponse response = context.Response)
                {
                    if (context.Request.HttpMethod != "POST")
                    {
                        response.StatusCode = 405;
                        continue;
                    }
                    string file = Path.Combine(folder, Interlocked.Increment(ref received) + ".xml");
                    using (FileStream output = File.Create(file))
                        context.Request.InputStream.CopyTo(output);
                    Console.WriteLine("received " + file);
                }
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
