/*
 * Looks up Active Directory users by two routes. GetUserInfo searches the directory directly for
 * one sAMAccountName and fills a UserADInfo struct, which SearchUserInfoWithoutIPC copies into an
 * ADUserInfo. The other public queries send a request over IPC to a command processor whose port
 * comes from a database process table, then read back a buffer holding a UInt16 followed by an XML
 * string. _ParseADUserInfo turns that XML into ADResultInfo codes plus a list of ADUserInfo sorted
 * by id with duplicate GUIDs dropped. The IPC queries need the client that _init builds, so they
 * work only after the parameterless constructor or the bool constructor given true.
 */
using System;
using System.Text;
using System.Collections;
using System.DirectoryServices;
using System.Xml;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.IPC;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{	
    /// <summary>
    /// One user as returned by the queries; the string fields start as "" rather than null, and the
    /// activation flag is read-only from outside and changed only through SetActivate.
    /// </summary>
    public class ADUserInfo
    {
        private string m_DomainName;
        private string m_ObjectGuid;
        private string m_BaseDN;
        private string m_AccountID;
        /// <summary>
        /// Holds whatever integer SetActivate last stored; it stays 0 until then.
        /// SearchUserInfoWithoutIPC stores 1 or 0, while XML parsing stores the parsed status text.
        /// </summary>
        private int m_IsActivate;

        public ADUserInfo()
        {
            m_DomainName = "";
            m_ObjectGuid = "";
            m_BaseDN = "";
            m_AccountID = "";
        }

        public string Domain 
        {
            get { return m_DomainName; }
            set { m_DomainName = value; }
        }

        public string ObjectGuid
        {
            get { return m_ObjectGuid; }
            set { m_ObjectGuid = value; }
        }

        public string BaseDN
        {
            get { return m_BaseDN; }
            set { m_BaseDN = value; }
        }

        public string AccountID
        {
            get { return m_AccountID; }
            set { m_AccountID = value; }
        }

        public int IsActivate
        {
            get { return m_IsActivate; }
        }

        public void SetActivate(int bActivate)
        {
            m_IsActivate = bActivate;
        }
    }

    /// <summary>
    /// Return codes taken from the XML resultcode element. Each code that the element lacks keeps
    /// its default of 0, and callers test CALLEDORReturnCode against -1 to detect failure.
    /// </summary>
    public class ADResultInfo
    {
        private int m_iCALLEDORReturnCode;
        private int m_iLDAPReturnCode;
        private int m_iADSIReturnCode;

        public int CALLEDORReturnCode
        {
            get { return m_iCALLEDORReturnCode; }
            set { m_iCALLEDORReturnCode = value; }
        }

        public int LDAPReturnCode
        {
            get { return m_iLDAPReturnCode; }
            set { m_iLDAPReturnCode = value; }
        }

        public int ADSIReturnCode
        {
            get { return m_iADSIReturnCode; }
            set { m_iADSIReturnCode = value; }
        }
    }

    public class ADUserQueryModule
    {
        // Creating Ipc instance to make cmdprocessor enumerate AD user
        CALLEDORQueryADUserInfoIPC m_IPCQueryADUserInfo;
        /// <summary>
        /// Passed to the command processor as the cap on how many users QueryUsersInfo asks for.
        /// </summary>
        private const int MAX_AD_USER_QUERY_NUMBER = 100;
        /// <summary>
        /// These five names are both the XML child element names read from each user element and
        /// the DataTable column names, so the switch in _ParseADUserInfo and the column lookups
        /// depend on them matching.
        /// </summary>
        private const string XML_NODE_NAME_ID = "id";
        private const string XML_NODE_NAME_DOMAIN = "domain";
        private const string XML_NODE_NAME_BDN = "bdn";
        private const string XML_NODE_NAME_OBJECT_GUID = "objectguid";
        private const string XML_NODE_NAME_STATUS = "status";
		private static readonly ILog m_log = LogManager.GetLogger(typeof(ADUserQueryModule));

        /// <summary>
        /// Filled field by field by GetUserInfo. Strings stay null for any attribute the directory
        /// did not return, and bIsActive stays false unless userAccountControl was read.
        /// </summary>
        public struct UserADInfo
        {
            public string strAccount;
            public string strMail;
            public string strTelNo;            
            public string strPager;
            public string strMSN;            
            public string strObjectGUID;
            public string strObjectBaseDN;
            public bool bIsActive;
        }

        /// <summary>
        /// Reads the "ID_CMD_PROCESSOR" entry from the process table behind the
        /// "db_CMConnectionString" connection and uses its port for the IPC client; the three IPC
        /// query methods rely on m_IPCQueryADUserInfo being set here.
        /// </summary>
        private void _init()
        {
            WebConnectionStrings connectString = new WebConnectionStrings("db_CMConnectionString");
            int iPortCMDProcessor = ProcessInfoTable.GetProcessInfoTable(connectString).ProcessesInfo["ID_CMD_PROCESSOR"].Port;
            m_IPCQueryADUserInfo = new CALLEDORQueryADUserInfoIPC(iPortCMDProcessor);
        }

        public ADUserQueryModule()
        {
            _init();
        }
        /// <summary>
        /// With false no IPC client is created and no database lookup happens, so only GetUserInfo
        /// and SearchUserInfoWithoutIPC may be called on such an instance.
        /// </summary>
        public ADUserQueryModule(bool bWithIPC)
        {
            if (bWithIPC) {
                _init();
            }
        }

        /// <summary>
        /// Makes an account name literal inside an LDAP filter by replacing backslash, asterisk,
        /// parentheses and NUL with a backslash and two hex digits. For example "a*b(c)" becomes
        /// "a\2ab\28c\29", so the asterisk no longer acts as a wildcard. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string _EscapeLdapFilterValue(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
                return strValue;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in strValue)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Searches under strBaseDN, or under the searcher's default root when it is "", for the
        /// first entry whose sAMAccountName equals strAccount. Matching attributes are copied into
        /// userADInfo. It returns false when nothing is found, when any exception occurs, or when
        /// the entry yielded no distinguishedName or objectGUID.
        /// </summary>
        public bool GetUserInfo(string strBaseDN, string strAccount, ref UserADInfo userADInfo)
        {
            m_log.Info("==> GetUserInfo(), strBaseDN = [" + strBaseDN + "], strAccount = " + strAccount);
            bool bResult = true;
            DirectorySearcher ds = new DirectorySearcher();
            DirectoryEntry de = null;            
            SearchResult sr = null;
            string strDistinguishedName = string.Empty;
            if (strBaseDN == "")
            {
                strDistinguishedName = ds.SearchRoot == null ? "" : ds.SearchRoot.Path;	// Mono: no default root; "" is the configured server's
            }
            else
            {
                strDistinguishedName = AdStringDefinition.STR_LDAP_PREFIX + strBaseDN;
            }
            de = new DirectoryEntry(strDistinguishedName);
            ds.SearchRoot = de;

            try
            {
                // Escaping keeps the filter an exact equality test. For example, account "j*"
                // produces (sAMAccountName=j\2a) instead of matching every name that starts with
                // j.
                ds.Filter = string.Format("({0}={1})", AD_AttrDef.ATTR_NAME_SAM_ACCOUNT_NAME, _EscapeLdapFilterValue(strAccount));
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_USER_MAIL);
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_USER_TELEPHONE_NUMBER);
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_USER_PAGER);
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_USER_MSN);
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_USER_ACCOUNT_CONTROL);
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_OBJECT_GUID);
                ds.PropertiesToLoad.Add(AD_AttrDef.ATTR_NAME_DISTINGUISHED_NAME);

                // FindOne returns only the first match, so only one entry is read even if several
                // share the account name.
                sr = ds.FindOne();
                if (sr != null)
                {                
                    // Result property names are compared by upper-casing both sides, so the match
                    // does not depend on the case the directory uses for attribute names.
                    foreach (String k in sr.Properties.PropertyNames)
                    {
                        if (k.ToUpper() == AD_AttrDef.ATTR_NAME_OBJECT_GUID.ToUpper())
                        {                        
                            Byte[] ob = sr.Properties[k][0] as byte[] ?? new Guid((string)sr.Properties[k][0]).ToByteArray();	// Mono gives text                        
                            // Each GUID byte becomes two lowercase hex digits in byte-array order,
                            // so 16 bytes give a 32-character string. The digits are appended to
                            // whatever strObjectGUID held on entry; SearchUserInfoWithoutIPC
                            // passes a fresh struct, so there it starts from null.
                            for (int x = 0; x < ob.Length; x++)
                            {
                                userADInfo.strObjectGUID = userADInfo.strObjectGUID + String.Format("{0:x2}", ob[x]);
                            }
                        }
                        else if (k.ToUpper() == AD_AttrDef.ATTR_NAME_USER_ACCOUNT_CONTROL.ToUpper())
                        {                                                    
                            int iAccountControl = Convert.ToInt32(sr.Properties[k][0]);
                            // The account counts as inactive when bit 0x0002 is set. For example,
                            // 514 (0x202) gives false, while 512 (0x200) gives true.
                            if ((iAccountControl & 0x0002) == 0x0002) {
                                userADInfo.bIsActive = false;
                            }
                            else { 
                                userADInfo.bIsActive = true;    
                            }
                        }
                        else if (k.ToUpper() == AD_AttrDef.ATTR_NAME_DISTINGUISHED_NAME.ToUpper())
                        {
                            userADInfo.strObjectBaseDN = sr.Properties[k][0].ToString();
                        }
                        else if ((k.ToUpper() == AD_AttrDef.ATTR_NAME_USER_MAIL.ToUpper()) && (sr.Properties[k].Count > 0))
                        {
                            userADInfo.strMail = sr.Properties[k][0].ToString();
                        }
                        else if ((k.ToUpper() == AD_AttrDef.ATTR_NAME_USER_TELEPHONE_NUMBER.ToUpper()) && (sr.Properties[k].Count > 0))
                        {
                            userADInfo.strTelNo = sr.Properties[k][0].ToString();
                        }
                        else if ((k.ToUpper() == AD_AttrDef.ATTR_NAME_USER_PAGER.ToUpper()) && (sr.Properties[k].Count > 0))
                        {
                            userADInfo.strPager = sr.Properties[k][0].ToString();
                        }
                        else if ((k.ToUpper() == AD_AttrDef.ATTR_NAME_USER_MSN.ToUpper()) && (sr.Properties[k].Count > 0))
                        {
                            userADInfo.strMSN = sr.Properties[k][0].ToString();
                        }
                    }
                }
                else
                {
                    m_log.Error("Can't find any record from AD. strDE = " + strDistinguishedName + ", ds.Filter = " + ds.Filter);
                    bResult = false;
                }             
            }
            catch (Exception exp)
            {
                m_log.Error("An exception occurs while access AD", exp);
                bResult = false;
            }
            finally
            {
                // Cleanup runs on success, on a miss and after a caught exception alike, so the
                // searcher and its root entry are released on every path.
                if (ds != null)
                    ds.Dispose();            
                if (de != null)
                    de.Close();
            }


            // A found entry still counts as a failure if the GUID or base DN was not filled,
            // because callers such as SearchUserInfoWithoutIPC copy both into their result.
            if (userADInfo.strObjectBaseDN == null || userADInfo.strObjectGUID == null) {
                bResult = false;
            }

            m_log.Info("<== GetUserInfo(), bResult = " + bResult);
            return bResult;

        }

        /// <summary>
        /// Asks the command processor for users matching strDescription under strBaseDN, up to
        /// MAX_AD_USER_QUERY_NUMBER. Parsed users are appended to the caller's list, sorted by id.
        /// </summary>
        public ADResultInfo QueryUsersInfo(ref ArrayList aDUserInfos, string strDescription, string strBaseDN)
        {
            ADResultInfo aDResultInfo = new ADResultInfo();
            byte[] retBuffer = m_IPCQueryADUserInfo.QueryADUsersInfo(strDescription, strBaseDN, MAX_AD_USER_QUERY_NUMBER);

            IPCBufferReader ipcBufferReader = new IPCBufferReader(retBuffer);
            // The leading UInt16 has to be popped so that the reader reaches the XML string. The
            // returned codes come from the XML resultcode element instead.
            UInt16 nReturnCode = ipcBufferReader.PopUInt16();
            string strBuffer2 = ipcBufferReader.PopUnicodeStr();

            _ParseADUserInfo(ref strBuffer2, ref aDUserInfos, ref aDResultInfo);

            return aDResultInfo;
        }

        /// <summary>
        /// Uses the direct directory search with the default root rather than IPC and sets
        /// CALLEDORReturnCode to 0 on success or -1 on failure. strDomainName does not affect the
        /// search, and on success only BaseDN, ObjectGuid and the activation flag of aDUserInfo are
        /// overwritten.
        /// </summary>
        public ADResultInfo SearchUserInfoWithoutIPC(string strUserName, string strDomainName, ref ADUserInfo aDUserInfo) 
        {
            ADResultInfo aDResultInfo = new ADResultInfo();
            UserADInfo userADInfo = new UserADInfo();

            if (GetUserInfo("", strUserName, ref userADInfo))
            {
                aDResultInfo.CALLEDORReturnCode = 0;
                aDUserInfo.BaseDN = userADInfo.strObjectBaseDN;
                aDUserInfo.ObjectGuid = userADInfo.strObjectGUID;
                aDUserInfo.SetActivate(userADInfo.bIsActive?1:0);
            }
            else
            {
                aDResultInfo.CALLEDORReturnCode = -1;
            }

            return aDResultInfo;
        }


        /// <summary>
        /// Sends the user and domain to the command processor over IPC. aDUserInfo is replaced only
        /// when the return code is not -1 and at least one user came back; in that case it receives
        /// the user with the lowest id after sorting, and otherwise the caller's object is left
        /// untouched.
        /// </summary>
        public ADResultInfo SearchUserInfo(string strUserName, string strDomainName, ref ADUserInfo aDUserInfo)
        {
            ADResultInfo aDResultInfo = new ADResultInfo();
            ArrayList adUserInfos = new ArrayList();


            byte[] retBuffer = m_IPCQueryADUserInfo.SearchADUserInfo(strUserName, strDomainName);

            IPCBufferReader ipcBufferReader = new IPCBufferReader(retBuffer);
            UInt16 nReturnCode = ipcBufferReader.PopUInt16();
            string strBuffer2 = ipcBufferReader.PopUnicodeStr();

            _ParseADUserInfo(ref strBuffer2, ref adUserInfos, ref aDResultInfo);

            if (aDResultInfo.CALLEDORReturnCode != -1 && adUserInfos.Count > 0)
                aDUserInfo = (ADUserInfo)adUserInfos[0];

            return aDResultInfo;
        }

        /// <summary>
        /// Sends iCount together with the three parallel lists to the command processor. The users
        /// it reports back are appended to adUserInfos in id order.
        /// </summary>
        public ADResultInfo QueryUserStatus(ref ArrayList adUserInfos, int iCount, ref ArrayList domainUsers, ref ArrayList objectGuids, ref ArrayList baseDNs)
        {
            ADResultInfo aDResultInfo = new ADResultInfo();

            byte[] retBuffer = m_IPCQueryADUserInfo.QueryADUsersStatus(iCount, ref domainUsers, ref objectGuids, ref baseDNs);

            IPCBufferReader ipcBufferReader = new IPCBufferReader(retBuffer);
            UInt16 nReturnCode = ipcBufferReader.PopUInt16();
            string strBuffer2 = ipcBufferReader.PopUnicodeStr();

            _ParseADUserInfo(ref strBuffer2, ref adUserInfos, ref aDResultInfo);

            return aDResultInfo;
        }

        /// <summary>
        /// Expects XML shaped as xml/response with one resultcode element and zero or more user
        /// elements. Users are read only when the return code is not -1, and they go through a
        /// DataTable keyed on objectguid, which both removes duplicates and allows sorting.
        /// </summary>
        private void _ParseADUserInfo(ref string strXMLStream, ref ArrayList userInfos, ref ADResultInfo resultInfo)
        {
            XmlDocument xDoc = new XmlDocument();
            // A null resolver stops XmlDocument from fetching any external resources that the
            // returned XML references.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(strXMLStream);
            _ParseADReturnCode(ref xDoc, ref resultInfo);

            if (resultInfo.CALLEDORReturnCode != -1)
            {
                XmlNodeList nodelist = xDoc.SelectNodes("xml/response/user");
                DataTable table = null;
                DataColumn[] keys;
                // The table is built only when at least one user element exists; with none, both
                // the loop and the sorting step are skipped and userInfos is left as it was.
                if (nodelist.Count != 0)
                {
                    table = new DataTable();
                    keys = new DataColumn[1];
                    table.Columns.Add(XML_NODE_NAME_ID, typeof(string));
                    table.Columns.Add(XML_NODE_NAME_DOMAIN, typeof(string));
                    table.Columns.Add(XML_NODE_NAME_BDN, typeof(string));
                    keys[0] = table.Columns.Add(XML_NODE_NAME_OBJECT_GUID, typeof(string));
                    table.Columns.Add(XML_NODE_NAME_STATUS, typeof(string));
                    table.PrimaryKey = keys;
                }

                foreach (XmlNode xn in nodelist)
                {                    
                    XmlNodeList xnl = xn.ChildNodes;
                    DataRow row;
                    row = table.NewRow();

                    foreach (XmlNode xn1 in xnl)
                    {
                        switch (xn1.Name)
                        {
                            case XML_NODE_NAME_ID:
                                row[XML_NODE_NAME_ID] = xn1.InnerText;
                                break;
                            case XML_NODE_NAME_DOMAIN:
                                row[XML_NODE_NAME_DOMAIN] = xn1.InnerText;
                                break;
                            case XML_NODE_NAME_BDN:
                                row[XML_NODE_NAME_BDN] = xn1.InnerText;
                                break;
                            case XML_NODE_NAME_OBJECT_GUID:
                                row[XML_NODE_NAME_OBJECT_GUID] = xn1.InnerText;
                                break;
                            case XML_NODE_NAME_STATUS:
                                row[XML_NODE_NAME_STATUS] = xn1.InnerText;
                                break;
                        }
                    }

                    // The objectguid column is the primary key, so a later user element with a
                    // GUID already in the table is dropped and the first occurrence is kept.
                    DataRow drFind = table.Rows.Find(row[XML_NODE_NAME_OBJECT_GUID]);
                    if (drFind == null)
                    {
                        table.Rows.Add(row);
                    }
                }

                if (table != null)
                {
                    // The id column holds strings, so sorting is by text, not by number; for
                    // example ids "10" and "9" come out as "10" then "9".
                    DataRow[] sortedodRow = table.Select(string.Empty, "id ASC");
                    foreach (DataRow dr in sortedodRow)
                    {
                        ADUserInfo adUserInfo = new ADUserInfo();
                        adUserInfo.AccountID = dr[XML_NODE_NAME_ID].ToString();
                        adUserInfo.Domain = dr[XML_NODE_NAME_DOMAIN].ToString();
                        adUserInfo.BaseDN = dr[XML_NODE_NAME_BDN].ToString();
                        adUserInfo.ObjectGuid = dr[XML_NODE_NAME_OBJECT_GUID].ToString();
                        // Each user element needs a status child whose text is an integer, because
                        // int.Parse is run on it.
                        adUserInfo.SetActivate(int.Parse(dr[XML_NODE_NAME_STATUS].ToString()));
                        userInfos.Add(adUserInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the return, ldap and adsi children of the first resultcode element into
        /// resultInfo. Each value must parse as an Int32, and any of them that is absent keeps its
        /// earlier value.
        /// </summary>
        private void _ParseADReturnCode(ref XmlDocument xDoc, ref ADResultInfo resultInfo)
        {
            XmlNodeList nodelist = xDoc.SelectNodes("xml/response/resultcode");
            XmlNode xn1 = nodelist.Item(0);
            XmlNodeList xnl = xn1.ChildNodes;

            foreach (XmlNode xn in xnl)
            {
                switch (xn.Name)
                {
                    case "return":
                        resultInfo.CALLEDORReturnCode = Int32.Parse(xn.InnerText);
                        break;
                    case "ldap":
                        resultInfo.LDAPReturnCode = Int32.Parse(xn.InnerText);
                        break;
                    case "adsi":
                        resultInfo.ADSIReturnCode = Int32.Parse(xn.InnerText);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// LDAP attribute names shared by the search filter, the list of properties to load, and the
    /// case-insensitive matching of result properties in GetUserInfo.
    /// </summary>
    public static class AD_AttrDef
    {
        public const string ATTR_NAME_DISTINGUISHED_NAME = "distinguishedName";
        public const string ATTR_NAME_OBJECT_GUID = "objectGUID";
        public const string ATTR_NAME_SAM_ACCOUNT_NAME = "sAMAccountName";

        public const string ATTR_NAME_USER_MAIL = "mail";
        public const string ATTR_NAME_USER_TELEPHONE_NUMBER = "telephoneNumber";
        public const string ATTR_NAME_USER_PAGER = "pager";
        public const string ATTR_NAME_USER_MSN = "msRTCSIP-PrimaryUserAddress";
        public const string ATTR_NAME_USER_ACCOUNT_CONTROL = "userAccountControl";
    }

}
