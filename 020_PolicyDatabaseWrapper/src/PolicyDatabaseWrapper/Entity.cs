/*
 * Registers an entity in the policy database by running the sp_RegisterEntity stored procedure
 * with identity, display, parent, product and IP address details as typed parameters. The
 * procedure's return status decides the outcome: zero lets Register return 0, and any other value
 * becomes a PolicyDatabaseWrapperException carrying that code. SQL errors are logged and rethrown,
 * so callers see failures only as exceptions.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using System.Security.Cryptography;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
    public class Entity
    {
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(typeof(Entity));

        /// <summary>
        /// Returns 0 only on success, and every failure throws. productID must be integer text,
        /// because int.Parse runs before the connection opens and a FormatException is not caught
        /// by the SqlException handler.
        /// </summary>
        public static int Register(string connStr, string entityID, string displayName, string parentID, string productID, string productVersion, string ipAddressList)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_RegisterEntity", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@Guid", SqlDbType.VarChar, 36).Value = entityID;
                    cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = displayName;
                    cmd.Parameters.Add("@ParentGuid", SqlDbType.VarChar, 36).Value = parentID;
                    cmd.Parameters.Add("@ProductType", SqlDbType.Int).Value = int.Parse(productID);
                    cmd.Parameters.Add("@ProductVersion", SqlDbType.VarChar, 19).Value = productVersion;
                    cmd.Parameters.Add("@IPAddressList", SqlDbType.VarChar, 1024).Value = ipAddressList;
                    // As a ReturnValue parameter it receives the procedure's RETURN status after
                    // ExecuteNonQuery, replacing the -1 seed.
                    SqlParameter returncode = cmd.Parameters.Add("@result", SqlDbType.Int);
                    returncode.Value = -1;
                    returncode.Direction = ParameterDirection.ReturnValue;

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    // For example, a status of 2 yields an exception whose message and code both
                    // carry 2.
                    if ((int)returncode.Value != 0)
                    {
                        throw new PolicyDatabaseWrapperException(string.Format("{0}: sp_RegisterEntity 'Invalid parameter' failure. Error code: {1}",
                                                                                MethodBase.GetCurrentMethod().Name,
                                                                                returncode.Value),
                                                                                (int)returncode.Value);
                    }
                }
                catch (SqlException e)
                {
                    m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    throw e;
                }
                
            }
            return 0;
        }
    }
};
