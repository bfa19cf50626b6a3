using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using log4net;
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    /// <summary>
    /// WFReportingHandler.ashx, the entry of the dashboard widgets, to which the widget front end posts its forms.
    /// The signed-in user comes from Session["UserInfo"] or, for the widget front end, from the session that the
    /// ASP_NET_SessionId cookie names (registered in Application at sign-in); without one the request goes to
    /// SignOut.aspx. Fields: T the WFRequestType number, D the day range, WID the widget, TIME the client's time
    /// (ISO 8601; now when absent). The handler of T writes the answer. With SCOPE=get the answer is the widget's
    /// tree scope, with SCOPE=post the scope is saved from ENTITY (tree node GUIDs, comma separated).
    /// </summary>
    public class WFReportingHandler : IHttpHandler, IRequiresSessionState
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(WFReportingHandler));

        private static readonly AFMap s_handlers = new AFMap(typeof(WidgetBaseHandler).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(WidgetBaseHandler)) && !t.IsAbstract)
            .Select(t => (WidgetBaseHandler)Activator.CreateInstance(t))
            .Select(h => new AFPair(h.RequestType, h)).ToArray());

        public bool IsReusable
        {
            get { return false; }
        }

        private static CALLEDOR_MembershipUser GetUser(HttpContext context)
        {
            CALLEDOR_MembershipUser user = context.Session[Global.SESSION_USER_INFORMATION] as CALLEDOR_MembershipUser;
            HttpCookie cookie = context.Request.Cookies["ASP_NET_SessionId"];
            if (user == null && cookie != null && context.Application[cookie.Value] != null)
            {
                user = ((CALLEDOR_MembershipProvider)Membership.Provider).GetUser((string)context.Application[cookie.Value]) as CALLEDOR_MembershipUser;
            }
            return user;
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            CALLEDOR_MembershipUser user = GetUser(context);
            if (user == null)
            {
                context.Server.Transfer("~/SignOut.aspx");
                return;
            }

            int number;
            IWFCommander handler = null;
            if (!int.TryParse(request["T"], out number) || !Enum.IsDefined(typeof(WFRequestType), number)
                || request["SCOPE"] == null && !s_handlers.TryGetValue((WFRequestType)number, out handler))
            {
                context.Response.StatusCode = 400;
                context.Response.Write("Unknown widget request type: " + HttpUtility.HtmlEncode(request["T"]));
                return;
            }

            DateTime currentTime = string.IsNullOrEmpty(request["TIME"]) ? DateTime.UtcNow
                : DateTime.Parse(request["TIME"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            string wid = request["WID"] ?? "";
            m_log.DebugFormat("widget request T={0}, D={1}, WID={2}, user={3}", (WFRequestType)number, request["D"], wid, user.UserName);

            string answer;
            if (request["SCOPE"] == "get")
            {
                answer = new WFReporting(request["T"]).CMScope(user, currentTime, wid, request);
            }
            else if (request["SCOPE"] == "post")
            {
                answer = new WFReporting(request["T"]).PostCMScope(user, wid, request["ENTITY"], currentTime);
            }
            else
            {
                WFDayRange dayRange = string.IsNullOrEmpty(request["D"]) ? WFDayRange.OneDay : (WFDayRange)int.Parse(request["D"]);
                string loginToken = user.LoginToken, nodeInfo = "";
                string pageApInfo;
                user.GetPageApInfo(out pageApInfo, ref loginToken, ref nodeInfo);
                answer = handler.Execute(request, user, currentTime, dayRange, wid, pageApInfo);
            }
            context.Response.ContentType = answer.StartsWith("<") ? "text/xml" : "application/json";
            context.Response.Write(answer);
        }
    }
}
