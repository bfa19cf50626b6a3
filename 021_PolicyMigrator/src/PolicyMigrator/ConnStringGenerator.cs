/*
 * Builds a SQL Server connection string for the policy database from two sources. The first is the
 * ID and Password attributes of /DataSource/Source in DataSource.xml under the install directory.
 * The second is the SQLServer, DBName and SQLWinAccount values of one HKLM registry key.
 * GetConnectionString fills the four fields through GetDatabaseConnectionInfo, then picks
 * integrated or SQL-login authentication from SQLWinAccount. Any exception along the way is logged
 * and turned into an empty string, so callers never get an exception from it.
 */
using System;
using System.Xml.XPath;

using Microsoft.Win32;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace PolicyMigrator
{
    public class ConnStringGenerator
    {
        private string m_server;
        private string m_dbName;
        private string m_uid;
        private string m_pwd;

        public ConnStringGenerator()
        {
        }

        public string GetConnectionString()
        {
            string connString = string.Empty;

            try
            {
                GetDatabaseConnectionInfo();

                // An SQLWinAccount of 1 gives "Server=S;Initial catalog=D;Integrated
                // Security=SSPI". A value of 0 or a negative number uses the ID and the decrypted
                // password instead.
                if (IsUsingWinAccount())               
                {
                    Logger.Instance.Debug("Use win account to access database");
                    connString = string.Format("Server={0};Initial catalog={1};Integrated Security=SSPI", m_server, m_dbName);
                }
                else
                {
                    Logger.Instance.Debug("Use db account to access database");
                    connString = string.Format("Server={0};Initial catalog={1};User ID={2}; Password={3}", m_server, m_dbName, m_uid, m_pwd);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
                connString = string.Empty;
            }

            return connString;
        }

        private void GetDatabaseConnectionInfo()
        {
            XPathDocument doc = GetDataSourceXml();

            XPathNavigator Navigator = doc.CreateNavigator();
            // SelectSingleNode returns null when the node is absent, so the GetAttribute calls
            // below then throw. GetConnectionString catches that too.
            Navigator = Navigator.SelectSingleNode(@"/DataSource/Source");

            m_uid = Navigator.GetAttribute("ID", "");
            EncryptDecrypt Ed = new EncryptDecrypt();
            // The stored Password attribute goes through NewDecryptStr before it is kept. The ID
            // is used as read.
            m_pwd = Ed.NewDecryptStr(Navigator.GetAttribute("Password", ""));

            m_server = GetCalledorServerInstance();
            m_dbName = GetCalledorDatabaseName();
        }

        private XPathDocument GetDataSourceXml()
        {
            string calledorHomePath = Global.GetCalledorHomeDirectory();
            Logger.Instance.Debug("The CALLEDOR's install path: " + calledorHomePath);

            return new XPathDocument(calledorHomePath + "/DataSource.xml");
        }

        private string GetCalledorServerInstance()
        {
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\TVCS", "SQLServer", string.Empty).ToString();
        }

        private string GetCalledorDatabaseName()
        {
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\TVCS", "DBName", string.Empty).ToString();
        }

        private bool IsUsingWinAccount()
        {
            string winAccount = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\TVCS", "SQLWinAccount", string.Empty).ToString();

            // A missing or non-numeric SQLWinAccount makes Convert.ToInt32 throw.
            // GetConnectionString catches that and returns an empty connection string.
            if (Convert.ToInt32(winAccount) <= 0)
            {
                return false;
            }

            return true;
        }
    }
}
