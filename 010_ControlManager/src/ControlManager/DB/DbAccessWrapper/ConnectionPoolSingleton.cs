/*
 * Gives the process a single TmConnectionPool, built on the first Instance call from the
 * connection string that WebConnectionStrings reads under the system key. Callers then take
 * connections from ConnPool.
 */
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// The process's one pool for the CALLEDOR database (connection string db_CMConnectionString
    /// of the running program's configuration).
    /// </summary>
    public class ConnectionPoolSingleton
    {
        private static ConnectionPoolSingleton s_instance;
        private static readonly object s_lock = new object();
        private TmConnectionPool m_connPool;

        private ConnectionPoolSingleton()
        {
            m_connPool = new TmConnectionPool(new WebConnectionStrings(Global.SYSTEM_DATABASE_CONNECTION_STRING).GetConnectionString());
        }

        public static ConnectionPoolSingleton Instance()
        {
            // The lock makes the null check and the construction one step, so two threads calling
            // at the same time cannot build two pools.
            lock (s_lock)
            {
                if (s_instance == null) s_instance = new ConnectionPoolSingleton();
                return s_instance;
            }
        }

        public TmConnectionPool ConnPool
        {
            get { return m_connPool; }
        }
    }
}
