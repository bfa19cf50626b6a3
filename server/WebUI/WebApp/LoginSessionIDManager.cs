using System.Web;
using System.Web.SessionState;

namespace AlmeZo.CALLEDOR.WebApp
{
    /// <summary>
    /// The console's session IDs (Web.Config, sessionState sessionIDManagerType): each sign-in starts a new session.
    /// Login.aspx's challenge request reads no session ID, so ASP.NET gives it a new one; the sign-in that answers the
    /// challenge is then made in a session that nobody knew before it, never in one that the client brought along.
    /// </summary>
    public class LoginSessionIDManager : SessionIDManager, ISessionIDManager
    {
        public new string GetSessionID(HttpContext context)
        {
            bool challenge = context.Handler is Login && string.IsNullOrEmpty(context.Request.Params["user"]);
            return challenge ? null : base.GetSessionID(context);
        }
    }
}
