using System;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Licence requests to the command processor (012 LicenseManagementModule).
    /// GetACInfo: request 8503 (AC); reply 8504, Int32 return, then on success Int32 PRState, Int32 key type and
    /// the ASCII strings APName, ProductCode, OSVersion, expiry date (YYYYMMDD).
    /// DeployACRequest: request 8505 (AC, note, account id, entity list); reply 8506, Int32 LicenseManagemebtRrrorCode.
    /// </summary>
    public class CALLEDORLicenseManagementIPC : IPCClient
    {
        public const UInt16 GET_AC_INFO = 8503;
        public const UInt16 DEPLOY_AC = 8505;

        private int m_port;

        public CALLEDORLicenseManagementIPC(int port)
        {
            m_port = port;
        }

        public byte[] GetACInfo(string strAC)
        {
            return Request(m_port, GET_AC_INFO, strAC);
        }

        public LicenseManagemebtRrrorCode DeployACRequest(string strAC, string strDescription, string strAccountID, string strEntityList)
        {
            IPCBufferReader reply = new IPCBufferReader(Request(m_port, DEPLOY_AC, strAC, strDescription, strAccountID, strEntityList));
            reply.PopUInt16();
            return (LicenseManagemebtRrrorCode)reply.PopInt32();
        }

        public LicenseManagemebtRrrorCode DeployACRequest(string strAC, string strAccountID, string strEntityList)
        {
            return DeployACRequest(strAC, "", strAccountID, strEntityList);
        }
    }
}
