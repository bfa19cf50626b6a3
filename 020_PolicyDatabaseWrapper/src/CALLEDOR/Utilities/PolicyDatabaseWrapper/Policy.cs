/*
 * Exposes the policy database as static methods that run stored procedures or inline SQL through
 * ADO.NET and hand back DataTables, strings, counts or JSON. Each public method opens its own
 * SqlConnection from the passed connection string, adds typed parameters, and fills a DataTable or
 * DataSet or executes the command. Where a procedure's return value carries a status, it is read
 * through a ReturnValue parameter after execution, and non-zero codes become
 * PolicyDatabaseWrapperException. SqlExceptions are logged through the one static logger and
 * rethrown. GetPolicyInformation chains private helpers: it loads policies, rewrites their folder
 * targets using the same open connection, then adds a count from a second connection into the JSON
 * result.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using log4net;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
    /// <summary>
    /// Classes to wrap the policy database operations.
    /// </summary>
    public class Policy
    {
        /// <summary>
        /// Create policy.
        /// </summary>
        /// <param name="connStr">connection string</param>
        /// <param name="displayName">display name</param>
        /// <param name="scopeID">scope ID</param>
        /// <param name="profileID">profile ID</param>
        /// <param name="userID">creator</param>
        /// <param name="repeatCycleInMins">repeat cycle(minutes)</param>
        /// <param name="context">context</param>
        ///  <param name="lockFlag">lock flag for leaf</param>
        /// <returns>newly created policyID</returns>
        public static string CreatePolicy(
            string connStr,
            string displayName,
            string scopeID,
            string profileID,
            string userID,
            int repeatCycleInMins,
            string context,
            short lockFlag)
        {
            string policyID = string.Empty;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                // The catch takes only SqlException, so GUID parse errors and the
                // PolicyDatabaseWrapperException thrown below leave the method without being
                // logged here.
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_CreatePolicy", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = displayName;
                    // A null or empty scopeID is sent as SQL NULL; any other value must parse as a
                    // GUID or the constructor throws before the connection opens.
                    if (string.Empty == scopeID || null == scopeID)
                    {
                        cmd.Parameters.Add("@ScopeID", SqlDbType.UniqueIdentifier).Value = DBNull.Value;
                    }
                    else
                    {
                        cmd.Parameters.Add("@ScopeID", SqlDbType.UniqueIdentifier).Value = new Guid(scopeID);
                    }
                    // profileID has no empty-value mapping, so it must always be a parseable GUID
                    // string.
                    cmd.Parameters.Add("@ProfileID", SqlDbType.UniqueIdentifier).Value = new Guid(profileID);
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@RepeatCycleInMins", SqlDbType.Int).Value = repeatCycleInMins;
                    // Every policy created through this method is sent as activated; no caller
                    // input changes this value.
                    cmd.Parameters.Add("@IsActivated", SqlDbType.SmallInt).Value = 1;
                    // Only null maps to SQL NULL; an empty string is sent as an empty NVARCHAR.
                    cmd.Parameters.Add("@Context", SqlDbType.NVarChar, 2048).Value = (null == context)? (object)DBNull.Value : context ;
                    cmd.Parameters.Add("@LockFlag", SqlDbType.SmallInt).Value = lockFlag;

                    // The -1 seed is replaced by the procedure's RETURN value once execution
                    // finishes, so a value of 0 read later comes from the database.
                    SqlParameter oPara = cmd.Parameters.Add("@result", SqlDbType.Int);
                    oPara.Value = -1;
                    oPara.Direction = ParameterDirection.ReturnValue;

                    conn.Open();

                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    // Fill runs the procedure and reads its result set; the output and return
                    // values are only filled in after that reader is closed, which is why the
                    // check comes after Fill.
                    da.Fill(dt);

                    // Any non-zero return code is turned into an exception that carries the code,
                    // so no policyID is returned on failure.
                    if ((int)oPara.Value != 0)
                    {
                        throw new PolicyDatabaseWrapperException(string.Format(
                            "{0}: sp_Policy_CreatePolicy 'Invalid parameter' failure. Error code: {1}",
                            System.Reflection.MethodBase.GetCurrentMethod().Name, oPara.Value), (int)oPara.Value);
                    }

                    // The new ID is read from the first row of the result set and cast to string,
                    // so the procedure must return at least one row with a string PolicyID column;
                    // an empty table makes Rows[0] throw.
                    policyID = (string)dt.Rows[0]["PolicyID"];
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // The method name and SQL message are logged before the same exception object
                    // is thrown again to the caller.
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return policyID;
        }

        /// <summary>
        /// Runs sp_Policy_GetPolicyTable for a user and returns its single result set; skipDraft is
        /// passed through to the procedure as an integer without being checked.
        /// </summary>
        public static DataTable GetPolicyTable(string connStr, string userID, int skipDraft)
        {
            DataTable policyTable = new DataTable();

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPolicyTable", conn);

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@SkipDraft", SqlDbType.Int).Value = skipDraft;

                    conn.Open();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(policyTable);
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return policyTable;
        }

        /// <summary>
        /// Returns true when sp_CheckMenuIdByUserGuid yields any row for the given user GUID and
        /// the fixed menu ID, and false when it yields none.
        /// </summary>
        public static bool CheckPolicyPermission(string connStr, string userGuid)
        {
            bool isEnable = false;
            // The menu ID is fixed here, so callers cannot check any other menu through this
            // method.
            const int iMenuID = 2040;
            using (SqlConnection conn = new SqlConnection(connStr))
            using (SqlCommand cmd = new SqlCommand("sp_CheckMenuIdByUserGuid", conn))
            {
                cmd.CommandTimeout = 0; // 0 for indefinitely
                cmd.CommandType = CommandType.StoredProcedure;
                // The user GUID is sent as CHAR(36), which fits the hyphenated 36-character text
                // form of a GUID.
                cmd.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = userGuid;
                cmd.Parameters.Add("@iMenuID", SqlDbType.Int).Value = iMenuID;
                try
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only whether rows exist matters; no column values are read.
                        if (reader.HasRows)
                        {
                            isEnable = true;
                        }
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return isEnable;
        }

        /// <summary>
        /// Returns the UserGuid of one user in the '_SuperUsers' role, or an empty string when no
        /// such user exists.
        /// </summary>
        public static string GetRootUserGUID(string strConn)
        {
            using (SqlConnection conn = new SqlConnection(strConn))
            {
                SqlDataReader reader = null;
                try
                {
                    // TOP 1 has no ORDER BY, so when several users share the role, the query does
                    // not fix which one is returned.
                    SqlCommand cmd = new SqlCommand("select Top 1 UserGuid from v_UserInfo where RoleName = '_SuperUsers'", conn);
                    conn.Open();
                    reader = cmd.ExecuteReader();
                    string userGUID = string.Empty;
                    if (reader.Read())
                    {
                        // GetString expects the first column to hold a string value.
                        userGUID = reader.GetString(0);
                    }

                    return userGUID;
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.Error("Can not get user guid from user root");
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Create policy detail tasks.
        /// </summary>
        /// <param name="connStr">connection string</param>
        /// <param name="policyID">policyID</param>
        /// <param name="policyTasks">Output policy task datatable</param>
        /// <returns>policy operations effected rows</returns>
        public static int CreatePolicyTask(string connStr, string policyID, out DataTable policyTasks)
        {
            // Runs sp_Policy_CreatePolicyDetailTasks for one policy, fills the rows it returns
            // into the out table, and returns the procedure's return value.
            int effectedRows = 0;
            // The out table is created before any database work, so the parameter is assigned even
            // when the procedure returns no rows.
            policyTasks = new DataTable("PolicyTask");

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_CreatePolicyDetailTasks", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@PolicyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);

                    SqlParameter oPara = cmd.Parameters.Add("@result", SqlDbType.Int);
                    oPara.Value = -1;
                    oPara.Direction = ParameterDirection.ReturnValue;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(policyTasks);

                    // The return value is passed back as-is without a status check; the -1 seed
                    // remains only if the procedure sets no return value.
                    effectedRows = (int)oPara.Value;
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return effectedRows;
        }

        /// <summary>
        /// Loads a user's policy list for a product through sp_Policy_GetPolicyList and returns
        /// only the first result set.
        /// </summary>
        public static DataTable GetPolicyList(string connStr, string userID, string productID)
        {
            DataSet ds = new DataSet();
            // Appending the keyword gives the connection a 120-second open timeout; e.g.
            // "Server=s;Database=d" becomes "Server=s;Database=d;Connect Timeout=120".
            connStr += ";Connect Timeout=120";

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPolicyList", conn);

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = productID;
                    cmd.CommandTimeout = 120;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    // SelectCommand is the same command object built above, so this repeats the
                    // 120-second execution timeout.
                    da.SelectCommand.CommandTimeout = 120;
                    da.Fill(ds);

                    // The procedure must return at least two result sets; with fewer, Tables[1]
                    // throws before anything is returned.
                    ds.Tables[0].TableName = "PolicyList";
                    ds.Tables[1].TableName = "PolicyCount";

                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            // Only the list table is returned, but it stays a member of the DataSet, so the count
            // table remains reachable through its DataSet property.
            return ds.Tables["PolicyList"];
        }

        /// <summary>
        /// Same as GetPolicyList, but through sp_Policy_GetPolicyListTask, which can be limited to
        /// a list of policy IDs and uses the default connection timeouts.
        /// </summary>
        public static DataTable GetPolicyListTask(string connStr, string userID, string productID, string policyIDs)
        {
            DataSet ds = new DataSet();

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPolicyListTask", conn);

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = productID;
                    // When policyIDs is empty, @PolicyIDList is not added at all, so the procedure
                    // falls back to its own default for that parameter.
                    if (policyIDs != string.Empty)
                    {
                        // A size of -1 maps to VARCHAR(MAX), so the list length is not capped.
                        cmd.Parameters.Add("@PolicyIDList", SqlDbType.VarChar, -1).Value = policyIDs;
                    }

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);

                    ds.Tables[0].TableName = "PolicyList";
                    ds.Tables[1].TableName = "PolicyCount";
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return ds.Tables["PolicyList"];
        }

        public static DataTable GetPolicyListTask(string connStr)
        {
            // Passes empty user, product and ID list; because the empty list omits @PolicyIDList,
            // the procedure's default applies.
            return GetPolicyListTask(connStr, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Get rule list.
        /// </summary>
        /// <param name="connStr">connection string</param>
        /// <param name="productID">product ID</param>
        /// <param name="userID">user account</param>
        /// <returns>rule list table</returns>
        public static DataTable GetRuleList(string connStr, string userID, string productID)
        {
            DataSet ds = new DataSet();

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // The procedure must return two result sets: the rule rows first and a count
                    // second, which get the names below.
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetRuleList", conn);

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = productID;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);

                    ds.Tables[0].TableName = "RuleList";
                    ds.Tables[1].TableName = "RuleCount";
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return ds.Tables["RuleList"];
        }

        public static DataTable GetPolicyList(string connStr)
        {
            // Calls the full overload with empty user and product strings.
            return GetPolicyList(connStr, string.Empty, string.Empty);
        }

        /// <summary>
        /// Loads one policy through sp_Policy_GetPolicy and returns its table, linked to its scope
        /// detail rows by a nested relation.
        /// </summary>
        public static DataTable GetPolicy(string connStr, string policyID, string userID)
        {
            DataSet ds = new DataSet();

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPolicy", conn);

                    cmd.CommandType = CommandType.StoredProcedure;
                    // policyID must parse as a GUID, or the method throws before the connection
                    // opens.
                    cmd.Parameters.Add("@PolicyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);

                    ds.Tables[0].TableName = "Policy";
                    ds.Tables[1].TableName = "ScopeDetailList";

                    // The relation links Policy.PolicyID to ScopeDetailList.PolicyGuid; both
                    // columns must exist and have the same type, or Relations.Add throws.
                    ds.Relations.Add("Policy",
                            ds.Tables["Policy"].Columns["PolicyID"],
                            ds.Tables["ScopeDetailList"].Columns["PolicyGuid"]);

                    // A nested relation makes DataSet XML output put each scope detail row inside
                    // its parent policy element.
                    ds.Relations["Policy"].Nested = true;

                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            // The returned table still belongs to the DataSet, so callers can reach scope rows
            // through GetChildRows on the "Policy" relation.
            return ds.Tables["Policy"];
        }

        /// <summary>
        /// Runs sp_Policy_DeletePolicy for a list of policy IDs and returns the procedure's return
        /// value without treating any value as an error.
        /// </summary>
        public static int DeletePolicy(string connStr, string policyIDList, string userID)
        {
            int policyUpdate = 0;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_DeletePolicy", conn);

                    cmd.CommandType = CommandType.StoredProcedure;

                    // The ID list is passed as one VARCHAR(MAX) string; its format is left to the
                    // procedure.
                    cmd.Parameters.Add("@PolicyIDList", SqlDbType.VarChar, -1).Value = policyIDList;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    SqlParameter oPara = cmd.Parameters.Add("@result", SqlDbType.Int);
                    oPara.Value = 0;
                    oPara.Direction = ParameterDirection.ReturnValue;
                    
                    conn.Open();
                    cmd.ExecuteNonQuery();

                    policyUpdate = (int)oPara.Value; 
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return policyUpdate;
        }

        /// <summary>
        /// Updates a policy through sp_Policy_UpdatePolicy and throws
        /// PolicyDatabaseWrapperException when the procedure returns a non-zero code.
        /// </summary>
        public static void UpdatePolicy(
            string connStr,
            string policyID,
            string scopeID,
            string profileID,
            int repeatCycleInMins,
            string context,
            short lockFlag,
            string userID,
            string displayName)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_UpdatePolicy", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@PolicyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                    // Only the empty string maps to SQL NULL here; any other value, null included,
                    // goes to the Guid constructor and must parse.
                    if (string.Empty == scopeID)
                    {
                        cmd.Parameters.Add("@ScopeID", SqlDbType.UniqueIdentifier).Value = DBNull.Value;
                    }
                    else
                    {
                        cmd.Parameters.Add("@ScopeID", SqlDbType.UniqueIdentifier).Value = new Guid(scopeID);
                    }
                    if (string.Empty == profileID)
                    {
                        cmd.Parameters.Add("@ProfileID", SqlDbType.UniqueIdentifier).Value = DBNull.Value;
                    }
                    else
                    {
                        cmd.Parameters.Add("@ProfileID", SqlDbType.UniqueIdentifier).Value = new Guid(profileID);
                    }
                    cmd.Parameters.Add("@RepeatCycleInMins", SqlDbType.Int).Value = repeatCycleInMins;
                    // Context is sent as given, without the null-to-DBNull mapping used in
                    // CreatePolicy.
                    cmd.Parameters.Add("@Context", SqlDbType.NVarChar, 2048).Value = context;
                    cmd.Parameters.Add("@LockFlag", SqlDbType.SmallInt).Value = lockFlag;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = displayName;

                    SqlParameter oPara = cmd.Parameters.Add("@result", SqlDbType.Int);
                    oPara.Value = 0;
                    oPara.Direction = ParameterDirection.ReturnValue;

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    // Because the check runs inside the try block but is not a SqlException, the
                    // wrapper exception reaches the caller without being logged here.
                    if ((int)oPara.Value != 0)
                    {
                        throw new PolicyDatabaseWrapperException(string.Format(
                            "{0}: sp_Policy_UpdatePolicy 'Invalid parameter' failure. Error code: {1}",
                            System.Reflection.MethodBase.GetCurrentMethod().Name, oPara.Value), (int)oPara.Value);
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Runs sp_Policy_GetPolicyProfileIDList for a list of policy IDs and joins the ProfileID
        /// of every returned row into one semicolon-separated string.
        /// </summary>
        public static string GetPolicyProfileIDList(string connStr, string policyIDList)
        {
            DataTable dt = new DataTable("PolicyProfileIDList");
            string profileIDArray = string.Empty;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPolicyProfileIDList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@PolicyIDList", SqlDbType.VarChar, -1).Value = policyIDList;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    da.Fill(dt);

                    foreach (DataRow row in dt.Rows)
                    {
                        // The separator is added only once the string is non-empty, so rows a, b,
                        // c give "a;b;c" and no rows give "". If the first ProfileID is null, its
                        // ToString is empty, so rows null, b give "b".
                        if (profileIDArray == string.Empty)
                        {
                            profileIDArray += row["ProfileID"].ToString();
                        }
                        else
                        {
                            profileIDArray += string.Format(";{0}", row["ProfileID"].ToString());
                        }
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return profileIDArray;
        }

        /// <summary>
        /// Returns the rows of sp_Policy_GetConnectionInfo for one target, in a table named
        /// "ConnectionInfo".
        /// </summary>
        public static DataTable GetConnectionInfo(string connStr, string targetGuid)
        {
            DataTable dt = new DataTable("ConnectionInfo");

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetConnectionInfo", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The target GUID is sent as VARCHAR(36) text, not parsed, so its format is
                    // checked only by the procedure.
                    cmd.Parameters.Add("@TargetGuid", SqlDbType.VarChar, 36).Value = targetGuid;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns the rows of sp_Policy_GetPLSInfo for one target, in a table named "PLSInfo",
        /// using the same pattern as GetConnectionInfo.
        /// </summary>
        public static DataTable GetPLSInfo(string connStr, string targetGuid)
        {
            DataTable dt = new DataTable("PLSInfo");

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPLSInfo", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@TargetGuid", SqlDbType.VarChar, 36).Value = targetGuid;

                    conn.Open();

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns the result of sp_Policy_GetPolicyListTotalCount for a user and product, in a
        /// table named "PolicyListTotalCount".
        /// </summary>
        public static DataTable GetPolicyListTotalCount(string connStr, string userID, string productID)
        {
            DataTable dt = new DataTable("PolicyListTotalCount");

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetPolicyListTotalCount", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
                    cmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = productID;
 
                    conn.Open();
                    
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw ex;
                }
            }

            return dt;
        }

        /// <summary>
        /// Runs sp_Policy_UpdateJournal for one policy and turns its return code into three
        /// outcomes: 0 succeeds, -2 is logged and skipped, and any other value throws.
        /// </summary>
        public static void UpdatePolicyJournal(string connStr, string policyID)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_UpdateJournal", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@PolicyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);

                    SqlParameter oPara = cmd.Parameters.Add("@result", SqlDbType.Int);
                    oPara.Value = 0;
                    oPara.Direction = ParameterDirection.ReturnValue;

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    if ((int)oPara.Value != 0)
                    {
                        // Only -2 is treated as non-fatal; it is logged at info level and the
                        // method returns normally.
                        if (-2 == (int)oPara.Value)
                        {
                            m_logger.InfoFormat("{0}: PolicyID = {1} doesn't need to store its policy journal. Skip it.",
                                System.Reflection.MethodBase.GetCurrentMethod().Name, policyID);
                        }
                        else
                        {
                            string msg = string.Format("{0}: sp_Policy_UpdateJournal 'Invalid parameter' failure. PolicyID = {1}. Error code: {2}",
                                System.Reflection.MethodBase.GetCurrentMethod().Name, policyID, oPara.Value);
                            throw new PolicyDatabaseWrapperException(msg, (int)oPara.Value);
                        }
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    m_logger.ErrorFormat("{0}: PolicyID = {1}. Exception: {2}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name, policyID, ex.Message);
                    throw ex;
                }
            }
        }


        /// <summary>
        /// Returns the Password column of the user whose account ID matches, read through a join
        /// from tb_Account to tb_UserInfo.
        /// </summary>
        public static string GetPassword(string connStr, string account)
        {
            // Prepare the connection
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                // Generate the query
                string text = "SELECT UI.Password from tb_UserInfo UI INNER JOIN tb_Account A ON UI.UserGuid = A.Guid WHERE A.ID = @account";
                using (SqlCommand cmd = new SqlCommand(text, conn))
                {
                    // A null account is sent as an empty string, so the query still runs and
                    // usually matches nothing.
                    cmd.Parameters.AddWithValue("@account", account ?? string.Empty);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        DataTable dt = new DataTable();
                        dt.Load(rd);
                        // Anything other than exactly one matching row, zero or several, gives an
                        // empty string. A NULL password also comes back empty through ToString.
                        if (1 != dt.Rows.Count)
                        {
                            return string.Empty;
                        }
                        return dt.Rows[0][0].ToString();
                    }
                }
            }
        }


        /// <summary>
        /// Builds a JSON string of policies for a product type and, when the converted JSON has an
        /// object under "DocumentElement", adds a WithoutPolicyCount property to it.
        /// </summary>
        public static string GetPolicyInformation(string connStr, string productType)
        {
            //--read CALLEDOR.db  and get policies--
            DataTable dt = GetPoliciesOfProductType(connStr, productType);
            dt.TableName = "Policies";
            // The table is named "Policies" before conversion, since the converter works from the
            // table as given.
            string json = PolicyUtility.ConvertToJSON(dt, false);
            // When DocumentElement is missing or is not an object, the JSON is returned unchanged,
            // and the count query on the second connection is not run.
            JObject jobRoot = JObject.Parse(json);
            //if policy is empty, count number is empty.
            if (null == jobRoot["DocumentElement"] as JObject) { m_logger.Debug("joRoot[\"DocumentElement\"] is null"); return json; }
            //--read PLSDB  get count number of  policies--
            string withoutPolicyCount = GetWithoutPolicyCount(connStr, productType);
            // The JSON is parsed again so the count can be added to a fresh object, and the result
            // is reformatted by JObject.ToString.
            JObject joResult = JObject.Parse(json);
            ((JObject)joResult["DocumentElement"]).Add("WithoutPolicyCount", withoutPolicyCount);
            return joResult.ToString();
        }

        /// <summary>
        /// Loads the rows of sp_GetPolicyListAndCount for a product type into a table, then
        /// rewrites each PolicyTarget on the same still-open connection.
        /// </summary>
        private static DataTable GetPoliciesOfProductType(string connStr, string productType)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                string storedProc = "sp_GetPolicyListAndCount";
                using (SqlCommand cmd = new SqlCommand(storedProc, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@strProductType", productType));
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        DataTable dt = new DataTable();
                        dt.Load(rd);
                        // The folder lookups reuse this connection, so they must run inside the
                        // using block before it is disposed.
                        TranslateGuidListOfPolicyTarget(ref dt, conn);
                        return dt;
                    }
                }
            }
        }

        /// <summary>
        /// Returns, as a string, the number of tree nodes for PLS entries with Status 7 and the
        /// given product that have no policy record, an unlocked one (PolicyLock = 0), or no
        /// PolicyGuid.
        /// </summary>
        private static string GetWithoutPolicyCount(string connStr, string productType)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                // COUNT of tb_TreeNode.Guid skips NULLs, so PLS rows without a matching tree node
                // are not counted even though the LEFT JOIN keeps them.
                string text =
                    @"SELECT ISNULL(COUNT(tb_TreeNode.Guid),0) AS WithPolicyCount
                                   FROM 
                                        (SELECT * FROM tb_EntityPLSInfo WITH(NOLOCK) WHERE Status = 7) AS PLS
                                   LEFT JOIN tb_EntityPolicyInfo WITH(NOLOCK) 
                                        ON (PLS.EntityID = tb_EntityPolicyInfo.EntityGuid AND PLS.ProductID = tb_EntityPolicyInfo.PolicyType)
                                   LEFT JOIN tb_TreeNode WITH (NOLOCK) 
                                        ON tb_TreeNode.Guid = PLS.EntityID
                                   WHERE 
                                        (EntityGuid IS NULL OR tb_EntityPolicyInfo.PolicyLock = 0 OR tb_EntityPolicyInfo.PolicyGuid IS NULL) AND PLS.ProductID = CONVERT(VARCHAR, @productType)";

                using (SqlCommand cmd = new SqlCommand(text, conn))
                {
                    cmd.Parameters.Add("@productType", SqlDbType.VarChar, 12).Value = productType;
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        DataTable dt = new DataTable();
                        dt.Load(rd);
                        // An aggregate without GROUP BY always returns one row, so Rows[0] exists
                        // even when nothing matches, giving "0".
                        return dt.Rows[0]["WithPolicyCount"].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// For each row, replaces a JSON-object PolicyTarget that has a "folder" object with a copy
        /// that also holds a readable "folder_for_ui" string.
        /// </summary>
        private static void TranslateGuidListOfPolicyTarget(ref DataTable dt, SqlConnection conn)
        {
            for (int i = 0; i < dt.Rows.Count; ++i)
            {
                // A NULL PolicyTarget becomes an empty string, which fails the JSON test, so that
                // row is left unchanged.
                string target = dt.Rows[i]["PolicyTarget"].ToString();

                // IsJsonFormat also accepts array text, so the extra "{" check limits rewriting to
                // objects that JObject.Parse can read.
                if (IsJsonFormat(target) == true && target.Trim().StartsWith("{"))
                {
                    JObject joRoot = JObject.Parse(target);

                    // contain instanceID and folder
                    JObject joFolder = joRoot["folder"] as JObject;
                    if (joFolder != null)
                    {
                        // The inner "folder" value is taken as the semicolon-separated GUID list;
                        // if that key is missing, the indexer returns null and ToString throws.
                        string folderPara = joFolder["folder"].ToString();
                        string targetFolder = GetFoldersFromGuids(folderPara, conn);
                        joFolder["folder_for_ui"] = targetFolder;
                    }
                    // The cell is rewritten even when no folder object exists, so every object
                    // target comes back in JObject.ToString formatting.
                    dt.Rows[i]["PolicyTarget"] = joRoot.ToString();
                }
            }
        }

        /// <summary>
        /// Turns a semicolon-separated list of tree node GUIDs into a comma-separated string of
        /// display names, using the caller's open connection.
        /// </summary>
        private static string GetFoldersFromGuids(string guids, SqlConnection conn)
        {
            // Each GUID is matched through dbo.fn_Split's column s. The self-join adds the
            // parent's name, which stays NULL for nodes without a parent row.
            string text =
                @"SELECT TN.DisplayName as DisplayName, 
		                                TN.Type, 
		                                TN2.DisplayName as ParentDisplayName 
	                            FROM tb_TreeNode TN 
	                            INNER JOIN (SELECT s from dbo.fn_Split(';', @guids)) GuidList ON TN.GUID = GuidList.s
	                            LEFT JOIN tb_TreeNode TN2 ON TN.ParentGuid = TN2.Guid";

            using (SqlCommand cmd = new SqlCommand(text, conn))
            {
                cmd.Parameters.Add("@guids", SqlDbType.NVarChar, 4000).Value = guids;
                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    dt.Load(rd);
                    StringBuilder sb = new StringBuilder(string.Empty);
                    // The delimiter is empty for the first item and ", " after that, so nodes A
                    // (Type 3, parent P) and B (other type) give "P/A, B".
                    string delim = "";
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        sb.Append(delim);
                        delim = ", ";

                        // Only rows whose Type reads as "3" are prefixed with their parent's
                        // display name; the query sets no row order.
                        if (dt.Rows[i]["Type"].ToString() == "3")
                        {
                            sb.Append(string.Format("{0}/{1}", dt.Rows[i]["ParentDisplayName"].ToString(), dt.Rows[i]["DisplayName"].ToString()));
                        }
                        else
                        {
                            sb.Append(dt.Rows[i]["DisplayName"].ToString());
                        }
                    }
                    // No matching GUIDs give an empty string.
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Checks only that the trimmed text starts and ends with matching braces or square
        /// brackets; the content in between is not validated, so "{x}" passes and "[1,2" fails.
        /// </summary>
        private static bool IsJsonFormat(string input)
        {
            input = input.Trim();
            if (input.StartsWith("{") && input.EndsWith("}"))
            { return true; }
            else if (input.StartsWith("[") && input.EndsWith("]"))
            { return true; }
            return false;
        }

        /// <summary>
        /// One static logger, shared by every method, records SQL errors and the journal skip
        /// message under this class's name.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(Policy));
    }
}
