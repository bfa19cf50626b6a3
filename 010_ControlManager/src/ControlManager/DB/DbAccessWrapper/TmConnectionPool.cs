using System;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// Connections to one database (ADO.NET pools the physical connections); tells who listens
    /// when a connection is taken and when it is given back.
    /// </summary>
    public class TmConnectionPool : IConnectionPool
    {
        public delegate void PoolEventHandler(object sender, EventArgs e);

        public event PoolEventHandler OnConnectionAcquired;
        public event PoolEventHandler OnConnectionReleased;

        private string m_connectionString;

        public TmConnectionPool(string connectionString)
        {
            m_connectionString = connectionString;
        }

        public IAutoConn GetConnection()
        {
            IAutoConn conn = new PooledConn(this);
            if (OnConnectionAcquired != null) OnConnectionAcquired(this, EventArgs.Empty);
            return conn;
        }

        private class PooledConn : ManualConn
        {
            private TmConnectionPool m_pool;

            public PooledConn(TmConnectionPool pool) : base(pool.m_connectionString)
            {
                m_pool = pool;
            }

            public override void Dispose()
            {
                base.Dispose();
                if (m_pool.OnConnectionReleased != null) m_pool.OnConnectionReleased(m_pool, EventArgs.Empty);
            }
        }
    }
}
