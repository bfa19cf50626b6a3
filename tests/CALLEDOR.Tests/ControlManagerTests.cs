/*
 * Tests the menu and favorites wrapper, the menu-list sync, the process info lookup and the paging
 * XML of TableDataProvider, all against the shared database set up from the configured connection
 * string. SeedMenu deletes and refills tb_MenuList before each menu test, so every test starts
 * from the same three rows. A random user GUID for each instance keeps the favorites of one test
 * apart from the others.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Web;
using Xunit;

namespace CALLEDOR.Tests
{
    public class ControlManagerMenuTests
    {
        readonly string connStr = Database.Shared.ConnectionString;
        readonly string user = Guid.NewGuid().ToString();

        void SeedMenu()
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                // Under root, dash has MenuOrder 2 and logs has 1, so child menus come back as
                // logs and then dash.
                new SqlCommand("DELETE FROM tb_MenuList; INSERT INTO tb_MenuList (MenuID, ParentMenuID, MenuName, MenuURL, HelpURL, MenuOrder) VALUES "
                    + "('root', NULL, 'Root', NULL, NULL, 0), ('dash', 'root', 'Dashboard', 'dash.aspx', 'help/dash.htm', 2), ('logs', 'root', 'Logs', 'logs.aspx', 'help/logs.htm', 1)", conn).ExecuteNonQuery();
            }
        }

        [Fact]
        public void UserMenuHelpAndFavorites()
        {
            SeedMenu();
            // Adding a favorite returns 0 on success.
            Assert.Equal(0, MenuFavriteWrapper.AddLinkToFavorite(connStr, user, "dash"));

            DataTable menu = MenuFavriteWrapper.GetUserMenu(connStr, user, "root", null);
            Assert.Equal(new[] { "logs", "dash" }, new[] { menu.Rows[0]["MenuID"], menu.Rows[1]["MenuID"] });
            Assert.Equal(1, Convert.ToInt32(menu.Rows[1]["IsFavorite"]));
            // With a menu ID as the fourth argument, only that menu under root is returned.
            Assert.Single(MenuFavriteWrapper.GetUserMenu(connStr, user, "root", "logs").Rows);
            Assert.Equal("help/logs.htm", MenuFavriteWrapper.GetUserHelp(connStr, user, "logs").Rows[0]["HelpURL"]);
            Assert.Equal("dash", MenuFavriteWrapper.GetUserFavoriteMenu(connStr, user).Rows[0]["MenuID"]);

            Assert.Equal(0, MenuFavriteWrapper.DeleteLinkFromFavorite(connStr, user, "dash"));
            Assert.Empty(MenuFavriteWrapper.GetUserFavoriteMenu(connStr, user).Rows);
        }

        [Fact]
        public void FailingCallsGiveTheirReturnValue()
        {
            SeedMenu();
            // An unknown menu and removing a link that is not a favorite both give -1. An unknown
            // parent gives null, and a server that cannot be reached (port 1, one-second timeout)
            // gives -4.
            Assert.Equal(-1, MenuFavriteWrapper.AddLinkToFavorite(connStr, user, "nowhere"));
            Assert.Equal(-1, MenuFavriteWrapper.DeleteLinkFromFavorite(connStr, user, "dash"));
            Assert.Null(MenuFavriteWrapper.GetUserMenu(connStr, user, "nowhere", null));
            Assert.Equal(-4, MenuFavriteWrapper.AddLinkToFavorite("Data Source=127.0.0.1,1;Connect Timeout=1", user, "dash"));
        }

        [Fact]
        public void MenuListSyncReplacesTheTable()
        {
            SeedMenu();
            using (IAutoConn conn = new TmConnectionPool(connStr).GetConnection())
            {
                MenuListDatabaseWrapper wrapper = new MenuListDatabaseWrapper(conn, "tb_MenuList");
                wrapper.RetrieveSchemaFromDatabase();
                DataRow row = wrapper.NewRow();
                row["MenuID"] = "new"; row["MenuName"] = "New"; row["MenuOrder"] = 5;
                // After the sync the table holds only the new row, so the three seeded rows are
                // replaced, not kept.
                wrapper.UpdateToDatabase();
                using (SqlDataReader r = new SqlCommand("SELECT MenuID, MenuName FROM tb_MenuList", conn.SqlConn).ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal("new", r.GetString(0));
                    Assert.False(r.Read());
                }

                // A row the table refuses (no MenuName) fails the sync and leaves the old rows in place.
                wrapper.ClearTable();
                wrapper.NewRow()["MenuID"] = "bad";
                Assert.Throws<SqlException>(() => wrapper.UpdateToDatabase());
                Assert.Equal("new", new SqlCommand("SELECT MenuID FROM tb_MenuList", conn.SqlConn).ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other.
    /// </summary>
    [Collection("CommandProcessor")]
    public class ProcessInfoTableTests
    {
        [Fact]
        public void PortsByProcessName()
        {
            // Reading Shared first starts the database on the configured port before the lookup
            // reads db_CMConnectionString.
            Assert.NotNull(Database.Shared);
            IProcessInfoTable table = ProcessInfoTable.GetProcessInfoTable(new WebConnectionStrings("db_CMConnectionString"));
            // The port and process name come from the seeded tb_ProcessInfo row keyed
            // ID_CMD_PROCESSOR.
            Assert.Equal(21001, table.ProcessesInfo["ID_CMD_PROCESSOR"].Port);
            Assert.Equal("CmdProcessor.exe", table.ProcessesInfo["ID_CMD_PROCESSOR"].ProcessName);
            // An empty connection name fails with DbAccessException rather than returning an empty
            // table.
            Assert.Throws<DbAccessException>(() => ProcessInfoTable.GetProcessInfoTable(new WebConnectionStrings("")));
        }
    }

    public class TableDataProviderTests
    {
        /// <summary>
        /// Subclasses TableDataProvider only to reach its paging members: Page opens the
        /// connection, sets up paging from the count query, runs the select, and then builds the
        /// paging XML.
        /// </summary>
        class MenuTable : TableDataProvider
        {
            public MenuTable(string connStr) : base(connStr) { }

            public string Page(int perpage, int requestpage)
            {
                Connection.Open();
                InitPagingInfo("SELECT COUNT(*) FROM tb_ProcessInfo", perpage, requestpage);
                cmd.CommandText = "SELECT PI_Name FROM tb_ProcessInfo";
                cmd.ExecuteScalar();
                Connection.Close();
                return GetPagingControlXml(perpage, requestpage);
            }
        }

        [Fact]
        public void HeadersAndPagingXml()
        {
            MenuTable table = new MenuTable(Database.Shared.ConnectionString);
            Assert.Equal(Database.Shared.ConnectionString, table.ConnectionString);
            // tb_ProcessInfo holds three rows, so requesting page 0 at 10 per page gives records 1
            // to 3.
            Assert.Contains("<TotalRecords>3</TotalRecords> <StartRecord>1</StartRecord> <EndRecord>3</EndRecord> <PerPage>10</PerPage>", table.Page(10, 0));

            // The checkbox column gets the select-all header with Sortable false. The Name column
            // is the current sort with asc true, so its link sorts by Name with asc=false.
            string headers = table.GetHeaders(new[] { "", "Name" }, new[] { "checkbox", "text" }, new[] { "Name" }, "list.aspx", "Name", true, 10, new[] { true, false });
            Assert.Contains("<Header Type=\"checkbox\" ID=\"selectitems\" Value=\"all\" Check=\"true\" Sortable=\"false\" HREF=\"list.aspx?paging=10&amp;sort=&amp;asc=true\"/>", headers);
            Assert.Contains("<Header Type=\"text\" ID=\"details\" Value=\"Name\" Sortable=\"true\" HREF=\"list.aspx?paging=10&amp;sort=Name&amp;asc=false\"/>", headers);
        }
    }
}
