using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    // The jobs that the job engine runs in the log processor keep the database pool that Program hands them.
    // DLPNotification's and TMIARetriver's jobs are not in the code: only their names and this member are.

    /// <summary>
    /// The directory collection job (ScheduleJobSetting.xml): for each enabled, due row of tb_ADServiceSetting, the AD
    /// OU and computer tree (ServerType 1, ServerURL host:port/base DN), the OfficeScan server's clients (2, host:port)
    /// or the Deep Security Manager's hosts (3, host:port), written with 005's data wrappers under the row's ID; the
    /// row's FailType is 1 when its collection failed, else 0 with LastUpdateTime now.
    /// </summary>
    public class ADServiceScheduler
    {
        static readonly ILog m_log = LogManager.GetLogger(typeof(ADServiceScheduler));
        static TmConnectionPool s_connPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { s_connPool = connPool; }

        public bool CollectServerData()
        {
            List<object[]> due = new List<object[]>();
            using (IAutoConn conn = s_connPool.GetConnection())
            using (SqlDataReader reader = new SqlCommand("SELECT ID, ServerURL, Username, Password, ServerType FROM tb_ADServiceSetting WHERE ServerType IN (1, 2, 3) AND IsEnable = 1"
                + " AND (FailType > 0 OR LastUpdateTime IS NULL OR DATEADD(hh, IntervalInHours, LastUpdateTime) < GETDATE())", conn.SqlConn).ExecuteReader())
                while (reader.Read())
                    due.Add(new object[] { reader.GetInt32(0), reader.GetString(1), reader["Username"].ToString(), new EncryptDecrypt().NewDecryptStr(reader["Password"].ToString()), reader.GetInt32(4) });
            bool result = true;
            foreach (object[] server in due)
            {
                bool ok = true;
                try
                {
                    Collect((int)server[0], (string)server[1], (string)server[2], (string)server[3], (ADSettingType)(int)server[4]);
                }
                catch (Exception ex)
                {
                    m_log.Error(string.Format("Collection from {0} failed", server[1]), ex);
                    ok = result = false;
                }
                using (IAutoConn conn = s_connPool.GetConnection())
                {
                    SqlCommand update = new SqlCommand("UPDATE tb_ADServiceSetting SET FailType = @Fail" + (ok ? ", LastUpdateTime = GETDATE()" : "") + " WHERE ID = @ID", conn.SqlConn);
                    update.Parameters.AddWithValue("@Fail", ok ? 0 : 1);
                    update.Parameters.AddWithValue("@ID", server[0]);
                    update.ExecuteNonQuery();
                }
            }
            return result;
        }

        static void Collect(int id, string url, string user, string password, ADSettingType type)
        {
            string[] hostPort = url.Split('/')[0].Split(':');
            using (IAutoConn conn = s_connPool.GetConnection())
            {
                if (type == ADSettingType.AD_ADSERVER)
                {
                    ADServerWrapper ad = new ADServerWrapper(url, user, password);
                    ad.EnumerateOUAndMachineByADPath();
                    ADServerDataWrapper.UpdateDatabase(conn, id, ad.OuComputerList);
                    ad.Dispose();
                }
                else if (type == ADSettingType.AD_OSCESERVER)
                {
                    OSCEServerWrapper osce = new OSCEServerWrapper(user, password, false, hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 4343);
                    float version = osce.Login(true);
                    if (!osce.LoggedIn) throw new ApplicationException("OfficeScan login failed (version " + version + ")");
                    osce.GetDomain();
                    foreach (string domain in osce.DomainEntities) osce.GetClients(domain);
                    OSCEServerDataWrapper.UpdateDatabase(conn, id, osce);
                }
                else
                {
                    DSMServerWrapper dsm = new DSMServerWrapper(user, password, hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 4119, false);
                    dsm.RetriveAll(true);
                    DSMServerDataWrapper.UpdateDatabase(conn, id, dsm.HostData);
                    dsm.Dispose();
                }
            }
            m_log.InfoFormat("Collected {0} from {1}", type, url);
        }
    }

    public class DLPNotification
    {
        static TmConnectionPool s_connPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { s_connPool = connPool; }
    }

    public class TMIARetriver
    {
        static TmConnectionPool s_connPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { s_connPool = connPool; }
    }
}
