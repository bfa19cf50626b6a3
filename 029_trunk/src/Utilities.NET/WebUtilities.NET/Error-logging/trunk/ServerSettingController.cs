/*
 * Loads the server list table into an in-memory DataSet, turns the rows of one type into
 * ServerSetting objects with decrypted passwords, and writes edited settings back. The DataSet
 * belongs to the instance, so a read must call RetrieveDataFromDatabase before GetServerSettings
 * on the same controller. A write works on the same loaded table: SetServerSettings updates or
 * adds rows, RemoveUnchangedRows marks the untouched rows of a type for deletion, and
 * CommitToDatabase pushes all pending changes in one transaction. The table name serves both as
 * the SQL source and as the DataTable name the other methods look up.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Web;
using System.Web.SessionState;
using AlmeZo.CALLEDOR.Utilities;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule
{
	public class ServerSettingController
	{
        private static readonly string TABLE_SERVERSETTING = "tb_ServerList";
        private static readonly string SQL_SERVERSETTING = "SELECT * FROM " + TABLE_SERVERSETTING ;

        /// <summary>
        /// Only the member names are used, through ToString, and they must match the table's column
        /// names; the numeric values play no part in the shown code.
        /// </summary>
        public enum
        COLUMNS_SERVERSETTING : int
        {
            ID = 0,
            ServerID,
            ServerName,
            DisplayName,
            Type,
            Host,
            Port,
            Username,
            Password,
            Others
        }//COLUMNS_SERVERSETTING

        /// <summary>
        /// Fixed sentinel password that means "not changed": SetServerSettings keeps the stored
        /// password when a setting carries this value, and it does not add a new row whose password
        /// equals it.
        /// </summary>
        private static readonly string
        m_defaultPassword = string.Format("{0:X}"
                                          +"{0:X}{0:X}"
                                          +"{0:X}{0:X}{0:X}",
                                          (char) 0x01
                                         );
        /// <summary>
        /// Filter template; for serverType 3 it becomes "Type=3 AND DisplayName IS NULL", so rows
        /// with a DisplayName are skipped both when reading and when removing.
        /// </summary>
        private static readonly string
        m_strSelectConditionByType = COLUMNS_SERVERSETTING.Type.ToString()
                                     +"={0} AND " 
                                     +COLUMNS_SERVERSETTING.DisplayName.ToString()
                                     +" IS NULL";

		/// <summary>
		/// Keeps the loaded table between calls, which is what lets SetServerSettings,
		/// RemoveUnchangedRows and CommitToDatabase act on the rows read earlier.
		/// </summary>
		private DataSet				m_dataset = new DataSet();
		private EncryptDecrypt		m_decrypter = new EncryptDecrypt();

		private static readonly ILog	m_logger = 
		LogManager.GetLogger(typeof(ServerSettingController));

		public
		ServerSettingController() 
		{
		}//ServerSettingController

		
        public void
        RetrieveDataFromDatabase()
        {
            m_logger.Info("===> RetrieveDataFromDatabase()");

            WebConnectionStrings objWebConn = 
            new WebConnectionStrings("db_CMConnectionString");

            using(SqlConnection conn = new SqlConnection(objWebConn.GetConnectionString()))
            {
		        conn.Open();

                SqlCommand cmd = new SqlCommand(SQL_SERVERSETTING, conn);
            
                cmd.CommandTimeout = 30;

		        SqlDataAdapter da = new SqlDataAdapter(cmd);

                // Fill creates or fills the DataTable named after the database table, and every
                // other method finds it by that name; the using block closes the connection
                // afterwards.
                da.Fill(m_dataset, TABLE_SERVERSETTING);
            }//using

            m_logger.Info("<=== RetrieveDataFromDatabase()");
        }//RetrieveDataFromDatabase

        
        public void
        GetServerSettings(short serverType, 
                            out ServerSetting[] serverList
                            )
        {
            try
            {
                m_logger.Info("===> GetServerSettings(int, ServerSetting[])");

                // If RetrieveDataFromDatabase has not run, dt is null and Select throws; the catch
                // below logs the exception and passes it on.
                DataTable	dt = m_dataset.Tables[TABLE_SERVERSETTING];

                DataRow[]   dataRows = dt.Select(string.Format(m_strSelectConditionByType,
                                                                serverType.ToString())
                                                );

                // The array is sized to the match count, so every slot gets filled; no match gives
                // an empty array, which the handlers write as "[]".
                serverList = new ServerSetting[dataRows.Length];

                m_logger.Info("dataRows.Length = " + dataRows.Length.ToString());

                int index = 0;
                foreach( DataRow dr in dataRows)
                {
                    m_logger.DebugFormat("ID = [{0}], Type = [{1}], Host = [{2}], Port = [{3}], Username = [{4}].",
                                        dr[COLUMNS_SERVERSETTING.ID.ToString()].ToString(), 
                                        dr[COLUMNS_SERVERSETTING.Type.ToString()].ToString(),
                                        dr[COLUMNS_SERVERSETTING.Host.ToString()].ToString(), 
                                        dr[COLUMNS_SERVERSETTING.Port.ToString()].ToString(),
                                        dr[COLUMNS_SERVERSETTING.Username.ToString()].ToString()
                                        );

                    ServerSetting behaviorMonitoring = new ServerSetting();
                            
                    // Values are parsed from their text form, so a NULL ID, Type or Port (empty
                    // text) throws FormatException, while NULL Host, Username or Others becomes an
                    // empty string.
                    behaviorMonitoring.ID = 
                        int.Parse(dr[COLUMNS_SERVERSETTING.ID.ToString()].ToString());

                    behaviorMonitoring.Type = 
                        short.Parse(dr[COLUMNS_SERVERSETTING.Type.ToString()].ToString());

                    behaviorMonitoring.Host = 
                        dr[COLUMNS_SERVERSETTING.Host.ToString()].ToString();

                    behaviorMonitoring.Port = 
                        int.Parse(dr[COLUMNS_SERVERSETTING.Port.ToString()].ToString());

                    behaviorMonitoring.Username = 
                        dr[COLUMNS_SERVERSETTING.Username.ToString()].ToString();

                    // The table stores the password encrypted; it is decrypted here so callers see
                    // the plain value.
                    behaviorMonitoring.Password = 
                        m_decrypter.NewDecryptStr(dr[COLUMNS_SERVERSETTING.Password.ToString()].ToString());
			
                    behaviorMonitoring.Others = 
                        dr[COLUMNS_SERVERSETTING.Others.ToString()].ToString();

                    serverList[index] = behaviorMonitoring;
                    index++;
                }//for each

                m_logger.Info("<=== GetServerSettings(int, ServerSetting[])");
            }
            catch(Exception e)
            {
                m_logger.ErrorFormat("GetServerSetting(int, ServerSetting[]) error, Exception = {0}", e);

                throw e;
            }
        }//GetServerSettings

        
        public void
        SetServerSettings(ServerSetting[] serverList)
        {
		    // Needs RetrieveDataFromDatabase to have filled the table on this instance, or dt is
		    // null.
		    DataTable	dt = m_dataset.Tables[TABLE_SERVERSETTING];

           
            foreach(ServerSetting behaviorMonitoring in serverList)
            {
                m_logger.DebugFormat("ID = [{0}], Type = [{1}], Host = [{2}], Port = [{3}], Username = [{4}].",
                                    behaviorMonitoring.ID, behaviorMonitoring.Type,
                                    behaviorMonitoring.Host, behaviorMonitoring.Port,
                                    behaviorMonitoring.Username);

                DataRow  dr = null;
                bool	bNewRow = false;

                // Matches on ID; a setting whose ID has no row gets a new row instead.
                DataRow[] rows = 
                            dt.Select( 
                                        COLUMNS_SERVERSETTING.ID.ToString() 
                                        + "=" 
                                        + behaviorMonitoring.ID.ToString()
                                    );
                if(rows.Length > 0)
                {
                    dr = rows[0];
                }
                else
                {
                    dr = dt.NewRow();
                    bNewRow = true;
                }
			
                
                if( bNewRow == true )
                {
                // Only new rows get a ServerID, a fresh GUID string; existing rows keep theirs.
                dr[COLUMNS_SERVERSETTING.ServerID.ToString()] 	= Guid.NewGuid().ToString();
                }
                // ServerName is Host and Port joined with no separator, so "db1" and 1433 give
                // "db11433".
                dr[COLUMNS_SERVERSETTING.ServerName.ToString()] 	= behaviorMonitoring.Host + behaviorMonitoring.Port;
                dr[COLUMNS_SERVERSETTING.Type.ToString()] 	= behaviorMonitoring.Type ;
                dr[COLUMNS_SERVERSETTING.Host.ToString()] 	= behaviorMonitoring.Host ;
                dr[COLUMNS_SERVERSETTING.Port.ToString()] 	= behaviorMonitoring.Port ;
                dr[COLUMNS_SERVERSETTING.Username.ToString()] 	= behaviorMonitoring.Username ;
                if( behaviorMonitoring.Password != m_defaultPassword )
                {
                dr[COLUMNS_SERVERSETTING.Password.ToString()] 	= 
								m_decrypter.NewEncryptStr(
											behaviorMonitoring.Password);
                }

                dr[COLUMNS_SERVERSETTING.Others.ToString()] = behaviorMonitoring.Others;

                // A new row is added only when it has a real password; with the sentinel value the
                // filled row is dropped.
                if( bNewRow == true )
                {
                    if( behaviorMonitoring.Password != m_defaultPassword )
                    {
                        dt.Rows.Add(dr);
                    }//if
                }//if
            }//for each
        }//SetServerSettings

        
        public void
        RemoveUnchangedRows( short serverType )
        {
            // Marks for deletion every row of this type that no call has written to since the
            // load, so after SetServerSettings this removes settings absent from the submitted
            // list; nothing leaves the database until CommitToDatabase.
            DataRow[] rows = m_dataset.Tables[TABLE_SERVERSETTING].Select(string.Format(m_strSelectConditionByType,
                                                                            serverType.ToString())
                                                                         );
            foreach(DataRow row in rows)
            {
                if(row.RowState == DataRowState.Unchanged)
                {
                    m_logger.DebugFormat("Remove the row, ID = [{0}].",
                                    row[COLUMNS_SERVERSETTING.ID.ToString()].ToString() );

                    row.Delete();
                }//if
            }//for each
        }//RemoveUnchangedRows

        
        public void
        CommitToDatabase()
        {
            WebConnectionStrings objWebConn = 
            new WebConnectionStrings("db_CMConnectionString");

            using(SqlConnection conn = new SqlConnection(objWebConn.GetConnectionString()))
            {
		        conn.Open();

                // All inserts, updates and deletes run in one transaction; if Update throws,
                // Commit is never reached and closing the connection rolls the transaction back.
                SqlTransaction trans = conn.BeginTransaction();
                
                SqlCommand cmd = new SqlCommand(SQL_SERVERSETTING, conn, trans);
                cmd.CommandTimeout = 30;

                SqlDataAdapter da = new SqlDataAdapter(cmd);
                // The builder derives the INSERT, UPDATE and DELETE commands from the SELECT,
                // which needs a primary key or unique column on the table for updates and deletes.
                SqlCommandBuilder cb = new SqlCommandBuilder(da);

                da.Update(m_dataset.Tables[TABLE_SERVERSETTING]);

                trans.Commit();
            }//using
        }//CommitToDatabase

	}//ServerSettingController
}//AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule
