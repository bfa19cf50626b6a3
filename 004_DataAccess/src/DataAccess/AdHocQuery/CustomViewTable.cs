using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Saved and one-time queries (custom views) in tb_CustomViews, their criteria in tb_CustomCriteria.
    /// </summary>
    public static class CustomViewTable
    {
        private static SqlConnection open(IConnectionString connStr)
        {
            string provider;
            SqlConnection connection = new SqlConnection(connStr.GetConnectionString(connStr.ConnStrKey, out provider));
            connection.Open();
            return connection;
        }

        /// <summary>Stores the query as a custom view of its owner; returns the new view's id.</summary>
        public static string InsertCustomView(QueryDocWrapper doc, bool saved, ResourceACLType aclType, IConnectionString connStr)
        {
            string id = System.Guid.NewGuid().ToString();
            using (SqlConnection connection = open(connStr))
            using (SqlTransaction transaction = connection.BeginTransaction())
            {
                SqlCommand command = new SqlCommand("INSERT INTO tb_CustomViews (CV_ID, CV_UserGuid, CV_BasedViewID, CV_Name, CV_ViewType, CV_CALLEDOROnly, CV_Saved, CV_ACLType) " +
                    "VALUES (@id, @user, @view, @name, @type, @only, @saved, @acl)", connection, transaction);
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@user", doc.UserGuid ?? string.Empty);
                command.Parameters.AddWithValue("@view", doc.ViewID);
                command.Parameters.AddWithValue("@name", doc.Name ?? string.Empty);
                command.Parameters.AddWithValue("@type", doc.ViewType.ToString());
                command.Parameters.AddWithValue("@only", doc.OnlyCALLEDORSelected);
                command.Parameters.AddWithValue("@saved", saved);
                command.Parameters.AddWithValue("@acl", (int)aclType);
                command.ExecuteNonQuery();
                foreach (Criterion criterion in doc.WhereClause)
                {
                    command = new SqlCommand("INSERT INTO tb_CustomCriteria (CC_ID, CC_CustomViewID, CC_FieldID, CC_OperatorID, CC_Value, CC_ValueType, CC_Type, CC_MatchCondition) " +
                        "VALUES (@id, @view, @field, @op, @value, @valueType, @type, @match)", connection, transaction);
                    command.Parameters.AddWithValue("@id", criterion.Guid ?? System.Guid.NewGuid().ToString());
                    command.Parameters.AddWithValue("@view", id);
                    command.Parameters.AddWithValue("@field", criterion.FieldId);
                    command.Parameters.AddWithValue("@op", criterion.OperatorID);
                    command.Parameters.AddWithValue("@value", criterion.encodedValue ?? string.Empty);
                    command.Parameters.AddWithValue("@valueType", criterion.FieldType ?? string.Empty);
                    command.Parameters.AddWithValue("@type", criterion.CriterionType ?? string.Empty);
                    command.Parameters.AddWithValue("@match", criterion.MatchCondition ?? string.Empty);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            return id;
        }

        /// <summary>The custom view as a query of the user's: null when there is none.</summary>
        public static QueryDocWrapper GetUIUsedCustomViewByID(string userGuid, string id, IConnectionString connStr)
        {
            using (SqlConnection connection = open(connStr))
            {
                DataTable view = new DataTable();
                SqlCommand command = new SqlCommand("SELECT * FROM tb_CustomViews WHERE CV_ID = @id", connection);
                command.Parameters.AddWithValue("@id", id);
                new SqlDataAdapter(command).Fill(view);
                if (view.Rows.Count == 0)
                {
                    return null;
                }
                QueryDocWrapper doc = new QueryDocWrapper();
                doc.Guid = id;
                doc.UserGuid = userGuid;
                doc.Name = (string)view.Rows[0]["CV_Name"];
                doc.ViewID = (string)view.Rows[0]["CV_BasedViewID"];
                doc.QueryDoc.ViewType = (string)view.Rows[0]["CV_ViewType"];
                doc.OnlyCALLEDORSelected = (bool)view.Rows[0]["CV_CALLEDOROnly"];
                doc.NewInstace = false;

                DataTable criteria = new DataTable();
                command = new SqlCommand("SELECT * FROM tb_CustomCriteria WHERE CC_CustomViewID = @id", connection);
                command.Parameters.AddWithValue("@id", id);
                new SqlDataAdapter(command).Fill(criteria);
                foreach (DataRow row in criteria.Rows)
                {
                    Criterion criterion = new Criterion();
                    criterion.Guid = (string)row["CC_ID"];
                    criterion.FieldId = (string)row["CC_FieldID"];
                    criterion.OperatorID = (string)row["CC_OperatorID"];
                    criterion.encodedValue = (string)row["CC_Value"];
                    criterion.FieldType = (string)row["CC_ValueType"];
                    criterion.CriterionType = (string)row["CC_Type"];
                    criterion.MatchCondition = (string)row["CC_MatchCondition"];
                    doc.AddCriterion(criterion);
                }
                return doc;
            }
        }
    }
}
