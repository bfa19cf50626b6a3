/*
 * A single host is created lazily on first use and shared by every test; test calls cross into its
 * application domain through MarshalByRefObject. Each Get or Post builds a Request, runs it
 * through HttpRuntime.ProcessRequest and waits for EndOfRequest to signal. It then returns the
 * captured body, passes the status code back through an out parameter and takes the session cookie
 * from any Set-Cookie header. The cookie travels by ref, so a caller keeps a session by reusing
 * the same variable.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace CALLEDOR.Tests
{
    /// <summary>
    /// The web console hosted by ASP.NET (Mono's System.Web) in an application domain of its own, over the
    /// installed WebUI/WebApp and its Web.Config; requests go through HttpRuntime as the server's would.
    /// </summary>
    public class WebHost : MarshalByRefObject
    {
        /// <summary>
        /// If the database is not ready, the factory throws, and a default Lazy rethrows that same
        /// exception on later accesses.
        /// </summary>
        static readonly Lazy<WebHost> console = new Lazy<WebHost>(() =>
        {
            if (Database.Shared == null) throw new InvalidOperationException();
            // Serves the installed WebApp folder under the virtual path /webapp, the prefix that
            // links in the pages' output carry.
            return (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/webapp", Install.WebApp);
        });

        public static WebHost Console { get { return console.Value; } }

        /// <summary>
        /// Null gives the remoting lease no expiry, so the proxy stays valid across the whole test
        /// run.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>One request; cookie is the session cookie (or null); gives the body, status and any new cookie.</summary>
        public string Get(string page, string query, ref string cookie, out int status, string remote = "127.0.0.1")
        {
            return Send(page, query, null, ref cookie, out status, remote);
        }

        /// <summary>A form POST, as the widget front end sends; header is one more request header ("Name: value") or null.</summary>
        public string Post(string page, string form, ref string cookie, out int status, string header = null)
        {
            return Send(page, "", form, ref cookie, out status, "127.0.0.1", header);
        }

        string Send(string page, string query, string form, ref string cookie, out int status, string remote, string header = null)
        {
            StringWriter output = new StringWriter();
            // The form is sent as UTF-8 bytes; the header is split at its first ": " into a name
            // and a value.
            Request request = new Request(page, query, output, cookie, remote) { Form = form == null ? null : System.Text.Encoding.UTF8.GetBytes(form),
                Header = header == null ? null : header.Split(new[] { ": " }, 2, StringSplitOptions.None) };
            HttpRuntime.ProcessRequest(request);
            // The wait is limited to 60 seconds, and its result is not checked: after a timeout,
            // the status and body are whatever had arrived by then.
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            status = request.Status;
            // Keeps only the name=value part before the first ';'; if no Set-Cookie arrived, the
            // caller's cookie is left as it was.
            if (request.SetCookie != null) cookie = request.SetCookie.Split(';')[0];
            return output.ToString();
        }

        class Request : SimpleWorkerRequest
        {
            readonly string cookie, remote;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public int Status;
            public string SetCookie;
            public byte[] Form;
            public string[] Header;

            /// <summary>
            /// At most one extra header; without one, the base class answers.
            /// </summary>
            public override string[][] GetUnknownRequestHeaders() { return Header == null ? base.GetUnknownRequestHeaders() : new[] { Header }; }
            public override string GetUnknownRequestHeader(string name) { return Header != null && Header[0] == name ? Header[1] : base.GetUnknownRequestHeader(name); }

            /// <summary>
            /// A form body makes the request a POST; without one, the base class's verb is used.
            /// </summary>
            public override string GetHttpVerbName() { return Form == null ? base.GetHttpVerbName() : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return Form; }
            /// <summary>
            /// The whole body is preloaded, so ASP.NET does not try to read more of it.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override int GetTotalEntityBodyLength() { return Form == null ? 0 : Form.Length; }

            public Request(string page, string query, TextWriter output, string cookie, string remote) : base(page, query, output)
            {
                this.cookie = cookie;
                this.remote = remote;
            }

            public override string GetKnownRequestHeader(int index)
            {
                // A form gets the URL-encoded content type and its byte length, which ASP.NET
                // needs in order to parse it into Request.Form.
                if (index == HeaderContentType && Form != null) return "application/x-www-form-urlencoded";
                if (index == HeaderContentLength && Form != null) return Form.Length.ToString();
                // The cookie header is the stored name=value string, sent as it is.
                return index == HeaderCookie ? cookie : base.GetKnownRequestHeader(index);
            }

            public override string GetRemoteAddress() { return remote; }
            /// <summary>
            /// Only the code is kept; the description is dropped.
            /// </summary>
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

            /// <summary>
            /// Set-Cookie can arrive as either an unknown or a known header, so both paths store
            /// it; a later one overwrites an earlier one.
            /// </summary>
            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name == "Set-Cookie") SetCookie = value;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderSetCookie) SetCookie = value;
            }

            public override void EndOfRequest()
            {
                // Signals after the base call, so the output is complete before Send reads it.
                base.EndOfRequest();
                Done.Set();
            }
        }
    }
}
