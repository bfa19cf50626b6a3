/*
 * Builds a small product tree under the root: a folder holding an OSCE widget, plus a DSM widget
 * beside it. Each node gets a fresh upper-case GUID. A new account is given view access to the
 * folder, and the output shows what each access query returns for that account and for an account
 * never granted anything. The run then renames DSM, moves it into the folder, and tries a move
 * onto a parent no node has. It rewrites the account's grant to the two widgets with view and
 * edit, and removes the folder. Rows prints each table as display names with their left and right
 * indexes, so every edit can be read off the printed tree.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's product-tree and account pages do through 001's ACLProvider: a small tree under the
    /// root, one account's access to a folder, the access queries, tree edits, and a rewrite of the account's
    /// resource permissions from the rows of the product tree.
    /// </summary>
    static class Acl
    {
        static string Rows(DataTable table)
        {
            // A null table prints as (none), so a query that yields no table still gives a line;
            // each row reads as name and index pair, e.g. "Branch 3F2A 2-5".
            return table == null ? "(none)" : string.Join(", ", table.Rows.Cast<DataRow>().Select(r => r["DisplayName"] + " " + r["LeftIndex"] + "-" + r["RightIndex"]));
        }

        public static void Run()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            // Initial hands the provider its connection string before any tree call is made
            // through it.
            ACLProvider acl = new ACLProvider(ACLProvider.ACLProviderType.SQL);
            acl.Initial(connection);
            ACLProvider.tb_TreeNodeEntry root = acl.GetProductTreeRootNode();
            Console.WriteLine("root node: {0} {1} ({2})", root.Guid, root.DisplayName, root.Type);

            // The first four characters of each GUID label the display names, so nodes left by
            // different runs can be told apart.
            string folder = Guid.NewGuid().ToString().ToUpper(), osce = Guid.NewGuid().ToString().ToUpper(),
                dsm = Guid.NewGuid().ToString().ToUpper(), account = Guid.NewGuid().ToString().ToUpper();
            // The folder is inserted first because OSCE names it as parent; DSM goes under the
            // root so it can be moved into the folder later.
            acl.InsertTreeNode(folder, TreeEntityType.Folder, "Branch " + folder.Substring(0, 4), root.Guid, "folder.png");
            acl.InsertTreeNode(osce, TreeEntityType.Widget, "OSCE " + osce.Substring(0, 4), folder, "osce.png");
            acl.InsertTreeNode(dsm, TreeEntityType.Widget, "DSM " + dsm.Substring(0, 4), root.Guid, "dsm.png");
            Console.WriteLine("product tree: {0}", Rows(acl.GetProductTree(NodeFilterType.None)));

            // The tree is read after the three inserts so the permission rewrite is given rows
            // that contain the new nodes.
            DataTable tree = acl.GetProductTree(NodeFilterType.None);
            // Only the folder is granted; the queries below show what the account reaches through
            // it, with OSCE inside the folder and DSM still outside.
            acl.UpdateUserResourcePermission(account, new[] { folder }, (int)ResourcePermission.view, connection, tree);
            Console.WriteLine("account {0} reaches (view): {1}", account, string.Join(", ", acl.GetGuidListByUserGuidPermission(account, ResourcePermission.view)));
            Console.WriteLine("  detailed: {0}", Rows(acl.GetDetailedGuidListTableByByUserGuidAndPermission(account, ResourcePermission.view)));
            Console.WriteLine("  children of the folder: {0}", Rows(acl.GetDetailedChildGuidListTableByParentGuidUserGuid(account, folder)));
            Console.WriteLine("  direct children (view): {0}", Rows(acl.GetDirectChildGuidListbyParentGuidUserGuid(folder, account, ResourcePermission.view)));
            Console.WriteLine("  its root nodes: {0}", Rows(acl.GetProductTreeRootNodebyUserGuid(account)));
            Console.WriteLine("  its widgets: {0}", Rows(acl.GetProductInfoGuidListTableByByUserGuidAndPermissionWidget(account)));
            Console.WriteLine("  permissions: {0}", string.Join(", ", acl.GetPermissionsByUserGuid(account)));
            Console.WriteLine("product info of {0}: {1}", osce, acl.GetProductInfobyGuid(osce).Rows[0]["DisplayName"]);
            // This GUID was never granted anything; the line prints "nothing" when the query
            // returns null rather than an empty list.
            Console.WriteLine("unknown account reaches: {0}", acl.GetGuidListByUserGuidPermission(Guid.NewGuid().ToString(), ResourcePermission.view) == null ? "nothing" : "something");

            acl.EditTreeNode(dsm, "DSM renamed");
            // The rename comes before the move, so the printed tree shows the new name already at
            // its new place.
            acl.DropTreeNode(dsm, folder, account, true);
            Console.WriteLine("after rename and move of DSM into the folder: {0}", Rows(acl.GetProductTreebyGuid(root.Guid)));
            // The parent GUID is new and matches no node; only SqlException is caught, and its
            // first error message is printed, so any other exception ends Run.
            try { acl.DropTreeNode(dsm, Guid.NewGuid().ToString().ToUpper(), account, true); }
            catch (System.Data.SqlClient.SqlException e) { Console.WriteLine("move of DSM onto a missing parent: {0}", e.Errors[0].Message); }
            // The tree is printed again after the failed move to show the state the error left
            // behind.
            Console.WriteLine("  the tree as it was: {0}", Rows(acl.GetProductTreebyGuid(root.Guid)));
            // The permission mask is view and edit combined and cast to int; the tree is read
            // fresh because DSM has moved since the first read.
            acl.UpdateUserResourcePermission(account, new[] { osce, dsm }, (int)(ResourcePermission.view | ResourcePermission.edit), connection, acl.GetProductTree(NodeFilterType.None));
            Console.WriteLine("account rewritten to the two products (view, edit): {0}", Rows(acl.GetDetailedGuidListTableByByUserGuidAndPermission(account, ResourcePermission.edit)));
            // By now both OSCE and DSM sit under the folder, so the last print shows the tree
            // after removing the node that holds them.
            acl.RemoveTreeNode(folder);
            Console.WriteLine("after removing the folder: {0}", Rows(acl.GetProductTreebyGuid(root.Guid)));
        }
    }
}
