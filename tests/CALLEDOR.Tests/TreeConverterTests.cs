/*
 * Checks the flat-to-hierarchical tree converter in two ways. The first renders the console page
 * ObTreeExample.aspx over tree nodes that ACLProvider inserts into the shared database. The second
 * round-trips node GUIDs through the converter's prefix helpers. The page test reads the rendered
 * HTML with regular expressions keyed on each node's "Node"+GUID id.
 */
using System;
using System.Text.RegularExpressions;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>031's flat-to-obout tree converter, in the console's example page (ObTreeExample.aspx) over tb_TreeNode.</summary>
    public class TreeConverterTests
    {
        /// <summary>
        /// The GUID of the root tree node, under which the test's branch folder is inserted.
        /// </summary>
        const string Root = "00000000-0000-0000-0000-000000000001";

        [Fact]
        public void TreeOfTheNodesUnderTheRootWithCheckedAndDisabledNodes()
        {
            ACLProvider acl = new ACLProvider(ACLProvider.ACLProviderType.SQL);
            acl.Initial(Database.Shared.ConnectionString);
            // New GUIDs on every run keep these nodes apart from other rows in the shared
            // database; they are upper-cased because the regular expressions below match the ids
            // case-sensitively against the page's HTML.
            string branch = Guid.NewGuid().ToString().ToUpper(), group = Guid.NewGuid().ToString().ToUpper(), agent = Guid.NewGuid().ToString().ToUpper();
            acl.InsertTreeNode(branch, TreeEntityType.Folder, "Branch & Co", Root, "folder.png");
            acl.InsertTreeNode(group, TreeEntityType.AgentGroup, "Group", branch, "group.png");
            acl.InsertTreeNode(agent, TreeEntityType.Agent, "PC-1", group, "agent.png");

            string cookie = null;
            int status;
            // root selects the subtree to draw, and check and disable each name one node to mark;
            // the session cookie starts as null, so no sign-in is involved.
            string html = WebHost.Console.Get("ObTreeExample.aspx", "root=" + branch + "&check=" + agent + "&disable=" + group, ref cookie, out status);
            Assert.True(200 == status, html);
            // The ampersand in the folder's name must come back HTML-encoded.
            Assert.Contains("Branch &amp; Co", html);
            // Each match runs lazily from a node's li element to the end of its NOBR label, so it
            // holds that node's own flags and none from its children.
            string groupNode = Regex.Match(html, "<li id=\"Node" + group + "\".*?</NOBR>").Value, agentNode = Regex.Match(html, "<li id=\"Node" + agent + "\".*?</NOBR>").Value;
            Assert.Contains(" DISABLED ", groupNode);
            Assert.Contains(" CHECKED ", agentNode);
            Assert.DoesNotContain(" CHECKED ", groupNode);
            Assert.True(html.IndexOf("Node" + group) < html.IndexOf("Node" + agent)); // the agent under its group
            // A columns value the page cannot use makes it answer with just "Schema error" instead
            // of a tree.
            Assert.Equal("Schema error", WebHost.Console.Get("ObTreeExample.aspx", "root=" + branch + "&columns=bad", ref cookie, out status).Trim());
            acl.RemoveTreeNode(branch);
        }

        [Fact]
        public void PrefixesNameTheNodeKindsAndComeOffAgain()
        {
            string guid = Guid.NewGuid().ToString();
            // Every member of the enum must survive the round trip: AddPrefix tags the GUID with
            // its kind, and RemovePrefix strips the tag and reports the kind through its ref
            // argument.
            foreach (FlatTreeXmlTohierarchicalTreeXml.PostbackNodeType type in Enum.GetValues(typeof(FlatTreeXmlTohierarchicalTreeXml.PostbackNodeType)))
            {
                FlatTreeXmlTohierarchicalTreeXml.PostbackNodeType read = 0;
                Assert.Equal(guid, FlatTreeXmlTohierarchicalTreeXml.RemovePrefix(FlatTreeXmlTohierarchicalTreeXml.AddPrefix(guid, type), ref read));
                Assert.Equal(type, read);
            }
        }
    }
}
