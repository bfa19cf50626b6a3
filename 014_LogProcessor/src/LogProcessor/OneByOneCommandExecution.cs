/*
 * Carries the SQL connection and processing context that one-by-one execution passes as the
 * arguments' state; CallStoredProcedureAction reads the connection from it. Both values are
 * required and cannot be replaced after construction.
 */
using System.Data.SqlClient;
using System;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class OneByOneCommandArgs
    {
        private readonly SqlConnection m_sqlConn;
        private readonly ProcessingContext m_context;

        public OneByOneCommandArgs(SqlConnection conn, ProcessingContext context)
        {
            if (conn == null
                || context == null)
            {
                throw new ArgumentNullException();
            }
            this.m_sqlConn = conn;
            this.m_context = context;
        }

        public SqlConnection Connection
        {
            get
            {
                return m_sqlConn;
            }
        }

        public ProcessingContext Context
        {
            get
            {
                return m_context;
            }
        }
    }
}
