using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using Newtonsoft.Json.Linq;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility
{
    /// <summary>
    /// The widget resource request (WIDGET_RESOURCE): the form field "resource" names a resource, "criteria" is its
    /// JSON ({"WidgetID": .., "OutputType": .., "Parameters": [..]}), as the widgets' drill-down links give them.
    /// /EndpointResource/WidgetDrillDown of the C&amp;C timeline (modCnCTimeline; parameters user, root node, reference
    /// key, selection, day range, C&amp;C destination or __ALL__, day yyyy-MM-dd) answers the callbacks of that day:
    /// {"Data": [{ID, EntityGuid, ClientHostName, CnCDestination, LogReceivedTime}, ..]}. The scope is the signed-in
    /// user's, as in every widget handler; the user GUID among the parameters is not used.
    /// </summary>
    public class WidgetResourceController
    {
        private static Dictionary<string, Func<CALLEDOR_MembershipUser, JObject, string>> s_resources;

        /// <summary>Registers the resources once.</summary>
        public static void LoadAssembly()
        {
            if (s_resources == null)
            {
                Dictionary<string, Func<CALLEDOR_MembershipUser, JObject, string>> resources = new Dictionary<string, Func<CALLEDOR_MembershipUser, JObject, string>>(StringComparer.OrdinalIgnoreCase);
                resources.Add("/EndpointResource/WidgetDrillDown", WidgetDrillDown);
                s_resources = resources;
            }
        }

        public string Dispatch(CALLEDOR_MembershipUser user)
        {
            HttpRequest request = HttpContext.Current.Request;
            Func<CALLEDOR_MembershipUser, JObject, string> resource;
            if (s_resources == null || request["resource"] == null || !s_resources.TryGetValue(request["resource"], out resource))
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            return resource(user, JObject.Parse(request["criteria"] ?? "{}"));
        }

        private static string WidgetDrillDown(CALLEDOR_MembershipUser user, JObject criteria)
        {
            JArray parameters = (JArray)criteria["Parameters"];
            if ((string)criteria["WidgetID"] != "modCnCTimeline" || parameters == null || parameters.Count < 7)
            {
                return new WFJSON().ConvertToJSON(new WFJSON.ActionResult(ResultCode.SQLERR));
            }
            DataTable table = new DataTable("Data");
            using (SqlConnection connection = new SqlConnection(new WebConnectionStrings("db_CMConnectionString").GetConnectionString()))
            {
                SqlCommand command = new SqlCommand("SELECT ID, EntityGuid, ClientHostName, CnCDestination, LogReceivedTime "
                    + "FROM fn_CnC_Logs(@UserGuid, @ReferenceKey, @UserSelection, '') WHERE LogReceivedTime >= @Day AND LogReceivedTime < DATEADD(day, 1, @Day) "
                    + "AND (@Target = '__ALL__' OR CnCDestination = @Target) ORDER BY LogReceivedTime, ID", connection);
                command.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = user.UserGuid;
                command.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = (string)parameters[2];
                command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = int.Parse((string)parameters[3]);
                command.Parameters.Add("@Target", SqlDbType.NVarChar).Value = (string)parameters[5];
                command.Parameters.Add("@Day", SqlDbType.DateTime).Value = DateTime.Parse((string)parameters[6]);
                new SqlDataAdapter(command).Fill(table);
            }
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("Data", table);
            return new WFJSON().SerializeToJSON(result);
        }
    }
}
