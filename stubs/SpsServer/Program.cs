// Stand-in for a Smart Protection Server (which cannot run here): answers GET /tmcss/?CompInfo=0 with the
// component list of a file given at its start, as <CompInfo><Comp><Name/><Version/><LastUpdateTime/></Comp>...
// The file has a line per component: name|version|last update time. It is read at each request.
//   mono SpsServerStandIn.exe <port> <components file>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace SpsServerStandIn
{
    public class SpsServer : IDisposable
    {
        readonly HttpStandIn host;
        readonly string components;

        public static int Main(string[] args)
        {
            return HttpStandIn.Run(args, "SpsServerStandIn.exe <port> <components file>", (port, file) => new SpsServer(port, file),
                "Smart Protection Server stand-in listening on http://127.0.0.1:{0}/tmcss/?CompInfo=0");
        }

        public SpsServer(int port, string componentsFile)
        {
            components = componentsFile;
            host = new HttpStandIn(port, "/", Answer);
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath != "/tmcss/" || request.QueryString["CompInfo"] != "0")
            {
                response.StatusCode = 404;
                return;
            }
            byte[] body = Encoding.UTF8.GetBytes(CompInfo());
            response.ContentType = "text/xml";
            response.OutputStream.Write(body, 0, body.Length);
        }

        string CompInfo()
        {
            StringWriter text = new StringWriter();
            using (XmlWriter xml = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                xml.WriteStartElement("CompInfo");
                foreach (string line in File.ReadAllLines(components))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length != 3) continue;
                    xml.WriteStartElement("Comp");
                    xml.WriteElementString("Name", parts[0].Trim());
                    xml.WriteElementString("Version", parts[1].Trim());
                    xml.WriteElementString("LastUpdateTime", parts[2].Trim());
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            return text.ToString();
        }

        public void Dispose()
        {
            host.Dispose();
        }
    }
}
