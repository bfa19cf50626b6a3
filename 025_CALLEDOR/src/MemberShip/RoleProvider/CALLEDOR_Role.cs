/*
 * Holds one role's identifiers and settings, taken from the constructor, and loads the role's menu
 * ids from the tb_AccountMenuRelation table the first time GetAclMenuList is called. The loaded
 * ids are kept in m_aclMenuList, so later calls return that list without querying again. Setting
 * AclMenuList replaces the list; if the new list is not empty, the query is skipped. A SQL failure
 * is logged rather than thrown, and whatever rows were read before it are returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

using log4net.Repository.Hierarchy;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager
{
	public class CALLEDOR_Role
	{
		private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(CALLEDOR_RoleProvider));
        private string m_roleGuid;
        private string m_creatorGuid;
        private string m_cmGuid;
        private string m_roleName;
        private string m_description;
        private int m_roleType;
        private int m_roleCategory;
        /// <summary>
        /// Starts empty; GetAclMenuList treats an empty list as "not loaded yet".
        /// </summary>
        private List<string> m_aclMenuList = new List<string> ();

        #region Properties

        /// <summary>
        /// Returns the accountGuid passed to the constructor, typed as object rather than string.
        /// </summary>
        public object AccountGuid
        {
            get { return m_roleGuid; }
        }
        
        public object CreatorGuid
        {
            get { return m_creatorGuid; }
        }
        
        public object GetCMGuid
        {
            get { return m_cmGuid; }
        }
              
        public string RoleName
        {
            get { return m_roleName; }
            set { m_roleName = value; }
        }
        
        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public int RoleType
        {
            get { return m_roleType; }
        }

        public int RoleCategory
        {
            get { return m_roleCategory; }
            set { m_roleCategory = value; }
        }

        /// <summary>
        /// Write-only; the list can be read only through GetAclMenuList.
        /// </summary>
        public List<string> AclMenuList
        {
            set { m_aclMenuList = value; }
        }

        #endregion

        public CALLEDOR_Role(string accountGuid, string creatorGuid, string cmGuid, string roleName, string description, int roleType, int roleCategory)
        {
            m_roleName = roleName;
            m_description = description;
            m_roleGuid = accountGuid;
            m_creatorGuid = creatorGuid;
            m_cmGuid = cmGuid;
            m_roleType = roleType;
            m_roleCategory = roleCategory;
        }

        #region Access_Control_List
        
        public List<string> GetAclMenuList(string connectionString)
        {
            // A role with no matching rows leaves the list empty, so every call for that role runs
            // the query again.
            if (m_aclMenuList.Count == 0)
            {
                SqlConnection connection = new SqlConnection(connectionString);
                string sql = "SELECT menuid FROM tb_AccountMenuRelation WHERE accguid = @AccountTypeID";

                SqlCommand command = new SqlCommand(sql, connection);
                // The guid is sent as char(36), the length of a guid in its hyphenated text form.
                command.Parameters.Add("@AccountTypeID", SqlDbType.Char, 36).Value = m_roleGuid;

                SqlDataReader sqlReader = null;

                try
                {
                    connection.Open();
                    sqlReader = command.ExecuteReader();

                    string result = "";

                    while (sqlReader.Read())
                    {
                        // Reads the first column, menuid, of each row as a string and appends it.
                        result = sqlReader.GetString(0);
                        m_aclMenuList.Add(result);
                    }

                }
                catch (SqlException se)
                {                    
                    // The exception is not rethrown, so the caller gets the ids read before the
                    // failure. If none were read, the next call tries again.
                    m_log.Error(string.Format(" SQL Exception : Get menu list by account type guid, {0}, fail. ",m_roleGuid), se);
                }
                finally
                {
                    // The reader is still null when Open or ExecuteReader failed.
                    if(sqlReader != null)
                        sqlReader.Close();
                    
                    connection.Close();
                }
            }

            // Returns the cached list itself, so changes the caller makes to it also change this
            // role's cache.
            return m_aclMenuList;
        }
        #endregion
    }
}
