/*
 * Checks that the database reached through the Database fixture answers ADO.NET calls as SQL
 * Server does: typed parameters round-trip, a schema stored procedure returns output and return
 * values, a command builder updates inside a transaction that rolls back, bulk copy writes a
 * DataTable with nulls, and server errors arrive as SqlException with their numbers. IClassFixture
 * gives every test in the class the same Database instance, and each test opens its own connection
 * through Open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace CALLEDOR.Tests
{
    public class SqlServerStandInTests : IClassFixture<Database>
    {
        readonly Database db;
        public SqlServerStandInTests(Database db) { this.db = db; }

        /// <summary>
        /// Returns an already opened connection; the caller disposes it.
        /// </summary>
        SqlConnection Open()
        {
            SqlConnection conn = new SqlConnection(db.ConnectionString);
            conn.Open();
            return conn;
        }

        [Fact]
        public void ParameterizedQueryReadsBackTypedValues()
        {
            Guid id = Guid.NewGuid();
            DateTime when = new DateTime(2026, 12, 10, 8, 30, 15);
            using (SqlConnection conn = Open())
            {
                // One column per tested type, so each reader getter below checks one conversion.
                new SqlCommand("CREATE TABLE t_types (id uniqueidentifier PRIMARY KEY, n int, b bit, d datetime, s nvarchar(50), m decimal(10,2), f float, v varbinary(max))", conn).ExecuteNonQuery();
                SqlCommand insert = new SqlCommand("INSERT INTO t_types VALUES (@id, @n, @b, @d, @s, @m, @f, @v)", conn);
                insert.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = id;
                insert.Parameters.Add("@n", SqlDbType.Int).Value = 42;
                insert.Parameters.Add("@b", SqlDbType.Bit).Value = true;
                insert.Parameters.Add("@d", SqlDbType.DateTime).Value = when;
                insert.Parameters.Add("@s", SqlDbType.NVarChar, 50).Value = "Grüße";
                // No precision or scale is given, yet 12.34 must read back exactly.
                insert.Parameters.Add("@m", SqlDbType.Decimal).Value = 12.34m;
                insert.Parameters.Add("@f", SqlDbType.Float).Value = 0.5;
                insert.Parameters.Add("@v", SqlDbType.VarBinary).Value = new byte[] { 1, 2, 3 };
                Assert.Equal(1, insert.ExecuteNonQuery());

                // AND binds tighter than OR, so the row matches either the id together with the
                // upper-case literal or the lower-case parameter. Both branches differ in case
                // from the stored "Grüße", so a case-insensitive comparison is needed for any row
                // to come back. The query also covers TOP, the dbo prefix, the NOLOCK hint and a
                // computed column, where n + 1 gives 43.
                SqlCommand select = new SqlCommand("SELECT TOP 1 id, n, b, d, s, m, f, v, n + 1 AS next FROM dbo.t_types WITH (NOLOCK) WHERE id = @id AND s = N'GRÜSSE' OR s = @s", conn);
                select.Parameters.AddWithValue("@id", id);
                select.Parameters.AddWithValue("@s", "grüße");
                using (SqlDataReader r = select.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(id, r.GetGuid(0));
                    Assert.Equal(42, r.GetInt32(1));
                    Assert.True(r.GetBoolean(2));
                    Assert.Equal(when, r.GetDateTime(3));
                    Assert.Equal("Grüße", r.GetString(4));
                    Assert.Equal(12.34m, r.GetDecimal(5));
                    Assert.Equal(0.5, r.GetDouble(6));
                    // varbinary is read through the indexer and cast to a byte array.
                    Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])r[7]);
                    Assert.Equal(43, r.GetInt32(8));
                    // Only the one inserted row exists, so a second Read returns false.
                    Assert.False(r.Read());
                }
            }
        }

        [Fact]
        public void ProcedureFromSchemaGivesOutputAndReturnValue()
        {
            using (SqlConnection conn = Open())
            {
                // Seeds one row in each proxy mail table and one in the user temp table before
                // running the procedure.
                new SqlCommand("INSERT INTO tb_AD_ProxyMail_A VALUES ('g1', 1, 'a@x'); INSERT INTO tb_AD_ProxyMail_B VALUES ('g2', 1, 'b@x'); INSERT INTO tb_AD_AllUserTmp (DN, ObjGUID) VALUES ('CN=u', 'g1')", conn).ExecuteNonQuery();
                SqlCommand cmd = new SqlCommand("sp_AD_CleanTables", conn) { CommandType = CommandType.StoredProcedure };
                SqlParameter inUse = cmd.Parameters.Add(new SqlParameter("@OUT_TABLE_IN_USE", SqlDbType.Char, 1) { Direction = ParameterDirection.Output });
                SqlParameter result = cmd.Parameters.Add(new SqlParameter("@result", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
                cmd.ExecuteNonQuery();

                // The procedure sets the output parameter to "A" and returns 0. Table A keeps its
                // row, while table B and the user temp table are emptied.
                Assert.Equal("A", inUse.Value);
                Assert.Equal(0, result.Value);
                Assert.Equal(1, (int)new SqlCommand("SELECT COUNT(*) FROM tb_AD_ProxyMail_A", conn).ExecuteScalar());
                Assert.Equal(0, (int)new SqlCommand("SELECT COUNT(*) FROM tb_AD_ProxyMail_B", conn).ExecuteScalar());
                Assert.Equal(0, (int)new SqlCommand("SELECT COUNT(*) FROM tb_AD_AllUserTmp", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void CommandBuilderUpdateInRolledBackTransaction()
        {
            using (SqlConnection conn = Open())
            {
                new SqlCommand("CREATE TABLE t_menu (MenuID varchar(10) PRIMARY KEY, Name nvarchar(50), Pos int)", conn).ExecuteNonQuery();
                new SqlCommand("INSERT INTO t_menu VALUES ('m1', 'One', 1)", conn).ExecuteNonQuery();
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    // Every command on a connection with an open transaction must carry that
                    // transaction in SqlClient, so the adapter's select and each check pass tx.
                    SqlDataAdapter adapter = new SqlDataAdapter(new SqlCommand("SELECT MenuID, Name, Pos FROM t_menu", conn, tx));
                    // The builder derives UPDATE and INSERT commands from the select, which
                    // includes the MenuID primary key.
                    SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    table.Rows[0]["Name"] = "Uno";
                    table.Rows.Add("m2", "Two", 2);
                    // One modified row plus one added row gives 2.
                    Assert.Equal(2, adapter.Update(table));
                    Assert.Equal(2, (int)new SqlCommand("SELECT COUNT(*) FROM t_menu", conn, tx).ExecuteScalar());
                    Assert.Equal("Uno", new SqlCommand("SELECT Name FROM t_menu WHERE MenuID = 'm1'", conn, tx).ExecuteScalar());
                    // Rolling back must undo both the rename and the insert, leaving "One" and a
                    // count of 1.
                    tx.Rollback();
                }
                Assert.Equal("One", new SqlCommand("SELECT Name FROM t_menu", conn).ExecuteScalar());
                Assert.Equal(1, (int)new SqlCommand("SELECT COUNT(*) FROM t_menu", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void BulkCopyWritesDataTable()
        {
            DataTable users = new DataTable();
            users.Columns.Add("DN"); users.Columns.Add("ObjGUID"); users.Columns.Add("Domain");
            users.Rows.Add("CN=Ann,DC=corp", "G1", "CORP");
            users.Rows.Add("CN=Bob,DC=corp", "G2", null);
            using (SqlConnection conn = Open())
            {
                using (SqlBulkCopy bulk = new SqlBulkCopy(conn) { DestinationTableName = "dbo.tb_AD_AllUserTmp" })
                {
                    // Maps each column by the same name, so the destination's column order does
                    // not matter.
                    foreach (DataColumn c in users.Columns) bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                    bulk.WriteToServer(users);
                }
                using (SqlDataReader r = new SqlCommand("SELECT DN, Domain FROM tb_AD_AllUserTmp ORDER BY DN", conn).ExecuteReader())
                {
                    Assert.True(r.Read()); Assert.Equal("CN=Ann,DC=corp", r.GetString(0)); Assert.Equal("CORP", r.GetString(1));
                    // Ordered by DN, Bob comes second, and his null Domain must be stored as a
                    // database null.
                    Assert.True(r.Read()); Assert.True(r.IsDBNull(1));
                    Assert.False(r.Read());
                }
            }
        }

        [Fact]
        public void ErrorsReachTheClientAsSqlException()
        {
            using (SqlConnection conn = Open())
            {
                // 208 is SQL Server's invalid-object-name error, 2812 a missing stored procedure,
                // and 50000 the number RAISERROR gives a message-text error.
                SqlException missingTable = Assert.Throws<SqlException>(() => new SqlCommand("SELECT * FROM tb_Nowhere", conn).ExecuteReader());
                Assert.Equal(208, missingTable.Number);
                SqlCommand proc = new SqlCommand("sp_Nowhere", conn) { CommandType = CommandType.StoredProcedure };
                Assert.Equal(2812, Assert.Throws<SqlException>(() => proc.ExecuteNonQuery()).Number);
                Assert.Equal(50000, Assert.Throws<SqlException>(() => new SqlCommand("RAISERROR('no way', 16, 1)", conn).ExecuteNonQuery()).Number);
                new SqlCommand("CREATE TABLE t_dates (d DATETIME NOT NULL)", conn).ExecuteNonQuery();
                SqlCommand date = new SqlCommand("INSERT INTO t_dates (d) VALUES (@d)", conn);
                date.Parameters.Add("@d", SqlDbType.VarChar).Value = "yesterday";
                // "yesterday" cannot convert to datetime, which is error 241; a well-formed string
                // then inserts one row.
                Assert.Equal(241, Assert.Throws<SqlException>(() => date.ExecuteNonQuery()).Number);
                date.Parameters["@d"].Value = "2026-12-09 07:30:00";
                Assert.Equal(1, date.ExecuteNonQuery());
                // The connection remains usable after all the errors above.
                Assert.Equal(1, (int)new SqlCommand("SELECT 1", conn).ExecuteScalar());
            }
        }
    }
}
