using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace AlmeZo.CALLEDOR.WebApp
{
    /// <summary>
    /// Login.aspx, the console's challenge-response sign-in.
    /// Without "user": answers a new random challenge, kept in a new session (LoginSessionIDManager).
    /// With "user" and "password" (lower-case hex HMAC-MD5, keyed by the challenge, of the MD5 hex of the
    /// password): checks them through the membership provider, puts the user into Session["UserInfo"] and
    /// registers the session for the widget requests (Application[session id]). A challenge serves one try.
    /// </summary>
    public class Login : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpSessionState session = context.Session;
            string user = context.Request.Params["user"];
            context.Response.ContentType = "text/plain";
            if (string.IsNullOrEmpty(user))
            {
                byte[] random = new byte[16];
                new RNGCryptoServiceProvider().GetBytes(random);
                string challenge = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                session[Global.SESSION_RANDOM_CHALLENGE] = challenge;
                context.Response.Write(challenge);
                return;
            }

            string issued = session[Global.SESSION_RANDOM_CHALLENGE] as string;
            session.Remove(Global.SESSION_RANDOM_CHALLENGE);
            CALLEDOR_MembershipProvider provider = (CALLEDOR_MembershipProvider)Membership.Provider;
            if (issued == null || !provider.ValidateUser(user, context.Request.Params["password"], issued))
            {
                context.Response.StatusCode = 403;
                context.Response.Write("FAILURE");
                return;
            }
            session[Global.SESSION_USER_INFORMATION] = provider.GetUser(user);
            context.Application[session.SessionID] = user;
            context.Response.Write("OK");
        }
    }
}
