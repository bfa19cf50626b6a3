/*
 * Synchronizes directory user accounts into SQL Server tables. ScheduleDataSync drives a run: it
 * stops when a cached configuration flag disables the feature or a static in-progress flag is set,
 * then asks tb_ADServiceSetting whether a sync is due and loads the server address and
 * credentials. It calls a stored procedure that reports which proxy-mail table is in use and reads
 * a search filter from a local file. ADSyncWorker then pages through matching users, turning each
 * into rows of two DataTables that are bulk-copied in batches. SetConnectionPool must be called
 * first, because every database step uses the static pool.
 */
namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Data;
    using System.Data.SqlClient;
    using log4net;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities;
    using AlmeZo.CALLEDOR.Utilities.DB;
    using System;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
    using System.IO;

internal class ADUserSyncScheduler
{
	public ADUserSyncScheduler()
	{
	}

	/// <summary>
	/// Stores the pool in a static field, so one call serves every instance.
	/// </summary>
	public static void SetConnectionPool(TmConnectionPool connPool)
	{
		ADUserSyncScheduler.m_dbConnPool = connPool;
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: Set connection pool.");
	}

	/// <summary>
	/// Returns the first line of ADUserSyncFilter.config that is not blank and does not start with
	/// ";" after trimming; the file path is relative to the process's current directory. For
	/// example, the lines "; users only", "" and "(objectClass=user)" yield "(objectClass=user)". A
	/// missing file, a file with no such line, or a read error gives string.Empty, which
	/// ScheduleDataSync treats as a bad filter.
	/// </summary>
	private string GetADFilterString()
	{
		string strFilter = string.Empty;
		StreamReader streamReader = null;
		string strLine = string.Empty;
		try
		{
			if (File.Exists("ADUserSyncFilter.config"))
			{
				streamReader = new StreamReader("ADUserSyncFilter.config");
				while ((strLine = streamReader.ReadLine()) != null)
				{
					strLine = strLine.Trim();
					if (0 != strLine.Length && !strLine.StartsWith(";"))
					{
						strFilter = strLine;
						break;
					}
				}
			}
			else
			{
				ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: AD search filter does not in {0}!!", "ADUserSyncFilter.config");
			}
		}
		catch (Exception ex)
		{
			ADUserSyncScheduler.m_log.Error("[ADUserSync]: Access ADUserSyncFilter.config failed");
			ADUserSyncScheduler.m_log.Error(ex.ToString());
		}
		finally
		{
			if (streamReader != null)
			{
				streamReader.Close();
			}
		}
		return strFilter;
	}

	/// <summary>
	/// Turns the DC components of a distinguished name into a dotted domain and looks it up in
	/// m_dicDomainMap. For "CN=Ann,OU=Staff,DC=corp,DC=example,DC=com", the substring from the
	/// first "DC=" becomes "corp.example.com". The result is the mapped value, or "" when the key
	/// is absent or maps to an empty string. A DN with no "DC=" makes Substring throw, and
	/// ADSyncWorker's per-entry catch logs it.
	/// </summary>
	private string GetDomainByDN(string strDN)
	{
		int iPos = strDN.IndexOf("DC=");
		string strDomain = strDN.Substring(iPos, strDN.Length - iPos);
		strDomain = strDomain.Replace(",DC=", ".");
		strDomain = strDomain.Replace("DC=", "");
		if (this.m_dicDomainMap.ContainsKey(strDomain) && this.m_dicDomainMap[strDomain] != string.Empty)
		{
			return this.m_dicDomainMap[strDomain];
		}
		return "";
	}

