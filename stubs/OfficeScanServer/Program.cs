// Stand-in for an OfficeScan server (which cannot run here): the console CGIs that 005's OSCEServerWrapper calls,
// over HTTP on 127.0.0.1, answered from a data file given at its start (read at each request; see osce.txt):
// - GET  /officescan/cgi/cgiRqINI.exe: an INI with [INI_CRITICAL_SECTION] PccNT_Version;
// - POST /officescan/console/html/cgi/cgiChkMasterPwd.exe (TxtAccount, TMlogonEncrypted): the account and
//   EncryptDecrypt of the MD5 (hex) of its password are checked; a match sets the cookie "key" (path /),
//   anything else answers with no cookie;
// - GET  /officescan/cgi/cgiGetDomain.exe: a line "guid<TAB>name" per top-level domain;
// - GET  /officescan/cgi/cgiGetClient.exe?domain=guid: a line of 74 tab-separated fields per sub-domain (field 21
//   is "2") and per client (field 0 client GUID, 1 computer, 9 IP, 12 engine, 13 program, 19 VDI flags, 21 "1",
//   36 pattern update time as ctime, 60 pattern, 72 AD GUID). Both need the cookie "key" of a login (else 403).
//   mono OfficeScanServerStandIn.exe <port> <data file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace OfficeScanServerStandIn
{
    public class OfficeScanServer : IDisposable
    {
        readonly HttpStandIn host;
        readonly string dataFile;
        readonly HashSet<string> keys = new HashSet<string>();

        public static int Main(string[] args)
        {
            return HttpStandIn.Run(args, "OfficeScanServerStandIn.exe <port> <data file>", (port, file) => new OfficeScanServer(port, file),
                "OfficeScan server stand-in listening on http://127.0.0.1:{0}/officescan/");
        }

        public OfficeScanServer(int port, string dataFile)
        {
            this.dataFile = dataFile;
            host = new HttpStandIn(port, "/officescan/", Answer);
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[][] data = File.ReadAllLines(dataFile).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToArray();
            string body;
            switch (request.Url.AbsolutePath)
            {
                case "/officescan/cgi/cgiRqINI.exe":
                    body = "[INI_CRITICAL_SECTION]\r\nPccNT_Version=" + data.First(f => f[0] == "version")[1] + "\r\n";
                    break;
                case "/officescan/console/html/cgi/cgiChkMasterPwd.exe":
                    var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                    body = "";
                    if (data.Any(f => f[0] == "account" && f[1] == form["TxtAccount"] && Md5Hex(f[2]) == Decrypt(form["TMlogonEncrypted"])))
                    {
                        string key = Guid.NewGuid().ToString("N");
                        lock (keys) keys.Add(key);
                        response.AppendHeader("Set-Cookie", "key=" + key + "; path=/");
                    }
                    break;
                case "/officescan/cgi/cgiGetDomain.exe":
                case "/officescan/cgi/cgiGetClient.exe":
                    Cookie cookie = request.Cookies["key"];
                    bool known;
                    lock (keys) known = cookie != null && keys.Contains(cookie.Value);
                    if (!known)
                    {
                        response.StatusCode = 403;
                        return;
                    }
                    body = request.Url.AbsolutePath.EndsWith("cgiGetDomain.exe")
                        ? string.Concat(data.Where(f => f[0] == "domain").Select(f => f[1] + "\t" + f[2] + "\r\n"))
                        : Clients(data, request.QueryString["domain"]);
                    break;
                default:
                    response.StatusCode = 404;
                    return;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(body);
            response.ContentType = "text/plain";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // The domain's sub-domains, then its clients, one line of 74 fields each.
        static string Clients(string[][] data, string domain)
        {
            StringBuilder lines = new StringBuilder();
            foreach (string[] f in data.Where(f => f[0] == "subdomain" && f[1] == domain))
                lines.Append(Line(new Dictionary<int, string> { { 0, f[2] }, { 1, f[3] }, { 21, "2" } }));
            foreach (string[] f in data.Where(f => f[0] == "client" && f[1] == domain))
                lines.Append(Line(new Dictionary<int, string> { { 0, f[2] }, { 1, f[3] }, { 9, f[4] }, { 12, f[5] }, { 13, f[6] },
                    { 19, f[7] }, { 21, "1" }, { 36, f[8] }, { 60, f[9] }, { 72, f[10] } }));
            return lines.ToString();
        }

        static string Line(Dictionary<int, string> fields)
        {
            return string.Join("\t", Enumerable.Range(0, 74).Select(i => fields.ContainsKey(i) ? fields[i] : "")) + "\r\n";
        }

        static string Md5Hex(string password)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.ASCII.GetBytes(password)).Select(b => b.ToString("x2")));
        }

        static string Decrypt(string encrypted)
        {
            try { return new EncryptDecrypt().NewDecryptStr(encrypted); }
            catch (Exception) { return null; } // not ours (or encoded twice)
        }

        public void Dispose() { host.Dispose(); }
    }
}
