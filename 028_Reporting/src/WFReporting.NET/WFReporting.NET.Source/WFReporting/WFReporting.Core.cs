using System.Data;
using System.Data.SqlClient;
using log4net;
using AlmeZo.CALLEDOR.Utilities.Web;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    /// <summary>The piece of WFReporting that the widget methods of the other pieces share.</summary>
    public partial class WFReporting
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(WFReporting));

        /// <summary>The CALLEDOR database (db_CMConnectionString).</summary>
        private string strConnectionStr = new WebConnectionStrings("db_CMConnectionString").GetConnectionString();

        /// <summary>The console's address (ReadWebConnectionData).</summary>
        private string m_strCalledorWebUrl;

        private void AddCommandParameter(ref SqlCommand cmd, string name, string value, SqlDbType type)
        {
            cmd.Parameters.Add(name, type).Value = value;
        }
    }
}
