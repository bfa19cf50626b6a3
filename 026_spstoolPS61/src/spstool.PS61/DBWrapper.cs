/*
 * Creates the SQL Server table and stored procedure that hold component versions, and upserts one
 * component per call through that procedure. CreateTable must run before any UpdateToDatabase,
 * since the procedure is only created there. Each call opens its own connection inside a using
 * block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.SPSTool
{
    internal class DBWrapper
	{
        private static IConnectionString ConnString = new SystemConnectionStrings(@"/WebApp/Login.aspx", @"db_CMConnectionString");

        #region create table
        /// <summary>
        /// Creates the table only if it is absent, then drops any existing procedure so that SP_DDL
        /// can create it fresh on every start.
        /// </summary>
        public const string TABLE_DDL = @"
IF NOT EXISTS (SELECT * FROM SYSOBJECTS A WHERE A.NAME = 'tb_SPSInformation') 
CREATE TABLE [dbo].[tb_SPSInformation]
(
	[ID] INT IDENTITY (1, 1) NOT NULL primary key ,  /*X*/
	[host] VARCHAR(MAX) NOT NULL  ,  /**/
	[component] VARCHAR(MAX) NOT NULL  ,  /**/
	[version] VARCHAR(MAX) NOT NULL  ,  /**/
	[lastupdatetime] DATETIME NOT NULL   /**/
)

IF object_id( 'dbo.sp_SPSCompInfo' ,
              'p' ) IS NOT NULL
DROP PROCEDURE [dbo].[sp_SPSCompInfo]
";
        
        const string SP_DDL = @"CREATE PROCEDURE [dbo].[sp_SPSCompInfo]
 @hostName AS VARCHAR( MAX ) ,
 @Name AS VARCHAR( MAX ) ,
 @Version AS VARCHAR( MAX ) ,
 @LUT AS VARCHAR( MAX )
AS 
SET NOCOUNT ON

UPDATE [tb_SPSInformation] SET version = @Version ,
                               lastupdatetime = @LUT
WHERE host = @hostName
      AND component = @Name

IF @@ROWCOUNT = 0
INSERT INTO [tb_SPSInformation]( host ,
                                 component ,
                                 version ,
                                 lastupdatetime )
VALUES ( @hostName ,
         @Name ,
         @Version ,
         @LUT )

SET NOCOUNT OFF";

        public static void CreateTable()
        {
            using (ManualConn mconn = new ManualConn(ConnString.GetConnectionString()))
            {
                SqlCommand cmd = new SqlCommand(TABLE_DDL, mconn.SqlConn);
                cmd.ExecuteNonQuery();
                // The procedure is created by a second command because CREATE PROCEDURE must be
                // the first statement of its batch.
                cmd.CommandText = SP_DDL;
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        public static void UpdateToDatabase(string host, CompInfo compInfo)
        {
            using (ManualConn mconn = new ManualConn(ConnString.GetConnectionString()))
            {
                SqlCommand sqlcmd = new SqlCommand("sp_SPSCompInfo", mconn.SqlConn);
                sqlcmd.CommandType = CommandType.StoredProcedure;
                sqlcmd.Parameters.Add("@hostName", SqlDbType.VarChar).Value = host;
                sqlcmd.Parameters.Add("@Name", SqlDbType.VarChar).Value = compInfo.Name;
                sqlcmd.Parameters.Add("@Version", SqlDbType.VarChar).Value = compInfo.Version;
                sqlcmd.Parameters.Add("@LUT", SqlDbType.VarChar).Value = compInfo.LastUpdateTime;
                sqlcmd.ExecuteNonQuery();
            }
        }


	} // DBWrapper
}
