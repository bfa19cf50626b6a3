using System;
using System.Configuration;
using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's menu bar and favourites do through 010's MenuFavriteWrapper for root: the menus under a
    /// parent (all, then one), a menu's help, a favourite added, listed and deleted; the mistake: a favourite for a menu
    /// that does not exist. The menu is tb_MenuList as LogProcessor.exe syncs it from server/MenuList.xml; when it is
    /// empty, the example writes those rows itself. Arguments: parent menu id, menu id.
    /// </summary>
    static class Menus
    {
        static string Rows(DataTable table, string column)
        {
            return table == null ? "(refused)" : table.Rows.Count == 0 ? "(none)" : string.Join(", ", table.Rows.Cast<DataRow>().Select(r => r["MenuID"] + " " + r[column]));
        }

        public static void Run(string[] args)
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            string parent = args.Length > 1 ? args[1] : "2000", menu = args.Length > 2 ? args[2] : "2100";
            Sql.Exec(connection, "IF NOT EXISTS (SELECT * FROM tb_MenuList) INSERT INTO tb_MenuList (MenuID, ParentMenuID, MenuName, MenuURL, HelpURL, MenuOrder) VALUES "
                + "('1000', NULL, 'Dashboard', '/webapp/Dashboard.aspx', '/help/dashboard.htm', 1), ('2000', NULL, 'Directories', '', '/help/directories.htm', 2),"
                + " ('2100', '2000', 'Users/Endpoints', '/webapp/Endpoints.aspx', '/help/endpoints.htm', 3), ('2200', '2000', 'Products/Servers', '/webapp/Products.aspx', '/help/products.htm', 4),"
                + " ('3000', NULL, 'Reports', '/webapp/Reports.aspx', '/help/reports.htm', 5), ('4000', NULL, 'Administration', '', '/help/administration.htm', 6),"
                + " ('4100', '4000', 'Account Management', '/webapp/Accounts.aspx', '/help/accounts.htm', 7), ('4200', '4000', 'License Management', '/webapp/License.aspx', '/help/license.htm', 8)");
            string root = Sql.Scalar(connection, "SELECT Guid FROM tb_Account WHERE ID = 'root'").Trim();

            Console.WriteLine("menus under {0}: {1}", parent, Rows(MenuFavriteWrapper.GetUserMenu(connection, root, parent, null), "MenuName"));
            Console.WriteLine("menu {0} under {1}: {2}", menu, parent, Rows(MenuFavriteWrapper.GetUserMenu(connection, root, parent, menu), "MenuURL"));
            Console.WriteLine("help of {0}: {1}", menu, Rows(MenuFavriteWrapper.GetUserHelp(connection, root, menu), "HelpURL"));
            Console.WriteLine("add {0} to root's favourites: {1}", menu, MenuFavriteWrapper.AddLinkToFavorite(connection, root, menu));
            Console.WriteLine("favourites: {0}", Rows(MenuFavriteWrapper.GetUserFavoriteMenu(connection, root), "MenuName"));
            Console.WriteLine("menus under {0} (IsFavorite): {1}", parent, Rows(MenuFavriteWrapper.GetUserMenu(connection, root, parent, null), "IsFavorite"));
            Console.WriteLine("delete {0} from the favourites: {1}", menu, MenuFavriteWrapper.DeleteLinkFromFavorite(connection, root, menu));
            Console.WriteLine("favourites: {0}", Rows(MenuFavriteWrapper.GetUserFavoriteMenu(connection, root), "MenuName"));
            Console.WriteLine("add the unknown menu 9999: {0}", MenuFavriteWrapper.AddLinkToFavorite(connection, root, "9999"));
        }
    }
}
