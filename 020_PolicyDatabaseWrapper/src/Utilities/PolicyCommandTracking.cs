/*
 * Records the outcome of one command item sent to a target server by calling the stored procedure
 * sp_Policy_UpdateCommandTracking. The server's textual error code becomes a success flag, a
 * numeric code and a message. A nonzero return value from the procedure becomes a
 * PolicyDatabaseWrapperException, and SQL errors are logged and rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
	public class PolicyCommandTracking
	{
		private static readonly ILog m_logger = LogManager.GetLogger(typeof(PolicyCommandTracking));

		public static void UpdateCommandTracking(string connStr
			, string targetServer
			, string policyType
			, ProductServerResult serverResult
			, string cmdID
			, string cmditemid
			)
		{
			using (SqlConnection conn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_UpdateCommandTracking", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("@TargetServer", SqlDbType.Char, 36).Value = targetServer;
					cmd.Parameters.Add("@PolicyType", SqlDbType.Char, 32).Value = policyType;
					cmd.Parameters.Add("@cmdid", SqlDbType.Char, 36).Value = cmdID;
					cmd.Parameters.Add("@cmditemid", SqlDbType.Char, 36).Value = cmditemid;
					// errCode must be an integer string. A null or non-numeric code makes
					// int.Parse throw before the connection opens, and that exception is not a
					// SqlException, so it skips the logging below. Example: "0" gives isSuccess 1
					// and errCode 0; "500" gives 0 and 500.
					cmd.Parameters.Add("@isSuccess", SqlDbType.Int).Value = int.Parse(serverResult.errCode) == 0 ? 1 : 0;
					cmd.Parameters.Add("@errCode", SqlDbType.Int).Value = int.Parse(serverResult.errCode);
					// Only code 500 with a non-empty message passes the server text through. Any
					// other code, including 500 with an empty message, stores the literal "No
					// Message".
					if (int.Parse(serverResult.errCode) == 500 && !string.IsNullOrEmpty(serverResult.message))
					{
						cmd.Parameters.Add("@errMsg", SqlDbType.NVarChar, -1).Value = serverResult.message;
					}
					else
					{
						cmd.Parameters.Add("@errMsg", SqlDbType.NVarChar, -1).Value = "No Message";
					}
					SqlParameter sqlParam = cmd.Parameters.Add("@result", SqlDbType.Int);
					sqlParam.Value = -1;
					// The procedure's RETURN value replaces the preset -1 once the command has
					// run.
					sqlParam.Direction = ParameterDirection.ReturnValue;

					conn.Open();

					DataTable dt = new DataTable();
					SqlDataAdapter ad = new SqlDataAdapter(cmd);
					// The adapter runs the procedure and the rows are discarded. The return value
					// is read only after Fill has consumed the result.
					ad.Fill(dt);

					// This throw is not a SqlException, so it reaches the caller without being
					// logged.
					if ((int)sqlParam.Value != 0)
					{
						throw new PolicyDatabaseWrapperException(string.Format("{0}: sp_Policy_UpdateCommandTracking 'Invalid parameter' failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, sqlParam.Value), (int)sqlParam.Value);
					}
				}
				catch (SqlException ex)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
					throw ex;
				}

			}
		}
	}
}
