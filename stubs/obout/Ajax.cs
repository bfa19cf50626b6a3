// Stand-in for the internals of obout's AJAX Page (vendor DLL, no registry serves it), as 018's DrameTec.alriLia calls
// them. The wire format is this stand-in's own: a callback is a POST with the header "OBPostReq: true" and the form
// fields __OBEvent (the event: a page method, "Control:Method", "UpdatePanel", ...) and __OBParam_<name> (each value);
// the answer is one JSON object {"result", "exception": {"type", "message"}, "responses": [{"content", "script"}],
// "beforeLoad", "onLoad"} that the client script (ob_post.js, given by readScriptFromResource) applies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;

namespace DrameTec
{
    /// <summary>Marks a page that answers callbacks.</summary>
    public interface IAJAX { }

    public class CSRFException : Exception { }

    public static class Constants
    {
        public const string version_year = "2026";
        public const string version_month = "12";
        public const string version_number = "1";
    }

    /// <summary>Inside an MS-AJAX asynchronous postback (its header "X-MicrosoftAjax: Delta=true").</summary>
    public class ScriptManagerHelper
    {
        private readonly Page m_Page;

        public ScriptManagerHelper(Page page) { m_Page = page; }

        public bool IsInAsyncCallback
        {
            get { return m_Page.Request.Headers["X-MicrosoftAjax"] == "Delta=true"; }
        }
    }

    /// <summary>The scripts, script files and style files that a page registers for the client.</summary>
    public class ClientManager
    {
        public ClientManager()
        {
            Scripts = new Hashtable();
            ScriptFiles = new Hashtable();
            StyleFiles = new Hashtable();
        }

        public IDictionary Scripts { get; private set; }
        public IDictionary ScriptFiles { get; private set; }
        public IDictionary StyleFiles { get; private set; }

        public void RegisterScript(string key, string script) { Scripts[key] = script; }
        public void RegisterScriptFile(string key, string path) { ScriptFiles[key] = path; }
        public void RegisterStyleFile(string key, string path) { StyleFiles[key] = path; }
    }

    /// <summary>Content for the client with the script that applies it (the script sees it as response.content).</summary>
    public class ScriptResponse
    {
        internal object Content;
        internal readonly StringBuilder Script = new StringBuilder();

        public void WriteResponse(object content) { Content = content; }
        public void WriteScript(string script) { Script.Append(script).Append(';'); }
    }

    /// <summary>The callback of one request: its event and values, and what goes back.</summary>
    public class Callback : Control
    {
        private readonly Page m_Page;
        private readonly List<ScriptResponse> m_Responses = new List<ScriptResponse>();
        private readonly StringBuilder m_BeforeLoad = new StringBuilder(), m_OnLoad = new StringBuilder();
        private object m_Result;
        private string m_ExceptionType, m_ExceptionMessage;

        public Callback(Page page)
        {
            m_Page = page;
            Values = new Hashtable();
            HttpRequest request = page.Request;
            if (request.Headers["OBPostReq"] == "true")
            {
                Event = request.Form["__OBEvent"];
                foreach (string key in request.Form.AllKeys)
                    if (key != null && key.StartsWith("__OBParam_"))
                        Values[key.Substring("__OBParam_".Length)] = request.Form[key];
            }
        }

        public string Event { get; private set; }
        public IDictionary Values { get; private set; }

        public string readScriptFromResource()
        {
            using (Stream script = typeof(Callback).Assembly.GetManifestResourceStream("ob_post.js"))
            using (StreamReader reader = new StreamReader(script))
                return reader.ReadToEnd();
        }

        public void Write(object result) { m_Result = result; }

        public void ThrowException(string type, string message)
        {
            m_ExceptionType = type;
            m_ExceptionMessage = message;
        }

        public void ClearScriptResponses() { m_Responses.Clear(); }

        /// <summary>A new script response, after the others, or before the last one unless keepLast.</summary>
        public ScriptResponse GetNewScriptResponse(bool keepLast)
        {
            ScriptResponse response = new ScriptResponse();
            if (keepLast && m_Responses.Count > 0)
                m_Responses.Insert(m_Responses.Count - 1, response);
            else
                m_Responses.Add(response);
            return response;
        }

        public void WriteScriptOnBeforeLoad(string script) { m_BeforeLoad.Append(script).Append(';'); }

        public void WriteScriptOnLoad(string script, bool first)
        {
            if (first) m_OnLoad.Insert(0, script + ";"); else m_OnLoad.Append(script).Append(';');
        }

        /// <summary>Sends the answer of the callback in place of the page; with end, the request ends there.</summary>
        public void WriteResponse(bool end)
        {
            HttpResponse response = m_Page.Response;
            response.Clear();
            response.ContentType = "application/json";
            StringBuilder json = new StringBuilder("{\"result\":").Append(Json(m_Result == null ? null : m_Result.ToString()));
            json.Append(",\"exception\":").Append(m_ExceptionType == null ? "null" : "{\"type\":" + Json(m_ExceptionType) + ",\"message\":" + Json(m_ExceptionMessage) + "}");
            json.Append(",\"responses\":[");
            for (int i = 0; i < m_Responses.Count; i++)
                json.Append(i == 0 ? "" : ",").Append("{\"content\":").Append(Json(Text(m_Responses[i].Content))).Append(",\"script\":").Append(Json(m_Responses[i].Script.ToString())).Append('}');
            json.Append("],\"beforeLoad\":").Append(Json(m_BeforeLoad.ToString())).Append(",\"onLoad\":").Append(Json(m_OnLoad.ToString())).Append('}');
            response.Write(json.ToString());
            if (end)
                response.End();
        }

        /// <summary>In a callback the answer; else the client script and its start on the page.</summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            if (m_Page.Request.Headers["OBPostReq"] == "true")
            {
                WriteResponse(true);
                return;
            }
            writer.Write("<script type=\"text/javascript\" src=\"" + m_Page.Request.Path + "?getScript=1\"></script>");
        }

        public void RenderOnLoadScript(HtmlTextWriter writer)
        {
            if (m_OnLoad.Length > 0)
                writer.Write("<script type=\"text/javascript\">window.addEventListener('load', function () {" + m_OnLoad + "});</script>");
        }

        private static string Text(object content)
        {
            object[] parts = content as object[];
            return parts == null ? (content == null ? null : content.ToString()) : string.Join("", Array.ConvertAll(parts, p => p is string ? (string)p : ""));
        }

        internal static string Json(string value)
        {
            if (value == null) return "null";
            StringBuilder json = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') json.Append('\\').Append(c);
                else if (c < ' ') json.AppendFormat("\\u{0:x4}", (int)c);
                else json.Append(c);
            }
            return json.Append('"').ToString();
        }
    }

    /// <summary>A part of a page that a callback renders again: its new HTML goes to the client, into its element.</summary>
    public class CallbackPanel : Control
    {
        public void Update() { UpdateIn(ClientID); }

        public void UpdateIn(string containerId)
        {
            StringWriter html = new StringWriter();
            using (HtmlTextWriter writer = new HtmlTextWriter(html))
                RenderChildren(writer);
            ScriptResponse response = ((Callback)FindCallback(Page)).GetNewScriptResponse(false);
            response.WriteResponse(html.ToString());
            response.WriteScript("document.getElementById(\"" + containerId + "\").innerHTML = response.content");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"" + ClientID + "\">");
            RenderChildren(writer);
            writer.Write("</div>");
        }

        private static Callback FindCallback(Page page)
        {
            return (Callback)page.GetType().GetProperty("InternalPB1", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(page, null);
        }
    }
}
