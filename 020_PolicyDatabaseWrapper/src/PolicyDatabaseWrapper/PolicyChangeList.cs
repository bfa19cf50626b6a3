/*
 * Wraps a set of SQL Server stored procedures that create, query, edit, check and delete policy
 * change lists. Each public static method opens its own connection from the caller's connection
 * string, binds its arguments as typed parameters, runs one procedure and returns its result set
 * as a DataTable, or a value taken from it. String IDs are parsed into Guids before the connection
 * is opened, so a malformed ID fails before any database work. Most methods treat any non-zero
 * procedure return code as failure and throw PolicyDatabaseWrapperException with that code;
 * CheckEntityByChangeID fails only on negative codes, and DeleteChangeList does not read the code
 * at all. A SqlException is logged through the shared static logger and rethrown, and that logger
 * is the only state shared between calls.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Data;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
    /// <summary>
    /// Has only static members, so callers never create an instance; every call builds and disposes
    /// its own SqlConnection, and connection pooling is left to SqlClient.
    /// </summary>
    public class PolicyChangeList
    {
        /// <summary>
        /// The single shared logger, keyed by this type; the catch blocks use it to log each
        /// SqlException's message, prefixed with the name of the method that caught it.
        /// </summary>
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(typeof(PolicyChangeList));

        /// <summary>
        /// Runs sp_Policy_CreateChangeList for the given user and product and returns every row the
        /// procedure selects. The table is returned only if the procedure's return code is 0.
        /// </summary>
        static public DataTable CreateChangeList(string connStr, string userID, string productID)
        {
            DataTable table = null;
            // The using block disposes the connection on every exit path, including the exceptions
            // thrown inside the try.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_CreateChangeList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // new Guid throws FormatException for a malformed string and
                    // ArgumentNullException for null; neither is a SqlException, so both reach the
                    // caller without being logged here.
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    // Declared as varchar with a size of 12, matching the procedure's product ID
                    // parameter.
                    cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                    // With ReturnValue direction this parameter receives the procedure's RETURN
                    // code rather than being passed as an argument. The -1 is a placeholder that
                    // the actual code replaces once the results have been read.
                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;

                    // Opening first means Fill leaves the connection open instead of opening and
                    // closing it itself; the using block closes it afterwards.
                    conn.Open();
                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    // Fill reads every result row and closes the reader. The return value is only
                    // available after that, so the code check has to come after this call.
                    adapter.Fill(table);

                    // Any non-zero code fails the call. For example, a return of 2 throws with
                    // code 2 and the filled table is discarded. This exception is not a
                    // SqlException, so the catch below does not log it.
                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_CreateChangeList 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }
                }
                catch (SqlException e)
                {
                    // Logs only the message and the method name, then lets the same exception
                    // reach the caller.
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }

            }

            // Reached only when the procedure returned 0, so the table is never null here.
            return table;
        }

        /// <summary>
        /// Calls the same procedure as CreateChangeList, but returns only the changeID column of
        /// the first result row instead of the whole table.
        /// </summary>
        static public string CreateChangeListByID(string connStr, string userID, string productID)
        {
            string changeID = string.Empty;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_CreateChangeList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;


                    conn.Open();
                    DataTable table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_CreateChangeList 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }

                    // If the procedure returns no rows, the Rows indexer throws
                    // IndexOutOfRangeException. A DBNull or non-string value in the column makes
                    // the cast throw InvalidCastException. Neither exception is logged by the
                    // SqlException handler.
                    changeID = (string)table.Rows[0]["changeID"];

                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }

            }

            return changeID;
        }

        /// <summary>
        /// Returns one page of the rows in a change list. The user, product and change IDs are
        /// always sent; paging and sorting arguments are sent only when they are given a value.
        /// </summary>
        static public DataTable GetChangeList(string connStr, string userID, string productID,
                                              string changeID, int startIndex, int pageCount,
                                              string sortByField, string sortDirection)
        {
            DataTable table = null;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetChangeList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                    // Here the change ID is required: a null or empty string throws while it is
                    // being parsed. GetEvaluatedScope treats the same argument as optional.
                    cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);

                    // Zero or a negative number leaves @startIndex out of the call, so the
                    // procedure's own default applies. For example, startIndex 0 with pageCount 20
                    // sends only @pageCount.
                    if (startIndex > 0)
                    {
                        cmd.Parameters.Add("@startIndex", SqlDbType.Int).Value = startIndex;
                    }

                    // The same rule applies to the page size: values of 0 or less are not sent.
                    if (pageCount > 0)
                    {
                        cmd.Parameters.Add("@pageCount", SqlDbType.Int).Value = pageCount;
                    }

                    // A null or empty sort field is omitted rather than sent as an empty string. A
                    // non-empty value is passed through as given.
                    if (sortByField != null && sortByField.Length > 0)
                    {
                        cmd.Parameters.Add("@sortByField", SqlDbType.VarChar, 32).Value = sortByField;
                    }

                    if (sortDirection != null && sortDirection.Length > 0)
                    {
                        // Sent as varchar(8) only when present; the method does not check which
                        // values are valid.
                        cmd.Parameters.Add("@sortDirection", SqlDbType.VarChar, 8).Value = sortDirection;
                    }

                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;


                    conn.Open();
                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_GetChangeList 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }

            }

            return table;
        }

        /// <summary>
        /// Runs sp_Policy_GetChangeListTotalCount with just the user and change IDs, with no
        /// product, paging or sort arguments, and returns whatever rows the procedure selects.
        /// </summary>
        static public DataTable GetChangeListTotalCount(string connStr, string userID, string changeID)
        {
            DataTable table = null;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetChangeListTotalCount", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);

                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;


                    conn.Open();
                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_GetChangeListTotalCount 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }

            }

            return table;

        }

        /// <summary>
        /// Returns a page of the evaluated scope. Unlike GetChangeList, both the change ID and the
        /// policy ID are optional filters, and the paging and sorting rules are the same as there.
        /// </summary>
        static public DataTable GetEvaluatedScope(string connStr, string userID, string productID,
                                           string changeID, string policyID,
                                           int startIndex, int pageCount, string sortByField, string sortDirection)
        {
            DataTable table = null;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetEvaluatedScope", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                    // Checking for null or empty first keeps new Guid from throwing on an absent
                    // ID. An empty string means the parameter is omitted, while a non-empty
                    // malformed string still throws FormatException.
                    if (changeID != null && changeID.Length > 0)
                    {
                        cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                    }
                    // The same optional rule applies to the policy ID. Either ID, both or neither
                    // may be sent.
                    if (policyID != null && policyID.Length > 0)
                    {
                        cmd.Parameters.Add("@policyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                    }

                    // Only positive values are sent, as in GetChangeList.
                    if (startIndex > 0)
                    {
                        cmd.Parameters.Add("@startIndex", SqlDbType.Int).Value = startIndex;
                    }

                    if (pageCount > 0)
                    {
                        cmd.Parameters.Add("@pageCount", SqlDbType.Int).Value = pageCount;
                    }

                    if (sortByField != null && sortByField.Length > 0)
                    {
                        cmd.Parameters.Add("@sortByField", SqlDbType.VarChar, 32).Value = sortByField;
                    }

                    if (sortDirection != null && sortDirection.Length > 0)
                    {
                        cmd.Parameters.Add("@sortDirection", SqlDbType.VarChar, 8).Value = sortDirection;
                    }

                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;


                    conn.Open();
                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_GetEvaluatedScope 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }
            }

            return table;

        }

        /// <summary>
        /// Takes the same ID filters as GetEvaluatedScope, with the same rule that an empty
        /// changeID or policyID is omitted, but no paging or sort arguments.
        /// </summary>
        static public DataTable GetEvaluatedScopeTotalCount(string connStr,
                                                                string userID,
                                                                string productID,
                                                                string changeID,
                                                                string policyID)
        {
            DataTable table = null;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // The procedure is chosen by name as a stored procedure, so the arguments are
                    // passed as parameters and never concatenated into SQL text.
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetEvaluatedScopeTotalCount", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                    if (changeID != null && changeID.Length > 0)
                    {
                        cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                    }
                    if (policyID != null && policyID.Length > 0)
                    {
                        cmd.Parameters.Add("@policyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                    }

                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;


                    conn.Open();
                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_GetEvaluatedScopeTotalCount 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }
            }

            return table;

        }

        /// <summary>
        /// Adds an entity to a change list through sp_Policy_AddEntityByChangeID and returns the
        /// procedure's result rows. Disposal is done with an explicit try/finally rather than a
        /// using block.
        /// </summary>
        static public DataTable AddEntityByChangeID(string connStr,
                                                    string userID,
                                                    string productID,
                                                    string changeID,
                                                    int treeType,
                                                    string entityValues,
                                                    string policyID)
        {
            // Created outside the try so that the finally block can reach it. If the connection
            // string is invalid, the constructor throws before the try is entered.
            SqlConnection conn = new SqlConnection(connStr);
            DataTable table = null;

            try
            {
                SqlCommand cmd = new SqlCommand("sp_Policy_AddEntityByChangeID", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                // treeType is passed through as an int without any range check.
                cmd.Parameters.Add("@treeType", SqlDbType.Int).Value = treeType;
                // A varchar size of -1 maps to varchar(max), so an entity value string of any
                // length is sent whole.
                cmd.Parameters.Add("@entityValue", SqlDbType.VarChar, -1).Value = entityValues;

                // The policy ID is optional. The change ID above is required and is always parsed.
                if (policyID != null && policyID.Length > 0)
                {
                    cmd.Parameters.Add("@policyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                }

                SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                retVal.Value = -1;
                retVal.Direction = ParameterDirection.ReturnValue;


                conn.Open();
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                table = new DataTable();
                adapter.Fill(table);

                // The rule is the same as in the other query methods: any non-zero return code
                // throws with that code, and the table is discarded.
                if ((int)(retVal.Value) != 0)
                {
                    throw new PolicyDatabaseWrapperException
                        (string.Format("{0}: sp_Policy_AddEntityByChangeID 'Invalid parameter' failure. Error code: {1}",
                        MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                }

            }
            catch (SqlException e)
            {
                m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                throw e;
            }
            finally
            {
                // SqlConnection implements IDisposable, so the connection is disposed after a
                // success and after any exception.
                if (conn != null && conn is IDisposable)
                {
                    ((IDisposable)conn).Dispose();
                }
            }

            return table;

        }

        /// <summary>
        /// Removes a change request through sp_Policy_RemoveChangeRequest. It needs only the user
        /// ID, the change ID and the entity value string: no product, tree type or policy ID.
        /// </summary>
        static public DataTable RemoveChangeRequest(string connStr,
                                                    string userID,
                                                    string changeID,
                                                    string entityValues)
        {
            SqlConnection conn = new SqlConnection(connStr);
            DataTable table = null;

            try
            {
                SqlCommand cmd = new SqlCommand("sp_Policy_RemoveChangeRequest", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                // Sent as varchar(max), like the entity values in the add and check calls.
                cmd.Parameters.Add("@entityValue", SqlDbType.VarChar, -1).Value = entityValues;

                SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                retVal.Value = -1;
                retVal.Direction = ParameterDirection.ReturnValue;


                conn.Open();
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                table = new DataTable();
                adapter.Fill(table);

                // Any non-zero return code throws, so the table is returned only when the code is
                // 0.
                if ((int)(retVal.Value) != 0)
                {
                    throw new PolicyDatabaseWrapperException
                        (string.Format("{0}: sp_Policy_RemoveChangeRequest 'Invalid parameter' failure. Error code: {1}",
                        MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                }

            }
            catch (SqlException e)
            {
                m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                throw e;
            }
            finally
            {
                if (conn != null && conn is IDisposable)
                {
                    ((IDisposable)conn).Dispose();
                }
            }

            return table;

        }

        /// <summary>
        /// Removes an entity from a change list. It takes the same arguments as AddEntityByChangeID
        /// except the tree type, and the policy ID is likewise optional.
        /// </summary>
        static public DataTable RemoveEntityByChangeID(string connStr,
                                                    string userID,
                                                    string productID,
                                                    string changeID,
                                                    string entityValues,
                                                    string policyID)
        {
            SqlConnection conn = new SqlConnection(connStr);
            DataTable table = null;

            try
            {
                SqlCommand cmd = new SqlCommand("sp_Policy_RemoveEntityByChangeID", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                cmd.Parameters.Add("@entityValue", SqlDbType.VarChar, -1).Value = entityValues;

                // A null or empty policy ID leaves the parameter out of the call.
                if (policyID != null && policyID.Length > 0)
                {
                    cmd.Parameters.Add("@policyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                }

                SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                retVal.Value = -1;
                retVal.Direction = ParameterDirection.ReturnValue;


                conn.Open();
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                table = new DataTable();
                adapter.Fill(table);

                if ((int)(retVal.Value) != 0)
                {
                    throw new PolicyDatabaseWrapperException
                        (string.Format("{0}: sp_Policy_RemoveEntityByChangeID 'Invalid parameter' failure. Error code: {1}",
                        MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                }

            }
            catch (SqlException e)
            {
                m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                throw e;
            }
            finally
            {
                if (conn != null && conn is IDisposable)
                {
                    ((IDisposable)conn).Dispose();
                }
            }

            return table;
        }

        /// <summary>
        /// Deletes a change list through sp_Policy_DeleteChangeList without reading any result set.
        /// </summary>
        static public int DeleteChangeList(string connStr, string userID, string changeID)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_DeleteChangeList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);

                    conn.Open();
                    // No return-value parameter is bound, so the procedure's return code is not
                    // read. Only a SqlException signals failure to the caller.
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }

            }

            // Returned whenever the call completes, regardless of what the procedure did.
            return 0;
        }

        /// <summary>
        /// Asks sp_Policy_CheckEntityByChangeID about an entity. It takes the same arguments as
        /// AddEntityByChangeID but reports the outcome as an ActionResult instead of rows.
        /// </summary>
        static public ActionResult CheckEntityByChangeID(string connStr,
                                                    string userID,
                                                    string productID,
                                                    string changeID,
                                                    int treeType,
                                                    string entityValues,
                                                    string policyID)
        {
            SqlConnection conn = new SqlConnection(connStr);
            // Built before the call. A zero return code leaves it unchanged, as constructed with
            // 0.
            ActionResult result = new ActionResult(0);
            try
            {

                SqlCommand cmd = new SqlCommand("sp_Policy_CheckEntityByChangeID", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                cmd.Parameters.Add("@treeType", SqlDbType.Int).Value = treeType;
                cmd.Parameters.Add("@entityValue", SqlDbType.VarChar, -1).Value = entityValues;

                if (policyID != null && policyID.Length > 0)
                {
                    cmd.Parameters.Add("@policyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                }

                SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                retVal.Value = -1;
                retVal.Direction = ParameterDirection.ReturnValue;


                conn.Open();
                // No result set is read. The return value becomes available once ExecuteNonQuery
                // has completed.
                cmd.ExecuteNonQuery();

                // The return code maps to three outcomes: positive sets Result to 1, zero keeps
                // the initial object and negative throws. For example, 3 gives 1, 0 leaves it
                // unchanged and -2 throws with code -2.
                if ((int)(retVal.Value) > 0)
                {
                    result.Result = 1;
                }
                else if ((int)(retVal.Value) < 0)
                {
                    // Only negative codes are treated as failures here, unlike the methods above
                    // that reject any non-zero code.
                    throw new PolicyDatabaseWrapperException
                        (string.Format("{0}: sp_Policy_AddEntityByChangeID 'Invalid parameter' failure. Error code: {1}",
                        MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                }

            }
            catch (SqlException e)
            {
                m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                throw e;
            }
            finally
            {
                if (conn != null && conn is IDisposable)
                {
                    ((IDisposable)conn).Dispose();
                }
            }

            return result;

        }

        /// <summary>
        /// Returns the rows from sp_Policy_GetTargetUrlList. It uses the same optional changeID and
        /// policyID rule as GetEvaluatedScopeTotalCount, and takes no paging or sort arguments.
        /// </summary>
        static public DataTable GetTargetURLList(string connStr, string userID, string productID,
                                          string changeID, string policyID)
        {
            DataTable table = null;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_Policy_GetTargetUrlList", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@productID", SqlDbType.VarChar, 12).Value = productID;
                    if (changeID != null && changeID.Length > 0)
                    {
                        cmd.Parameters.Add("@changeID", SqlDbType.UniqueIdentifier).Value = new Guid(changeID);
                    }
                    if (policyID != null && policyID.Length > 0)
                    {
                        cmd.Parameters.Add("@policyID", SqlDbType.UniqueIdentifier).Value = new Guid(policyID);
                    }

                    SqlParameter retVal = cmd.Parameters.Add("@result", SqlDbType.Int);
                    retVal.Value = -1;
                    retVal.Direction = ParameterDirection.ReturnValue;


                    conn.Open();
                    table = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(table);

                    // Any non-zero code throws with that code; the method returns the table only
                    // on 0.
                    if ((int)(retVal.Value) != 0)
                    {
                        throw new PolicyDatabaseWrapperException
                            (string.Format("{0}: sp_Policy_GetTargetUrlList 'Invalid parameter' failure. Error code: {1}",
                            MethodBase.GetCurrentMethod().Name, retVal.Value), (int)retVal.Value);
                    }
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);

                    throw e;
                }
            }

            return table;

        }
    }
}
