/*
 * Stores and loads old-format report subscriptions in SQL Server through stored procedures, using
 * one SqlConnection and one SqlCommand that every method shares. Inserts and updates fill the
 * command's parameters from a ReportProfile, open the connection, run the command and close it in
 * finally. On a positive row count they call ReloadSchedule for the profile's version. Reads
 * choose the one-time or schedule procedure by ReportType and map reader columns by position onto
 * a new ReportProfile. Every method clears and refills the same command and opens the same
 * connection, so calls on one instance must not overlap.
 */
using System;
using System.Data;

using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;

using System.Runtime.InteropServices;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Subclass of ProfileWrapper. m_Conn, m_Scmd, m_ConnStr, m_strPhPath and helpers such as
    /// CountDateRange, ReloadSchedule, GetNewSubscriptionName and ResetNextGenerationTime come from
    /// the base class.
    /// </summary>
    public class OldProfileWrapper : ProfileWrapper
    {
        /// <summary>
        /// Builds the connection from the supplied connection-string provider and binds the shared
        /// command to it. GetStortedFolder runs last, so m_strPhPath is set before any other call.
        /// </summary>
        public OldProfileWrapper(IConnectionString connStr)
        {
            m_ConnStr = connStr;
            m_Conn = new System.Data.SqlClient.SqlConnection();
            m_Conn.ConnectionString = m_ConnStr.GetConnectionString();
            m_Scmd = new System.Data.SqlClient.SqlCommand();
            m_Scmd.Connection = m_Conn;  
            GetStortedFolder();
        }
        /// <summary>
        /// Leaves the connection string unset. It must be assigned before any database method runs,
        /// because SqlConnection.Open throws when no connection string is set.
        /// </summary>
        public OldProfileWrapper()
        {
            m_Conn = new System.Data.SqlClient.SqlConnection();
            m_Scmd = new System.Data.SqlClient.SqlCommand();
            m_Scmd.Connection = m_Conn;  
            GetStortedFolder();
        }
        /// <summary>
        /// Called from both constructors; points m_strPhPath at the old report export directory.
        /// </summary>
        protected override void GetStortedFolder()
        {
            m_strPhPath = ReportUtility.GetReportOldExportDirectory();
        }

        /// <summary>
        /// Dispatches on report.MyType. Onetime goes to the one-time procedure and every other type
        /// goes to the schedule procedure. Both paths assign a new ID and overwrite some fields on
        /// the passed profile before inserting.
        /// </summary>
        public override bool InsertSubscription(ReportProfile report)
		{
			if (report.MyType == ReportType.Onetime)
			{
				return this.InsertOntimeSubscription(report);
			}
			else
			{
				return this.InsertScheduleSubscription(report);
			}
		}
		private bool InsertScheduleSubscription(ReportProfile report)
		{	
			// Each insert gets a new upper-case GUID: 36 characters with hyphens, which fills the
			// Char(36) parameter. Any ID already on the profile is replaced, which is why
			// CopyScheduleSubscription can insert a loaded profile again as a new row.
			report.ID = System.Guid.NewGuid().ToString().ToUpper(); 
			int num = 0;
			bool flag = true;
			// Runs before the parameters are built, so whatever it changes on the profile is what
			// gets stored.
			CountDateRange(report);
			// Positional exec: the parameters are listed in the procedure's argument order. Adding
			// or moving a value needs matching edits here, in the Parameters.Add calls and in the
			// procedure.
			string cmdtxt = " exec sp_RPT_InsertScheduleTask " +
				" @strRPT_ID,	@iRPT_TmpID	, @imgRPT_TmpNameList,	 @tmRPT_CreatedDate	, " +
				" @iRPT_Freq,	@iRPT_FreqEveryX, " +
				" @iRPT_FreqOption, " +
				" @tmRPT_NextSubmittedTime, @strRPT_Issuer,	" +
				" @iRPT_Format, " +
				" @imgRPT_EntityInfo,	@iRPT_IsCalender,	@iRPT_IP_SettingType,	@strRPT_IP_FIELD_1, " +
				" @strRPT_IP_FIELD_2, @iRPTIsAttach, @strRPT_Name,@strRPT_Desc,@imgRPT_TemplateXml, @imgMailList";
			m_Scmd.CommandText = cmdtxt;
			// The command is shared with every other method, so the previous call's parameters
			// must be cleared before new ones are added.
			m_Scmd.Parameters.Clear();
			m_Scmd.Parameters.Add("@strRPT_ID", SqlDbType.Char, 36).Value = report.ID;
			// Only CM25 profiles carry a numeric template ID in Templates, for example "12"
			// becomes 12. int.Parse throws if the text is not an integer. Other versions send 0.
			if (report.Version == TemplateVersion.CM25)
			{
				m_Scmd.Parameters.Add("@iRPT_TmpID", SqlDbType.Int).Value = int.Parse(report.Templates);
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPT_TmpID", SqlDbType.Int).Value = 0;
			}

			// Template names and template XML are sent as UTF-8 bytes in Image parameters. Target
			// and the mail list are encoded as ASCII, so any non-ASCII character in those two
			// becomes '?'.
			m_Scmd.Parameters.Add("@imgRPT_TmpNameList", SqlDbType.Image).Value = System.Text.Encoding.UTF8.GetBytes(report.TemplateNameList);
			m_Scmd.Parameters.Add("@tmRPT_CreatedDate", SqlDbType.DateTime).Value =System.DateTime.Now;
			m_Scmd.Parameters.Add("@iRPT_Freq", SqlDbType.Int).Value = report.Frequency;
			m_Scmd.Parameters.Add("@iRPT_FreqEveryX", SqlDbType.Int).Value = report.FrequencyEveryX;
			m_Scmd.Parameters.Add("@iRPT_FreqOption", SqlDbType.Int).Value = report.FrequencyOption;	
						
			// An unset next-submit time (DateTime.MinValue) becomes the current time and is
			// written back to the profile. MinValue also lies outside SQL DateTime's range, which
			// starts in 1753.
			if (report.NextSubmitTime==System.DateTime.MinValue)
			{
				report.NextSubmitTime = System.DateTime.Now;
			}
			m_Scmd.Parameters.Add("@tmRPT_NextSubmittedTime", SqlDbType.DateTime).Value = report.NextSubmitTime;
			m_Scmd.Parameters.Add("@strRPT_Issuer", SqlDbType.NVarChar,256).Value = report.Issuer;
			m_Scmd.Parameters.Add("@iRPT_Format", SqlDbType.Int).Value = report.Format;
			m_Scmd.Parameters.Add("@imgRPT_EntityInfo", SqlDbType.Image).Value = System.Text.Encoding.ASCII.GetBytes(report.Target);
			// Booleans are stored as 1 or 0; the calendar flag goes as Int and the attachment flag
			// as SmallInt.
			if (report.IsUseCalendarDay)
			{
				m_Scmd.Parameters.Add("@iRPT_IsCalender", SqlDbType.Int).Value = 1;
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPT_IsCalender", SqlDbType.Int).Value = 0;
			}
						
			m_Scmd.Parameters.Add("@iRPT_IP_SettingType", SqlDbType.Int).Value = report.IPType;
			// Char parameters given no size take their length from the value. Trim throws if an IP
			// field is null.
			m_Scmd.Parameters.Add("@strRPT_IP_FIELD_1", SqlDbType.Char).Value = report.IPField1.Trim();
			m_Scmd.Parameters.Add("@strRPT_IP_FIELD_2", SqlDbType.Char).Value = report.IPField2.Trim();
			if (report.EnableAttachment)
			{
				m_Scmd.Parameters.Add("@iRPTIsAttach", SqlDbType.SmallInt).Value = 1;
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPTIsAttach", SqlDbType.SmallInt).Value = 0;
			}
			m_Scmd.Parameters.Add("@strRPT_Name", SqlDbType.NVarChar, 256).Value = report.Name;
			m_Scmd.Parameters.Add("@strRPT_Desc", SqlDbType.NVarChar, 256).Value = report.Description;
			m_Scmd.Parameters.Add("@imgRPT_TemplateXml", SqlDbType.Image).Value = System.Text.Encoding.UTF8.GetBytes(report.TemplateParam);
			m_Scmd.Parameters.Add("@imgMailList",SqlDbType.Image).Value=  System.Text.Encoding.ASCII.GetBytes(report.GetMailList());

			// Any failure, including Open, is rethrown with the original exception as
			// InnerException. The finally block closes the connection in every case.
			try
			{	
				m_Conn.Open();
				num = m_Scmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				throw new Exception("Cannot insert old schedule report subscription", ex);
			}
			finally
			{
				m_Conn.Close();
			}
			// Success means a positive affected-row count, which also triggers ReloadSchedule.
			// ExecuteNonQuery returns -1 when the batch reports no row counts, and that also ends
			// in false with no reload.
			if (flag && num > 0)
			{
				ReloadSchedule(report.Version);
				return true;
			}
			return false;
		}
		private bool InsertOntimeSubscription(ReportProfile report)
		{
			int num = -1;

			report.ID = System.Guid.NewGuid().ToString().ToUpper(); 

			CountDateRange(report);
			// One-time tasks are due at once: after CountDateRange, the profile's next-submit time
			// is replaced with the current time.
			report.NextSubmitTime = System.DateTime.Now;
			string cmdtxt = " exec sp_RPT_InsertOnetimeTask " +
				" @strRPT_ID,	@iRPT_TmpID	," +
				"	@imgRPT_TmpNameList,	@tmRPT_CreatedDate	, " +
				" @tmRPT_StartDate,	@tmRPT_EndDate,	@tmRPT_NextSubmittedTime, @strRPT_Issuer,	" +
				" @iRPT_Format, " +
				" @imgRPT_EntityInfo,	@iRPT_IsCalender,	@iRPT_IP_SettingType,	@strRPT_IP_FIELD_1, " +
				" @strRPT_IP_FIELD_2, @iRPTIsAttach, @strRPT_Name, @strRPT_Desc, @imgRPT_TemplateXml, @imgMailList";
			m_Scmd.CommandText = cmdtxt;
			m_Scmd.Parameters.Clear();
			m_Scmd.Parameters.Add("@strRPT_ID", SqlDbType.Char, 36).Value = report.ID;
			if (report.Version == TemplateVersion.CM25)
			{
				m_Scmd.Parameters.Add("@iRPT_TmpID", SqlDbType.Int).Value = int.Parse(report.Templates);
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPT_TmpID", SqlDbType.Int).Value = 0;
			}
			m_Scmd.Parameters.Add("@imgRPT_TmpNameList", SqlDbType.Image).Value = System.Text.Encoding.UTF8.GetBytes(report.TemplateNameList);
			m_Scmd.Parameters.Add("@tmRPT_CreatedDate", SqlDbType.DateTime).Value = System.DateTime.Now;			
			if (report.NextSubmitTime == System.DateTime.MinValue)
			{
				report.NextSubmitTime = System.DateTime.Now;
			}
			// The profile's From/To range is stored as start and end dates. The schedule procedure
			// takes frequency fields in their place.
			m_Scmd.Parameters.Add("@tmRPT_StartDate", SqlDbType.DateTime).Value = report.From;
			m_Scmd.Parameters.Add("@tmRPT_EndDate", SqlDbType.DateTime).Value = report.To;			
			m_Scmd.Parameters.Add("@tmRPT_NextSubmittedTime", SqlDbType.DateTime).Value = report.NextSubmitTime;
			m_Scmd.Parameters.Add("@strRPT_Issuer", SqlDbType.NVarChar,256).Value = report.Issuer;
			m_Scmd.Parameters.Add("@iRPT_Format", SqlDbType.Int).Value = report.Format;
			
			m_Scmd.Parameters.Add("@imgRPT_EntityInfo", SqlDbType.Image).Value = System.Text.Encoding.ASCII.GetBytes(report.Target);
			// One-time tasks always store 0 for the calendar flag, whatever IsUseCalendarDay
			// holds.
			m_Scmd.Parameters.Add("@iRPT_IsCalender", SqlDbType.Int).Value = 0;
			m_Scmd.Parameters.Add("@iRPT_IP_SettingType", SqlDbType.Int).Value = report.IPType;
			m_Scmd.Parameters.Add("@strRPT_IP_FIELD_1", SqlDbType.Char).Value = report.IPField1.Trim();
			m_Scmd.Parameters.Add("@strRPT_IP_FIELD_2", SqlDbType.Char).Value = report.IPField2.Trim();
			if (report.EnableAttachment)
			{
				m_Scmd.Parameters.Add("@iRPTIsAttach", SqlDbType.SmallInt).Value = 1;
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPTIsAttach", SqlDbType.SmallInt).Value = 0;
			}
			m_Scmd.Parameters.Add("@strRPT_Name", SqlDbType.NVarChar, 256).Value = report.Name;
			m_Scmd.Parameters.Add("@strRPT_Desc", SqlDbType.NVarChar, 256).Value = report.Description;
			m_Scmd.Parameters.Add("@imgRPT_TemplateXml", SqlDbType.Image).Value = System.Text.Encoding.UTF8.GetBytes(report.TemplateParam);
			m_Scmd.Parameters.Add("@imgMailList",SqlDbType.Image).Value=  System.Text.Encoding.ASCII.GetBytes(report.GetMailList());
			try
			{				
				m_Conn.Open();
				num = m_Scmd.ExecuteNonQuery();				
			}
			catch (Exception ex)
			{
                throw new Exception("Cannot insert old onetime report subscription", ex);				
			}
			finally
			{
				m_Conn.Close();
			}
			// The same rule as the schedule insert: a positive row count reloads the schedule and
			// returns true.
			if (num > 0)
			{
				ReloadSchedule(report.Version);
				return true;
			}
			return false;
		}

        /// <summary>
        /// Copies a schedule subscription. It loads the profile by ID, gives it a new name and the
        /// new issuer, and inserts it as a new row. An empty Name on the loaded profile is taken as
        /// not found; the method then returns false with name left empty.
        /// </summary>
        public override bool CopyScheduleSubscription(string reportID, TemplateVersion version, string newIssuer, out string name)
		{
			name = string.Empty;
			ReportProfile report = this.GetReportSubscription(reportID, version, ReportType.Schedule);
			if (report.Name == string.Empty)
			{
				return false;
			}
			// The copy's name comes from GetNewSubscriptionName for this version; it is set on the
			// profile and returned through name.
			report.Name = this.GetNewSubscriptionName(report.Name, version);
			name = report.Name;
			report.Issuer = newIssuer;
			// The loaded profile has MyType Schedule, so this goes to InsertScheduleSubscription.
			// That method assigns a new GUID, so the source row is not changed.
			return this.InsertSubscription(report);
		}
		
		/// <summary>
		/// Rewrites an existing schedule task keyed by report.ID. Unlike the inserts, this keeps
		/// the ID and stamps the latest-modify time with the current time.
		/// </summary>
		public override bool UpdateSubscription(ReportProfile report)
		{			
			int num = 0;
			bool flag = true;
			CountDateRange(report);
			string cmdtxt = "exec sp_RPT_UpdateScheduleTask @strRPT_ID, @iRPT_TmpID,@imgRPT_TmpNameList ," +
				"  @tmRPT_LatestModifyTime,@iRPT_Freq,  @iRPT_FreqEveryX, @iRPT_FreqOption	," +
				"	@tmRPT_NextSubmittedTime	,@strRPT_Issuer	," +
				"    @iRPT_Format	,@imgRPT_EntityInfo, @iRPT_IsCalender, @iRPT_IP_SettingType,	@strRPT_IP_FIELD_1,	@strRPT_IP_FIELD_2,@iRPTIsAttach,@strRPT_Name, @strRPT_Desc,"+
				" @imgRPT_TemplateXml, @imgMailList ";
			m_Scmd.CommandText = cmdtxt;
			m_Scmd.Parameters.Clear();
			m_Scmd.Parameters.Add("@strRPT_ID", SqlDbType.Char,36).Value = report.ID;
			// Here only CM30 sends 0. Every other version must have an integer in Templates, or
			// int.Parse throws.
			if (report.Version == TemplateVersion.CM30)
			{
				m_Scmd.Parameters.Add("@iRPT_TmpID", SqlDbType.Int).Value = 0;
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPT_TmpID", SqlDbType.Int).Value = int.Parse(report.Templates);
			}
			m_Scmd.Parameters.Add("@imgRPT_TmpNameList", SqlDbType.Image).Value = System.Text.Encoding.UTF8.GetBytes(report.TemplateNameList);
			m_Scmd.Parameters.Add("@tmRPT_LatestModifyTime", SqlDbType.DateTime).Value =System.DateTime.Now;
			m_Scmd.Parameters.Add("@iRPT_Freq", SqlDbType.Int).Value = report.Frequency;
			m_Scmd.Parameters.Add("@iRPT_FreqEveryX", SqlDbType.Int).Value = report.FrequencyEveryX;
			m_Scmd.Parameters.Add("@iRPT_FreqOption", SqlDbType.Int).Value = report.FrequencyOption;			
			
			if (report.NextSubmitTime==System.DateTime.MinValue)
			{
				report.NextSubmitTime = System.DateTime.Now;
			}
			m_Scmd.Parameters.Add("@tmRPT_NextSubmittedTime", SqlDbType.DateTime).Value = report.NextSubmitTime;
			m_Scmd.Parameters.Add("@strRPT_Issuer", SqlDbType.NVarChar,256).Value = report.Issuer;
			m_Scmd.Parameters.Add("@iRPT_Format", SqlDbType.Int).Value = report.Format;
			m_Scmd.Parameters.Add("@imgRPT_EntityInfo", SqlDbType.Image).Value = System.Text.Encoding.ASCII.GetBytes(report.Target);
			if (report.IsUseCalendarDay)
			{
				m_Scmd.Parameters.Add("@iRPT_IsCalender", SqlDbType.Int).Value = 1;
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPT_IsCalender", SqlDbType.Int).Value = 0;
			}

			m_Scmd.Parameters.Add("@iRPT_IP_SettingType", SqlDbType.Int).Value = report.IPType;
			// IP fields are passed as they are here; the insert paths trim them.
			m_Scmd.Parameters.Add("@strRPT_IP_FIELD_1", SqlDbType.Char).Value = report.IPField1;
			m_Scmd.Parameters.Add("@strRPT_IP_FIELD_2", SqlDbType.Char).Value = report.IPField2;
			if (report.EnableAttachment)
			{
				m_Scmd.Parameters.Add("@iRPTIsAttach", SqlDbType.SmallInt).Value = 1;
			}
			else
			{
				m_Scmd.Parameters.Add("@iRPTIsAttach", SqlDbType.SmallInt).Value = 0;
			}
			m_Scmd.Parameters.Add("@strRPT_Name", SqlDbType.NVarChar, 256).Value = report.Name;
			m_Scmd.Parameters.Add("@strRPT_Desc", SqlDbType.NVarChar, 256).Value = report.Description;
			m_Scmd.Parameters.Add("@imgRPT_TemplateXml", SqlDbType.Image).Value = System.Text.Encoding.UTF8.GetBytes(report.TemplateParam);
			m_Scmd.Parameters.Add("@imgMailList",SqlDbType.Image).Value=  System.Text.Encoding.ASCII.GetBytes(report.GetMailList());
			
			try
			{			
				m_Conn.Open();
				num = m_Scmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
                throw new Exception("Cannot update old report subscription", ex);				
			}
			finally
			{
				m_Conn.Close();
			}
			if (flag && num > 0)
			{
				ReloadSchedule(report.Version);
				return true;
			}
			return false;
		}
		
        /// <summary>
        /// Reads with the one-time procedure for Onetime and with the schedule procedure for any
        /// other type.
        /// </summary>
        public override ReportProfile GetReportSubscription(string id, TemplateVersion version, ReportType type)
		{
			if (type == ReportType.Onetime)
			{
				return this.GetOnetimeSubscription(id, version, type);
			}
			else
			{
				return this.GetScheduleSubscription(id, version, type);
			}
		}

		/// <summary>
		/// Always returns a new profile with MyType set, even when no row matches. A missing row
		/// leaves the other fields unmapped, and callers test that, as CopyScheduleSubscription
		/// does with Name. A null id is sent as an empty string.
		/// </summary>
		private ReportProfile GetScheduleSubscription(string id, TemplateVersion version, ReportType type)
		{	
			ReportProfile report = new ReportProfile();
			report.MyType = type;			
			try
			{
				m_Conn.Open();
				m_Scmd.CommandText = "exec sp_RPT_QueryScheduleProfile @strReportID, @iVersion";
				m_Scmd.Parameters.Clear();
				m_Scmd.Parameters.Add("@strReportID", SqlDbType.NVarChar, 256).Value = (object)id ?? string.Empty;
				m_Scmd.Parameters.Add("@iVersion", SqlDbType.Int).Value = (int)version;
				System.Data.SqlClient.SqlDataReader reader = (System.Data.SqlClient.SqlDataReader)m_Scmd.ExecuteReader();
				if (reader.Read())
				{					
					if (reader.HasRows)
					{
						report.Version = version;
						// GetReportScheduleProfile maps the current row and closes the reader when
						// it is done.
						this.GetReportScheduleProfile(report, reader);
					}
				}
			}
			catch (Exception ex)
			{
                throw new Exception("Cannot get schedule report subscription", ex);
			
			}
			finally
			{
				// Open itself may have thrown, so the connection is closed only if it reached the
				// Open state.
				if (m_Conn.State == System.Data.ConnectionState.Open)
				{
					m_Conn.Close();
				}
			}
			return report;
		}
		/// <summary>
		/// The one-time mirror of GetScheduleSubscription, using sp_RPT_QueryOnetimeProfile and the
		/// one-time column map.
		/// </summary>
		private ReportProfile GetOnetimeSubscription(string id, TemplateVersion version, ReportType type)
		{		
			ReportProfile report = new ReportProfile();
			report.MyType = type;			
			try
			{
				m_Conn.Open();
				m_Scmd.CommandText = " exec sp_RPT_QueryOnetimeProfile @strReportID, @iVersion ";
				m_Scmd.Parameters.Clear();
				m_Scmd.Parameters.Add("@strReportID", SqlDbType.NVarChar, 256).Value = (object)id ?? string.Empty;
				m_Scmd.Parameters.Add("@iVersion", SqlDbType.Int).Value = (int)version;
				System.Data.SqlClient.SqlDataReader reader = (System.Data.SqlClient.SqlDataReader)m_Scmd.ExecuteReader();
				if (reader.Read())
				{				
					if (reader.HasRows)
					{						
						report.Version = version;
						this.GetReportOnetimeProfile(report, reader);
					}
				}
			}
			catch (Exception ex)
			{
                throw new Exception("Cannot get schedule report subscription", ex);				
			}
			finally
			{
				if (m_Conn.State == System.Data.ConnectionState.Open)
				{
					m_Conn.Close();
				}
			}
			return report;
		}

		/// <summary>
		/// Maps a one-time row by column position: 0 ID, 1 name, 2 description, 3 version, 4
		/// template, 5 created, 6 next submit, 7 target, 8 format, 9 and 10 the date range, 11
		/// attachment, 12 mail list, 13 issuer, 14 to 16 IP settings, 17 template XML. This order
		/// must match what sp_RPT_QueryOnetimeProfile returns.
		/// </summary>
		private void GetReportOnetimeProfile(ReportProfile report, System.Data.SqlClient.SqlDataReader reader)
		{
			try
			{
				if (reader.HasRows)
				{
					report.ID = reader.GetString(0);
					report.Name = reader.GetString(1).Trim();
					// reader[n].ToString() is "" for DBNull, so this test skips nulls before the
					// typed getter, which would throw on them. It also skips empty strings.
					if (reader[2].ToString() != "")
					{
						report.Description = reader.GetString(2).Trim();
					}
					report.Version = (TemplateVersion)reader.GetInt32(3);
					// For CM30, column 4 holds UTF-8 bytes of the template name and Templates is
					// fixed to "0". For other versions, column 4 is an int template ID kept as a
					// string.
					if (report.Version == TemplateVersion.CM30)
					{
						if (reader[4].ToString() != string.Empty)
						{
							byte[] buffer = (byte[])reader.GetSqlBytes(4).Buffer;
							report.TemplateName = System.Text.Encoding.UTF8.GetString(buffer);
						}
						report.Templates = "0";
					}
					else
					{

						report.Templates = reader.GetInt32(4).ToString();
					}			
					if (reader[5].ToString() != "")
					{
						report.CreatedTime = reader.GetDateTime(5);
					}
					if (reader[6].ToString() != "")
					{
						report.NextSubmitTime = reader.GetDateTime(6);
					}
					if (reader[7].ToString() != "")
					{
						byte[] buffer = (byte[])reader.GetSqlBytes(7).Buffer;
						report.Target = System.Text.Encoding.ASCII.GetString(buffer);
					}
					// Columns read without the empty test throw on DBNull or on a type mismatch;
					// the catch blocks below wrap those errors.
					report.Format = reader.GetInt32(8);
					report.From = reader.GetDateTime(9);
					report.To = reader.GetDateTime(10);
					if (reader.GetInt32(11) == 1)
					{
						report.EnableAttachment = true;
					}
					else
					{
						report.EnableAttachment = false;
					}
					if (reader[12].ToString() != "")
					{	
						byte[] buffer = (byte[])reader.GetSqlBytes(12).Buffer;
						string mailList;
						mailList = System.Text.Encoding.ASCII.GetString(buffer);
						// The mail list is decoded as ASCII, the same encoding the inserts use,
						// and passed by ref to SetMaillist.
						report.SetMaillist(ref mailList);
					}				
					report.Issuer = reader.GetString(13);
					report.IPType = reader.GetInt32(14);
					report.IPField1 = reader.GetString(15).Trim();
					report.IPField2 = reader.GetString(16).Trim();		
					if (reader[17].ToString() != "")
					{
						byte[] buffer = (byte[])reader.GetSqlBytes(17).Buffer;
						report.TemplateParam = System.Text.Encoding.UTF8.GetString(buffer);
					}
				}
			}
			catch (System.Data.SqlClient.SqlException sqlex)
			{
				// SqlException gets its own message. Any other error, such as an invalid cast,
				// falls to the general wrapper.
				throw new Exception("Cannot read ontime report profile from DB", sqlex);
			}
			catch (Exception ex)
			{
                throw new Exception("Cannot get schedule report profile", ex);
			}
			finally
			{
				// The reader is closed here in every case, so the caller must not read from it
				// afterwards.
				if (!reader.IsClosed)
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		/// The same mapping for schedule rows, with different columns: 9 to 11 frequency, 12
		/// calendar flag, 13 attachment, 14 mail list, 15 issuer, 16 to 18 IP settings (not
		/// trimmed), 19 template XML.
		/// </summary>
		private void GetReportScheduleProfile(ReportProfile report, System.Data.SqlClient.SqlDataReader reader)
		{
			try
			{
				if (reader.HasRows)
				{
					report.ID = reader.GetString(0);
					report.Name = reader.GetString(1).Trim();
					if (reader[2].ToString() != "")
					{
						report.Description = reader.GetString(2).Trim();
					}
					report.Version = (TemplateVersion)reader.GetInt32(3);
					if (report.Version == TemplateVersion.CM30)
					{
						if (reader[4].ToString() != string.Empty)
						{
							byte[] buffer = (byte[])reader.GetSqlBytes(4).Buffer;
							report.TemplateName = System.Text.Encoding.UTF8.GetString(buffer);
						}
						report.Templates = "0";
					}
					else
					{

						report.Templates = reader.GetInt32(4).ToString();
					}			
					if (reader[5].ToString() != "")
					{
						report.CreatedTime = reader.GetDateTime(5);
					}
					if (reader[6].ToString() != "")
					{
						report.NextSubmitTime = reader.GetDateTime(6);
					}
					if (reader[7].ToString() != "")
					{
						byte[] buffer = (byte[])reader.GetSqlBytes(7).Buffer;
						report.Target = System.Text.Encoding.ASCII.GetString(buffer);
					}
					report.Format = reader.GetInt32(8);
					report.Frequency = reader.GetInt32(9);
					report.FrequencyEveryX = reader.GetInt32(10);
					report.FrequencyOption = reader.GetInt32(11);
					// Column 13 sets the attachment flag and column 12 sets the calendar flag. Any
					// value other than 1 means false.
					if (reader.GetInt32(13) == 1)
					{
						report.EnableAttachment = true;
					}
					else
					{
						report.EnableAttachment = false;
					}
					if (reader.GetInt32(12) == 1)
					{
						report.IsUseCalendarDay = true;
					}
					else
					{
						report.IsUseCalendarDay = false;
					}
					if (reader[14].ToString() != "")
					{	
						byte[] buffer = (byte[])reader.GetSqlBytes(14).Buffer;
						string mailList;
						mailList = System.Text.Encoding.ASCII.GetString(buffer);
						report.SetMaillist(ref mailList);
					}				
					report.Issuer = reader.GetString(15);
					report.IPType = reader.GetInt32(16);
					report.IPField1 = reader.GetString(17);
					report.IPField2 = reader.GetString(18);		
					if (reader[19].ToString() != "")
					{
						byte[] buffer = (byte[])reader.GetSqlBytes(19).Buffer;
						report.TemplateParam = System.Text.Encoding.UTF8.GetString(buffer);
					}
				}
			}
			catch (System.Data.SqlClient.SqlException sqlex)
			{
				throw new Exception("Cannot read schedule report profile from DB", sqlex);
			}
			catch (Exception ex)
			{
                throw new Exception("Cannot get schedule report profile", ex);
			}
			finally
			{
				if (!reader.IsClosed)
				{
					reader.Close();
				}
			}
		}
		
        /// <summary>
        /// When enabling, the stored schedule profile is loaded again. If its next-submit time is
        /// already past, ResetNextGenerationTime moves it before the base class switches the
        /// status. Other statuses go straight to the base.
        /// </summary>
        public override bool SwitchStatus(ReportProfile report, ProfileStatus status)
		{
			if (status == ProfileStatus.Enable)
			{
				ReportProfile reportold =  this.GetReportSubscription(report.ID, report.Version, ReportType.Schedule);
				if (reportold.NextSubmitTime.CompareTo(System.DateTime.Now) <0)
				{
					this.ResetNextGenerationTime(reportold);
				}
			}
			return base.SwitchStatus(report,status);
		}
		/// <summary>
		/// Enable or disable all cm2.5 report
		/// </summary>
		/// <param name="status"></param>
		public void SwitchAllCM25ReportStatus(ProfileStatus status)
		{
			// Enabling first loads every CM25 schedule ID from v_ReportSchedule. It then reloads
			// each profile and calls ResetNextGenerationTime on any whose next-submit time is
			// past, as SwitchStatus does for one report.
			if (status == ProfileStatus.Enable)
			{				
				System.Data.DataTable rd = new System.Data.DataTable();
				try
				{
					m_Conn.Open();
					string cmd = "Select ReportID From v_ReportSchedule Where RPT_Version = " + (int)(TemplateVersion.CM25);
					// The adapter uses m_Conn, which is already open. Fill leaves an open
					// connection open, so finally closes it.
					System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmd, m_Conn);
					sda.Fill(rd);
				}
				catch(System.Data.SqlClient.SqlException sqlEx)
				{
					throw sqlEx;
				}
				finally
				{
					if (m_Conn.State == System.Data.ConnectionState.Open)
					{
						m_Conn.Close();
					}
				}
				ReportProfile temp;
				// Each GetReportSubscription call opens and closes m_Conn itself, so the
				// connection has to be closed before this loop starts.
				for(int i=0; i<rd.Rows.Count; i++)
				{
					temp = this.GetReportSubscription(rd.Rows[i][0].ToString(), TemplateVersion.CM25, ReportType.Schedule);
					if (temp.NextSubmitTime.CompareTo(System.DateTime.Now) < 0)
					{
						this.ResetNextGenerationTime(temp);						
					}
				}
			}
			try
			{
				m_Conn.Open();
				// Rows are chosen by nonzero template ID and nonzero recurrence, not by a version
				// column. The status is written as its enum's int value.
				m_Scmd.CommandText = "Update dbo.tb_ReportScheduleTask Set RPT_Stop = @iRPT_TaskStatus Where RPT_TemplateID <>0 and RPT_Recurrence <> 0 ";
				m_Scmd.Parameters.Clear();
				m_Scmd.Parameters.Add("@iRPT_TaskStatus", System.Data.SqlDbType.Int).Value = (int)status;
				m_Scmd.ExecuteNonQuery();
				// ReloadSchedule runs inside the try while the connection is still open, so its
				// failures get the same wrapper.
				this.ReloadSchedule(TemplateVersion.CM25);
			}
			catch (Exception ex)
			{
				throw new Exception("Error occurs when switch all cm2.5 report stataus", ex);
			}
			finally
			{
				if (m_Conn.State == System.Data.ConnectionState.Open)
				{
					m_Conn.Close();
				}
			}
		}
    }
}
