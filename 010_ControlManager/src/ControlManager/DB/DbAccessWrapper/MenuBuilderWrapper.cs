using System;
using System.Data;
using System.Data.SqlClient;

using log4net;

using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.Web;

using System.Diagnostics.CodeAnalysis;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    public class MenuBuilderException : UtilityException
    {
        public MenuBuilderException(string message) : base(message) { }
    }
    /// <summary>
    /// This class is a wrapper for database
    /// 
    /// </summary>
    /// 
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Barrier class")]
    public class MenuListDatabaseWrapper
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuListDatabaseWrapper)); 
        //Sql database connection
        private IAutoConn conn_;
        private SqlConnection m_sqlConn;

        //internal dataset
        private DataSet ds_ = new DataSet();
        private string tableName_ = string.Empty;

        /// <summary>
        /// create wrapper of database, initialize the connection.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tableName">specify which datatable we will operate</param>
        public MenuListDatabaseWrapper(IAutoConn conn, string tableName)
        {
            conn_ = conn;
            tableName_ = tableName;
            m_sqlConn = conn.SqlConn;
        }

        /// <summary>
        /// Retrieve the schema of the table from database.
        /// </summary>
        public void RetrieveSchemaFromDatabase()
        {
            // TOP 0 returns no rows, so Fill only builds the columns of a table named tableName_
            // inside ds_. NewRow, ClearTable and UpdateToDatabase look this table up by name, so
            // this must run first. Without it the lookup returns null.
            SqlCommand sqlCmd = new SqlCommand(string.Format("SELECT TOP 0 * FROM {0} WITH(NOLOCK)", tableName_), m_sqlConn);
            sqlCmd.CommandTimeout = 30;
            SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
            sqlAdapter.Fill(ds_, tableName_);
        }

        // we have two copies of data, the data in database and the data in this wrapper
        // this method is used to update the data from wrapper to DB
        public void UpdateToDatabase()
        {
            string strSQL = string.Empty;
            //1st delete every row in database
            strSQL = string.Format("TRUNCATE TABLE {0}", tableName_);
            // The truncate and the inserts share this one transaction, so when Update fails the
            // rollback restores the rows that were there before.
            SqlTransaction trans_update = m_sqlConn.BeginTransaction();
            new SqlCommand(strSQL, m_sqlConn, trans_update).ExecuteNonQuery();
            SqlCommand sqlCmd = new SqlCommand(string.Format("SELECT top 0 * FROM {0} WITH(NOLOCK)", tableName_), m_sqlConn,trans_update);
            sqlCmd.CommandTimeout = 30;
            SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
            // The builder writes the INSERT from the columns of the TOP 0 select. Every row still
            // in Added state is sent as one insert.
            SqlCommandBuilder builder = new SqlCommandBuilder(sqlAdapter);
            try
            {
                //2nd insert every row from wrapper to database
                sqlAdapter.Update(ds_.Tables[tableName_]);
                trans_update.Commit();
            }
            catch (Exception e)
            {
                trans_update.Rollback();
                m_log.Error(e.Message, e);
                throw;
            }
        }

        // add a new row to the table in wrapper
        public DataRow NewRow()
        {
            DataTable dtTable = ds_.Tables[tableName_];
            System.Data.DataRow row = dtTable.NewRow();
            // The row is attached in Added state before it is returned, so values set on it later
            // are still inserted by UpdateToDatabase.
            dtTable.Rows.Add(row);
            return row;
        }

        // clear the table's data in wrapper
        public void ClearTable()
        {
            DataTable dtTable = ds_.Tables[tableName_];
            dtTable.Clear();
            // AcceptChanges after Clear leaves no pending changes, so a later UpdateToDatabase
            // inserts only the rows added after this call.
            dtTable.AcceptChanges();
        }
    }

}
