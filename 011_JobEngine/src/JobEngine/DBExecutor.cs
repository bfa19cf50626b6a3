/*
 * Runs a named stored procedure on a connection taken from the pool and reports the outcome as a
 * bool instead of throwing.
 */
using System;

using System.Timers;
using System.Data.SqlClient;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.JobEngine
{
    /// <summary>
    /// Executes a stored procedure.
    /// NOTE: invoked by StoredProcedureStep through Reflection. 
    /// </summary>
    class DBExecutor
    {
        /// <summary>
        /// Called through reflection with the arguments StoredProcedureStep stores in order
        /// (command text, pool, timeout), so this signature has to match that array. Every
        /// exception, including the one from the null check, is logged and turned into false.
        /// </summary>
        public bool Invoke(string storedProcedure, IConnectionPool connPool, int iCmdTimeout)
        {
                     
            SqlDataReader dr = null;

            try
            {
                if (storedProcedure == null || connPool == null)
                    throw new ArgumentNullException();

                using (IAutoConn autoConn = connPool.GetConnection())
                {
                    SqlCommand cmd = new SqlCommand(storedProcedure, autoConn.SqlConn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = iCmdTimeout;
                    #region execute
                    
                    DateTime dt = DateTime.Now;
                    
                    // Begin and End are paired at once, so the call waits until the procedure
                    // finishes; the elapsed time logged below is cut to whole seconds.
                    cmd.EndExecuteNonQuery(cmd.BeginExecuteNonQuery());
                    
                    DateTime dtEnd = DateTime.Now;                    
                    TimeSpan ts = dtEnd - dt;
                    Logger.Instance.Info("[JobEngine]: <--[" + storedProcedure + "][TimeSpan=" + (int)ts.TotalSeconds + " sec]");
                    #endregion
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Unable to execute " + storedProcedure, e);
                return false;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
            }
        }
       
    }
}
