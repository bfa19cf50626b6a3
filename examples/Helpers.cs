using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Security;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.SQLUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's pages take from 008's helpers: GUIDs in CM and native format, the statement of the product
    /// entities of a widget scope (saved by root for a widget, as the widget's scope form does, through WFCMScope) that
    /// an account reaches, run on the database; Global's menu lists and the private account tables.
    /// Arguments: the widget id of the scope, a table name; the mistake: a GUID too short to convert.
    /// </summary>
    static class Helpers
    {
        public static void Run(string[] args)
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            string widget = args.Length > 1 ? args[1] : "helpers";
            string table = args.Length > 2 ? args[2] : "tb_AccountRelation";

            string cmGuid = CALLEDORFormatGuid.NewGuid();
            Console.WriteLine("new CM GUID {0}, native {1}", cmGuid, CALLEDORFormatGuid.ConvertCMGuidFormatToNativeGuidFormat(cmGuid));
            try { CALLEDORFormatGuid.ConvertCMGuidFormatToNativeGuidFormat("1234-5678"); }
            catch (ArgumentOutOfRangeException e) { Console.WriteLine("native format of 1234-5678: {0}", e.GetType().Name); }

            // A folder with two agents; an account that reaches the folder and the first agent; root's scope of the widget: the folder.
            ACLProvider acl = new ACLProvider(ACLProvider.ACLProviderType.SQL);
            acl.Initial(connection);
            string folder = Guid.NewGuid().ToString().ToUpper(), first = Guid.NewGuid().ToString().ToUpper(),
                second = Guid.NewGuid().ToString().ToUpper(), account = Guid.NewGuid().ToString().ToUpper();
            acl.InsertTreeNode(folder, TreeEntityType.Folder, "Scope " + widget, acl.GetProductTreeRootNode().Guid, "folder.png");
            acl.InsertTreeNode(first, TreeEntityType.Agent, "Agent 1 " + widget, folder, "agent.png");
            acl.InsertTreeNode(second, TreeEntityType.Agent, "Agent 2 " + widget, folder, "agent.png");
            acl.UpdateUserResourcePermission(account, new[] { folder, first }, (int)ResourcePermission.view, connection, acl.GetProductTree(NodeFilterType.None));
            CALLEDOR_MembershipUser root = (CALLEDOR_MembershipUser)((CALLEDOR_MembershipProvider)Membership.Provider).GetUser("root");
            WFCMScope scope = new WFCMScope();
            scope.PostCMScope(root, widget, folder, DateTime.Now);
            string sql = SQLStatementGenerator.GetProductEntitiesByReferenceKey(scope.MakeReferenceKey(widget, root.UserName), "tb_SelectedTreeNodes", account);
            Console.WriteLine("product entities of scope {0} that account {1} reaches:\n{2}", scope.MakeReferenceKey(widget, root.UserName), account, sql);
            DataTable rows = new DataTable();
            new SqlDataAdapter(sql, connection).Fill(rows);
            Console.WriteLine("  rows: {0} (folder {1}, agent 1 {2}, agent 2 {3})", string.Join(", ", rows.Rows.Cast<DataRow>().Select(r => r["Guid"])), folder, first, second);

            Console.WriteLine("standard menu deny list: {0}", string.Join(" ", Global.GetStandadrMenuDenyList));
            Console.WriteLine("OPS menus: {0}; VA menus: {1}", string.Join(" ", Global.GetOPSRelativeMenuList), string.Join(" ", Global.GetVARelativeMenuList));
            Console.WriteLine("denied when expired: {0}", string.Join(" ", Global.GetCALLEDORRepiredDenyMenuList));
            Console.WriteLine("check box disabled: {0}", string.Join(" ", Global.GetDisableCheckedMenuList));
            foreach (string name in new[] { table, "tb_VirusLog" })
                Console.WriteLine("{0} is a private account table: {1}", name, Global.IsPrivateTable(name));
        }
    }
}
