using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// A connection opened on a given connection string, closed when disposed.
    /// </summary>
    public class ManualConn : IAutoConn
    {
        private SqlConnection m_sqlConn;

        public ManualConn(string connectionString)
        {
            m_sqlConn = new SqlConnection(connectionString);
            m_sqlConn.Open();
        }

        public SqlConnection SqlConn
        {
            get { return m_sqlConn; }
        }

        public virtual void Dispose()
        {
            m_sqlConn.Dispose();
        }
    }
}
