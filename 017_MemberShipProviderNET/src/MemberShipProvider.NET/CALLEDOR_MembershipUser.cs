/*
 * Represents a signed-in console user as a MembershipUser that carries profile data, a list of
 * role names and an encrypted login token. The full constructor stores the profile, seeds the role
 * list and then builds the token from the user name, the current time and the code page that was
 * read from the registry when the type loaded. The parameterless constructor leaves the strings
 * empty and builds no token. Pages combine that token with an encrypted node description through
 * GenerateNodeInfo and GetPageApInfo, and UnRegisterLoginToken deletes the token's session rows
 * from the database. Three static settings come from one fixed machine registry key, and each
 * falls back to a default when the key or the value is missing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Security;
using log4net;
using System.Data.SqlClient;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using Microsoft.Win32;
using System.Security.Cryptography;


namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    public class CALLEDOR_MembershipUser : MembershipUser
    {
        private string m_userName;
        private string m_userGuid;
        private string m_fullName;
        private string m_mailAddress;
        private string m_pagerNumber;
        private string m_phoneNumber;
        private bool m_isActivate;
        private string m_MSN;
        private string m_cmGuid;
        private string m_creatorGuid;
        private DateTime m_lastLoginTime;
        /// <summary>
        /// Holds role names without duplicates, since AddRole checks Contains before adding.
        /// RoleNames hands out this same list, so any edits a caller makes change this user's
        /// roles.
        /// </summary>
        private List<String> m_RoleNames = new List<string>();
        private static readonly ILog m_log = LogManager.GetLogger(typeof(CALLEDOR_MembershipUser));
        private string m_DomainName;
        private string m_Password;
        private string m_OldPassword;
        private int m_category;
        private string m_objectGuid;
        private string m_baseDN;
        private string m_LoginToken;
        private string m_newRoleName;
        private bool m_isImpersonatedADGroup;
        /// <summary>
        /// These statics are filled once at type initialization, before any instance constructor
        /// runs, so GenerateDefaultLoginToken can rely on s_CodePage. If any of the three readers
        /// fails, the failure surfaces as a TypeInitializationException on first use of the class.
        /// </summary>
        private static string s_CodePage = GetCodePageFromRegistry();
        private static string s_WebAddress = GetWebAddressFromRegistry();
        /// <summary>
        /// Int32.Parse throws FormatException if the stored value is not an integer, and that fails
        /// the whole type initialization.
        /// </summary>
        private static int s_WebSecurityLevel = GetWebSecurityLevel();

        public CALLEDOR_MembershipUser(string providername, string strUserGuid, string strUserName, string strRoleName, string strDomainName,
                                   string strFullName, string strMailAddress, string strPhoneNumber, string strPagerNumber, string strMSN,
                                   DateTime dateLastLoginTime, bool bIsActivate, string strCreatorGuid, string strCMGuid, int iCategory,
                                   string strObjectGuid, string strBaseDN)
        {
            m_userName = strUserName;
            m_userGuid = strUserGuid;
            m_fullName = strFullName;
            m_mailAddress = strMailAddress;
            m_pagerNumber = strPagerNumber;
            m_phoneNumber = strPhoneNumber;
            m_isActivate = bIsActivate;
            m_MSN = strMSN;
            m_lastLoginTime = dateLastLoginTime;
            m_creatorGuid = strCreatorGuid;
            m_cmGuid = strCMGuid;
            m_DomainName = strDomainName;
            m_category = iCategory;
            m_objectGuid = strObjectGuid;
            m_baseDN = strBaseDN;
            m_newRoleName = "";

            // The list is still new here, so this check never rejects, and strRoleName is added
            // even when it is empty or null, unlike in AddRole.
            if (!m_RoleNames.Contains(strRoleName))
            {
                m_RoleNames.Add(strRoleName);
            }

            // Must run after m_userName is assigned, because the user name is the first field of
            // the token.
            GenerateDefaultLoginToken();
        }

        /// <summary>
        /// Builds no login token, so LoginToken stays null until something assigns it. IsActivate,
        /// Category and the last login time keep their type defaults.
        /// </summary>
        public CALLEDOR_MembershipUser()
        {
            m_userName = "";
            m_userGuid = "";
            m_fullName = "";
            m_mailAddress = "";
            m_pagerNumber = "";
            m_phoneNumber = "";
            m_MSN = "";
            m_creatorGuid = "";
            m_cmGuid = "";
            m_DomainName = "";
            m_baseDN = "";
            m_objectGuid = "";
            m_newRoleName = "";
        }

        public static string WebAddress
        {
            get { return s_WebAddress; }
        }
        public static string CodePage
        {
            get { return s_CodePage; }
        }
        public static Int32 WebSecurityLevel
        {
            get { return s_WebSecurityLevel; }
        }

        public void AddRole(string strRoleName)
        {
            // Skips empty names and names already in the list. A null name throws
            // NullReferenceException at Length.
            if ((strRoleName.Length > 0) && (!m_RoleNames.Contains(strRoleName)))
            {
                m_RoleNames.Add(strRoleName);
            }
        }

        public string UserGuid
        {
            get { return m_userGuid; }
        }

        public override string UserName
        {
            get { return this.m_userName; }
          
        }

        public string FullName
        {
            get { return m_fullName; }
            set { m_fullName = value; }
        }

        public string MailAddress
        {
            get { return m_mailAddress; }
            set { m_mailAddress = value; }
        }

        public string PagerNumber
        {
            get { return m_pagerNumber; }
            set { m_pagerNumber = value; }
        }

        public string PhoneNumber
        {
            get { return m_phoneNumber; }
            set { m_phoneNumber = value; }
        }

        public string MSN
        {
            get { return m_MSN; }
            set { m_MSN = value; }
        }

        public bool IsActivate
        {
            get { return m_isActivate; }
            set { m_isActivate = value; }
        }

        public string CreatorGuid
        {
            get { return m_creatorGuid; }
        }

        public string CMGuid
        {
            get { return m_cmGuid; }
        }

        public int Category
        {
            get { return m_category; }
            set { m_category = value; }
        }

        /// <summary>
        /// Renaming does not rebuild the login token, so the token keeps the name it was made with.
        /// </summary>
        public void SetUserName(string strUserName)
        {
            this.m_userName = strUserName;
        }

        public List<string> RoleNames
        {
            get { return m_RoleNames; }
        }

        public string NewRoleName
        {
            get { return this.m_newRoleName; }
            set { this.m_newRoleName = value; }
        }

        public void SetModifiedPwd(string strPwd)
        {
            m_Password = strPwd;
        }

        public String GetModifiedPwd()
        {
            return m_Password;
        }

        public void SetOldPassword(string strPassword)
        {
            m_OldPassword = strPassword;
        }

        public string GetOldPassword()
        {
            return m_OldPassword;
        }

        /// <summary>
        /// String equality here is ordinal and case-sensitive.
        /// </summary>
        public bool IsUser(String name)
        {
            return this.UserName == name;
        }

        public string DomainName
        {
            get { return m_DomainName; }
            set { m_DomainName = value; }
        }

        public static string GetCodePageFromRegistry()
        {
            string strKey = "Language";
            string strDef = "en_US";
            string result = "";
            result = FindRegistryKeyValue(strKey, strDef);
            return result;
        }

        public static string GetWebAddressFromRegistry()
        {
            string strKey = "WebAddress";
            string strDef = "127.0.0.1";
            string result = "";
            result = FindRegistryKeyValue(strKey, strDef);
            return result;
        }

        public static Int32 GetWebSecurityLevel()
        {
            string strKey = "WebSiteSecurityLevel";
            string strDef = "1";
            string result = "";
            result = FindRegistryKeyValue(strKey, strDef);
            return Int32.Parse(result);
        }

        public string ADObjectGuid
        {
            get { return m_objectGuid; }
            set { m_objectGuid = value; }
        }

        public string ADBaseDN
        {
            get { return m_baseDN; }
            set { m_baseDN = value; }
        }

        /// <summary>
        /// Formats the time with the current culture's default date and time pattern.
        /// </summary>
        public string LastLoginTime
        {
            get
            {
                return m_lastLoginTime.ToString();
            }
        }

        /// <summary>
        /// True when the user signed in through an AD group account; nothing in this console signs in that way.
        /// </summary>
        public bool IsImpersonatedADGroup
        {
            get { return m_isImpersonatedADGroup; }
            set { m_isImpersonatedADGroup = value; }
        }

        public bool IsDLPComplianceOfficer
        {
            get { return m_RoleNames.Contains(Global.ROLE_DLP_COMPLIANCE_OFFICER); }
        }

        public string LoginToken
        {
            get { return m_LoginToken; }
            set { m_LoginToken = value; }
        }

        /// <summary>
        /// 取得特定registry key的值
        /// </summary>
        /// <param name="strKey">欲查尋的key</param>
        /// <param name="strDefaultValue">預設的值</param>
        /// <returns>key的值</returns>
        private static string FindRegistryKeyValue(string strKey, string strDefaultValue)
        {
            String strMainRegKey;
            strMainRegKey =
                @"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\";
            // Registry.GetValue returns the default when the value name is missing and null when
            // the key itself is missing, and the ?? turns that null into the default as well. A
            // value that is not a string, such as a DWORD, makes the cast throw
            // InvalidCastException.
            return (string)Registry.GetValue(strMainRegKey, strKey, strDefaultValue) ?? strDefaultValue;
        }

        private void GenerateDefaultLoginToken()  
        {
            // Counts seconds from dtStart against local time, not UTC. Convert.ToInt32 rounds the
            // fractional seconds to the nearest whole number instead of truncating them.
            DateTime dtStart = new DateTime(1970, 1, 1);
            TimeSpan toNow = DateTime.Now.Subtract(dtStart);
            int loginTime = Convert.ToInt32(toNow.TotalSeconds);
            int subFlag = 0; //0 : admin, 1: sub user
            string protocol = "http:80"; 

            // For user admin at 1000 seconds with the default code page, the plaintext is
            // admin&1000&0&http:80&en_US, which GenerateUserLoginToken then encrypts.
            this.GenerateUserLoginToken(out m_LoginToken, loginTime, subFlag, protocol, s_CodePage);
        }

        public Boolean UnRegisterLoginToken()
        { 
            try
            {
                // WebConnectionStrings looks up the connection string stored under this key.
                string strConnectionStringKey = "db_CMConnectionString";
                AlmeZo.CALLEDOR.Utilities.Web.WebConnectionStrings connection = new AlmeZo.CALLEDOR.Utilities.Web.WebConnectionStrings(strConnectionStringKey);

                string sqlStatement = "DELETE FROM [tb_SessionData] WHERE LoginToken = @LoginToken";

                SqlConnection conn = new SqlConnection(connection.GetConnectionString());

                SqlCommand sqlCmd = new SqlCommand(sqlStatement, conn);
                // A null token, as left by the parameterless constructor, is sent as DBNull. An
                // equality test against NULL matches no row, so nothing is deleted in that case.
                sqlCmd.Parameters.AddWithValue("@LoginToken", (object)m_LoginToken ?? DBNull.Value);

                conn.Open();
                sqlCmd.ExecuteNonQuery();

                conn.Close();
                
            }catch(Exception e)
            {
                // Any failure, from opening the connection to running the DELETE, is logged as a
                // warning and reported as false rather than thrown.
                m_log.Warn("UnregisterLoginToken not success", e);

                return false;
            }

            // True only means the DELETE ran; it may have removed zero rows.
            return true;
        }
        
        ///try to create a unique string to indicate every unique admin/ sub user,  ex : admin login time(connection time)/ user flag/ protocol...

        ///login token : userName / loginTime / SubUserflag / Protocol / CodePage  /
        /// we currently put 0 as our main user flag.
        private void GenerateUserLoginToken(out string loginToken, int loginTime, int eqUserFlag, string protocol, string codePage)
        {
            string strConnectionToken = "";
            StringBuilder loginStr = new StringBuilder();
            EncryptDecrypt encryptUtil = new EncryptDecrypt();
            
            // Joins the fields with '&' in this fixed order. GetPageApInfo relies on the code page
            // being the fifth field.
            loginStr.AppendFormat("{0}&{1}&{2}&{3}&{4}", m_userName, loginTime, eqUserFlag, protocol, codePage);
            strConnectionToken = loginStr.ToString();

            // NewEncryptStr produces the stored token, and GetPageApInfo reverses it with
            // NewDecryptStr.
            loginToken = encryptUtil.NewEncryptStr(strConnectionToken);

            m_log.DebugFormat(" login token generated for user: {0}", m_userName);
        }




        /// <summary>
        /// Generate node information 
        /// </summary>
        /// <param name="nodeInfo">eNodeInfo : based on node type, there are three types of node info</param>
        public void GenerateNodeInfo(out string nodeInfo, eNode_Type nodeType, string tmiChain, string nodeID,
                                    int menuID, string productID, string entityID, string menuVersion, int treeView)
        {
            string strConnectionToken = "";
            StringBuilder loginStr = new StringBuilder();
            EncryptDecrypt encryptUtil = new EncryptDecrypt();

            // Writes the node type enum as its integer value and joins all eight fields with '&'
            // in this order.
            loginStr.AppendFormat("{0}&{1}&{2}&{3}&{4}&{5}&{6}&{7}", (int)nodeType, tmiChain, nodeID,
                                    menuID, productID, entityID, menuVersion, treeView);
              
            strConnectionToken = loginStr.ToString();

            nodeInfo = encryptUtil.NewEncryptStr(strConnectionToken);
        }

        /// <summary>
        /// The ref parameters are only read and never reassigned.
        /// </summary>
        public void GetPageApInfo(out string pageInfo, ref string encryptLoginToekn, ref string encryptNodeInfo)
        {
            EncryptDecrypt encryptUtil = new EncryptDecrypt();
            StringBuilder pageInfoStr = new StringBuilder(); 

            //Get CCGI_Locale for usage
            string strDescryptToken = encryptUtil.NewDecryptStr(encryptLoginToekn);
            // Index 4 holds the code page that GenerateUserLoginToken wrote last. A '&' inside the
            // user name, which is the first field, would shift it. A token with fewer than five
            // fields throws IndexOutOfRangeException.
            string [] loginTokenStr = strDescryptToken.Split('&');
            string codePage = loginTokenStr[4];

            // Passes both encrypted inputs through unchanged and takes only the code page from the
            // decrypted token. For example, the result is
            // login_token=T&node_info=N&CCGI_Locale=en_US.
            pageInfoStr.AppendFormat("login_token={0}&node_info={1}&CCGI_Locale={2}",
                                                                    encryptLoginToekn,
                                                                    encryptNodeInfo, codePage);
            pageInfo = pageInfoStr.ToString();
        }
    }
}
