using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.WFUtility
{
    /// <summary>The widgets' database access and settings.</summary>
    public class WFXMLUtilty
    {
        /// <summary>The outcome of the DLP role check.</summary>
        public class DLPRoleResult : DLP_XMLRESULTTYPE
        {
            public int Role;
            public string UserName;
            public string DomainName;
        }

        private string m_connectionString = new WebConnectionStrings("db_CMConnectionString").GetConnectionString();

        /// <summary>The root node of the product tree (column Guid).</summary>
        public DataTable GetParentNode()
        {
            return GetDBResult(new SqlCommand("SELECT Guid FROM tb_SystemNode WHERE Type = 1"));
        }

        public DataTable GetDBResult(SqlCommand command)
        {
            using (SqlConnection connection = new SqlConnection(m_connectionString))
            {
                command.Connection = connection;
                DataTable table = new DataTable();
                new SqlDataAdapter(command).Fill(table);
                return table;
            }
        }

        public object GetDBScalarResult(SqlCommand command)
        {
            using (SqlConnection connection = new SqlConnection(m_connectionString))
            {
                connection.Open();
                command.Connection = connection;
                return command.ExecuteScalar();
            }
        }

        /// <summary>The date format of the per-day chart labels.</summary>
        public string GetShortDateFormat()
        {
            return "MM/dd";
        }

        /// <summary>"1" when the Smart Protection Network feedback is on (SystemConfiguration m_iSPNFeedbackEnable).</summary>
        public string GetFeedBackConfiguration()
        {
            return GetSystemConfiguration("m_iSPNFeedbackEnable");
        }

        /// <summary>The industry of this installation, for the SPN industry numbers (SystemConfiguration m_iIndustryCategoryId).</summary>
        public string GetIndustryCategoryId()
        {
            return GetSystemConfiguration("m_iIndustryCategoryId");
        }

        private static string GetSystemConfiguration(string name)
        {
            SystemConfigurationXmlWrapper configuration = new SystemConfigurationXmlWrapper();
            configuration.LoadFromFile("");
            return configuration.GetValueByParameterName(name);
        }

        /// <summary>The rows sorted by a column (and a second one), in the given direction; as they are without a column.</summary>
        public DataRow[] AlphabeticSort(DataTable table, string direction, string field, string secondField)
        {
            if (string.IsNullOrEmpty(field) || !table.Columns.Contains(field))
            {
                return table.Select();
            }
            string sort = "[" + field + "] " + direction;
            if (!string.IsNullOrEmpty(secondField) && table.Columns.Contains(secondField))
            {
                sort += ", [" + secondField + "] " + direction;
            }
            return table.Select("", sort);
        }

        /// <summary>A DLP compliance officer may see the DLP incidents.</summary>
        public DLPRoleResult Validate_User_RoleByUserGuid(CALLEDOR_MembershipUser user)
        {
            DLPRoleResult result = new DLPRoleResult();
            DLP_RoleType.Auth auth = user.IsDLPComplianceOfficer ? DLP_RoleType.Auth.Authenciated : DLP_RoleType.Auth.NotAuthenciated;
            result.Authorization = auth.ToString("d");
            result.Role = (int)auth;
            result.UserName = user.UserName;
            result.DomainName = user.DomainName;
            return result;
        }
    }
}
