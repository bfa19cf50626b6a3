// Stand-in for obout's ASP TreeView (obout_ASPTreeView_2_NET.Tree), a vendor control that no registry serves: the nodes
// that the tree helpers add (the root first, then each node under its parent's id, "root" for the root's children),
// rendered by HTML() as nested lists: each node an <li id> with its image and its HTML (which the caller wrote), a node
// whose children load later with the sub-tree URL in data-subtree, a collapsed node with class "collapsed".
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace obout_ASPTreeView_2_NET
{
    public class Tree
    {
        private class Node
        {
            public string Id, Html, Image, SubTreeUrl;
            public bool Expanded;
            public readonly List<Node> Children = new List<Node>();
        }

        private readonly Node m_Root = new Node { Id = "root", Expanded = true };
        private readonly Dictionary<string, Node> m_Nodes = new Dictionary<string, Node>();

        public Tree()
        {
            m_Nodes[m_Root.Id] = m_Root;
        }

        public void AddRootNode(string html, string image)
        {
            m_Root.Html = html;
            m_Root.Image = image;
        }

        /// <summary>Adds a node under the node of parentId ("root" for the root); a parent comes before its children.</summary>
        public void Add(string parentId, string id, string html, bool expanded, string image, string subTreeUrl)
        {
            Node node = new Node { Id = id, Html = html, Expanded = expanded, Image = image, SubTreeUrl = subTreeUrl };
            m_Nodes[parentId].Children.Add(node);
            m_Nodes[id] = node;
        }

        public string HTML()
        {
            StringBuilder html = new StringBuilder("<ul class=\"ob_tree\">");
            Render(m_Root, html);
            return html.Append("</ul>").ToString();
        }

        private static void Render(Node node, StringBuilder html)
        {
            html.AppendFormat("<li id=\"{0}\"{1}{2}>", WebUtility.HtmlEncode(node.Id), node.Expanded ? "" : " class=\"collapsed\"",
                string.IsNullOrEmpty(node.SubTreeUrl) ? "" : " data-subtree=\"" + WebUtility.HtmlEncode(node.SubTreeUrl) + "\"");
            if (!string.IsNullOrEmpty(node.Image))
                html.AppendFormat("<img src=\"{0}\" />", WebUtility.HtmlEncode(node.Image));
            html.Append(node.Html);
            if (node.Children.Count > 0)
            {
                html.Append("<ul>");
                foreach (Node child in node.Children)
                    Render(child, html);
                html.Append("</ul>");
            }
            html.Append("</li>");
        }
    }
}
