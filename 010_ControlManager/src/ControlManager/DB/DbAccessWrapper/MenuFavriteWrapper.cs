/*
 * Reads and edits a user's menu, help and favorite-link data through stored procedures. Each call
 * opens and disposes its own SQL connection, built from the connection string passed in. Every
 * method follows one pattern: it builds a stored-procedure command with the user GUID and menu
 * identifiers, attaches a return-value parameter, executes, and treats any nonzero return code as
 * failure. The three query methods return the filled DataTable, or null on any failure. The two
 * link methods return 0 on success, the procedure's own nonzero code, or -4 when an exception was
 * caught, and no exception leaves any of them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using log4net;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
	/// <summary>
	/// This class is a wrapper for UI menu building.
	/// </summary>

    public class MenuFavriteWrapper
    {
        /// <summary>
        /// Shared logger; every failure path writes an error here, because callers only ever see
        /// null or a status code.
        /// </summary>
        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuFavriteWrapper));

        /// <summary>
        /// Get menu table of user
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="userID"></param>
        /// <param name="parentMenuId"></param>
        /// <param name="menuId"></param>
        /// <returns></returns>
        public static DataTable GetUserMenu(string connStr, string userID, string parentMenuId, string menuId)
        {
            // Stays null unless the procedure both runs and returns 0, so null is the single
            // failure signal the caller gets.
            DataTable rstDt = null;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                // The GUID conversion sits inside the try, so a userID that is null or not in GUID
                // form ends in the generic catch and a null result rather than an exception.
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_GetMenu", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@parentMenuId", SqlDbType.VarChar, 10).Value = parentMenuId;
                    // The menu filter is attached only when it is non-empty; with null or an empty
                    // string the parameter is left out of the call entirely.
                    if (menuId != null && menuId.Length > 0)
                    {
                        cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;
                    }

                    // The ReturnValue direction makes this parameter receive the procedure's
                    // RETURN code; the preset -1 is not sent and is replaced once execution
                    // completes.
                    SqlParameter rtnParam = cmd.Parameters.Add("@result", SqlDbType.Int);
                    rtnParam.Value = -1;
                    rtnParam.Direction = System.Data.ParameterDirection.ReturnValue;

                    // Opened explicitly before Fill, so Fill leaves it open; the using block
                    // closes it on every path.
                    conn.Open();
                    rstDt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    // The return code is read only after Fill has consumed and closed the result
                    // reader, which is when ADO.NET fills ReturnValue parameters.
                    da.Fill(rstDt);

                    // check status of execution
                    if (((int)rtnParam.Value) != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_GetMenu 'Invalid parameter' failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, rtnParam.Value);
                        // Rows already filled are dropped. For example, a return code of 2 yields
                        // null even if the procedure also produced rows.
                        rstDt = null;
                    }
                }
                catch (SqlException e)
                {
                    // Server and connection errors land here; other failures, such as a malformed
                    // userID, fall through to the next catch.
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstDt = null;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstDt = null;
                }
            }
            return rstDt;
        }

        /// <summary>
        /// Get help table of user
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="userID"></param>
        /// <param name="menuId"></param>
        /// <returns></returns>
        public static DataTable GetUserHelp(string connStr, string userID, string menuId)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter GetUserHelp()");
            DataTable rstDt = null;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // Same pattern as GetUserMenu, but menuId is always attached here, with no
                    // empty check.
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_GetHelp", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;

                    SqlParameter rtnParam = cmd.Parameters.Add("@result", SqlDbType.Int);
                    rtnParam.Value = -1;
                    rtnParam.Direction = System.Data.ParameterDirection.ReturnValue;

                    conn.Open();
                    rstDt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(rstDt);

                    // check status of execution
                    if (((int)rtnParam.Value) != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_GetHelp 'Invalid parameter' failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, rtnParam.Value);
                        rstDt = null;
                    }
                }
                catch (SqlException e)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstDt = null;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstDt = null;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave GetUserHelp()");
            return rstDt;
        }

        /// <summary>
        /// Takes only the user. The preset here is -4 rather than -1, but execution overwrites the
        /// preset either way.
        /// </summary>
        public static DataTable GetUserFavoriteMenu(string connStr, string userID)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter GetUserFavoriteMenu()");

            DataTable rstDt = null;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_GetFavoriteMenu", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);

                    SqlParameter rtnParam = cmd.Parameters.Add("@result", SqlDbType.Int);
                    rtnParam.Value = -4;
                    rtnParam.Direction = System.Data.ParameterDirection.ReturnValue;

                    conn.Open();
                    rstDt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(rstDt);

                    // check status of execution
                    if (((int)rtnParam.Value) != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_GetFavoriteMenu 'Invalid parameter' failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, rtnParam.Value);
                        rstDt = null;
                    }
                }
                catch (SqlException e)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstDt = null;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstDt = null;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave GetUserFavoriteMenu()");
            return rstDt;
        }

        /// <summary>
        /// Returns a status instead of a table. It stays 0 when the procedure returns 0, passes a
        /// nonzero procedure code through (a code of 3 returns 3), and becomes -4 for any caught
        /// exception.
        /// </summary>
        public static int AddLinkToFavorite(string connStr, string userID, string menuId)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter AddLinkToFavorite()");
            int rstStatus = 0;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_AddLink", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;

                    SqlParameter rtnParam = cmd.Parameters.Add("@result", SqlDbType.Int);
                    rtnParam.Value = -4;
                    rtnParam.Direction = System.Data.ParameterDirection.ReturnValue;

                    conn.Open();
                    // ExecuteNonQuery suffices because no rows are read; the return code is
                    // available as soon as the call returns.
                    cmd.ExecuteNonQuery();

                    // check status of execution
                    if (((int)rtnParam.Value) != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_AddLink 'Invalid parameter' failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, rtnParam.Value);
                        rstStatus = (int)rtnParam.Value;
                    }
                }
                catch (SqlException e)
                {
                    m_log.ErrorFormat("{0}: SQL Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    // A caught exception maps to -4, so callers see the same code for a thrown
                    // error and for a procedure that itself returns -4.
                    rstStatus = -4;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstStatus = -4;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave AddLinkToFavorite()");
            return rstStatus;
        }

        /// <summary>
        /// Mirrors AddLinkToFavorite against the delete procedure, with the same contract of 0, the
        /// procedure's code, or -4.
        /// </summary>
        public static int DeleteLinkFromFavorite(string connStr, string userID, string menuId)
        {
            m_log.Debug("MenuListDatabaseWrapper: Enter DeleteLinkFromFavorite()");
            int rstStatus = 0;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand("sp_UserFavorite_DeleteLink", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = new Guid(userID);
                    cmd.Parameters.Add("@menuId", SqlDbType.VarChar, 10).Value = menuId;

                    SqlParameter rtnParam = cmd.Parameters.Add("@result", SqlDbType.Int);
                    rtnParam.Value = -4;
                    rtnParam.Direction = System.Data.ParameterDirection.ReturnValue;

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    // check status of execution
                    if (((int)rtnParam.Value) != 0)
                    {
                        m_log.ErrorFormat("{0}: sp_UserFavorite_DeleteLink 'Invalid parameter' failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, rtnParam.Value);
                        // The nonzero procedure code is handed back unchanged, so callers can tell
                        // which status the procedure reported.
                        rstStatus = (int)rtnParam.Value;
                    }
                }
                catch (SqlException e)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstStatus = -4;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                    rstStatus = -4;
                }
            }
            m_log.Debug("MenuListDatabaseWrapper: Leave DeleteLinkFromFavorite()");
            return rstStatus;
        }
    }
}
