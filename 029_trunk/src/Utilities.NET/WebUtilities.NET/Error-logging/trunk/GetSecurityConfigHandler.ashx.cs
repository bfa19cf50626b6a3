using System;
using System.Web;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Web;
using System.Web.SessionState;
using System.Web.Security;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using System.IO;
using Newtonsoft.Json;
using log4net;

using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule
{
    /// <summary>
    /// Summary description for GetSecurityConfigHandler
    /// </summary>
    public class GetSecurityConfigHandler : IHttpHandler, IReadOnlySessionState
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(GetSecurityConfigHandler));

        public bool IsReusable
        {
            get { return false; }
        }

		/// <summary>
		/// Work around for Widget's with session problem.
		/// The problem happens when requesting files from CM on Widget. 
		/// Since w/o session object for CM, CM will redirect request to SignOut.aspx.
		/// To solve this problem, an extra check is made on top of session object to see
		/// if the request has aSessionId with value same to CM's application ID. 
		/// This means that the request is sent from a Widget for CM.
		/// </summary>
		private bool CheckWFRequestSession( HttpContext context )
		{
			HttpCookie cookie = context.Request.Cookies["ASP_NET_SessionId"];
			bool res = false;
			if(cookie != null && context.Application[cookie.Value] != null)
				res = ((CALLEDOR_MembershipProvider)Membership.Provider).GetUser(context.Application[cookie.Value] as string) != null; // a session that Login registered for its user
			return res;
		}

        public void ProcessRequest(HttpContext context)
        {
			m_logger.Info("===> ProcessRequest()");
            
            HttpRequest request = context.Request;
			HttpResponse response = context.Response;
			HttpServerUtility server = context.Server;

			if(!request.IsLocal)
			{
                m_logger.WarnFormat("This is not a local request. User host name is [{0}], User host address is [{1}].",
                                        request.UserHostName,request.UserHostAddress );

                response.Write("FAILURE. This is not a local request!");
			}
			else if( HttpContext.Current.Session["UserInfo"] != null || CheckWFRequestSession( context ) )
            {
                ServerSettingController serverSettingController = new ServerSettingController();
                serverSettingController.RetrieveDataFromDatabase();

                ServerSetting[] serverSettings;
                serverSettingController.GetServerSettings(short.Parse(request.Params["Type"]),
                                                        out serverSettings);

                StringBuilder sb = new StringBuilder();
                StringWriter sw = new StringWriter(sb);

                JsonWriter writer = new JsonTextWriter(sw);
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;

                writer.WriteStartArray();
                foreach (ServerSetting ss in serverSettings)
                {
                    writer.WriteStartObject();

                    writer.WritePropertyName(ServerSettingController.COLUMNS_SERVERSETTING.ID.ToString());
                    writer.WriteValue(ss.ID.ToString());

                    writer.WritePropertyName(ServerSettingController.COLUMNS_SERVERSETTING.Host.ToString());
                    writer.WriteValue(ss.Host);

                    writer.WritePropertyName(ServerSettingController.COLUMNS_SERVERSETTING.Port.ToString());
                    writer.WriteValue(ss.Port.ToString());

                    writer.WritePropertyName(ServerSettingController.COLUMNS_SERVERSETTING.Username.ToString());
                    writer.WriteValue(ss.Username);

                    writer.WritePropertyName(ServerSettingController.COLUMNS_SERVERSETTING.Password.ToString());
                    writer.WriteValue(ss.Password);  

                    writer.WritePropertyName(ServerSettingController.COLUMNS_SERVERSETTING.Others.ToString());

                    if (ss.Others.Length > 0)
                        writer.WriteRawValue(ss.Others);
                    else
                        writer.WriteValue((object)null);


                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                response.Write(sb.ToString());
            }
            else
            {
                server.Transfer("~/SignOut.aspx");
            }
            
            m_logger.Info("<=== ProcessRequest()");
        }//ProcessRequest
    }//GetSecurityConfigHandler
}//AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule
