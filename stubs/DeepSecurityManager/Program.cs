// Stand-in for a Deep Security Manager (which cannot run here): the SOAP web service /webservice/Manager that
// 005's DSMServerWrapper calls through the DsmApi proxy, over HTTP on 127.0.0.1, answered from a data file given
// at its start (read at each request; see dsm.txt): authenticate (the account's session id, or a SOAP fault),
// hostRetrieveAll, hostGetStatus, hostGroupRetrieveAll, securityProfileRetrieveAll and endSession, each with a
// session id of a login (else a SOAP fault). Replies are the DsmApi transports, serialized as the proxy reads them.
//   mono DeepSecurityManagerStandIn.exe <port> <data file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using DsmApi;

namespace DeepSecurityManagerStandIn
{
    public class DeepSecurityManager : IDisposable
    {
        readonly HttpStandIn host;
        readonly string dataFile;
        readonly HashSet<string> sessions = new HashSet<string>();

        public static int Main(string[] args)
        {
            return HttpStandIn.Run(args, "DeepSecurityManagerStandIn.exe <port> <data file>", (port, file) => new DeepSecurityManager(port, file),
                "Deep Security Manager stand-in listening on http://127.0.0.1:{0}/webservice/Manager");
        }

        public DeepSecurityManager(int port, string dataFile)
        {
            this.dataFile = dataFile;
            host = new HttpStandIn(port, "/webservice/", Serve);
        }

        void Serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.Load(request.InputStream);
            XmlElement call = (XmlElement)envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
            string body;
            try
            {
                body = Reply(call.LocalName, Answer(call));
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\""
                + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
            response.ContentType = "text/xml; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // What the call returns: null, one transport or string, or an array of them.
        object Answer(XmlElement call)
        {
            Func<string, string> arg = name => call.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == name).InnerText;
            string[][] data = File.ReadAllLines(dataFile).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToArray();
            if (call.LocalName == "authenticate")
            {
                if (!data.Any(f => f[0] == "account" && f[1] == arg("username") && f[2] == arg("password")))
                    throw new Exception("Authentication failed");
                string session = Guid.NewGuid().ToString("N");
                lock (sessions) sessions.Add(session);
                return session;
            }
            lock (sessions)
                if (!sessions.Contains(arg("sID"))) throw new Exception("Invalid session");
            Func<string, int?> number = text => text.Length == 0 ? (int?)null : int.Parse(text);
            string[][] hosts = data.Where(f => f[0] == "host").ToArray();
            switch (call.LocalName)
            {
                case "hostRetrieveAll":
                    return hosts.Select(f => new HostTransport { ID = number(f[1]), name = f[2], displayName = f[3], platform = f[4],
                        hostType = (EnumHostType)Enum.Parse(typeof(EnumHostType), f[5]), securityProfileID = number(f[6]), hostGroupID = number(f[7]) }).ToArray();
                case "hostGetStatus":
                    string[] host = hosts.First(f => f[1] == arg("id"));
                    return new HostStatusTransport { esxServerName = host[9].Length == 0 ? null : host[9], protectionStatusTransports = new[] {
                        new ProtectionStatusTransport { protectionType = (EnumProtectionType)Enum.Parse(typeof(EnumProtectionType), host[8]) } } };
                case "hostGroupRetrieveAll":
                    return data.Where(f => f[0] == "group").Select(f => new HostGroupTransport { ID = number(f[1]), parentGroupID = number(f[2]), name = f[3] }).ToArray();
                case "securityProfileRetrieveAll":
                    return data.Where(f => f[0] == "profile").Select(f => new SecurityProfileTransport { ID = number(f[1]), name = f[2] }).ToArray();
                case "endSession":
                    lock (sessions) sessions.Remove(arg("sID"));
                    return null;
                default:
                    throw new Exception("Unknown method " + call.LocalName);
            }
        }

        // <method>Response holding the result as <method>Return elements (one per array item).
        static string Reply(string method, object result)
        {
            StringBuilder xml = new StringBuilder("<" + method + "Response xmlns=\"" + ManagerService.Namespace + "\">");
            foreach (object item in result == null ? new object[0] : result is Array ? (object[])result : new[] { result })
            {
                XmlSerializer serializer = new XmlSerializer(item.GetType(), new XmlRootAttribute(method + "Return") { Namespace = ManagerService.Namespace });
                StringWriter text = new StringWriter();
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    serializer.Serialize(writer, item);
                xml.Append(text);
            }
            return xml + "</" + method + "Response>";
        }

        public void Dispose() { host.Dispose(); }
    }
}
