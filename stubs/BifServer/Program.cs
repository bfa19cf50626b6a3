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
        readonly HttpStandIn host;
        readonly string folder;
        int received;

        public static int Main(string[] args)
        {
            return HttpStandIn.Run(args, "BifServerStandIn.exe <port> <folder>", (port, folder) => new BifServer(port, folder),
                "BIF receiver stand-in listening on http://127.0.0.1:{0}/");
        }

        public BifServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            host = new HttpStandIn(port, "/", Answer);
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                return;
            }
            string file = Path.Combine(folder, Interlocked.Increment(ref received) + ".xml");
            using (FileStream output = File.Create(file))
                request.InputStream.CopyTo(output);
            Console.WriteLine("received " + file);
        }

        public void Dispose() { host.Dispose(); }
    }
}
