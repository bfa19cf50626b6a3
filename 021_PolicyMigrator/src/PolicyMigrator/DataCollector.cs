/*
 * Moves policies between string-keyed policy entities and the SQL Server policy tables. Export
 * joins each policy profile to its policy for one product ID and returns settings, activated
 * settings and HTML-decoded display names. Import handles each entity on one connection: it
 * renames the display name until it is unique, refuses dynamic-mode policies while sorting is
 * running and looks up a user GUID. It then creates the profile, the policy and, for dynamic mode,
 * a sorting rule inside one T-SQL transaction. Only the connection string is kept between calls;
 * each public method opens and closes its own connection, and every helper reuses the one passed
 * to it.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using Newtonsoft.Json.Linq;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace PolicyMigrator
{
    public class DataCollector
    {
        private string m_connString;

        /// <summary>
        /// Holds one exported row: Settings and ActivatedSettings as stored, and DisplayName
        /// already HTML-decoded.
        /// </summary>
        public struct PolicySettings
        {
            public string settings;
            public string activatedSettings;
            public string displayName;
        }
        
        public DataCollector(string connString)
        {
            m_connString = connString;
        }

        /* Import */
        public void SetPolicyToDatabase(Dictionary<string, string> policyEntity)
        {
            // The single entity is not wrapped in a try, so a PolicyRelatedException reaches the
            // caller, unlike in the batch method below.
            using (SqlConnection conn = new SqlConnection(m_connString))
            {
                conn.Open();
                SetPolicyEntityToDatabase(policyEntity, conn);
            }
        }

        public void SetPoliciesToDatabase(Dictionary<string, string>[] policyEntities)
        {
            using (SqlConnection conn = new SqlConnection(m_connString))
            {
                conn.Open();

                // Only PolicyRelatedException is caught per entity. A busy sorting state, an empty
                // user GUID or a non-zero procedure result skips that entity and the loop goes on.
                // A SqlException or any other exception ends the whole batch.
                foreach (var item in policyEntities)
                {
                    try
                    {
                        SetPolicyEntityToDatabase(item, conn);
                    }
                    catch (PolicyRelatedException e)
                    {
                        Console.WriteLine("An policy related error occurred. Check the debug logs for more information.");
                        Logger.Instance.Error(e.ToString());
                    }
                }
            }
        }

        /* Export */
        public PolicySettings[] GetPoliciesFromDatabase(string productType)
        {
            using (SqlConnection conn = new SqlConnection(m_connString))
            {
                conn.Open();

                // The inner join drops profiles that have no policy row. A profile joined to
                // several policies appears once per policy.
                string sqlCmd = @"SELECT CPP.Settings, CPP.ActivatedSettings, CP.DisplayName 
                                   FROM tb_sCloudPolicyProfile CPP  
                                   INNER JOIN tb_sCloudPolicy CP ON CP.ProfileID = CPP.ProfileID
                                   WHERE CPP.ProductID = CONVERT(VARCHAR, @productType)";

                using (SqlCommand cmd = new SqlCommand(sqlCmd, conn))
                {
                    cmd.Parameters.Add("@productType", SqlDbType.VarChar, 12).Value = productType;

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        DataTable dataTable = new DataTable();
                        dataTable.Load(reader);

                        return GetPolicySettingsFromDataTable(dataTable);
                    }
                }
            }
        }
        
        private PolicySettings[] GetPolicySettingsFromDataTable(DataTable dt)
        {
            Logger.Instance.Debug("Policy numbers: " + dt.Rows.Count);

            // No rows gives null rather than an empty array, so callers must check for null before
            // iterating.
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            PolicySettings[] policies = new PolicySettings[dt.Rows.Count];

            for (int idx = 0; idx < dt.Rows.Count; idx++)
            {         
                policies[idx].settings = dt.Rows[idx]["Settings"].ToString();
                // Only the display name is HTML-decoded, e.g. "R&amp;D" becomes "R&D". Both
                // settings columns are returned as stored, and a NULL column becomes an empty
                // string through ToString.
                policies[idx].displayName = HttpUtility.HtmlDecode(dt.Rows[idx]["DisplayName"].ToString());
                policies[idx].activatedSettings = dt.Rows[idx]["ActivatedSettings"].ToString();
            }

            return policies;
        }

        /* Import */
        private void SetPolicyEntityToDatabase(Dictionary<string, string> policyEntity, SqlConnection conn)
        {
            /* To make sure display name of policy is different corresponding to Control Manager */
            policyEntity["displayName"] = RenamePolicyIfDuplicated(policyEntity["displayName"], conn);

            /* To judge whether the display policy is dynamic and is in the sorting state */
            if (IsRunningSortingState(policyEntity["lockFlag"], policyEntity["policyType"], conn))
            {
                Logger.Instance.Error("The service is in running state. import fail");
                throw new PolicyRelatedException("The service is in running state");
            }
            
            // The caller's dictionary is changed in place. displayName may already carry _COPY
            // suffixes, and userGUID is added so the create procedures can read it from the
            // entity.
            string userGuid = GetUserGuidFromDatabase(conn);
            // Add throws ArgumentException if the entity already has a userGUID key, so the same
            // dictionary cannot pass through here twice.
            policyEntity.Add("userGUID", userGuid);

            string profileGuid;
            string policyGuid;
            // The rename, the sorting-state check and the user lookup above run before the
            // transaction starts, so only the create steps are undone on failure. The transaction
            // is opened with plain T-SQL on this connection, so every later command on it joins
            // the transaction without a SqlTransaction object.
            ExecuteTransactionStatement("BEGIN TRANSACTION", conn);
            try
            {
                profileGuid = CreatePolicyProfile(policyEntity, conn);
                // The profile is created first because CreatePolicy needs its ProfileID. The
                // policy comes before the rule because the rule needs the PolicyID.
                policyGuid = CreatePolicy(policyEntity, profileGuid, conn);
                
                if (IsDynamicMode(policyEntity["lockFlag"]))
                {
                    string ruleGuid = CreatePolicySortingRule(policyEntity, policyGuid, conn);
                    Logger.Instance.Debug("Rule GUID: " + ruleGuid);
                }
                ExecuteTransactionStatement("COMMIT TRANSACTION", conn);
            }
            catch
            {
                // ROLLBACK with no open transaction raises an error, and the server may already
                // have ended the transaction on some errors, so @@TRANCOUNT is checked first. The
                // original exception is then rethrown.
                ExecuteTransactionStatement("IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION", conn);
                throw;
            }

            Logger.Instance.Debug(string.Format("user GUID: {0}, Profile GUID: {1}, Policy GUID: {2}",
                userGuid, profileGuid, policyGuid));
        }

        /// <summary>
        /// Runs a bare statement on the shared connection. It is used only for the transaction
        /// control statements.
        /// </summary>
        private void ExecuteTransactionStatement(string statement, SqlConnection conn)
        {
            using (SqlCommand cmd = new SqlCommand(statement, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private string RenamePolicyIfDuplicated(string displayName, SqlConnection conn)
        {
            // Each pass appends _COPY until no policy has that name: if "Sales" and "Sales_COPY"
            // both exist, the result is "Sales_COPY_COPY". Every query runs on the caller's
            // connection, outside the import transaction.
            string descName = displayName;

            /* If there is duplicated policy, rename it with _COPY */
            while (IsDuplicateDisplayName(descName, conn))
            {
                Console.WriteLine("A policy in Control Manager already exists with the same name as the policy"
                    + " that was imported. The imported policy was renamed to {0}_COPY.\n", descName);
                descName += "_COPY";
            }

            return descName;
        }

        private bool IsDuplicateDisplayName(string displayName, SqlConnection conn)
        {
            // Any matching row counts as a duplicate; the ID values themselves are never read.
            string sqlCmd = "SELECT ID FROM tb_sCloudPolicy WHERE DisplayName = @displayName";
            using (SqlCommand cmd = new SqlCommand(sqlCmd, conn))
            {
                cmd.Parameters.Add("@displayName", SqlDbType.NVarChar, 256).Value = displayName;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        private bool IsRunningSortingState(string lockFlag, string policyType, SqlConnection conn)
        {
            // Only lock flags "3" and "4" are checked against the sorting state. Every other flag
            // returns false without a query.
            if (IsDynamicMode(lockFlag))
            {
                string sqlCmd = "sp_Policy_GetSortingState";

                using (SqlCommand sqlcmd = new SqlCommand(sqlCmd, conn))
                {
                    sqlcmd.CommandType = CommandType.StoredProcedure;
                    
                    // An empty policy type is sent as SQL NULL rather than as an empty string.
                    if (policyType == string.Empty)
                    {
                        sqlcmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = DBNull.Value;
                    }
                    else
                    {
                        sqlcmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = policyType;
                    }

                    SqlParameter resultPara = sqlcmd.Parameters.Add("@result", SqlDbType.Int);
                    resultPara.Value = -1;
                    // The -1 is overwritten by the procedure's return code, which is set only once
                    // Fill has consumed the whole result set.
                    resultPara.Direction = ParameterDirection.ReturnValue;

                    using (SqlDataAdapter sda = new SqlDataAdapter(sqlcmd))
                    {
                        DataTable dataTable = new DataTable();
                        sda.Fill(dataTable);

                        // A non-zero return code is treated as failure and aborts the import of
                        // this entity.
                        if ((Int32)resultPara.Value != 0)
                        {
                            throw new PolicyRelatedException("sp_Policy_CreatePolicyTask failed, error code: " + resultPara.Value.ToString());
                        }

                        // The running flag is taken from the first row only. The unboxing cast
                        // needs RunningState to come back as smallint, and no rows means sorting
                        // is not running.
                        if (dataTable.Rows.Count > 0 && (Int16)dataTable.Rows[0]["RunningState"] == 1)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private string GetUserGuidFromDatabase(SqlConnection conn)
        {
            // The UserGuid of the first row returned for the _SuperUsers role becomes the owner of
            // the profile, the policy and the rule created for this entity.
            string sqlCmd = "SELECT Top 1 UserGuid FROM v_UserInfo WHERE RoleName = '_SuperUsers'";

            using (SqlCommand cmd = new SqlCommand(sqlCmd, conn))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    string userGuid = string.Empty;
                    
                    if (reader.Read())
                    {
                        // GetString needs a non-null string column, so a NULL UserGuid throws here
                        // instead of reaching the empty check.
                        userGuid = reader.GetString(0);
                    }
                    // Both no matching row and an empty value end here with a
                    // PolicyRelatedException.
                    if (userGuid == string.Empty)
                    {
                        Logger.Instance.Error("UserGUID is empty in database");
                        throw new PolicyRelatedException("UserGUID is empty in database");
                    }

                    return userGuid;
                }
            }
        }
        
        private string CreatePolicy(Dictionary<string, string> policyEntity, string profileGUID, SqlConnection conn)
        {
            string sqlCmd = "sp_Policy_CreatePolicy";
            using (SqlCommand sqlcmd = new SqlCommand(sqlCmd, conn))
            {
                sqlcmd.CommandType = CommandType.StoredProcedure;

                sqlcmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = policyEntity["displayName"];
                sqlcmd.Parameters.Add("@ProfileID", SqlDbType.UniqueIdentifier).Value = new Guid(profileGUID);
                sqlcmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = policyEntity["userGUID"];
                // repeatCycleInMins and lockFlag are passed as strings to Int and SmallInt
                // parameters and converted when the command runs, so a non-numeric value fails
                // there.
                sqlcmd.Parameters.Add("@RepeatCycleInMins", SqlDbType.Int).Value = policyEntity["repeatCycleInMins"];
                // Every imported policy is created as activated.
                sqlcmd.Parameters.Add("@IsActivated", SqlDbType.SmallInt).Value = 1;
                sqlcmd.Parameters.Add("@Context", SqlDbType.NVarChar, 2048).Value = policyEntity["context"];
                sqlcmd.Parameters.Add("@LockFlag", SqlDbType.SmallInt).Value = policyEntity["lockFlag"];

                string changelistId = policyEntity["changelistID"];
                // ScopeID comes from changelistID. Null or empty sends SQL NULL; anything else
                // must parse as a GUID or the Guid constructor throws. The key itself must exist,
                // or the indexer throws KeyNotFoundException.
                if (changelistId == string.Empty || changelistId == null)
                {
                    sqlcmd.Parameters.Add("@ScopeID", SqlDbType.UniqueIdentifier).Value = DBNull.Value;
                }
                else
                {
                    sqlcmd.Parameters.Add("@ScopeID", SqlDbType.UniqueIdentifier).Value = new Guid(changelistId);
                }

                SqlParameter resultPara = sqlcmd.Parameters.Add("@result", SqlDbType.Int);
                resultPara.Value = -1;
                resultPara.Direction = ParameterDirection.ReturnValue;

                using (SqlDataAdapter sda = new SqlDataAdapter(sqlcmd))
                {
                    DataTable dataTable = new DataTable();
                    sda.Fill(dataTable);

                    if ((Int32)resultPara.Value != 0)
                    {
                        throw new PolicyRelatedException("sp_Policy_CreatePolicy failed, error code: " + resultPara.Value.ToString());
                    }

                    // The new PolicyID is read from the first row of the procedure's result set
                    // and returned as a string for the sorting rule.
                    return dataTable.Rows[0]["PolicyID"].ToString();
                }
            }
        }

        private string CreatePolicyProfile(Dictionary<string, string> policyEntity, SqlConnection conn)
        {
            string sqlCmd = "sp_Policy_CreateProfile";

            using (SqlCommand sqlcmd = new SqlCommand(sqlCmd, conn))
            {
                sqlcmd.CommandType = CommandType.StoredProcedure;

                sqlcmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = policyEntity["displayName"];
                // Size -1 maps to NVARCHAR(MAX), so settings of any length are sent whole.
                sqlcmd.Parameters.Add("@Settings", SqlDbType.NVarChar, -1).Value = policyEntity["settings"];
                sqlcmd.Parameters.Add("@ActivatedSettings", SqlDbType.NVarChar, -1).Value = policyEntity["activatedSettings"];
                // The entity's policyType is stored as the profile's ProductID, the column that
                // export filters on.
                sqlcmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = policyEntity["policyType"];
                sqlcmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = policyEntity["userGUID"];
                // A fixed template version of 0.0 is written for every imported profile.
                sqlcmd.Parameters.Add("@TemplateVersion", SqlDbType.VarChar, 48).Value = "0.0";
                
                SqlParameter resultPara = sqlcmd.Parameters.Add("@result", SqlDbType.Int);
                resultPara.Value = -1;
                resultPara.Direction = ParameterDirection.ReturnValue;

                using (SqlDataAdapter sda = new SqlDataAdapter(sqlcmd))
                {
                    DataTable dataTable = new DataTable();
                    sda.Fill(dataTable);

                    if ((Int32)resultPara.Value != 0)
                    {
                        throw new PolicyRelatedException("sp_Policy_CreateProfile failed, error code: " + resultPara.Value.ToString());
                    }

                    return dataTable.Rows[0]["ProfileID"].ToString();
                }
            }
        }

        private string CreatePolicySortingRule(Dictionary<string, string> policyEntity, string policyId, SqlConnection conn)
        {
            string sqlCmd = "sp_Policy_CreateSortingRule";

            using (SqlCommand sqlCmd2 = new SqlCommand(sqlCmd, conn))
            {
                sqlCmd2.CommandType = CommandType.StoredProcedure;

                sqlCmd2.Parameters.Add("@PolicyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyId);
                sqlCmd2.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = policyEntity["userGUID"];
                sqlCmd2.Parameters.Add("@RuleForUI", SqlDbType.VarChar, -1).Value = policyEntity["ruleForUI"];
                sqlCmd2.Parameters.Add("@PolicyType", SqlDbType.VarChar, 32).Value = policyEntity["policyType"];

                // The rule is stored twice: the UI form as given, and a SQL form that
                // PolicyUtility builds from the same user GUID, policy type and rule text.
                string ruleSql = PolicyUtility.ConvertRuleFromJSONToSQL(policyEntity["userGUID"], 
                                               policyEntity["policyType"],
                                               policyEntity["ruleForUI"]);

                sqlCmd2.Parameters.Add("@RuleForQuery", SqlDbType.VarChar, -1).Value = ruleSql;
                SqlParameter resultPara = sqlCmd2.Parameters.Add("@result", SqlDbType.Int);
                resultPara.Value = 1;
                resultPara.Direction = ParameterDirection.ReturnValue;

                SqlParameter ruleId = sqlCmd2.Parameters.Add("@RuleID", SqlDbType.UniqueIdentifier);
                ruleId.Direction = ParameterDirection.Output;

                // This procedure runs with ExecuteNonQuery, and the rule ID comes back through the
                // output parameter rather than a result set.
                sqlCmd2.ExecuteNonQuery();

                if ((Int32)resultPara.Value != 0)
                {
                    throw new PolicyRelatedException("sp_Policy_CreateSortingRule failed, error code: " + resultPara.Value.ToString());
                }

                // If the procedure never sets the output, ruleId.Value is DBNull, which ToString
                // turns into an empty string.
                return ruleId.Value.ToString();
            }
        }

        private bool IsDynamicMode(string lockFlag)
        {
            // The comparison is exact, so only "3" and "4" count as dynamic; " 3" or "03" do not.
            if (lockFlag == "3")
            {
                return true;
            }
            else if (lockFlag == "4")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
