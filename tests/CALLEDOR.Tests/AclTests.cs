/*
 * Checks the SQL ACL provider on a database of its own. xUnit makes a new instance for each fact,
 * so the constructor builds a fresh tree for every fact (a folder holding one widget, and a second
 * widget, both under the seeded root) and Dispose drops it. Each fact either grants the account
 * rights and reads them back through the provider's queries, or edits the tree and compares the
 * nested-set indexes that Tree renders.
 */
using System;
using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>001's ACL provider on a fresh database: root (seeded), a folder with a product, a product under root.</summary>
    public class AclTests : IDisposable
    {
        /// <summary>
        /// Root is the seeded root node that the fixture hangs its nodes under. Admin is the
        /// account that the tree test expects to hold Transfer on Root.
        /// </summary>
        const string Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";
        readonly Database db;
        /// <summary>
        /// The provider is unusable until Initial gives it the connection string, which the
        /// constructor does before inserting any node.
        /// </summary>
        readonly ACLProvider acl = new ACLProvider(ACLProvider.ACLProviderType.SQL);
        /// <summary>
        /// These are upper-cased so that they equal, ordinally, the Guid values the provider hands
        /// back.
        /// </summary>
        readonly string folder = Guid.NewGuid().ToString().ToUpper(), inFolder = Guid.NewGuid().ToString().ToUpper(),
            underRoot = Guid.NewGuid().ToString().ToUpper(), account = Guid.NewGuid().ToString().ToUpper();

        public AclTests()
        {
            db = new Database();
            acl.Initial(db.ConnectionString);
            acl.InsertTreeNode(folder, TreeEntityType.Folder, "Branch", Root, "folder.png");
            acl.InsertTreeNode(inFolder, TreeEntityType.Widget, "OSCE-01", folder, "osce.png");
            acl.InsertTreeNode(underRoot, TreeEntityType.Widget, "DSM-01", Root, "dsm.png");
        }

        public void Dispose() { db.Dispose(); }

        /// <summary>
        /// Trims each Guid cell so that padding in the column cannot break the comparison with the
        /// 36-character strings.
        /// </summary>
        static string[] Guids(DataTable table) { return table.Rows.Cast<DataRow>().Select(r => ((string)r["Guid"]).Trim()).ToArray(); }

        /// <summary>The tree in order, a node's name with its indexes.</summary>
        string Tree() { return string.Join(" ", acl.GetProductTree(NodeFilterType.None).Rows.Cast<DataRow>().Select(r => r["DisplayName"] + ":" + r["LeftIndex"] + "-" + r["RightIndex"])); }

        /// <summary>
        /// Gives the account view on the given nodes and passes the whole current tree. The rewrite
        /// test shows that each call replaces the account's earlier nodes rather than adding to
        /// them.
        /// </summary>
        void Grant(params string[] nodes)
        {
            acl.UpdateUserResourcePermission(account, nodes, (int)ResourcePermission.view, db.ConnectionString, acl.GetProductTree(NodeFilterType.None));
        }

        [Fact]
        public void AccessFollowsTheAccountsNodesAndTheirSubtrees()
        {
            Grant(folder);
            // Granting the folder reaches its widget too. A permission the account lacks yields
            // null, not an empty array.
            Assert.Equal(new[] { folder, inFolder }, acl.GetGuidListByUserGuidPermission(account, ResourcePermission.view));
            Assert.Null(acl.GetGuidListByUserGuidPermission(account, ResourcePermission.edit));
            Assert.Equal(new[] { ResourcePermission.view }, acl.GetPermissionsByUserGuid(account));
            Assert.Equal(new[] { folder, inFolder }, Guids(acl.GetDetailedGuidListTableByByUserGuidAndPermission(account, ResourcePermission.view)));
            Assert.Equal(new[] { inFolder }, Guids(acl.GetDetailedChildGuidListTableByParentGuidUserGuid(account, folder)));
            Assert.Equal(new[] { inFolder }, Guids(acl.GetDirectChildGuidListbyParentGuidUserGuid(folder, account, ResourcePermission.view)));
            Assert.Equal(new[] { inFolder }, Guids(acl.GetProductInfoGuidListTableByByUserGuidAndPermissionWidget(account)));
            // Under Root, the account sees only its folder subtree: neither Root itself nor the
            // ungranted widget DSM-01.
            Assert.Equal(new[] { folder, inFolder }, Guids(acl.GetSingleProductTreebyGuid(account, Root)));
            Assert.Equal(new[] { folder }, Guids(acl.GetProductTreeRootNodebyUserGuid(account)));
            // Only the widget under the granted folder counts as a product for the account. For
            // Admin, both widgets come back, and the folder appears in neither list.
            Assert.Equal(new[] { inFolder }, Guids(acl.GetUniqueProductbyGuid(account, Root)));
            Assert.Equal(new[] { inFolder, underRoot }, Guids(acl.GetUniqueProductbyUserGuid(Admin, 0, 100)));
            Assert.Equal("OSCE-01", acl.GetProductInfobyGuid(inFolder).Rows[0]["DisplayName"]);
            ACLProvider.tb_TreeNodeEntry root = acl.GetProductTreeRootNode();
            Assert.Equal(Root, root.Guid);
            Assert.Equal(TreeEntityType.SystemNode, root.Type);

            string nobody = Guid.NewGuid().ToString();
            Assert.Null(acl.GetGuidListByUserGuidPermission(nobody, ResourcePermission.view));
            Assert.Empty(Guids(acl.GetDetailedGuidListTableByByUserGuidAndPermission(nobody, ResourcePermission.view)));
            Assert.Null(acl.GetPermissionsByUserGuid(nobody));
        }

        [Fact]
        public void TreeEditsKeepTheNestedSetIndexes()
        {
            // Nested-set trace: root 1-8 encloses Branch 2-5, which encloses OSCE-01 3-4, and
            // DSM-01 takes 6-7.
            Assert.Equal("CALLEDOR:1-8 Branch:2-5 OSCE-01:3-4 DSM-01:6-7", Tree());
            acl.EditTreeNode(underRoot, "DSM-02");
            Grant(underRoot);
            // Moving DSM-02 into the folder with true widens Branch to 2-7 and gives the widget
            // 5-6, while root stays 1-8. The account's grant on the moved node survives the move.
            acl.DropTreeNode(underRoot, folder, Admin, true);
            Assert.Equal("CALLEDOR:1-8 Branch:2-7 OSCE-01:3-4 DSM-02:5-6", Tree());
            Assert.Equal(folder, ((string)acl.GetProductInfobyGuid(underRoot).Rows[0]["ParentGuid"]).Trim());
            Assert.Throws<System.Data.SqlClient.SqlException>(() => acl.DropTreeNode(underRoot, Guid.NewGuid().ToString(), Admin, true));
            Assert.Equal("CALLEDOR:1-8 Branch:2-7 OSCE-01:3-4 DSM-02:5-6", Tree());
            Assert.Equal(new[] { underRoot }, acl.GetGuidListByUserGuidPermission(account, ResourcePermission.view));
            acl.DropTreeNode(folder, Root, Admin, false); // to the end of root, its own place: the permissions on it go
            Assert.Null(acl.GetGuidListByUserGuidPermission(account, ResourcePermission.view));
            // Removing a leaf closes its gap: Branch shrinks to 2-5, DSM-02 shifts to 3-4 and root
            // becomes 1-6. Removing the folder afterwards takes DSM-02 with it.
            acl.RemoveTreeNode(inFolder);
            Assert.Equal("CALLEDOR:1-6 Branch:2-5 DSM-02:3-4", Tree());
            acl.RemoveTreeNode(folder);
            Assert.Equal("CALLEDOR:1-2", Tree());
            Assert.Equal(new[] { Root }, acl.GetGuidListByUserGuidPermission(Admin, ResourcePermission.Transfer));
        }

        [Fact]
        public void UpdateUserResourcePermissionRewritesTheAccountsNodes()
        {
            Grant(folder);
            // The unknown key is passed over and the earlier folder grant is dropped, so edit then
            // reaches exactly the two named nodes.
            acl.UpdateUserResourcePermission(account, new[] { underRoot, inFolder, "not-in-the-table" },
                (int)(ResourcePermission.view | ResourcePermission.edit), db.ConnectionString, acl.GetProductTree(NodeFilterType.None));
            Assert.Equal(new[] { inFolder, underRoot }, acl.GetGuidListByUserGuidPermission(account, ResourcePermission.edit));
            Assert.Equal(new[] { ResourcePermission.edit, ResourcePermission.view }, acl.GetPermissionsByUserGuid(account));
            acl.UpdateUserResourcePermission(account, new string[0], 4, db.ConnectionString, null);
            Assert.Null(acl.GetGuidListByUserGuidPermission(account, ResourcePermission.view));

            Grant(folder);
            // Database.Rows runs the DDL. Without the insert procedure the next rewrite fails, and
            // the assertions expect that failure to reach the caller and the folder grant to stay.
            Database.Rows(db.ConnectionString, "DROP PROCEDURE sp_InsertProductResource");
            Assert.Throws<System.Data.SqlClient.SqlException>(() => Grant(underRoot)); // the caller learns of it; the old rows stay
            Assert.Equal(new[] { folder, inFolder }, acl.GetGuidListByUserGuidPermission(account, ResourcePermission.view));
        }
    }
}
