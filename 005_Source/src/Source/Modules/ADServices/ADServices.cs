/*
 * Wraps three back ends. A directory walker binds an LDAP or global-catalog entry and flattens its
 * containers and computers into one GUID-keyed dictionary of field maps. A SQL helper replaces a
 * settings table's rows inside one transaction. A web-service client logs in to a manager service
 * and caches its hosts together with their group, profile and protection data. The walker seeds a
 * root row at construction, and EnumerateOUAndMachineByADPath then recurses through child wrappers
 * that all write into that same dictionary. The SQL helper must load its schema before rows are
 * added or saved.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using DsmApi;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
	public class ADServerWrapper
	{
		/// <summary>
		/// Controls how far EnumerateOUAndMachine goes: ONELEVEL records the containers directly
		/// under the entry without descending, TREE also descends into them, and OUCNTREE descends
		/// and also records computer objects.
		/// </summary>
		private enum ADServiceQueryType
		{
			AD_QUERY_OU_ONELEVEL = 1,
			AD_QUERY_OU_TREE = 2,
			AD_QUERY_OU_OUCNTREE = 3,
			AD_QUERY_CN_LIST = 4
		};
		
		private static ILog m_log = LogManager.GetLogger(typeof(ADServerWrapper));
		private DirectoryEntry m_ADEntryObject;
		/// <summary>
		/// The last searcher and result set are kept in fields so that Dispose can release them;
		/// each QueryADUserObj call replaces both.
		/// </summary>
		private DirectorySearcher m_ADSearcher;
		private SearchResultCollection m_ADSrc;

		// Connection info parameters
		private string m_strADName;
		private string m_strUsername;
		private string m_strPassword;

		private string m_strADPath = String.Empty;

		/// <summary>
		/// Maps an entry's GUID string to its field dictionary (GUID, parent GUID, name, and type
		/// "1" for a container or "2" for a computer). Wrappers created during recursion hold this
		/// same instance.
		/// </summary>
		Dictionary<string, object> m_dictOuComputer;
		Dictionary<string, string> m_dicDomainMap;	// DomainName -> NetBIOSName

		/// <summary>
		/// The GUID of the bound entry, which becomes the parent GUID of every row added for its
		/// direct children.
		/// </summary>
		private Guid m_guidSelf;
		private Guid m_guidParent;

		public Dictionary<string, object> OuComputerList		// Key = UUID
		{
			get { return this.m_dictOuComputer; }
		}

		public Dictionary<string, string> DomainNetBIOSNameMap
		{
			get { return this.m_dicDomainMap; }
		}

		public ADServerWrapper(string strOuPath)
		{
			Init(strOuPath, null, null);
		}

		public ADServerWrapper(string strOuPath, string strUsername, string strPassword)
		{
			Init(strOuPath, strUsername, strPassword);
		}
		
		public ADServerWrapper(string strOuPath, string strUsername, string strPassword, ADServiceConnectType adConnectType)
		{
			Init(strOuPath, strUsername, strPassword, adConnectType);
		}

		/// <summary>
		/// Used by the recursion: it binds a child path and appends rows to the given dictionary
		/// instead of seeding a new root row.
		/// </summary>
		public ADServerWrapper(string strOuPath, Guid OuParentGUID, Dictionary<string, object> dictOuComputer)
		{
			InitWithDictionary(strOuPath, OuParentGUID, null, null, dictOuComputer);
		}

		public ADServerWrapper(string strOuPath, Guid OuParentGUID, string strUsername, string strPassword, Dictionary<string, object> dictOuComputer)
		{
			InitWithDictionary(strOuPath, OuParentGUID, strUsername, strPassword, dictOuComputer);
		}

		/// <summary>
		/// Global-catalog mode binds to the server address alone, with the GC prefix in front. It
		/// sets only the path, credentials and entry, and builds no root row or own GUID. Every
		/// other connect type falls through to the plain LDAP Init.
		/// </summary>
		private void Init(string strOuPath, string strUsername, string strPassword, ADServiceConnectType adConnectType)
		{
			try
			{
				if (ADServiceConnectType.AD_CONNECT_TYPE_FORCE_GC == adConnectType)
				{
					m_strADPath = RetrieveServerAddr(strOuPath);
					m_strUsername = strUsername;
					m_strPassword = strPassword;

					// A null or empty username binds with the process's own security context, and
					// the password is then ignored.
					if(null == m_strUsername || 0 == m_strUsername.Length)
					{
						m_ADEntryObject = new DirectoryEntry(AdStringDefinition.STR_GC_PREFIX + m_strADPath);
					}
					else
					{	
						m_ADEntryObject = new DirectoryEntry(AdStringDefinition.STR_GC_PREFIX + m_strADPath, m_strUsername, m_strPassword);
					}
					m_log.InfoFormat("__AD__: CG mode -> m_strADPath = {0}", m_strADPath);
				}
				else
				{
					Init(strOuPath, strUsername, strPassword);
				}
			}
			catch(System.Exception ex)
			{
				m_log.ErrorFormat("__AD__: << Exception: {0}.", ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Normalises the path, binds the entry, reads its GUID and name, and seeds the dictionary
		/// with a root row keyed by that GUID, so that enumerated children can point at it.
		/// </summary>
		private void Init(string strOuPath, string strUsername, string strPassword)
		{
			try
			{
				// The prefix test checks the whole string, so a path that already carries the LDAP
				// prefix anywhere is kept unchanged; otherwise the prefix is put in front.
				if (strOuPath.Contains(AdStringDefinition.STR_LDAP_PREFIX))
				{
					m_strADPath = strOuPath;
				}
				else
				{
					m_strADPath = AdStringDefinition.STR_LDAP_PREFIX + strOuPath;
				}

				m_dictOuComputer = new Dictionary<string, object>();
				m_guidParent = new Guid("00000000000000000000000000000000");

				m_strUsername = strUsername;
				m_strPassword = strPassword;

				if(null == m_strUsername || 0 == m_strUsername.Length)
				{
					m_ADEntryObject = new DirectoryEntry(m_strADPath);
				}
				else
				{	
					m_ADEntryObject = new DirectoryEntry(m_strADPath, m_strUsername, m_strPassword);
				}

				// Reading objectGUID makes the entry bind. A bad path or bad credentials therefore
				// throw here, and the exception is logged and rethrown.
				m_guidSelf = EntryGuid(m_ADEntryObject);

				// The length of the prefix removed from the entry name depends on whether the OU
				// prefix appears anywhere in the path, not only in the first component.
				if (m_ADEntryObject.Path.Contains(AdStringDefinition.STR_OU_PREFIX))
				{
					m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length);
				}
				else
				{
					m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_DC_PREFIX.Length);
				}
				
				Dictionary<String, String> _ouItems = new Dictionary<string, string>();
				_ouItems.Add(ADOuComputerDBField.FIELD_GUID, EntryGuid(m_ADEntryObject).ToString());
				_ouItems.Add(ADOuComputerDBField.FIELD_PARENTGUID, m_guidParent.ToString());
				_ouItems.Add(ADOuComputerDBField.FIELD_NAME, m_strADName);
				_ouItems.Add(ADOuComputerDBField.FIELD_TYPE, "1");
				m_dictOuComputer.Add(EntryGuid(m_ADEntryObject).ToString(), _ouItems);
			}
			catch(System.Exception ex)
			{
				m_log.ErrorFormat("__AD__: << Exception: {0}.", ex.ToString());
				throw ex;
			}			
		}

		/// <summary>
		/// Works like Init but takes the parent GUID from the caller and adds no root row. A given
		/// dictionary is used by reference, so rows added later land in the caller's map; null gets
		/// a fresh map.
		/// </summary>
		public void InitWithDictionary(string strOuPath, Guid OuParentGUID, string strUsername, string strPassword, Dictionary<string, object> dictOuComputer)
		{
			try
			{
				if (strOuPath.Contains(AdStringDefinition.STR_LDAP_PREFIX))
				{
					m_strADPath = strOuPath;
				}
				else
				{
					m_strADPath = AdStringDefinition.STR_LDAP_PREFIX + strOuPath;
				}

				m_guidParent = OuParentGUID;

				m_strUsername = strUsername;
				m_strPassword = strPassword;

				if(null == m_strUsername || 0 == m_strUsername.Length)
				{
					m_ADEntryObject = new DirectoryEntry(m_strADPath);
				}
				else
				{
					m_ADEntryObject = new DirectoryEntry(m_strADPath, m_strUsername, m_strPassword);
				}
				m_guidSelf = EntryGuid(m_ADEntryObject);

				if (m_ADEntryObject.Path.Contains(AdStringDefinition.STR_OU_PREFIX))
				{
					m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length);
				}
				else
				{
					m_strADName = m_ADEntryObject.Name.Remove(0, AdStringDefinition.STR_DC_PREFIX.Length);
				}
				
				if(null == dictOuComputer)
				{
					m_dictOuComputer = new Dictionary<string, object>();
				}
				else
				{
					m_dictOuComputer = dictOuComputer;				
				}
			}
			catch(System.Exception ex)
			{
				m_log.ErrorFormat("__AD__: << Exception: {0}.", ex.ToString());
				throw ex;
			}			
		}

		public static bool IsAuthenticated(string strOuPath)
		{
			return ADServerWrapper.IsAuthenticatedADServer(strOuPath, null, null);
		}

		public static bool IsAuthenticated(string strOuPath, string strUsername, string strPassword)
		{
			return ADServerWrapper.IsAuthenticatedADServer(strOuPath, strUsername, strPassword);
		}

		/// <summary>
		/// Returns true once the bind succeeds. A failed bind comes back as a rethrown exception,
		/// not as false.
		/// </summary>
		private static bool IsAuthenticatedADServer(string strOuPath, string strUsername, string strPassword)
		{
			bool bAuth = false;
			string m_strADPath = String.Empty;

			try
			{
				if (strOuPath.Contains(AdStringDefinition.STR_LDAP_PREFIX))
				{
					m_strADPath = strOuPath;
				}
				else
				{
					m_strADPath = AdStringDefinition.STR_LDAP_PREFIX + strOuPath;
				}
				DirectoryEntry entry = new DirectoryEntry(m_strADPath, strUsername, strPassword);
				// Touching NativeObject forces the actual bind to the server, which is where wrong
				// credentials fail.
				Object obj = entry.NativeObject;
				bAuth = true;

				entry.Close();
				entry.Dispose();

				m_log.DebugFormat("__AD__: Check AD server is authenticate.  Result = {0}, Path = {1}.", bAuth, m_strADPath);	
			}
			catch (DirectoryServicesCOMException ex)
			{
				m_log.ErrorFormat("__AD__: << Exception: {0}.", ex.ToString());
				throw ex;
			}
			catch (System.Exception ex1)
			{
				m_log.ErrorFormat("__AD__: << Exception: {0}.", ex1.ToString());
				throw ex1;
			}
			return bAuth;
		}

		/// <summary>
		/// Runs an uncached subtree search from the bound entry using the caller's filter, page
		/// size and properties. It returns null if the search throws, and the returned collection
		/// is owned by this wrapper and released by Dispose.
		/// </summary>
		public SearchResultCollection QueryADUserObj(string strFilter, List<string> listProperties, int iPageSize)
		{
			m_ADSearcher = new DirectorySearcher(m_ADEntryObject);
			m_ADSearcher.Filter = strFilter;
			m_ADSearcher.PageSize = iPageSize;
			m_ADSearcher.SearchScope = SearchScope.Subtree;
			m_ADSearcher.CacheResults = false;

			// An empty list leaves PropertiesToLoad empty, which makes the searcher return all
			// properties.
			for(int i=0; i<listProperties.Count; i++)
			{
				m_ADSearcher.PropertiesToLoad.Add(listProperties[i]);
			}

			try
			{
				m_ADSrc = m_ADSearcher.FindAll();
			}
			catch(System.Exception ex)
			{
				m_log.Error("[ADUserSync]" + ex.ToString());
				return null;
			}
			
			return m_ADSrc;
		}

		/// <summary>
		/// Rebuilds the DNS-domain to NetBIOS-name map by reading the configuration naming context
		/// from the server's root DSE and then searching it for partitions that have a NetBIOS
		/// name. Returns false if any step throws, and the map may then hold only part of the
		/// results.
		/// </summary>
		public bool CollectDomainName2NetBiosName()
		{
			bool bRet = false;

			DirectoryEntry deRoot = null;
			DirectoryEntry dePartition = null;

			string strLdapPath = null;

			// The old map is cleared before it is dropped, so a dictionary obtained earlier
			// through DomainNetBIOSNameMap is emptied as well.
			if (m_dicDomainMap != null)
			{
				m_dicDomainMap.Clear();
				m_dicDomainMap = null;
			}

			m_dicDomainMap = new Dictionary<string, string>();

			try
			{
				// Step1. Query LDAP://RootDSE
				strLdapPath = string.Format("LDAP://{0}/", RetrieveServerAddr(m_strADPath));	// Mono reads the root DSE at the empty DN
				m_log.Info("[ADUserSync]: RootDSE -> " + strLdapPath);
				deRoot = new DirectoryEntry(strLdapPath);
				deRoot.Username = m_strUsername;
				deRoot.Password = m_strPassword;

				// Step2. Query LDAP://configNamingContext of specific forest
				string strCfgNC = deRoot.Properties["configurationNamingContext"].Value.ToString();
				strLdapPath = string.Format("LDAP://{0}/{1}", RetrieveServerAddr(m_strADPath), strCfgNC);
				m_log.Info("[ADUserSync]: ConfigNC -> " + strLdapPath);
				dePartition = new DirectoryEntry(strLdapPath);
				dePartition.Username = m_strUsername;
				dePartition.Password = m_strPassword;

				// Step3. Search DomainName to NetBIOSName where NetBIOSName is not null
				DirectorySearcher deSearch = new DirectorySearcher(dePartition);
				deSearch.Filter = "(NETBIOSName=*)";
				deSearch.PropertiesToLoad.Add("dnsroot");
				deSearch.PropertiesToLoad.Add("NETBIOSName");

				SearchResultCollection results = deSearch.FindAll();

				// Step4. QueryResult -> Dictionary<string, string>
				foreach (SearchResult result in results)
				{
					string domainName = result.Properties["dnsroot"][0].ToString();
					string netBiosName = result.Properties["NETBIOSName"][0].ToString();
					m_log.InfoFormat("[ADUserSync]: {0} -> {1}", domainName, netBiosName);

					// Two partitions with the same dnsroot make Add throw. The catch below turns
					// that into a false return, leaving the rows added before it in the map.
					m_dicDomainMap.Add(domainName, netBiosName);
				}
				bRet = true;
			}
			catch (Exception ex_DeRoot)
			{
				m_log.Error("[ADUserSync]: CollectDomainName2NetBiosName() error !!! \n" + ex_DeRoot.ToString());
			}
			finally
			{
                if (null != deRoot) { deRoot.Close(); }
                if (null != dePartition) { dePartition.Close(); }
			}

			return bRet;
		}
		
		private string RetrieveServerAddr(string strOuPath)
		{
			string strAddr = strOuPath;
			int iStart = -1;
				
			iStart = strAddr.IndexOf("//");
			if(-1 != iStart)
			{
				strAddr = strAddr.Substring(iStart + 2, strAddr.Length - iStart - 2);
				iStart = strAddr.IndexOf("/");
				if(-1 != iStart)
				{
					strAddr = strAddr.Substring(0, iStart);
				}
			}
			else
			{
				iStart = strAddr.IndexOf("/");
				if(-1 != iStart)
				{
					strAddr = strAddr.Substring(0, iStart);
				}
			}
			return strAddr;
		}

		// Mono's DirectoryEntry has no Guid and hands objectGUID over as the GUID's text; Windows gives its 16 bytes.
		private static Guid EntryGuid(DirectoryEntry entry)
		{
			object value = entry.Properties["objectGUID"].Value;
			return value is byte[] ? new Guid((byte[])value) : new Guid((string)value);
		}

		/// <summary>
		/// The class does not implement IDisposable, so callers must call this method directly to
		/// close the entry and release the last search.
		/// </summary>
		public void Dispose()
		{
			if (null != m_ADEntryObject){m_ADEntryObject.Close();	m_ADEntryObject.Dispose();}
			if (null != m_ADSrc){m_ADSrc.Dispose();}
			if (null != m_ADSearcher){m_ADSearcher.Dispose();}
		}

		public void EnumerateOUAndMachineByADPath()
		{
			try
			{
				EnumerateOUAndMachine(m_guidSelf, m_dictOuComputer, ADServiceQueryType.AD_QUERY_OU_OUCNTREE);
			}
			catch (SystemException ex)
			{
				throw ex;
			}
		}
		
		/// <summary>
		/// Walks the direct children of the bound entry. Containers and computers are added as rows
		/// whose parent is parentGUID, and for deeper query types each collected child container is
		/// bound in a new wrapper that recurses with its own GUID as the parent.
		/// </summary>
		private void EnumerateOUAndMachine(Guid parentGUID, Dictionary<string, object> dictOuComputer, ADServiceQueryType type)
		{
			try
			{
				List<string> _childOU = new List<string>();
				// A child counts as a container if it is an OU, or a container object whose name
				// minus the CN prefix equals the special container name, compared without case.
				foreach(DirectoryEntry _child in m_ADEntryObject.Children)
				{
					// Expand Building only if type is of OU query
					if(0 == _child.SchemaClassName.CompareTo( AdStringDefinition.STR_OU_SCHEMANAME)
						|| (0 == _child.SchemaClassName.CompareTo( AdStringDefinition.STR_CON_SCHEMANAME)
						&& _child.Name.Remove(0, AdStringDefinition.STR_CN_PREFIX.Length).ToLower() == AdStringDefinition.STR_CON_SPECIALCONTAINER.ToLower()))
					{
						Dictionary<String, String> _ouItems = new Dictionary<string, string>();
						_ouItems.Add(ADOuComputerDBField.FIELD_GUID, EntryGuid(_child).ToString());
						_ouItems.Add(ADOuComputerDBField.FIELD_PARENTGUID, parentGUID.ToString());

						if(0 == _child.SchemaClassName.CompareTo( AdStringDefinition.STR_OU_SCHEMANAME))
						{
							_ouItems.Add(ADOuComputerDBField.FIELD_NAME, _child.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length));
						}
						else
						{
							_ouItems.Add(ADOuComputerDBField.FIELD_NAME, _child.Name.Remove(0, AdStringDefinition.STR_CN_PREFIX.Length));
						}
						_ouItems.Add(ADOuComputerDBField.FIELD_TYPE, "1");
						// Add throws on a GUID that is already present. Only COM exceptions are
						// caught below, so that ArgumentException reaches the caller unchanged.
						m_dictOuComputer.Add(EntryGuid(_child).ToString(), _ouItems);

						if (type != ADServiceQueryType.AD_QUERY_OU_ONELEVEL)
						{
							// The LDAP prefix is removed here and put back by InitWithDictionary
							// when the child wrapper is built.
							string strLDAPOuPath = _child.Path.ToString();
							strLDAPOuPath = strLDAPOuPath.Remove(0, AdStringDefinition.STR_LDAP_PREFIX.Length);
							_childOU.Add(strLDAPOuPath);
						}
					}
					// Expand Machine only if type is of Tree or OUCNTree query
					else if (type == ADServiceQueryType.AD_QUERY_OU_OUCNTREE && 0 == _child.SchemaClassName.CompareTo( AdStringDefinition.STR_COMPUTER_SCHEMANAME))
					{
						// The code records computers only for OUCNTREE, and strips their names by
						// the length of the OU prefix.
						Dictionary<String, String> _ouItems = new Dictionary<string, string>();
						_ouItems.Add(ADOuComputerDBField.FIELD_GUID, EntryGuid(_child).ToString());
						_ouItems.Add(ADOuComputerDBField.FIELD_PARENTGUID, parentGUID.ToString());
						_ouItems.Add(ADOuComputerDBField.FIELD_NAME, _child.Name.Remove(0, AdStringDefinition.STR_OU_PREFIX.Length));
						_ouItems.Add(ADOuComputerDBField.FIELD_TYPE, "2");
						m_dictOuComputer.Add(EntryGuid(_child).ToString(), _ouItems);
					}
					// Mono: a child shares its parent's connection, and closing the child would close it.
				}
				
				// Recursion happens only after the loop has finished, so each level records all of
				// its direct children before any grandchildren are added.
				if (_childOU.Count > 0)
				{
					foreach (string _ou in _childOU)
					{
						ADServerWrapper _adServieObj = new ADServerWrapper(_ou, parentGUID, m_strUsername, m_strPassword, m_dictOuComputer);
						m_log.DebugFormat("__AD__: Recursive to query child OU, path = {0}, parentGUID = {1}", _ou, parentGUID);
						_adServieObj.EnumerateOUAndMachine(_adServieObj.m_guidSelf, _adServieObj.m_dictOuComputer, type);
					}
				}
			}
			catch(DirectoryServicesCOMException ex)
			{
				m_log.ErrorFormat("__AD__: Exception = {0}.", ex);
				throw ex;
			}
			catch(System.Runtime.InteropServices.COMException ex)
			{
				m_log.ErrorFormat("__AD__: Exception = {0}.", ex);
				throw ex;
			}
		}
	}

	/// <summary>
	/// Holds an in-memory copy of one table's columns, collects new rows, and writes them back in a
	/// single step that first deletes the old rows. RetrieveSchemaFromDatabase must run first, or
	/// the table lookups return null.
	/// </summary>
	class ADSettingDatabaseWrapper
	{
		private static readonly log4net.ILog m_log = 
				log4net.LogManager.GetLogger(typeof(ADSettingDatabaseWrapper));
		private SqlConnection m_sqlConn;
		private DataSet ds_ = new  System.Data.DataSet();
		private string tableName_ = string.Empty;
		
		private ADSettingType m_Type = ADSettingType.AD_ADSERVER;

		/// <summary>
		/// The connection comes from the caller's IAutoConn and is never closed here; it must
		/// already be open before UpdateToDatabase calls BeginTransaction.
		/// </summary>
		public ADSettingDatabaseWrapper(IAutoConn conn, string tableName, ADSettingType eType)
		{
			tableName_ = tableName;
			m_sqlConn = conn.SqlConn;
			m_Type = eType;
		}

		/// <summary>
		/// A TOP 0 query fills the DataSet with an empty table that has the real columns, ready for
		/// NewRow.
		/// </summary>
		public void RetrieveSchemaFromDatabase()
		{
			SqlConnection conn = this.m_sqlConn;
			SqlCommand cmd = new SqlCommand(string.Format("SELECT TOP 0 * FROM {0} WITH(NOLOCK)", tableName_), conn);
			cmd.CommandTimeout = 30;

			SqlDataAdapter dd = new SqlDataAdapter(cmd);
			dd.Fill(this.ds_, this.tableName_);
		}

		/// <summary>
		/// For the AD server type the whole table is wiped; for any other type only the rows whose
		/// SettingID equals serverId are deleted. The pending new rows are then inserted in the
		/// same transaction.
		/// </summary>
		public void UpdateToDatabase(int serverId)
		{
			SqlConnection conn = this.m_sqlConn;
			string strSqlCmd = string.Empty;
			
			if(ADSettingType.AD_ADSERVER == m_Type)
            	strSqlCmd = string.Format("DELETE {0}", tableName_);
			else
				strSqlCmd = string.Format("DELETE {0} WHERE SettingID=@SettingID", tableName_);

			SqlTransaction trans = conn.BeginTransaction();
            SqlCommand cmdDelete = new SqlCommand(strSqlCmd, conn, trans);
            // The parameter is added in both cases; the delete for the AD server type simply does
            // not reference it.
            cmdDelete.Parameters.AddWithValue("@SettingID", serverId);

			SqlCommand cmd = new SqlCommand(string.Format("SELECT top 0 * FROM {0} WITH(NOLOCK)", tableName_), conn, trans);

			cmd.CommandTimeout = 30;
			SqlDataAdapter dd = new SqlDataAdapter(cmd);
			// Building the command builder is enough, because it attaches to the adapter and
			// generates the INSERT commands that Update needs for rows added by NewRow.
			new SqlCommandBuilder(dd);
			try
			{
				// The delete and the inserts share the transaction, so if either fails the
				// rollback leaves the table's old rows in place.
				cmdDelete.ExecuteNonQuery();
				dd.Update(this.ds_.Tables[this.tableName_]);
				trans.Commit();
			}
			catch(Exception e)
			{
				m_log.Error(e.Message);
				trans.Rollback();
				throw;
			}
			finally
			{
				trans.Dispose();
			}
		}

		/// <summary>
		/// The row is added to the table at once and is returned for the caller to fill in; it is
		/// written as an insert on the next UpdateToDatabase.
		/// </summary>
		public DataRow NewRow()
		{
			DataTable dt = this.ds_.Tables[this.tableName_];
			DataRow newRow = dt.NewRow();
			dt.Rows.Add(newRow);
			return newRow;
		}

		/// <summary>
		/// AcceptChanges after Clear leaves the table empty with no pending changes, so nothing
		/// cleared here is sent as a delete.
		/// </summary>
		public void ClearTable()
		{
			DataTable dt = this.ds_.Tables[this.tableName_];
			dt.Clear();
			dt.AcceptChanges();
		}
	} 

	/// <summary>
	/// Key names used in each host's attribute dictionary and in the group cache entries.
	/// </summary>
	public static class DSMComputerDBField
	{
		public static string FIELD_NAME = "NAME";
		public static string FIELD_DISPLAYNAME = "DISPLAYNAME";
		public static string FIELD_PLATFORM = "PLATFORM";
		public static string FIELD_HOSTTYPE = "HOSTTYPE";
		public static string FIELD_SECURITYPROFILE = "SECURITYPROFILE";
		public static string FIELD_GROUPNAME = "GROUPNAME";
		public static string FIELD_GROUPID = "GROUPID";
		public static string FIELD_PARENTGROUPID = "PARENTGROUPID";
		public static string FIELD_PROTECTIONTYPE = "PROTECTIONTYPE";
		public static string FIELD_DSVA = "DSVA";
		public static string FIELD_SETTINGID = "SETTINGID";
		public static string FIELD_ESXSERVERNAME = "ESXSERVERNAME";
	}

	/// <summary>
	/// Holds one authenticated session with the manager web service and caches its hosts, host
	/// groups and security profiles in memory. Access to host data and connecting is serialised
	/// with lock(this).
	/// </summary>
	public class DSMServerWrapper : IDisposable
	{
		private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(DSMServerWrapper));
		private ManagerService _da = new ManagerService();
		private string _id = string.Empty;
		private string _pwd = string.Empty;
		private string _url = string.Empty;
		private bool _isHttps = false;
		private string _session = string.Empty;
		public int _port = 0;
		private bool _connected = false;
		private Dictionary<int, string> _profileTable = new Dictionary<int, string>();
		private Dictionary<string, object> _hostData = new Dictionary<string, object>(); // data[hostname[attribute[value]]]
		private Dictionary<int, Dictionary<string, string>> _hostGroups = new Dictionary<int, Dictionary<string, string>>();

		/// <summary>
		/// Returns a deep copy made under the lock, so callers get a snapshot that a later
		/// RetriveAll cannot change.
		/// </summary>
		public Dictionary<string, object> HostData
		{
			get
			{
				Dictionary<string, object> ret = new Dictionary<string, object>();
				lock (this)
				{
					foreach (KeyValuePair<string, object> _pair in this._hostData)
					{
						Dictionary<string, string> item = new Dictionary<string, string>();
						foreach (KeyValuePair<string, string> attr in (Dictionary<string,string>)_pair.Value)
						{
							item[attr.Key] = attr.Value;
						}
						ret[_pair.Key] = item;
					}
				}
				return ret;
			}
		}
		/// <summary>
		/// Installs the certificate callback process-wide through ServicePointManager, so it
		/// applies to every HTTPS connection in the process, not only this class's.
		/// </summary>
		static DSMServerWrapper()
		{
		    System.Net.ServicePointManager.ServerCertificateValidationCallback = 
		        new System.Net.Security.RemoteCertificateValidationCallback(TrustAllCertificatesCallback);
		}

		/// <summary>
		/// Accepts a server certificate only when the SSL layer reports no policy errors.
		/// </summary>
		public static bool TrustAllCertificatesCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
		{
		    return errors == System.Net.Security.SslPolicyErrors.None;
		}
		
		public string Password
		{
			get{return _pwd;}
			set{_pwd = value;}
		}

		public string ID
		{
			get {return _id;}
			set{_id = value;}
		}

		public string Url
		{
			get{return _url;}
			set{_url = value;}
		}

		public bool IsHTTPS
		{
			get{return _isHttps;}
			set{_isHttps = value;}
		}

		public bool Connected {get {return _connected;}}

		public DSMServerWrapper(bool isHttps)
		{
			_isHttps = isHttps;
			m_log.DebugFormat("__DSM__: New DSM Server. IsHttps = {0}.", isHttps);
		}

		public DSMServerWrapper(string id, string pwd, bool isHttps)
		{
			_id = id;
			_pwd = pwd;
			_isHttps = isHttps;
			m_log.DebugFormat("__DSM__: New DSM Server. IsHttps = {0}.", isHttps);
		}

		public DSMServerWrapper(string id, string pwd, string url, int port, bool isHttps)
		{
			_id = id;
			_pwd = pwd;
			_port = port;
			_url = url;
			_isHttps = isHttps;
			m_log.DebugFormat("__DSM__: New DSM Server. IsHttps = {0}, URL = {1}, Port = {2}.", isHttps, url, port);
		}

		/// <summary>
		/// Does nothing if already connected. Otherwise it tries the configured scheme, and if that
		/// fails it logs the error and retries once with the other scheme. Only a second failure is
		/// thrown.
		/// </summary>
		public void Connect()
		{
			lock (this)
            {
				try
				{
					if (!_connected)
					{
						string url0 = string.Format("{0}://{1}:{2}/webservice/Manager", _isHttps ? "https" : "http", _url, _port);
						_da.Url = url0;

						_session = _da.authenticate(_id, _pwd);
						_connected = true;

						return;
					}
				}
				catch (Exception ex)
				{
					m_log.WarnFormat("__DSM__: First try. Login the DSM Server fail. ISHTTPS = {0}, URL = {1}. exception = {2}", _isHttps, _url, ex.ToString());
				}

				try
				{
					if (!_connected)
					{
						// The flipped scheme is kept in _isHttps and shows through IsHTTPS, even
						// if this second attempt also fails.
						_isHttps = !_isHttps;
						string url0 = string.Format("{0}://{1}:{2}/webservice/Manager", _isHttps ? "https" : "http", _url, _port);
						_da.Url = url0;

						_session = _da.authenticate(_id, _pwd);
						_connected = true;
					}
				}
				catch (Exception ex)
				{
					m_log.WarnFormat("__DSM__: Second try. Login the DSM Server fail. ISHTTPS = {0}, URL = {1}.", _isHttps, _url);
					throw ex;
				}
            }
		}

		public void DumpLog()
		{
			Dictionary<string, object> test = this.HostData;
			int ndx = 0;
			foreach (KeyValuePair<string, object> _pair in test)
			{
                m_log.DebugFormat("__DSM__: Index({0}): HostName({1})", ndx, _pair.Key );
                ndx++;
				foreach (KeyValuePair<string, string> attr in (Dictionary<string, string>)_pair.Value)
				{
                    m_log.DebugFormat("__DSM__: Key/Value: ({0}):({1})", attr.Key, attr.Value.ToString());
				}
			}
		}

		/// <summary>
		/// Reads only the first protection status entry; a host whose status array is empty makes
		/// this throw.
		/// </summary>
		private string GetProtectionType(int hostId)
        {
            HostStatusTransport hostStatus = _da.hostGetStatus(hostId, _session);
			ProtectionStatusTransport temp = hostStatus.protectionStatusTransports[0];
            return temp.protectionType.ToString();
        }

		/// <summary>
		/// Reconnects if needed, then reloads hosts only when asked to or when none are cached.
		/// Group and profile names come from caches filled on first use, and refresh does not
		/// reload them.
		/// </summary>
		public void RetriveAll(bool refresh)
        {
            lock (this)
            {
                Connect();
                if (refresh || _hostData.Count == 0)
                {
					// The new dictionary is assigned before the loop, so an exception partway
					// through leaves only the hosts read so far.
					_hostData = new Dictionary<string, object>();
                    HostTransport[] hostTransport = _da.hostRetrieveAll(_session);
					Dictionary<string, string> item;
					// each item in host list
                    foreach (HostTransport ht in hostTransport)
                    {
                        item = new Dictionary<string, string>();
                        
                        // Null and Int32.MinValue are both treated as "no value" for IDs in the
                        // transport fields, and such values turn into "N/A" or 0.
                        item[DSMComputerDBField.FIELD_NAME]         = ht.name == string.Empty ? "" : ht.name.Split('.')[0];
                        item[DSMComputerDBField.FIELD_DISPLAYNAME]  = ht.displayName;
                        item[DSMComputerDBField.FIELD_PLATFORM]     = ht.platform;
                        item[DSMComputerDBField.FIELD_HOSTTYPE]     = ht.hostType.ToString();
                        item[DSMComputerDBField.FIELD_SECURITYPROFILE] = ht.securityProfileID == null || ht.securityProfileID == Int32.MinValue ? "N/A" : GetProfileName((int)ht.securityProfileID);

                        int groupID = ht.hostGroupID == null || ht.hostGroupID == Int32.MinValue ? 0 : (int)ht.hostGroupID;
						item[DSMComputerDBField.FIELD_GROUPNAME] = this.GetGroupString(groupID);
						
						int hostID = 0;
						if (ht.ID != null)
						{
							if (ht.ID != Int32.MinValue)
							{
								hostID = (int)ht.ID;
							}
						}
						item[DSMComputerDBField.FIELD_GROUPID] = groupID.ToString();
						item[DSMComputerDBField.FIELD_ESXSERVERNAME] = this.GetEsxServerName(hostID);

						item[DSMComputerDBField.FIELD_PROTECTIONTYPE] =                        
							    ht.ID == null || ht.ID == Int32.MinValue ?
                                "N/A" : GetProtectionType((int)ht.ID);
						// The key is the name up to its first dot, in upper case: "ab.c" gives
						// "AB". Two hosts that shorten to the same key overwrite each other, and
						// the last one read is kept.
						_hostData[ht.name.Split('.')[0].ToUpper()] = item;
                    }
                }
            }
        }

		/// <summary>
		/// Zero marks a host without an ID, and gives an empty name without calling the service.
		/// </summary>
		private string GetEsxServerName(int hostId)
		{
			// invalid param
			if (hostId == 0)
			{
				return string.Empty;
			}
			
			HostStatusTransport hostStatus = _da.hostGetStatus(hostId, _session);
			if (hostStatus.esxServerName != null)
			{
				return hostStatus.esxServerName;
			}
			return string.Empty;
		}
        
        /// <summary>
        /// Fills the group cache on the first call. Groups whose ID is null or MinValue are
        /// skipped, and a missing parent is stored as "0". IDs not in the cache, including 0, give
        /// an empty name.
        /// </summary>
        private string GetGroupString(int groupID)
        {
            if (this._hostGroups.Count == 0)
            {
			    HostGroupTransport[] hostGroupTransport = _da.hostGroupRetrieveAll(_session);
				Dictionary<string, string> item;
			    foreach (HostGroupTransport hgt in hostGroupTransport)
			    {
                    if (hgt.ID != null && hgt.ID != Int32.MinValue)
                    {
					// each item in host list
                    item = new Dictionary<string, string>();

					    item[DSMComputerDBField.FIELD_GROUPID] = hgt.ID.Value.ToString();
					    item[DSMComputerDBField.FIELD_PARENTGROUPID] = hgt.parentGroupID == null || hgt.parentGroupID == Int32.MinValue ? "0" : hgt.parentGroupID.ToString();
					    item[DSMComputerDBField.FIELD_GROUPNAME] = hgt.name;
					    
                        _hostGroups[hgt.ID.Value] = item;
                    }
                }
            }
            if (_hostGroups.ContainsKey(groupID))
            {
                return _hostGroups[groupID][DSMComputerDBField.FIELD_GROUPNAME];
            }
            return "";
        }

		/// <summary>
		/// Loads all profiles on the first call, skipping unnamed ones. An unknown profile ID gives
		/// an empty string rather than "N/A".
		/// </summary>
		private string GetProfileName(int profileID)
        {
            if (_profileTable.Count == 0)
            {
                SecurityProfileTransport[] profile = _da.securityProfileRetrieveAll(_session);
                foreach (SecurityProfileTransport pt in profile)
                {
                    if (pt.name != null)
                        _profileTable[pt.ID.Value] = pt.name;
                }
            }
            string value = string.Empty;
            value = _profileTable.TryGetValue(profileID, out value) ? value : string.Empty;  
            return value;
		}

		public void Close()
		{
			Dispose();
		}

		/// <summary>
		/// Ends the session only if one is open and clears the flag, so a later Connect logs in
		/// again.
		/// </summary>
		public void Dispose()
		{
			if (_connected)
			{
				_da.endSession(_session);
				_connected = false;
			}
		}
	}
}
