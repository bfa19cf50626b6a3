using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    // The jobs that the job engine runs in the log processor keep the database pool that Program hands them.
    // DLPNotification's and TMIARetriver's jobs are not in the code: only their names and this member are.

    public class ADServiceScheduler
    {
        static TmConnectionPool s_connPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { s_connPool = connPool; }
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
