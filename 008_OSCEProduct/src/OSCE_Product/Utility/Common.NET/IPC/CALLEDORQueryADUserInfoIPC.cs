using System;
using System.Collections;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// AD user queries to the command processor (006 ADUserQueryModule). Requests 8601 (description, base DN,
    /// at most), 8602 (user, domain), 8603 (count, then user, object GUID and base DN of each); each reply is a
    /// UInt16 return code and a UTF-16 string of XML (xml/response/resultcode, xml/response/user).
    /// </summary>
    public class CALLEDORQueryADUserInfoIPC : IPCClient
    {
        public const UInt16 QUERY_AD_USERS_INFO = 8601;
        public const UInt16 SEARCH_AD_USER_INFO = 8602;
        public const UInt16 QUERY_AD_USERS_STATUS = 8603;

        private int m_port;

        public CALLEDORQueryADUserInfoIPC(int port)
        {
            m_port = port;
        }

        public byte[] QueryADUsersInfo(string strDescription, string strBaseDN, int iMaxCount)
        {
            return Request(m_port, QUERY_AD_USERS_INFO, strDescription, strBaseDN, iMaxCount);
        }

        public byte[] SearchADUserInfo(string strUserName, string strDomainName)
        {
            return Request(m_port, SEARCH_AD_USER_INFO, strUserName, strDomainName);
        }

        public byte[] QueryADUsersStatus(int iCount, ref ArrayList domainUsers, ref ArrayList objectGuids, ref ArrayList baseDNs)
        {
            object[] fields = new object[1 + 3 * iCount];
            fields[0] = iCount;
            for (int i = 0; i < iCount; i++)
            {
                fields[1 + 3 * i] = (string)domainUsers[i];
                fields[2 + 3 * i] = (string)objectGuids[i];
                fields[3 + 3 * i] = (string)baseDNs[i];
            }
            return Request(m_port, QUERY_AD_USERS_STATUS, fields);
        }
    }
}