	private bool AnalyzeMailString(string strMailString, ref string strMail, ref CALLEDOR_AD_PROXY_ADDRESS_TYPE addrType)
	{
		int iPos = strMailString.IndexOf(":");
		if (iPos == -1 || 0 == iPos || iPos == strMailString.Length - 1)
		{
			return false;
		}
		string strPrefix = strMailString.Substring(0, iPos);
		strMail = strMailString.Substring(iPos + 1, strMailString.Length - iPos - 1);
		if (strPrefix == "SMTP")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._SMTP;
		}
		else if (strPrefix == "smtp")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._smtp;
		}
		else if (strPrefix == "sip")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._sip;
		}
		else if (strPrefix == "MS")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._MS;
		}
		else if (strPrefix == "CCMAIL")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._CCMAIL;
		}
		else if (strPrefix == "NOTES")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._NOTES;
		}
		else if (strPrefix == "GWISE")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE.GWISE;
		}
		else if (strPrefix == "X400")
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE.X400;
		}
		else
		{
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._UNKNOWN;
		}
		return true;
	}

	/// <summary>
	/// Adds one row per accepted value, storing the address type as its int value. Rejected values
	/// are logged and skipped, and the method always returns true.
	/// </summary>
	private bool InsertProxyMail(string strGUID, ResultPropertyValueCollection mails, ref DataTable dt)
	{
		CALLEDOR_AD_PROXY_ADDRESS_TYPE addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._UNKNOWN;
		string strMail = string.Empty;
		foreach (object mailValue in mails)
		{
			string strMailString = (string)mailValue;
			addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._UNKNOWN;
			strMail = string.Empty;
			if (this.AnalyzeMailString(strMailString, ref strMail, ref addrType))
			{
				DataRow dataRow = dt.NewRow();
				dataRow["GUID"] = strGUID;
				dataRow["Type"] = (int)addrType;
				dataRow["Mail"] = strMail;
				dt.Rows.Add(dataRow);
			}
			else
			{
				ADUserSyncScheduler.m_log.WarnFormat("[ADUserSync]: Wrong e-mail format: {0}", strMailString);
			}
		}
		return true;
	}

	/// <summary>
	/// An empty ManagerDN is stored as DBNull, so the column holds NULL rather than "". The column
	/// names here must match those created in InitialDataTable and mapped in BulckInsert.
	/// </summary>
	private bool CollectUserData(ref ADUserInfo adUserInfo, ref DataTable dt)
	{
		DataRow dataRow = dt.NewRow();
		dataRow["DN"] = adUserInfo.DN;
		dataRow["ObjGUID"] = adUserInfo.ObjGuid;
		dataRow["Domain"] = adUserInfo.Domain;
		dataRow["SAMAccountName"] = adUserInfo.AccountName;
		dataRow["Type"] = adUserInfo.Type;
		if (adUserInfo.ManagerDN == "")
		{
			dataRow["ManagerDN"] = DBNull.Value;
		}
		else
		{
			dataRow["ManagerDN"] = adUserInfo.ManagerDN;
		}
		dt.Rows.Add(dataRow);
		return true;
	}

	/// <summary>
	/// Both copies go over the one connection that ADSyncWorker keeps open. Users always go to
	/// dbo.tb_AD_AllUserTmp. Proxy mails go to the table other than m_ADTableInUse: "A" selects
	/// dbo.tb_AD_ProxyMail_B, and any other value, including "", selects dbo.tb_AD_ProxyMail_A.
	/// Columns are mapped by name, so the DataTable column order need not match the destination.
	/// </summary>
	private void BulckInsert(ref IAutoConn conn, ref DataTable dtAllUser, ref DataTable dtProxyMail)
	{
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: insert data of tb_AD_AllUserTmp");
		using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(conn.SqlConn))
		{
			sqlBulkCopy.BatchSize = 1000;
			sqlBulkCopy.BulkCopyTimeout = this.m_iBulckInsert_Timeout;
			sqlBulkCopy.DestinationTableName = "dbo.tb_AD_AllUserTmp";
			sqlBulkCopy.ColumnMappings.Add("DN", "DN");
			sqlBulkCopy.ColumnMappings.Add("ObjGUID", "ObjGUID");
			sqlBulkCopy.ColumnMappings.Add("Domain", "Domain");
			sqlBulkCopy.ColumnMappings.Add("SAMAccountName", "SAMAccountName");
			sqlBulkCopy.ColumnMappings.Add("Type", "Type");
			sqlBulkCopy.ColumnMappings.Add("ManagerDN", "ManagerDN");
			sqlBulkCopy.WriteToServer(dtAllUser);
		}
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: insert data of tb_AD_ProxyMail");
		using (SqlBulkCopy sqlBulkCopy2 = new SqlBulkCopy(conn.SqlConn))
		{
			sqlBulkCopy2.BatchSize = 1000;
			sqlBulkCopy2.BulkCopyTimeout = this.m_iBulckInsert_Timeout;
			if (this.m_ADTableInUse == "A")
			{
				sqlBulkCopy2.DestinationTableName = "dbo.tb_AD_ProxyMail_B";
			}
			else
			{
				sqlBulkCopy2.DestinationTableName = "dbo.tb_AD_ProxyMail_A";
			}
			sqlBulkCopy2.ColumnMappings.Add("GUID", "GUID");
			sqlBulkCopy2.ColumnMappings.Add("Type", "Type");
			sqlBulkCopy2.ColumnMappings.Add("Mail", "Mail");
			sqlBulkCopy2.WriteToServer(dtProxyMail);
		}
	}

	/// <summary>
	/// Nulls the caller's variable so that InitialDataTable creates a fresh table. InitialDataTable
	/// adds its columns unconditionally, and adding them again to a surviving table would throw
	/// DuplicateNameException.
	/// </summary>
	private void ResetDataTable(ref DataTable dt)
	{
		if (dt != null)
		{
			dt.Clear();
			dt.Dispose();
			dt = null;
		}
	}

	private void InitialDataTable(ref DataTable dtAllUser, ref DataTable dtProxyMail)
	{
		if (dtAllUser == null)
		{
			dtAllUser = new DataTable();
		}
		dtAllUser.Columns.Add("DN", typeof(string));
		dtAllUser.Columns.Add("ObjGUID", typeof(string));
		dtAllUser.Columns.Add("Domain", typeof(string));
		dtAllUser.Columns.Add("SAMAccountName", typeof(string));
		dtAllUser.Columns.Add("Type", typeof(int));
		dtAllUser.Columns.Add("ManagerDN", typeof(string));
		if (dtProxyMail == null)
		{
			dtProxyMail = new DataTable();
		}
		dtProxyMail.Columns.Add("GUID", typeof(string));
		dtProxyMail.Columns.Add("Type", typeof(int));
		dtProxyMail.Columns.Add("Mail", typeof(string));
	}

	/// <summary>
	/// Reads one directory entry and, as a side effect, appends its mail rows to dtProxyMail.
	/// sAMAccountName, distinguishedName and objectGUID are checked in that order, and the first
	/// one missing causes an early return that leaves IsValid as the new ADUserInfo had it. An
	/// entry with all three gets its mail rows added and IsValid set to true.
	/// </summary>
	private ADUserInfo AnalyzeUserObj(ResultPropertyCollection rprops, ref DataTable dtProxyMail)
	{
		ADUserInfo adUserInfo = new ADUserInfo();
		bool bValid = true;
		if (rprops["sAMAccountName"] != null && rprops["sAMAccountName"].Count > 0)
		{
			adUserInfo.AccountName = rprops["sAMAccountName"][0].ToString();
		}
		else
		{
			ADUserSyncScheduler.m_log.Error("[ADUserSync]:No value with sAMAccountName attribute!");
			return adUserInfo;
		}
		if (rprops["distinguishedName"] != null && rprops["distinguishedName"].Count > 0)
		{
			adUserInfo.DN = rprops["distinguishedName"][0].ToString();
			adUserInfo.Domain = this.GetDomainByDN(adUserInfo.DN);
		}
		else
		{
			ADUserSyncScheduler.m_log.Error("[ADUserSync]:No value with distinguishedName attribute!");
			return adUserInfo;
		}
		if (rprops["objectGUID"] != null && rprops["objectGUID"].Count > 0)
		{
			// Either form ends as an uppercase hyphenated GUID, such as
			// "1B4E28BA-2FA1-11D2-883F-B9A761BDE3FB", which keys the mail rows.
			adUserInfo.ObjGuid = (rprops["objectGUID"][0] is byte[] ? new Guid((byte[])rprops["objectGUID"][0]) : new Guid((string)rprops["objectGUID"][0])).ToString().ToUpper(); // Mono gives text
		}
		else
		{
			ADUserSyncScheduler.m_log.Error("[ADUserSync]:No value with objectGUID attribute!");
			return adUserInfo;
		}
		if (rprops["manager"] != null && rprops["manager"].Count > 0)
		{
			adUserInfo.ManagerDN = rprops["manager"][0].ToString();
		}
		// proxyAddresses take precedence. The single mail value is used only when there are none,
		// and it is stored with Type 1 without prefix parsing.
		if (rprops["proxyAddresses"] != null && rprops["proxyAddresses"].Count > 0)
		{
			if (adUserInfo.ObjGuid != string.Empty)
			{
				this.InsertProxyMail(adUserInfo.ObjGuid, rprops["proxyAddresses"], ref dtProxyMail);
			}
			else
			{
				ADUserSyncScheduler.m_log.Error("[ADUserSync]:No objectGUID, so we can't execute InsertProxyMail(...)");
			}
		}
		else if (rprops["mail"] != null && rprops["mail"].Count > 0)
		{
			DataRow dataRow = dtProxyMail.NewRow();
			dataRow["GUID"] = adUserInfo.ObjGuid;
			dataRow["Type"] = 1;
			dataRow["Mail"] = rprops["mail"][0].ToString();
			dtProxyMail.Rows.Add(dataRow);
		}
		// Entries with any directReports get Type "1", and all others get "2".
		if (rprops["directReports"] != null && rprops["directReports"].Count > 0)
		{
			adUserInfo.Type = Convert.ToString(1);
		}
		else
		{
			adUserInfo.Type = Convert.ToString(2);
		}
		adUserInfo.IsValid = bValid;
		return adUserInfo;
	}

	/// <summary>
	/// Keeps the stored procedure's one-character output in m_ADTableInUse for BulckInsert; a NULL
	/// output becomes "" through ToString. An exception returns false, and ScheduleDataSync then
	/// skips the directory query.
	/// </summary>
	private bool CleanOldData()
	{
		bool result = true;
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: Start to clean old data");
		try
		{
			using (IAutoConn connection = ADUserSyncScheduler.m_dbConnPool.GetConnection())
			{
				SqlCommand sqlCommand = new SqlCommand("sp_AD_CleanTables", connection.SqlConn)
				{
					CommandType = CommandType.StoredProcedure
				};
				SqlParameter sqlParameter = new SqlParameter("@OUT_TABLE_IN_USE", SqlDbType.Char, 1)
				{
					Direction = ParameterDirection.Output
				};
				sqlCommand.Parameters.Add(sqlParameter);
				sqlCommand.ExecuteNonQuery();
				this.m_ADTableInUse = sqlParameter.Value.ToString();
				ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: m_ADTableInUse:{0}", this.m_ADTableInUse);
			}
		}
		catch (Exception ex)
		{
			ADUserSyncScheduler.m_log.Error("[ADUserSync]: Empty table failed !!\n" + ex.ToString());
			result = false;
		}
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: Old data are cleaned !!");
		return result;
	}

	/// <summary>
	/// Loads the domain map before the query because GetDomainByDN reads it for every entry. A
	/// failure on one entry is logged by the inner catch without stopping the loop. The finally
	/// block disposes the wrapper and both tables on every path, including the early returns.
	/// </summary>
	private bool ADSyncWorker()
	{
		bool bResult = true;
		ADServerWrapper adserverWrapper = null;
		DataTable dtAllUser = null;
		DataTable dtProxyMail = null;
		DateTime dtStart = DateTime.Now;
		int iBatchCount = 0;
		int iTotalCount = 0;
		int iValidCount = 0;
		int iInvalidCount = 0;
		this.InitialDataTable(ref dtAllUser, ref dtProxyMail);
		ADUserInfo adUserInfo = new ADUserInfo();
		List<string> attributes = new List<string>
		{
			"sAMAccountName",
			"distinguishedName",
			"manager",
			"directReports",
			"objectGUID",
			"mail",
			"proxyAddresses"
		};
		try
		{
			SearchResultCollection searchResultCollection = null;
			adserverWrapper = new ADServerWrapper(this.m_adConnectInfo.Address, this.m_adConnectInfo.LoginID, this.m_adConnectInfo.Password, ADServiceConnectType.SIMPLE_PASSWORD);
			if (!adserverWrapper.CollectDomainName2NetBiosName())
			{
				adserverWrapper.Dispose();
				return false;
			}
			this.m_dicDomainMap = adserverWrapper.DomainNetBIOSNameMap;
			searchResultCollection = adserverWrapper.QueryADUserObj(this.m_strADFilter, attributes, this.m_iAD_PageSize);
			if (searchResultCollection == null)
			{
				adserverWrapper.Dispose();
				return false;
			}
			using (IAutoConn autoConn = ADUserSyncScheduler.m_dbConnPool.GetConnection())
			{
				IAutoConn conn = autoConn;
				foreach (object searchObj in searchResultCollection)
				{
					SearchResult searchResult = (SearchResult)searchObj;
					iTotalCount++;
					iBatchCount++;
					try
					{
						adUserInfo = this.AnalyzeUserObj(searchResult.Properties, ref dtProxyMail);
						if (adUserInfo.IsValid)
						{
							this.CollectUserData(ref adUserInfo, ref dtAllUser);
							ADUserSyncScheduler.m_log.DebugFormat("[ADUserSync]: AD User (Valid,   count={0}/{1}): {2}", ++iValidCount, iTotalCount, adUserInfo.AccountName);
						}
						else
						{
							ADUserSyncScheduler.m_log.WarnFormat("[ADUserSync]: AD User (Invalid, count={0}/{1}): {2}", ++iInvalidCount, iTotalCount, adUserInfo.AccountName);
						}
					}
					catch (Exception ex)
					{
						ADUserSyncScheduler.m_log.Error("[ADUserSync]: Error while collecting AD user data", ex);
					}
					// iBatchCount counts entries seen, valid or not, and is reset after each
					// flush. With a batch size of 10000, 25000 entries flush at 10000 and 20000,
					// and the last 5000 go to the final flush below. A bulk-copy exception here
					// escapes the per-entry catch and ends the pass with false.
					if (iBatchCount % this.m_iBulckInsert_BatchSize == 0)
					{
						ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, UserDataTableCount={3}", new object[]
						{
							iTotalCount,
							iBatchCount,
							this.m_iBulckInsert_BatchSize,
							dtAllUser.Rows.Count
						});
						this.BulckInsert(ref conn, ref dtAllUser, ref dtProxyMail);
						this.ResetDataTable(ref dtAllUser);
						this.ResetDataTable(ref dtProxyMail);
						this.InitialDataTable(ref dtAllUser, ref dtProxyMail);
						iBatchCount = 0;
						ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: Reset iBatchCount to 0", new object[0]);
					}
				}
				// When the total is an exact multiple of the batch size, iBatchCount is 0 here, so
				// no empty copy is made.
				if (iBatchCount > 0)
				{
					ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: (FINAL) bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, UserDataTableCount={3}", new object[]
					{
						iTotalCount,
						iBatchCount,
						this.m_iBulckInsert_BatchSize,
						dtAllUser.Rows.Count
					});
					this.BulckInsert(ref conn, ref dtAllUser, ref dtProxyMail);
				}
			}
		}
		catch (Exception ex2)
		{
			ADUserSyncScheduler.m_log.Error("[ADUserSync]: " + ex2.ToString());
			bResult = false;
		}
		finally
		{
			if (adserverWrapper != null)
			{
				adserverWrapper.Dispose();
			}
			this.ResetDataTable(ref dtAllUser);
			this.ResetDataTable(ref dtProxyMail);
		}
		// "hh" is a 12-hour clock with no AM/PM marker, and the span prints only its Hours,
		// Minutes and Seconds, so days are dropped.
		DateTime dtEnd = DateTime.Now;
		TimeSpan timeSpan = dtEnd.Subtract(dtStart);
		string strStat = "Start: (" + dtStart.ToString("hh:mm:ss") + "), ";
		strStat = strStat + "End: (" + dtEnd.ToString("hh:mm:ss") + "), ";
		object statObj = strStat;
		strStat = string.Concat(new object[]
		{
			statObj,
			"Span: (",
			timeSpan.Hours,
			":",
			timeSpan.Minutes,
			":",
			timeSpan.Seconds,
			")\n"
		});
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: AD Sync Statistics:\n");
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: " + strStat);
		strStat = string.Concat(new object[]
		{
			"Total count from AD:",
			iTotalCount,
			", (Invalid/Valid) = (",
			iInvalidCount,
			"/",
			iValidCount,
			")"
		});
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: " + strStat);
		return bResult;
	}

	/// <summary>
	/// On success, this stores FailType 0 and the server's current time. On failure, it stores
	/// FailType 1 and leaves LastUpdateTime unchanged, which makes IsTimeToRun report the sync as
	/// due on the next call. Exceptions are logged and not rethrown.
	/// </summary>
	private void UpdateServerSetting(bool bResult)
	{
		try
		{
			using (IAutoConn connection = ADUserSyncScheduler.m_dbConnPool.GetConnection())
			{
				ADUserSyncScheduler.m_log.Debug("[ADUserSync]: Start to update server setting table.");
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.CommandText = string.Format("UPDATE tb_ADServiceSetting SET FailType={0} {1} WHERE ServerType = 4", bResult ? "0" : "1", bResult ? ", LastUpdateTime = GETDATE()" : "");
				ADUserSyncScheduler.m_log.DebugFormat("ADServiceScheduler: SQL Cmd = {0}.", sqlCommand.CommandText);
				sqlCommand.Connection = connection.SqlConn;
				sqlCommand.CommandType = CommandType.Text;
				sqlCommand.ExecuteNonQuery();
			}
		}
		catch (Exception ex)
		{
			ADUserSyncScheduler.m_log.Debug("[ADUserSync]: UpdateServerSetting() failed! ", ex);
		}
		ADUserSyncScheduler.m_log.Debug("[ADUserSync]: End to update server setting table.");
	}

	/// <summary>
	/// Returns true only when an enabled ServerType 4 row has failed before, has never run, or has
	/// its LastUpdateTime plus IntervalInHours in the past. For example, LastUpdateTime 08:00 with
	/// IntervalInHours 6 becomes due after 14:00. Only the first row is read, and it fills
	/// m_adConnectInfo with the decrypted password.
	/// </summary>
	private bool IsTimeToRun()
	{
		SqlDataReader sqlDataReader = null;
		bool result;
		try
		{
			using (IAutoConn connection = ADUserSyncScheduler.m_dbConnPool.GetConnection())
			{
				string cmdText = "SELECT ID, ServerURL, Username, Password, ServerType FROM tb_ADServiceSetting WHERE ServerType = 4 AND IsEnable = 1 AND  (FailType > 0 OR LastUpdateTime IS NULL OR (DATEADD(hh, IntervalInHours, LastUpdateTime) < GETDATE())) ";
				SqlCommand sqlCommand = new SqlCommand(cmdText, connection.SqlConn);
				sqlDataReader = sqlCommand.ExecuteReader();
				if (!sqlDataReader.HasRows)
				{
					ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: Do not need to sync AD user, return false", new object[0]);
					return false;
				}
				else
				{
					if (sqlDataReader.Read())
					{
						this.m_adConnectInfo.Address = sqlDataReader["ServerURL"].ToString();
						this.m_adConnectInfo.LoginID = sqlDataReader["Username"].ToString();
						string strPassword = sqlDataReader["Password"].ToString();
						if (strPassword != null)
						{
							EncryptDecrypt encryptDecrypt = new EncryptDecrypt();
							this.m_adConnectInfo.Password = encryptDecrypt.NewDecryptStr(strPassword);
						}
						else
						{
							this.m_adConnectInfo.Password = "";
						}
						result = true;
					}
					else
					{
						ADUserSyncScheduler.m_log.Error("[ADUserSync]: read SqlDataReader error !");
						result = false;
					}
					sqlDataReader.Close();
				}
			}
		}
		catch (Exception ex)
		{
			ADUserSyncScheduler.m_log.ErrorFormat("[ADUserSync]: Query server list fail. Exception = {0}.", ex);
			return false;
		}
		ADUserSyncScheduler.m_log.Info("[ADUserSync]:[m_adConnectInfo][Address]:" + this.m_adConnectInfo.Address);
		ADUserSyncScheduler.m_log.Info("[ADUserSync]:[m_adConnectInfo][LoginID]: " + this.m_adConnectInfo.LoginID);
		return result;
	}

	/// <summary>
	/// Reads the setting once per process and caches it in static fields. Only the exact value "1"
	/// disables the sync, and later configuration changes are not seen.
	/// </summary>
	private bool IsForceDisable()
	{
		if (!ADUserSyncScheduler.m_bHasReadFromSysConf)
		{
			SystemConfigurationXmlWrapper systemConfigurationXmlWrapper = new SystemConfigurationXmlWrapper();
			systemConfigurationXmlWrapper.LoadFromFile("");
			string valueByParameterName = systemConfigurationXmlWrapper.GetValueByParameterName("m_iForceDisableADUserSync");
			ADUserSyncScheduler.m_bHasReadFromSysConf = true;
			ADUserSyncScheduler.m_bForceDisableADUserSync = (valueByParameterName == "1");
		}
		return ADUserSyncScheduler.m_bForceDisableADUserSync;
	}

	/// <summary>
	/// Returns false without touching the settings row when the sync is disabled, already in
	/// progress, or not due. For a due run, the in-progress flag is cleared and UpdateServerSetting
	/// always records the outcome. A failed clean, an empty filter or a worker failure therefore
	/// all store FailType 1.
	/// </summary>
	public bool ScheduleDataSync()
	{
		bool result = false;
		ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: Enter ScheduleDataSync(), m_bSyncInProgress = {0}", ADUserSyncScheduler.m_bSyncInProgress.ToString());
		if (this.IsForceDisable())
		{
			ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync] m_bForceDisableADSync is 1, skip AD user sync", new object[0]);
			return result;
		}
		if (ADUserSyncScheduler.m_bSyncInProgress)
		{
			ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync][check trigger]: Sync in progress, skip the request.", new object[0]);
			return result;
		}
		this.m_adConnectInfo = new ADConnectInfo();
		if (!this.IsTimeToRun())
		{
			return result;
		}
		ADUserSyncScheduler.m_log.Info("[ADUserSync]: Start to run AD user sync");
		// The flag is static, so while it is set, a call on any instance returns false at the
		// check above.
		ADUserSyncScheduler.m_bSyncInProgress = true;
		this.m_iBulckInsert_BatchSize = 10000;
		this.m_iBulckInsert_Timeout = 60;
		this.m_iAD_PageSize = 1000;
		try
		{
			if (this.CleanOldData())
			{
				this.m_strADFilter = this.GetADFilterString();
				ADUserSyncScheduler.m_log.InfoFormat("[ADUserSync]: m_strADFilter = {0}", this.m_strADFilter);
				if (this.m_strADFilter == null || this.m_strADFilter == string.Empty)
				{
					ADUserSyncScheduler.m_log.Error("[ADUserSync]: Incorrect AD filter string !!!");
				}
				else
				{
					result = this.ADSyncWorker();
					if (result)
					{
						ADUserSyncScheduler.m_log.Info("[ADUserSync]: ADSyncWorker successfully");
					}
					else
					{
						ADUserSyncScheduler.m_log.Error("[ADUserSync]: ADSyncWorker failed !!!");
					}
				}
			}
		}
		catch (Exception ex)
		{
			ADUserSyncScheduler.m_log.Error(ex.ToString());
			result = false;
		}
		ADUserSyncScheduler.m_bSyncInProgress = false;
		this.UpdateServerSetting(result);
		return result;
	}

	private static ILog m_log = LogManager.GetLogger(typeof(ADUserSyncScheduler));

	private static IConnectionPool m_dbConnPool;

	private const string CALLEDOR_AD_TABLE_IN_A = "A";

	private const string CALLEDOR_AD_TABLE_IN_B = "B";

	private const string DEFAULT_AD_QUERY_STRING = "(&(objectClass=user)(objectCategory=person)(samAccountType=805306368)(!(UserAccountControl:1.2.840.113556.1.4.803:=2)))";

	private const string AD_QUERY_STRING_FILENAME = "ADUserSyncFilter.config";

	private Dictionary<string, string> m_dicDomainMap;

	private int m_iBulckInsert_BatchSize;

	private int m_iBulckInsert_Timeout;

	private int m_iAD_PageSize;

	/// <summary>
	/// The proxy-mail table that sp_AD_CleanTables reports in use; BulckInsert writes to the other
	/// one.
	/// </summary>
	private string m_ADTableInUse;

	private string m_strADFilter;

	private static bool m_bSyncInProgress = false;

	private static bool m_bForceDisableADUserSync = false;

	private static bool m_bHasReadFromSysConf = false;

	private ADConnectInfo m_adConnectInfo;
}
}
