using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
	/// <summary>
	/// Static wrappers over the sp_Policy_* stored procedures. Each call opens and disposes its own
	/// connection, so there is no shared state between calls.
	/// </summary>
	public class PolicyProfile
	{
		#region Private Member
		
		private static readonly ILog m_logger = LogManager.GetLogger(typeof(PolicyProfile));
		
		#endregion
		                 
		#region Public method
		/// <summary>
		/// Creates a profile and returns its ProfileID as text. Throws
		/// PolicyDatabaseWrapperException when the procedure returns a nonzero code. SQL exceptions
		/// are logged and rethrown.
		/// </summary>
		public static String CreateProfile(String  connStr,
										   String  displayName,
										   String  settings,
										   String  activatedSettings,
										   String  productID,
									       String  templateVersion,
										   String  userID)
		{
			String retVal = string.Empty;
			
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
               		SqlCommand cmd = new SqlCommand("sp_Policy_CreateProfile", sqlConn);
               		cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = displayName;					
					// A size of -1 declares nvarchar(max), so settings text of any length is sent
					// in full.
					cmd.Parameters.Add("@Settings", SqlDbType.NVarChar, -1).Value = settings;
					cmd.Parameters.Add("@ActivatedSettings", SqlDbType.NVarChar, -1).Value = activatedSettings;					
					// Variable-length parameters send at most their declared size, so a longer
					// productID, for example a 20-character one, arrives cut to 12 characters.
					cmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = productID;
					cmd.Parameters.Add("@TemplateVersion", SqlDbType.VarChar, 48).Value = templateVersion;					
					cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;			
					SqlParameter resultParameter = cmd.Parameters.Add("@result", SqlDbType.Int);				
					resultParameter.Value = -1;										
					// For a ReturnValue parameter the value set above is not sent. The procedure's
					// return code replaces it once execution completes.
					resultParameter.Direction = ParameterDirection.ReturnValue;
					
					sqlConn.Open();
					DataTable table = new DataTable();
					SqlDataAdapter adapter = new SqlDataAdapter(cmd);
					// The return code is read only after Fill has finished and closed its reader,
					// because SQL Server delivers a procedure's return value after all result sets
					// are consumed.
					adapter.Fill(table);
					
					// Any nonzero return code counts as failure. Zero is the only success value.
					if (0 != (int)resultParameter.Value)
					{
						String logMsg = string.Format("{0}: sp_Policy_CreateProfile 'Invalid parameter' failure. Error code: {1}",
							MethodBase.GetCurrentMethod().Name,
							resultParameter.Value);
	                   	// This is not a SqlException, so it passes the catch below without being
	                   	// logged and reaches the caller with the procedure's code.
	                   	throw new PolicyDatabaseWrapperException(logMsg, (int)resultParameter.Value);
					}
					// Requires the first result set to hold at least one row with a string
					// ProfileID column; otherwise this throws instead of returning.
					retVal = (string)(table.Rows[0]["ProfileID"]);		
				}
				catch (SqlException sqlError)
				{
					// Only the message is logged here; the exception itself goes on to the caller.
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
					throw sqlError;
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// GetProfileList provides list of profiles.
		/// </summary>
		/// <param name="connStr">specifies database connection string.</param>
		/// <param name="productID">specifies product ID used as search criteria.</param>
		/// <param name="userID">specifies user ID used as search criteria.</param>
		/// <param name="templateVersion">specifies template version used as search criteria.</param>
		/// <returns>The list of profiles. SQL exceptions are logged and rethrown; they must be
		///	caught by the consumer.</returns>			
		public static DataTable GetProfileList(String connStr, String productID, String userID, String templateVersion)
		{
			DataTable retVal = new DataTable("ProfileList");
	
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
               		SqlCommand cmd = new SqlCommand("sp_Policy_GetProfileList", sqlConn);
               		cmd.CommandType = CommandType.StoredProcedure;		
					cmd.Parameters.Add("@ProductID", SqlDbType.VarChar, 12).Value = productID;
					cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
					cmd.Parameters.Add("@TemplateVersion", SqlDbType.VarChar, 48).Value = templateVersion;			
					
					sqlConn.Open();
					SqlDataAdapter adapter = new SqlDataAdapter(cmd);
					adapter.Fill(retVal);
				}
				catch (SqlException sqlError)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
					throw sqlError;
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// An empty template version is sent as a real empty string, not as NULL. How it filters is
		/// up to sp_Policy_GetProfileList.
		/// </summary>
		public static DataTable GetProfileList(String connStr, String productID, String UserID)
		{
			return GetProfileList(connStr, productID, UserID, string.Empty);
		}

		/// <summary>
		/// GetProfileList provides list of profiles.
		/// </summary>
		/// <param name="connStr">specifies database connection string.</param>
		/// <param name="productID">specifies product ID used as search criteria.</param>
		/// <returns>The list of profiles. SQL exceptions are logged and rethrown; they must be
		///	caught by the consumer.</returns>			
		public static DataTable GetProfileList(String connStr, String productID)
		{	
			return GetProfileList(connStr, productID, string.Empty, string.Empty);
		}

		/// <summary>
		/// Sends empty strings for every criterion. The rows returned depend on how the procedure
		/// treats empty values.
		/// </summary>
		public static DataTable GetProfileList(String connStr)
		{		
			return GetProfileList(connStr, string.Empty, string.Empty, string.Empty);
		}
		
		/// <summary>
		/// DeleteProfile removes the specified profiles from database.
		/// </summary>
		/// <param name="connStr">specifies database connection string.</param>
		/// <param name="profileIDList">specifies the list of profiles to be deleted. </param>			
		/// <param name="userID">specifies user ID.</param>
		/// <returns>The return value of sp_Policy_DeleteProfile.</returns>
		/// <remarks>
		/// 	SQL exceptions are logged and rethrown; they must be caught by the consumer.
		/// </remarks>		
		public static int DeleteProfile(String connStr, String profileIDList, String userID)
		{				
			int retVal = 0;
							
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_DeleteProfile", sqlConn);
               		cmd.CommandType = CommandType.StoredProcedure;				
					// The IDs travel as one varchar(max) string, and the procedure parses the
					// list.
					cmd.Parameters.Add("@ProfileIDList", SqlDbType.VarChar, -1).Value = profileIDList;					
					cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
					SqlParameter resultParameter = cmd.Parameters.Add("@result", SqlDbType.Int);				
					resultParameter.Value = 0;										
					resultParameter.Direction = ParameterDirection.ReturnValue;
					

					sqlConn.Open();					
					cmd.ExecuteNonQuery();				
					// The procedure's code is passed back unchecked, so the caller decides whether
					// a nonzero value is an error.
					retVal = (int)resultParameter.Value;
				}
				catch (SqlException sqlError)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
						
					throw sqlError;
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// GetProfile retrieves the specified policy profiles from database.
		/// </summary>
		/// <param name="connStr">specifies database connection string.</param>		
		/// <param name="profileIDList">specifies the list of policy profiles to be retrieved. </param>					
		/// <returns>
		///  The specified policy profiles. SQL exceptions are logged and rethrown; they must be
		///	caught by the consumer.
		/// </returns>
		public static DataTable GetProfile(String connStr, String profileIDList)
		{
			DataTable retVal = new DataTable("Profile");
			
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_GetProfile", sqlConn);
               		cmd.CommandType = CommandType.StoredProcedure;			
               		cmd.Parameters.Add("@ProfileIDList", SqlDbType.VarChar, -1).Value = profileIDList;			
					SqlParameter resultParameter = cmd.Parameters.Add("@result", SqlDbType.Int);				
					resultParameter.Value = 0;										
					resultParameter.Direction = ParameterDirection.ReturnValue;
					
					sqlConn.Open();
					SqlDataAdapter adapter = new SqlDataAdapter(cmd);
					adapter.Fill(retVal);
				}			
				catch (SqlException sqlError)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
						
					throw sqlError;
				}
				
			}
			return retVal;
		}
		
		
		/// <summary>
		/// UpdateProfile changes the settings of the specified policy profile.
		/// </summary>
		/// <param name="connStr">connection string.</param>
		/// <param name="profileID">profile to be updated.</param>
		/// <returns>The return value of sp_Policy_UpdateProfile.</returns>
		/// <remarks>
		///  - SQL exceptions are logged and rethrown; they must be caught by the consumer.
		/// </remarks>	
		public static int UpdateProfile(String connStr, 
										String profileID,
									    String settings,
										String activatedSettings,
										String userID,
										String templateVersion)
		{		
			int retVal = 0;
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_UpdateProfile", sqlConn);
					cmd.CommandType = CommandType.StoredProcedure;
					// A profileID that is null or not in Guid form throws here, before the
					// connection opens, and the SqlException handler below does not catch it.
					cmd.Parameters.Add("@ProfileID", SqlDbType.UniqueIdentifier).Value = new Guid(profileID);
					cmd.Parameters.Add("@Settings", SqlDbType.NVarChar, -1).Value = settings;
					cmd.Parameters.Add("@ActivatedSettings", SqlDbType.NVarChar, -1).Value = activatedSettings;
					cmd.Parameters.Add("@UserID", SqlDbType.VarChar, 256).Value = userID;
					cmd.Parameters.Add("@TemplateVersion", SqlDbType.VarChar, 48).Value = templateVersion;
					SqlParameter resultParameter = cmd.Parameters.Add("@result", SqlDbType.Int);
					resultParameter.Value = 0;
					resultParameter.Direction = ParameterDirection.ReturnValue;
					
					sqlConn.Open();
					cmd.ExecuteNonQuery();
					retVal = (int)resultParameter.Value;
				}			
				catch (SqlException sqlError)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
					throw sqlError;
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// FilterInUseDLPTemplateIDs retrieves a list of DLP template identifier(s) which are found in use.
		/// </summary>
		/// <param name="connStr">specifies database connection string.</param>
		/// <param name="templateIDs">specifies the list of template IDs to be checked. </param>					
		/// <param name="inUseIDs">specifies the filtered list of template IDs that are in use.</param>
		/// <returns>
		///  - 0 if success, otherwise error.
		/// </returns>
		/// <remarks>
		/// 	SQL exceptions are logged and rethrown; they must be caught by the consumer.
		/// </remarks>
		public static int FilterInUseDLPTemplateIDs(String connStr, String templateIDs, out String inUseIDs)
		{				
			int retVal = 0;
			// The out parameter must be assigned on every path; it keeps this value only when an
			// exception is thrown.
			inUseIDs = string.Empty;
			
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_FilterInUseDlpTempateIDs", sqlConn);
               		cmd.CommandType = CommandType.StoredProcedure;				
					cmd.Parameters.Add("@templateIDs", SqlDbType.VarChar, -1).Value = templateIDs;					
					// Output strings need an explicit size; -1 declares varchar(max) so the whole
					// list fits.
					SqlParameter inUseIDsParm = cmd.Parameters.Add("@InUseIDs", SqlDbType.VarChar, -1);
					inUseIDsParm.Direction = ParameterDirection.Output;
					
					SqlParameter resultParm = cmd.Parameters.Add("@result", SqlDbType.Int);				
					resultParm.Value = 0;										
					resultParm.Direction = ParameterDirection.ReturnValue;
					

					sqlConn.Open();					
					cmd.ExecuteNonQuery();				
					// If the procedure leaves the output as NULL, DBNull.ToString() yields an
					// empty string, so callers get "" rather than null.
					inUseIDs = inUseIDsParm.Value.ToString();
					retVal = (int)resultParm.Value;
				}
				catch (SqlException sqlError)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
						
					throw sqlError;
				}
			}
			return retVal;
		}

		/// <summary>
		/// IsDLPTemplateInUse returns whether the specified template is in use.
		/// </summary>
		/// <param name="connStr">specifies database connection string.</param>
		/// <param name="templateID">specifies a template id.</param>					
		/// <returns>
		///  - The return value of sp_Policy_IsDLPTemplateInUse.
		/// </returns>
		/// <remarks>
		/// 	SQL exceptions are logged and rethrown; they must be caught by the consumer.
		/// </remarks>
		public static int IsDLPTemplateInUse(String connStr, String templateID)
		{				
			int retVal = 0;
			
			using(SqlConnection sqlConn = new SqlConnection(connStr))
			{
				try
				{
					SqlCommand cmd = new SqlCommand("sp_Policy_IsDLPTemplateInUse", sqlConn);
               		cmd.CommandType = CommandType.StoredProcedure;				
					// Template IDs longer than 48 characters are cut to that length when sent.
					cmd.Parameters.Add("@templateID", SqlDbType.VarChar, 48).Value = templateID;					
					
					SqlParameter resultParm = cmd.Parameters.Add("@result", SqlDbType.Int);				
					resultParm.Value = 0;										
					resultParm.Direction = ParameterDirection.ReturnValue;
					

					sqlConn.Open();					
					cmd.ExecuteNonQuery();				
					retVal = (int)resultParm.Value;
				}
				catch (SqlException sqlError)
				{
					m_logger.ErrorFormat("{0}: Exception: {1}",
						MethodBase.GetCurrentMethod().Name,
						sqlError.Message);
						
					throw sqlError;
				}
			}
			return retVal;
		}
		#endregion
	}

}
