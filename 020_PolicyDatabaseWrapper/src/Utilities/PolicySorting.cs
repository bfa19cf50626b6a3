/*
 * Wraps five stored-procedure calls that read, reset, set and trigger a sorting state kept per
 * policy type in the database. Each method opens its own connection from the given string, sends
 * the policy type as VarChar(32), and reads the procedure's RETURN value through a @result
 * parameter. The two readers fill a DataTable named PolicySorting and throw
 * PolicyDatabaseWrapperException on any nonzero return. SetSortingState throws only on a return of
 * -1 or lower, while ResetSortingState and TriggerSorting hand the code back to the caller. Every
 * SqlException is logged with the method name and rethrown.
 */
using System;
using System.Data;
using System.Reflection;
using System.Data.SqlClient;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
	public class PolicySorting
	{
		private static readonly ILog m_logger = LogManager.GetLogger(typeof(PolicySorting));

		public static DataTable GetSortingState(string connStr, string policyType)
		{
			DataTable dt = new DataTable("PolicySorting");

			using (SqlConnection conn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_GetSortingState", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					// Only the exact empty string is mapped to SQL NULL here. Any other value,
					// null included, goes to the else branch unchanged.
					if (policyType == string.Empty)
					{
						cmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = DBNull.Value;
					}
					else
					{
						cmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = policyType;
					}
					SqlParameter sqlParam = cmd.Parameters.Add("@result", SqlDbType.Int);
					sqlParam.Value = -1;
					sqlParam.Direction = ParameterDirection.ReturnValue;


					conn.Open();

					SqlDataAdapter ad = new SqlDataAdapter(cmd);
					// The connection was opened explicitly, so Fill leaves it open until the using
					// block disposes it.
					ad.Fill(dt);
					// A nonzero return throws, so the caller never sees the rows already filled.
					// Because it is not a SqlException, it bypasses the logging below.
					if ((int)sqlParam.Value != 0)
					{
						throw new PolicyDatabaseWrapperException(string.Format("{0}: sp_Policy_CreatePolicyTask failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, sqlParam.Value), (int)sqlParam.Value);
					}
				}
				catch (SqlException ex)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
					throw ex;
				}
			}
			return dt;
		}
		/// <summary>
		/// Calls the same procedure as GetSortingState but always sends policyType as given, with
		/// no empty-string-to-NULL mapping.
		/// </summary>
		public static DataTable GetSortingStateByPolicyType(string connStr, string policyType)
		{
			DataTable dt = new DataTable("PolicySorting");

			using (SqlConnection conn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_GetSortingState", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = policyType;
					SqlParameter sqlParam = cmd.Parameters.Add("@result", SqlDbType.Int);
					sqlParam.Value = -1;
					sqlParam.Direction = ParameterDirection.ReturnValue;


					conn.Open();

					SqlDataAdapter ad = new SqlDataAdapter(cmd);
					ad.Fill(dt);
					if ((int)sqlParam.Value != 0)
					{
						throw new PolicyDatabaseWrapperException(string.Format("{0}: sp_Policy_CreatePolicyTask failure. Error code: {1}", MethodBase.GetCurrentMethod().Name, sqlParam.Value), (int)sqlParam.Value);
					}
				}
				catch (SqlException ex)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
					throw ex;
				}
			}
			return dt;
		}

		public static int ResetSortingState(string connStr, string policyType)
		{
			int result = 0;
			using (SqlConnection conn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_ResetSortingState", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					m_logger.DebugFormat("{0}: Set SQL Command timeout to 3600 sec", MethodBase.GetCurrentMethod().Name);
					// The reset may run long, so the timeout is raised from the 30-second default
					// to one hour.
					cmd.CommandTimeout = 3600;
					cmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = policyType;
					SqlParameter sqlParam = cmd.Parameters.Add("@result", SqlDbType.Int);
					sqlParam.Value = -1;
					sqlParam.Direction = ParameterDirection.ReturnValue;

					conn.Open();

					cmd.ExecuteNonQuery();
					// The return code is returned unchecked; callers decide what a nonzero value
					// means.
					result = (int)sqlParam.Value;
				}
				catch (SqlException ex)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
					throw ex;
				}
			}
			return result;
		}

		public static void SetSortingState(string connStr, string policyType)
		{
			using (SqlConnection conn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_SetSortingState", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					m_logger.DebugFormat("{0}: Set SQL Command timeout to 3600 sec", MethodBase.GetCurrentMethod().Name);
					// Same one-hour timeout as the reset, for the same reason.
					cmd.CommandTimeout = 3600;
					cmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = policyType;
					SqlParameter sqlParam = cmd.Parameters.Add("@result", SqlDbType.Int);
					sqlParam.Value = -1;
					sqlParam.Direction = ParameterDirection.ReturnValue;

					conn.Open();

					cmd.ExecuteNonQuery();
					// Only negative codes fail here; 0 and positive codes count as success.
					// Example: a return of 2 passes, while -1 throws with error code -1.
					if ((int)sqlParam.Value <= -1)
					{
						throw new PolicyDatabaseWrapperException(string.Format("{0}: sp_Policy_SetSortingState Exception. Error code: {1}", MethodBase.GetCurrentMethod().Name, sqlParam.Value), (int)sqlParam.Value);
					}
				}
				catch (SqlException ex)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Unlike reset and set, this call keeps the default command timeout. Its RETURN code is
		/// passed back without interpretation.
		/// </summary>
		public static int TriggerSorting(string connStr, string policyType, short triggerFlag, string ruleID)
		{
			int result = -1;
			using (SqlConnection conn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_TriggerSorting", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("@policyType", SqlDbType.VarChar, 32).Value = policyType;
					cmd.Parameters.Add("@triggerFlag", SqlDbType.SmallInt).Value = triggerFlag;
					cmd.Parameters.Add("@LastUpdateRuleID", SqlDbType.Char, 36).Value = ruleID;
					SqlParameter sqlParam = cmd.Parameters.Add("@result", SqlDbType.Int);
					sqlParam.Value = -1;
					sqlParam.Direction = ParameterDirection.ReturnValue;

					conn.Open();

					cmd.ExecuteNonQuery();
					// On any exception the method throws instead, so the initial -1 is never what
					// a caller receives.
					result = (int)sqlParam.Value;
				}
				catch (SqlException ex)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
					throw ex;
				}

			}
			return result;
		}
	}
}
