/*
 * Stores, loads, updates, deletes and shares custom views through ADO.NET, and each public method
 * opens its own connection through open. An insert writes three kinds of rows in one transaction:
 * the view row, its owner's tb_ResourceACL row with Sharable 0, and one tb_CustomCriteria row per
 * criterion. UpdateCustomView rewrites the view row only for its owner, then replaces all its
 * criteria rows. Deleting, sharing and unsharing go through ownerChange, which checks ownership
 * and makes the change in one batch. GetUIUsedCustomViewByID rebuilds a QueryDocWrapper from the
 * same columns that insertCriteria and InsertCustomView write.
 */
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Saved and one-time queries (custom views) in tb_CustomViews, their criteria in tb_CustomCriteria; each view
    /// is a resource of its owner in tb_ResourceACL, shared with every account when Sharable is 1.
    /// </summary>
    public static class CustomViewTable
    {
        /// <summary>
        /// Returns an already opened connection built from the string that connStr looks up under
        /// its ConnStrKey; each caller disposes it in a using block.
        /// </summary>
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
            // The id is made here so the same value can key the view row, the ACL row and the
            // criteria rows, and be returned to the caller.
            string id = System.Guid.NewGuid().ToString();
            // Both inserts and the criteria share one transaction: if any ExecuteNonQuery throws,
            // Commit is not reached and disposing the transaction rolls back, so no view row is
            // left without its ACL row or with only some criteria.
            using (SqlConnection connection = open(connStr))
            using (SqlTransaction transaction = connection.BeginTransaction())
            {
                SqlCommand command = new SqlCommand("INSERT INTO tb_CustomViews (CV_ID, CV_UserGuid, CV_BasedViewID, CV_Name, CV_ViewType, CV_CALLEDOROnly, CV_Saved, CV_ACLType) " +
                    "VALUES (@id, @user, @view, @name, @type, @only, @saved, @acl)", connection, transaction);
                command.Parameters.AddWithValue("@id", id);
                // A null user or name is stored as an empty string, not as NULL; the ACL owner
                // below follows the same rule.
                command.Parameters.AddWithValue("@user", doc.UserGuid ?? string.Empty);
                command.Parameters.AddWithValue("@view", doc.ViewID);
                command.Parameters.AddWithValue("@name", doc.Name ?? string.Empty);
                // The view type is stored by enum name, for example FunctionView, and
                // GetUIUsedCustomViewByID copies that text back unchanged.
                command.Parameters.AddWithValue("@type", doc.ViewType.ToString());
                command.Parameters.AddWithValue("@only", doc.OnlyCALLEDORSelected);
                command.Parameters.AddWithValue("@saved", saved);
                // The ACL type goes in as its integer value both here and as ResourceType below,
                // and the EXISTS check in UpdateCustomView matches the two columns against each
                // other.
                command.Parameters.AddWithValue("@acl", (int)aclType);
                command.ExecuteNonQuery();
                // A new view starts unshared; ShareCustomViewByGuid later sets Sharable to 1.
                command = new SqlCommand("INSERT INTO tb_ResourceACL (ResourceGuid, ResourceType, OwnerGuid, Sharable) VALUES (@id, @acl, @user, 0)", connection, transaction);
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@acl", (int)aclType);
                command.Parameters.AddWithValue("@user", doc.UserGuid ?? string.Empty);
                command.ExecuteNonQuery();
                insertCriteria(doc, id, connection, transaction);
                transaction.Commit();
            }
            return id;
        }

        /// <summary>
        /// Writes one row per criterion of the where clause inside the caller's transaction; an
        /// empty where clause writes nothing.
        /// </summary>
        private static void insertCriteria(QueryDocWrapper doc, string id, SqlConnection connection, SqlTransaction transaction)
        {
            foreach (Criterion criterion in doc.WhereClause)
            {
                SqlCommand command = new SqlCommand("INSERT INTO tb_CustomCriteria (CC_ID, CC_CustomViewID, CC_FieldID, CC_OperatorID, CC_Value, CC_ValueType, CC_Type, CC_MatchCondition) " +
                    "VALUES (@id, @view, @field, @op, @value, @valueType, @type, @match)", connection, transaction);
                // A criterion with no Guid gets a fresh one for its row, while the Criterion
                // object itself keeps null.
                command.Parameters.AddWithValue("@id", criterion.Guid ?? System.Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@view", id);
                command.Parameters.AddWithValue("@field", criterion.FieldId);
                command.Parameters.AddWithValue("@op", criterion.OperatorID);
                // The value is stored in its encoded form and read back into encodedValue, so no
                // decoding happens on either side.
                command.Parameters.AddWithValue("@value", criterion.encodedValue ?? string.Empty);
                command.Parameters.AddWithValue("@valueType", criterion.FieldType ?? string.Empty);
                command.Parameters.AddWithValue("@type", criterion.CriterionType ?? string.Empty);
                command.Parameters.AddWithValue("@match", criterion.MatchCondition ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives null both when no row has the id, since ExecuteScalar then returns null, and when
        /// the name is DBNull, since the as cast then yields null.
        /// </summary>
        public static string GetProfileNameByID(string id, IConnectionString connStr)
        {
            using (SqlConnection connection = open(connStr))
            {
                SqlCommand command = new SqlCommand("SELECT CV_Name FROM tb_CustomViews WHERE CV_ID = @id", connection);
                command.Parameters.AddWithValue("@id", id);
                return command.ExecuteScalar() as string;
            }
        }

        /// <summary>The view's name, owner flag and criteria become the document's; false when the view is not there or is not the document user's.</summary>
        public static bool UpdateCustomView(QueryDocWrapper doc, IConnectionString connStr)
        {
            using (SqlConnection connection = open(connStr))
            using (SqlTransaction transaction = connection.BeginTransaction())
            {
                // The EXISTS clause lets the update touch the row only when the document's user
                // owns the view under the view's own ACL type, so zero affected rows covers both a
                // missing view and another owner.
                SqlCommand command = new SqlCommand("UPDATE tb_CustomViews SET CV_Name = @name, CV_BasedViewID = @view, CV_ViewType = @type, CV_CALLEDOROnly = @only WHERE CV_ID = @id " +
                    "AND EXISTS (SELECT 1 FROM tb_ResourceACL WHERE ResourceGuid = CV_ID AND ResourceType = CV_ACLType AND OwnerGuid = @user)", connection, transaction);
                command.Parameters.AddWithValue("@id", doc.Guid);
                command.Parameters.AddWithValue("@user", doc.UserGuid ?? string.Empty);
                command.Parameters.AddWithValue("@name", doc.Name ?? string.Empty);
                command.Parameters.AddWithValue("@view", doc.ViewID);
                command.Parameters.AddWithValue("@type", doc.ViewType.ToString());
                command.Parameters.AddWithValue("@only", doc.OnlyCALLEDORSelected);
                // Returning here leaves the transaction uncommitted; its disposal rolls back, and
                // the stored criteria stay as they were.
                if (command.ExecuteNonQuery() == 0)
                {
                    return false;
                }
                // Criteria are replaced as a whole: every old row is deleted, then the current
                // where clause is written again under the same view id, reusing criterion Guids
                // that are set.
                command = new SqlCommand("DELETE FROM tb_CustomCriteria WHERE CC_CustomViewID = @id", connection, transaction);
                command.Parameters.AddWithValue("@id", doc.Guid);
                command.ExecuteNonQuery();
                insertCriteria(doc, doc.Guid, connection, transaction);
                transaction.Commit();
                return true;
            }
        }

        /// <summary>Runs the statement on the view if the account owns it as a resource of the type; false if not.</summary>
        private static bool ownerChange(string sql, string userGuid, string id, ResourceACLType aclType, IConnectionString connStr)
        {
            using (SqlConnection connection = open(connStr))
            {
                // Check and change run as one batch: when the owner row exists, sql runs and the
                // batch yields 1, else nothing runs and it yields 0. sql may use @id, @acl and
                // @user, bound below. Example: for a view owned by another account the IF fails
                // and the method returns false.
                SqlCommand command = new SqlCommand("IF EXISTS (SELECT 1 FROM tb_ResourceACL WHERE ResourceGuid = @id AND ResourceType = @acl AND OwnerGuid = @user) BEGIN " + sql + " SELECT 1 END ELSE SELECT 0", connection);
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@acl", (int)aclType);
                command.Parameters.AddWithValue("@user", userGuid);
                return System.Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
        }

        public static bool DeleteCustomViewByGuid(string userGuid, string id, ResourceACLType aclType, IConnectionString connStr)
        {
            // Deletes criteria first, then the view, then its ACL row, all only after the
            // ownership check passes.
            return ownerChange("DELETE FROM tb_CustomCriteria WHERE CC_CustomViewID = @id DELETE FROM tb_CustomViews WHERE CV_ID = @id DELETE FROM tb_ResourceACL WHERE ResourceGuid = @id",
                userGuid, id, aclType, connStr);
        }

        public static bool ShareCustomViewByGuid(string userGuid, string id, ResourceACLType aclType, IConnectionString connStr)
        {
            // Share and unshare differ only in the Sharable value written; both return false when
            // the account does not own the view.
            return ownerChange("UPDATE tb_ResourceACL SET Sharable = 1 WHERE ResourceGuid = @id", userGuid, id, aclType, connStr);
        }

        public static bool UnShareCustomViewByGuid(string userGuid, string id, ResourceACLType aclType, IConnectionString connStr)
        {
            return ownerChange("UPDATE tb_ResourceACL SET Sharable = 0 WHERE ResourceGuid = @id", userGuid, id, aclType, connStr);
        }

        /// <summary>The custom view as a query of the user's: null when there is none.</summary>
        public static QueryDocWrapper GetUIUsedCustomViewByID(string userGuid, string id, IConnectionString connStr)
        {
            // The view is looked up by id alone, and the given userGuid becomes the document's
            // user.
            using (SqlConnection connection = open(connStr))
            {
                DataTable view = new DataTable();
                SqlCommand command = new SqlCommand("SELECT * FROM tb_CustomViews WHERE CV_ID = @id", connection);
                command.Parameters.AddWithValue("@id", id);
                new SqlDataAdapter(command).Fill(view);
                if (view.Rows.Count == 0)
                {
                    // An unknown id gives null rather than an empty document.
                    return null;
                }
                QueryDocWrapper doc = new QueryDocWrapper();
                // The constructor made a new Guid, which the stored id replaces at once so a later
                // UpdateCustomView targets this view.
                doc.Guid = id;
                doc.UserGuid = userGuid;
                doc.Name = (string)view.Rows[0]["CV_Name"];
                doc.ViewID = (string)view.Rows[0]["CV_BasedViewID"];
                // The stored text goes straight into the QueryDoc, around the wrapper's ViewType
                // enum setter; InsertCustomView wrote it by enum name.
                doc.QueryDoc.ViewType = (string)view.Rows[0]["CV_ViewType"];
                // The columns are cast directly, so a DBNull in any of them throws
                // InvalidCastException; InsertCustomView writes empty strings rather than NULL for
                // name and user.
                doc.OnlyCALLEDORSelected = (bool)view.Rows[0]["CV_CALLEDOROnly"];
                // False marks the document as loaded from storage rather than newly built.
                doc.NewInstace = false;

                DataTable criteria = new DataTable();
                command = new SqlCommand("SELECT * FROM tb_CustomCriteria WHERE CC_CustomViewID = @id", connection);
                command.Parameters.AddWithValue("@id", id);
                new SqlDataAdapter(command).Fill(criteria);
                // Criteria are added in the order the SELECT returns them, which has no ORDER BY.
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
