/*
 * Implements an ASP.NET role provider whose roles are rows of tb_Account with Type 2, with user
 * membership read from the v_UsersInRoles view and changed through stored procedures. Initialize
 * must run first, because it sets the connection string that every query method reads and
 * configures log4net. Each public method opens its own SqlConnection, runs one query or stored
 * procedure, and closes it in a finally block. Most SqlExceptions are logged and swallowed, so
 * failures show up as empty arrays, false, null or empty strings rather than as exceptions. Role
 * creation and update also replace a role's menu rows in tb_AccountMenuRelation inside a
 * transaction.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Configuration.Provider;
using System.Web.Configuration;
using System.Web.Security;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Data;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager
{
    /// <summary>
    /// Besides the standard RoleProvider overrides, this class adds methods that look roles up by
    /// Guid, load full role records, and keep each role's menu list.
    /// </summary>
    public sealed class CALLEDOR_RoleProvider : RoleProvider
    {
        /// <summary>
        /// One logger shared by every instance; its configuration is loaded by InitLog4net during
        /// Initialize.
        /// </summary>
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(CALLEDOR_RoleProvider));

        #region "Private Variables"

        /// <summary>
        /// The trailing space lets callers append a WHERE clause directly. The column order must
        /// match enRoleInfoColumn, because GetRoleFromReader reads columns by ordinal.
        /// </summary>
        private const string QUERY_ACCOUNT_TYPE_INFO = "SELECT Guid, [ID], DisplayName, CreatorGuid, CMGuid, Category  FROM tb_Account ";
        
        /// <summary>
        /// Initialize always uses this name; the provider configuration does not supply a
        /// connection string name.
        /// </summary>
        private const string mDefaultConnectionStringName = "db_CMConnectionString";

        /// <summary>
        /// Passed as the type of every CALLEDOR_Role built by GetRoleFromReader. The role queries
        /// in this class filter on the same literal value, Type = 2.
        /// </summary>
        private const int m_DefaultRoleType = 2;
        /// <summary>
        /// Stays null until Initialize or the ConnectionString setter assigns it. Every query
        /// method builds its connection from this value.
        /// </summary>
        private string m_connectionString;
        private bool m_writeExceptionsToEventLog = false;
        #endregion

        /// <summary>
        /// Ordinals of the columns returned by QUERY_ACCOUNT_TYPE_INFO: Guid is 0, [ID] is 1,
        /// DisplayName is 2, CreatorGuid is 3, CMGuid is 4 and Category is 5. Reordering either
        /// list breaks GetRoleFromReader.
        /// </summary>
        private enum enRoleInfoColumn
        {
            RoleGuid=0,
            RoleName,
            FullName,
            CreatorGuid,
            CMGuid,
            Category,
        };

        #region "Properties"
        public bool WriteExceptionsToEventLog
        {
            get
            {
                return m_writeExceptionsToEventLog;
            }
            set
            {
                m_writeExceptionsToEventLog = value;
            }
        }
        #endregion

        #region "Others"
        #endregion

        #region "Attribute"
        /// <summary>
        /// A value set here replaces the one from Initialize for all later calls, including the
        /// menu list lookup in UpdateRoleInfo.
        /// </summary>
        public string ConnectionString
        {
            get { return m_connectionString; }
            set { m_connectionString = value; }
        }
        #endregion

        #region "Must Override Method"
        /// <summary>
        /// Called once by the ASP.NET provider infrastructure. It fills default name and
        /// description values, runs the base initialization, resolves the connection string, and
        /// then configures logging.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null) { throw new ArgumentNullException("config"); }
            if ((name == null) || (name.Length == 0))
            {
                name = "SqlRoleProvider";
            }

            // A missing and an empty description both get the default text. The Remove step clears
            // an empty entry so that Add does not append a second value under the same key.
            if (String.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "CALLEDOR SQL Role provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);
            // Initialize connection string.
            AlmeZo.CALLEDOR.Utilities.Web.WebConnectionStrings WebConnectionStrings = new AlmeZo.CALLEDOR.Utilities.Web.WebConnectionStrings(mDefaultConnectionStringName);

            // The connection string comes from the fixed default name rather than from config, so
            // every instance talks to the same database.
            m_connectionString = WebConnectionStrings.GetConnectionString();

            // Logging is configured last, so anything logged earlier in Initialize uses whatever
            // log4net configuration already exists.
            InitLog4net();
        }
        #endregion

        #region "RoleProvider MustOverride"

        /// <summary>
        /// The application name is not stored: reads return an empty string and assignments are
        /// ignored, so queries are never scoped by application.
        /// </summary>
        public override string ApplicationName
        {
            get { return string.Empty; }
            set { }
        }

        /// <summary>
        /// Not Support
        /// Add new account type
        /// </summary>
        public override void CreateRole(string rolename)
        {
            // Roles can only be created through the overload that takes a description, creator,
            // category and menu list.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Every role name is checked before any change is made. A missing role throws
        /// ProviderException and nothing is inserted. Each user and role pair is then inserted
        /// through sp_InsertUserInRole in one transaction.
        /// </summary>
        public override void AddUsersToRoles(string[] usernames, string[] rolenames)
        {
            foreach (string rolename in rolenames)
            {
                if (!RoleExists(rolename))
                {
                    throw new ProviderException("Role name not found.");
                }
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            // One command is reused for every pair; only the two parameter values change between
            // executions.
            SqlCommand cmd = new SqlCommand("sp_InsertUserInRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter userParm = cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64);
            SqlParameter roleParm = cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64);
            SqlTransaction tran = null;
            try
            {
                conn.Open();
                // The transaction groups all inserts, so an SqlException partway through rolls
                // back the pairs already inserted.
                tran = conn.BeginTransaction();
                cmd.Transaction = tran;

                foreach (string username in usernames)
                {
                    foreach (string rolename in rolenames)
                    {
                        // IsUserInRole opens its own connection and runs outside this transaction.
                        // Pairs that already exist are skipped, which makes repeated calls with
                        // the same arrays insert nothing new.
                        if (IsUserInRole(username, rolename))
                        {
                            continue;
                        }

                        userParm.Value = username;
                        roleParm.Value = rolename;
                        cmd.ExecuteNonQuery();

                        m_log.Info(string.Format(" Add user : {0} to role : {1}.", username, rolename));
                    }
                }

                // Empty usernames or rolenames arrays reach this point without executing the
                // procedure, and the empty transaction is committed.
                tran.Commit();
            }
            catch (SqlException e)
            {
                try
                {
                    // If conn.Open threw, tran is still null. The resulting exception from
                    // Rollback is swallowed by the empty catch.
                    tran.Rollback();
                }
                catch
                {
                }
                // The SqlException is logged and not rethrown, so the caller cannot tell that the
                // inserts were rolled back. Other exception types propagate after the finally
                // block closes the connection.
                m_log.Error("SQL Exception : Add user to role fail. ", e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Not Support
        /// Delete account type
        /// </summary>
        public override bool DeleteRole(string rolename, bool throwOnPopulatedRole)
        {
            // Roles are deleted by Guid through DeleteRole(string).
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the [ID] of every Type 2 row in tb_Account. A database error is logged and
        /// yields the names read so far, possibly none.
        /// </summary>
        public override string[] GetAllRoles()
        {
            string tmpRoleNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            // get all account type
            SqlCommand cmd = new SqlCommand("SELECT [ID] FROM tb_Account WHERE Type = 2", conn);

            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Names are joined into one comma-terminated string. For example, rows "Admin"
                    // and "Sales" give "Admin,Sales,". A name that itself contains a comma would
                    // be split into two entries, which is why CreateRole rejects commas.
                    tmpRoleNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Get all account type error.", e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpRoleNames.Length > 0)
            {
                // Dropping the final comma first keeps Split from producing a trailing empty
                // entry. The example above becomes ["Admin", "Sales"].
                tmpRoleNames = tmpRoleNames.Substring(0, tmpRoleNames.Length - 1);
                return tmpRoleNames.Split(',');
            }

            // A new empty array is returned when nothing was read, never null.
            return new string[0];
        }

        /// <summary>
        /// Get role(accout type) of specified user
        /// </summary>
        public override string[] GetRolesForUser(string username)
        {
            string tmpRoleNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT RoleName FROM v_UsersInRoles WHERE Username = @Username", conn);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;

            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    tmpRoleNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Get user, {0}, account type error.", username), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpRoleNames.Length > 0)
            {
                tmpRoleNames = tmpRoleNames.Substring(0, tmpRoleNames.Length - 1);
                return tmpRoleNames.Split(',');
            }

            return new string[0];
        }

        /// <summary>
        /// The reverse lookup of GetRolesForUser: every Username row in v_UsersInRoles for the
        /// given role, or an empty array when none are found or the query fails.
        /// </summary>
        public override string[] GetUsersInRole(string rolename)
        {
            string tmpUserNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT Username FROM v_UsersInRoles WHERE Rolename = @Rolename", conn);
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    tmpUserNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Get all users in the specified account type : {0}.", rolename), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (tmpUserNames.Length > 0)
            {
                tmpUserNames = tmpUserNames.Substring(0, tmpUserNames.Length - 1);
                return tmpUserNames.Split(',');
            }

            return new string[0];
        }

        /// <summary>
        /// Is user in specified account type
        /// </summary>
        public override bool IsUserInRole(string username, string rolename)
        {
            bool userIsInRole = false;

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM v_UsersInRoles WHERE Username = @Username AND Rolename = @Rolename", conn);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();
                // COUNT(*) comes back as an int, so the direct cast holds.
                int numRecs = (int)cmd.ExecuteScalar();

                if (numRecs > 0)
                {
                    userIsInRole = true;
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Is user, {0}, in specified account type : {1}. ",username, rolename), e);
            }
            finally
            {
                conn.Close();
            }

            return userIsInRole;
        }

        /// <summary>
        /// Mirrors AddUsersToRoles: it validates every role, then runs sp_RemoveUserFromRole for
        /// each pair inside one transaction, which is rolled back on SqlException.
        /// </summary>
        public override void RemoveUsersFromRoles(string[] usernames, string[] rolenames)
        {

            foreach (string rolename in rolenames)
            {
                if (!RoleExists(rolename))
                {
                    throw new ProviderException("Role name not found.");
                }
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_RemoveUserFromRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter userParm = cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64);
            SqlParameter roleParm = cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64);
            SqlTransaction tran = null;

            try
            {
                conn.Open();
                tran = conn.BeginTransaction();
                cmd.Transaction = tran;

                foreach (string username in usernames)
                {
                    foreach (string rolename in rolenames)
                    {
                        // A pair that is not currently a membership only logs a warning. Removing
                        // a missing membership is therefore not an error.
                        if (!IsUserInRole(username, rolename))
                        {
                            m_log.Warn(string.Format("User, {0}, is not in specified account type : {1}. ", username, rolename));
                            continue;
                        }

                        userParm.Value = username;
                        roleParm.Value = rolename;
                        cmd.ExecuteNonQuery();

                        m_log.Info(string.Format("Remove user, {0}, from account type : {1}. ", username, rolename));
                    }
                }

                tran.Commit();
            }
            catch (SqlException e)
            {
                try
                {
                    // As in AddUsersToRoles, a null tran from a failed Open makes Rollback throw,
                    // and the empty catch swallows that.
                    tran.Rollback();
                }
                catch
                {
                }
                m_log.Error("SQL Exception : remove user from roles fail!", e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Matches rolename exactly against [ID] among Type 2 rows. A query failure is logged and
        /// returns false, which makes the callers above throw "Role name not found." even when the
        /// role exists.
        /// </summary>
        public override bool RoleExists(string rolename)
        {
            bool exists = false;

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT([ID]) FROM tb_Account WHERE [ID] = @Rolename AND Type = 2 ", conn);
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();
                int numRecs = (int)cmd.ExecuteScalar();

                if (numRecs > 0)
                {
                    exists = true;
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Check the account type is exist in database fail! ", e);
            }
            finally
            {
                conn.Close();
            }

            return exists;
        }

        /// <summary>
        /// The same check as RoleExists, but keyed on the Guid column and passed as a fixed 36
        /// character value. DeleteRole(string) uses it as its guard.
        /// </summary>
        public bool RoleExistsByGuid(string roleguid)
        {
            bool exists = false;

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT COUNT([Guid]) FROM tb_Account WHERE [Guid] = @RoleGuid AND Type = 2 ", conn);
            cmd.Parameters.Add("@RoleGuid", SqlDbType.Char, 36).Value = roleguid;

            try
            {
                conn.Open();
                int numRecs = (int)cmd.ExecuteScalar();

                if (numRecs > 0)
                {
                    exists = true;
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Check the account type is exist in database fail! ", e);
            }
            finally
            {
                conn.Close();
            }

            return exists;
        }

        /// <summary>
        /// The username is matched with equality, not as a pattern. The result is therefore either
        /// empty or the given username once for each matching view row.
        /// </summary>
        public override string[] FindUsersInRole(string rolename, string username)
        {
            string TmpUserNames = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT Username FROM v_UsersInRoles WHERE Username = @UsernameSearch AND RoleName = @RoleName ", conn);
            cmd.Parameters.Add("@UsernameSearch", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@RoleName", SqlDbType.NVarChar, 64).Value = rolename;

            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    TmpUserNames += reader.GetString(0) + ",";
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Find user, {0}, in specified account type, {1}, fail! ", username, rolename), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            if (TmpUserNames.Length > 0)
            {
                TmpUserNames = TmpUserNames.Substring(0, TmpUserNames.Length - 1);
                return TmpUserNames.Split(',');
            }

            return new string[0];
        }

        /// <summary>
        /// Single-pair form of AddUsersToRoles, with no transaction. An unknown role throws
        /// ProviderException. An existing membership is left as is, and a SqlException is logged
        /// and swallowed.
        /// </summary>
        public void AddUserToRole(string username, string rolename)
        {
            if (!RoleExists(rolename))
            {
                throw new ProviderException("Role name not found.");
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_InsertUserInRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();
                // The membership check runs on a separate connection opened by IsUserInRole, while
                // the insert uses the connection opened here.
                if (!IsUserInRole(username, rolename))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Add user, {0}, in account type : {1}. ", username, rolename), e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Creates a role row through sp_InsertNewAccountType, then reads back the Guid the
        /// database gave it and stores the menu list under that Guid. A comma in the name throws
        /// ArgumentException, and an existing name throws ProviderException; both happen before
        /// anything is written.
        /// </summary>
        public void CreateRole(string strRolename, string strDescription,
            string strCreatorGuid, string strCMGuid, AccountCategoryType enCategoryType, AccountType enGroupType, List<string> aclMenuList)
        {
            m_log.InfoFormat(" Create Role Information : role name : {0} , role description : {1}, category : {2}. ",
                    strRolename, strDescription, (int)enCategoryType);

            // Commas are rejected because the name lists returned by GetAllRoles and
            // GetRolesForUser are built by joining on commas.
            if (strRolename.Contains(","))
            {
                throw new ArgumentException("Role names cannot contain commas.");
            }

            // The duplicate check only looks at Type 2 rows, whatever enGroupType is passed.
            if (RoleExists(strRolename))
            {
                throw new ProviderException("Role name already exists.");
            }


            // The local clock is sent as the creation time; the database clock is not used.
            DateTime dtNow = DateTime.Now;
            
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_InsertNewAccountType", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = strRolename;
            cmd.Parameters.Add("@Type", SqlDbType.Int).Value = (int) enGroupType;
            cmd.Parameters.Add("@Category", SqlDbType.Int).Value = (int)enCategoryType;
            cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = strDescription;
            cmd.Parameters.Add("@CreateTime", SqlDbType.DateTime).Value = dtNow;
            cmd.Parameters.Add("@CreatorGuid", SqlDbType.Char, 36).Value = strCreatorGuid;
            cmd.Parameters.Add("@CMGuid", SqlDbType.Char, 36).Value = strCMGuid;
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();

                // The new row's Guid is not returned by the procedure, so it is looked up by the
                // ID and Type that were just inserted.
                SqlCommand cmdGuid = new SqlCommand("SELECT Guid FROM tb_Account WHERE [ID] = @ID AND Type = @Type", conn);
                cmdGuid.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = strRolename;
                cmdGuid.Parameters.Add("@Type", SqlDbType.Int).Value = (int)enGroupType;
                string strAccountGuid = Convert.ToString(cmdGuid.ExecuteScalar());
                // UpdateMenuList needs this connection open with no active transaction. Because
                // the insert above has already run, a failure while writing the menus leaves the
                // role row without its menu rows. That SqlException is logged and swallowed.
                UpdateMenuList(aclMenuList, strAccountGuid, conn);
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Create account type, {0}, fail!", strRolename), e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the RoleGuid of the first v_UsersInRoles row for the user. The result is an
        /// empty string when the user has no role or the query fails. If the user has several
        /// roles, the one returned depends on the row order of the view.
        /// </summary>
        public string GetRoleGuidForUser(string username)
        {
            string strRoleGuid = "";

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("SELECT RoleGuid FROM v_UsersInRoles WHERE Username = @Username", conn);
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;

            SqlDataReader reader = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    strRoleGuid = reader.GetString(0);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type's guid by user name, {0}, fail! ", username), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return strRoleGuid;
        }

        /// <summary>
        /// Single-pair form of RemoveUsersFromRoles. An unknown role throws, a missing membership
        /// logs a warning, and a SqlException from the procedure is logged and swallowed.
        /// </summary>
        public void RemoveUserFromRole(string username, string rolename)
        {
            if (!RoleExists(rolename))
            {
                throw new ProviderException("Role name not found.");
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_RemoveUserFromRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
            cmd.Parameters.Add("@Rolename", SqlDbType.NVarChar, 64).Value = rolename;

            try
            {
                conn.Open();
                if (!IsUserInRole(username, rolename))
                {
                    m_log.Warn(string.Format(" User, {0}, is not in role, {1},fail!", username, rolename));
                }
                else
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Remove user, {0}, from role, {1},fail!", username, rolename), e);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes a role by Guid through sp_DeleteRole. An unknown Guid throws ProviderException.
        /// The result is false when the procedure raises a SqlException and true otherwise.
        /// </summary>
        public bool DeleteRole(string strRoleGuid)
        {
            if (!RoleExistsByGuid(strRoleGuid))
            {
                m_log.Info(string.Format("Specified account type, {0},  is not exist in DB! ", strRoleGuid));
                throw new ProviderException("Role does not exist.");
            }

            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("sp_DeleteRole", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@RoleGuid", SqlDbType.Char, 36).Value = strRoleGuid;

            try
            {
                conn.Open();
                // The timeout is raised to 300 seconds for this procedure only; other commands
                // keep the default.
                cmd.CommandTimeout = 300;
                cmd.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format("SQL Exception : Delete account type, {0}, fail! ", strRoleGuid), e);
                return false;
            }
            finally
            {
                conn.Close();
            }

            return true;
        }
        
        /// <summary>
        /// Builds a CALLEDOR_Role from the current reader row. The reader must come from
        /// QUERY_ACCOUNT_TYPE_INFO, because the columns are read by the ordinals in
        /// enRoleInfoColumn.
        /// </summary>
        private CALLEDOR_Role GetRoleFromReader(SqlDataReader reader)
        {
            string strOrigID = reader.GetString((int)enRoleInfoColumn.RoleName);
            string strAccountGuid = reader.GetString((int)enRoleInfoColumn.RoleGuid);
            string strOrigDescription = reader.GetString((int)enRoleInfoColumn.FullName);
            
            string strCreateID = "";
            // CreatorGuid and CMGuid may be NULL in the database. They become empty strings so
            // that GetString is never called on DBNull.
            if(reader.GetValue((int)enRoleInfoColumn.CreatorGuid) != System.DBNull.Value)
            {
                strCreateID = reader.GetString((int)enRoleInfoColumn.CreatorGuid);
            }

            string strCMGuid = "";
            if(reader.GetValue((int)enRoleInfoColumn.CMGuid) != System.DBNull.Value)
            {
                strCMGuid = reader.GetString((int)enRoleInfoColumn.CMGuid);
            }

            int iCategory = reader.GetInt32((int)enRoleInfoColumn.Category);

            // The type passed is always m_DefaultRoleType, whatever Type value the row holds.
            CALLEDOR_Role myRole = new CALLEDOR_Role(strAccountGuid, strCreateID, strCMGuid, strOrigID, strOrigDescription, m_DefaultRoleType, iCategory);

            return myRole;
        }

        /// <summary>
        /// Looks up any tb_Account row by Guid without the Type 2 filter. The result is null when
        /// no row matches or the query fails.
        /// </summary>
        public CALLEDOR_Role GetRoleInfoByGuid(string strRoleGuid)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + "WHERE Guid = @RoleGuid ", conn);
            cmd.Parameters.Add("@RoleGuid", SqlDbType.Char, 36).Value = strRoleGuid;

            SqlDataReader reader = null;
            CALLEDOR_Role retRole = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    retRole = GetRoleFromReader(reader);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type information by account type guid, {0}, fail!", strRoleGuid), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return retRole;
        }

        /// <summary>
        /// Looks up a role by its [ID] among Type 2 rows. Only the first matching row is used, and
        /// the result is null when none matches or the query fails.
        /// </summary>
        public CALLEDOR_Role GetRoleInfoByID(string strRoleID)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + "WHERE [ID] = @RoleID AND Type = 2", conn);

            cmd.Parameters.Add("@RoleID", SqlDbType.NVarChar, 64).Value = strRoleID;

            SqlDataReader reader = null;
            CALLEDOR_Role retRole = null;
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    retRole = GetRoleFromReader(reader);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Get account type information by account type id, {0}, fail!", strRoleID), e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return retRole;
        }
        
        /// <summary>
        /// Updates the role's display name and ID by Guid, then replaces its menu rows. The result
        /// is false if either step raises a SqlException, and true otherwise.
        /// </summary>
        public bool UpdateRoleInfo(CALLEDOR_Role myRole)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd = new SqlCommand("UPDATE tb_Account SET DisplayName = @AccountFullName, ID = @AccountTypeID WHERE Guid = @AccountGuid ", conn);
            cmd.Parameters.Add("@AccountFullName", SqlDbType.NVarChar, 256).Value = myRole.Description;
            cmd.Parameters.Add("@AccountTypeID", SqlDbType.NVarChar, 50).Value = myRole.RoleName;
            cmd.Parameters.Add("@AccountGuid", SqlDbType.NVarChar, 64).Value = myRole.AccountGuid;

            // The menu list is fetched through the role object before this method opens its own
            // connection.
            List<string> menuList = myRole.GetAclMenuList(this.m_connectionString);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                // The UPDATE has already run outside the transaction started in UpdateMenuList. A
                // menu failure therefore leaves the new name and description in place, and the
                // method still returns false.
                UpdateMenuList(menuList, myRole.AccountGuid.ToString(), conn);
            }
            catch (SqlException e)
            {
                m_log.Error(string.Format(" SQL Exception : Update account type, {0}, information fail! ", myRole.RoleName), e);
                return false;
            }
            finally
            {
                conn.Close();
            }

            return true;
        }

        /// <summary>
        /// Replaces every tb_AccountMenuRelation row for the account with one row per entry in
        /// menuList. The connection must already be open and must have no pending transaction,
        /// because a second BeginTransaction on the same connection throws.
        /// </summary>
        private void UpdateMenuList(List<string> menuList, string strAccountGuid, SqlConnection conn)
        {
            // The delete and the inserts share this transaction. If any step throws, Commit is
            // never reached and the exception goes to the caller.
            SqlTransaction tran = conn.BeginTransaction();
            SqlCommand cmd = new SqlCommand("DELETE FROM tb_AccountMenuRelation WHERE accguid = @AccountTypeID ", conn, tran);
            cmd.Parameters.Add("@AccountTypeID", SqlDbType.Char, 36).Value = strAccountGuid;
            cmd.ExecuteNonQuery();

            // A null or empty list only deletes, so the account ends up with no menu rows.
            if (menuList != null && menuList.Count > 0)
            {
                SqlDataAdapter sqlAdapter = new SqlDataAdapter();
                DataTable dt = new DataTable();

                // This SELECT runs after the delete in the same transaction, so it returns no
                // rows. Fill therefore loads just the table schema that NewRow needs.
                SqlCommand cmdAdapter = new SqlCommand("SELECT * FROM tb_AccountMenuRelation WHERE accguid = @AccountTypeID ", conn, tran);
                cmdAdapter.Parameters.Add("@AccountTypeID", SqlDbType.Char, 36).Value = strAccountGuid;
                sqlAdapter.SelectCommand = cmdAdapter;

                SqlCommandBuilder cb = new SqlCommandBuilder(sqlAdapter);
                // Commands on a connection with a pending transaction must be enlisted in it, so
                // the generated insert command is given tran explicitly.
                sqlAdapter.InsertCommand = cb.GetInsertCommand();
                sqlAdapter.InsertCommand.Transaction = tran;

                sqlAdapter.Fill(dt);

                // Each entry becomes one Added row. For example, ["M1", "M2"] gives two inserts
                // for the same accguid. Duplicate entries give duplicate rows unless the table
                // prevents them.
                foreach (string strMenuID in menuList)
                {
                    DataRow dr = dt.NewRow();
                    dr["accguid"] = strAccountGuid;
                    dr["menuid"] = strMenuID;
                    dt.Rows.Add(dr);
                }

                // Only added rows exist, so Update issues INSERTs only. AcceptChanges then marks
                // the in-memory rows as unchanged.
                sqlAdapter.Update(dt);
                dt.AcceptChanges();

            }

            tran.Commit();

        }

        /// <summary>
        /// Returns every Type 2 role sorted by [ID], ascending when bAsc is true and descending
        /// otherwise. A SqlException is logged and the roles read before it are returned.
        /// </summary>
        public List<CALLEDOR_Role> GetAllRolesInfoOrderByRoleName(bool bAsc)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd;
            // Query account type information
            if (bAsc)
            {
                // Only the fixed ASC and DESC texts are appended, so no caller input reaches the
                // SQL string.
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + "WHERE Type = 2 ORDER BY [ID] ASC ", conn);
            }
            else
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + "WHERE Type = 2 ORDER BY [ID] DESC ", conn);
            }

            SqlDataReader reader = null;
            List<CALLEDOR_Role> retListRole = new List<CALLEDOR_Role>();
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    CALLEDOR_Role myRole = GetRoleFromReader(reader);
                    retListRole.Add(myRole);
                }
            }
            catch (SqlException e)
            {
                m_log.Error("SQL Exception : Get all account information order by name fail! ", e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return retListRole;
        }

        /// <summary>
        /// The same as GetAllRolesInfoOrderByRoleName, but sorted by DisplayName, which
        /// GetRoleFromReader puts into the role's description.
        /// </summary>
        public List<CALLEDOR_Role> GetAllRolesInfoOrderByDescription(bool bAsc)
        {
            SqlConnection conn = new SqlConnection(m_connectionString);
            SqlCommand cmd;
            // Query account type information
            if (bAsc)
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + "WHERE Type = 2 ORDER BY DisplayName ASC ", conn);
            }
            else
            {
                cmd = new SqlCommand(QUERY_ACCOUNT_TYPE_INFO + "WHERE Type = 2 ORDER BY DisplayName DESC ", conn);
            }

            SqlDataReader reader = null;
            List<CALLEDOR_Role> retListRole = new List<CALLEDOR_Role>();
            try
            {
                conn.Open();
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    CALLEDOR_Role myRole = GetRoleFromReader(reader);
                    retListRole.Add(myRole);
                }
            }
            catch (SqlException e)
            {
                m_log.Error(" SQL Exception : Get all account information order by description fail! ", e);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return retListRole;
        }

        /// <summary>
        /// Loads the log4net XML configuration from the file path given by
        /// MemberShipProviderUtility.GetLoggerLocation.
        /// </summary>
        private void InitLog4net()
        {
            // Configure log4net 
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(MemberShipProviderUtility.GetLoggerLocation()));
        }

        #endregion
    }
}
