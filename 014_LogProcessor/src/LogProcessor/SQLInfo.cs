/*
 * Detects whether the SQL Server default language is French with a day-month-year date format and
 * records the result in a static flag.
 */
using System;
using System.Linq;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class SQLInfo
    {
        /// <summary>
        /// Only ever set to true here; it stays false if detection fails or the language does not
        /// match.
        /// </summary>
        public static bool g_isFRSQL = false;
        public static void DetectSQLLan(SqlConnection SqlConn)
        {
            SqlDataReader result = null;
            try
            {
                // The inner query reads the server's configured default language id, and the outer
                // query reads that language's name, alias and date format.
                string strSQLCommand="select name ,alias, dateformat from master..syslanguages where langid =(select value from master..sysconfigures where comment = 'default language')";
                SqlCommand cmd = new SqlCommand(strSQLCommand, SqlConn);
                result = cmd.ExecuteReader();
                if (!result.HasRows)
                {
                    Logger.Instance.Warn("Unable to get default language of SQL");
                    return;
                }
                else
                {
                    // Only the first row is examined.
                    if (result.Read())
                    {
                        // Both values are compared in lower case: the format must equal dmy and
                        // the alias must contain french.
                        if (result["dateformat"].ToString().ToLower().Equals("dmy") && result["alias"].ToString().ToLower().Contains("french"))
                        {
                            Logger.Instance.Debug("Is fr-FR");
                            g_isFRSQL = true;
                        }
                        Logger.Instance.Debug(string.Format("default language of SQL is {0}, dataformat of SQL is {1}", result["alias"].ToString(), result["dateformat"].ToString()));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Failed to query syslanguage", e);
            }
            finally
            {
                // The reader is closed even when the query or the checks throw.
                if (result != null) result.Close();
            }
        }
    }
}
