/*
 * Entry point: reads a semicolon-separated server list from appSettings and syncs component info
 * from each server into the database.
 */
using System.Net;
using System.Configuration;

namespace AlmeZo.CALLEDOR.SPSTool
{
    class SPSTool
    {
        #region Constructor

        /// <summary>
        /// Runs before Main, so the certificate callback and the table and procedure exist before
        /// any request or write.
        /// </summary>
        static SPSTool()
        {
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(TrustAllCertificatesCallback);
            DBWrapper.CreateTable();
        }

        public static bool TrustAllCertificatesCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts a server certificate only when there are no SSL policy errors.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        #endregion

        static void Main(string[] args)
        {
            string serverList = ConfigurationManager.AppSettings["ServerList"];
            Logger.Instance.InfoFormat("ServerList:({0})", serverList);

            string[] servers = serverList.Split(';');
            SPSConnector connector = new SPSConnector();
            connector.Servers = servers;
            connector.Sync();
        }
    }
}
