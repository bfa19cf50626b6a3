using System;
using System.Web.SessionState;
using System.Web.UI;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace AlmeZo.CALLEDOR.WebApp
{
    /// <summary>
    /// SignOut.aspx: ends the session of the signed-in user. The console also transfers requests without a
    /// session here (Server.Transfer takes only pages, hence a Page).
    /// </summary>
    public class SignOut : Page, IRequiresSessionState
    {
        protected override void OnLoad(EventArgs e)
        {
            CALLEDOR_MembershipUser user = Session[Global.SESSION_USER_INFORMATION] as CALLEDOR_MembershipUser;
            if (user != null)
            {
                user.UnRegisterLoginToken();
            }
            Application.Remove(Session.SessionID);
            Session.Abandon();
            Response.ContentType = "text/plain";
            Response.Write("Signed out");
        }
    }
}
