<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Data.SqlClient" %>
<%@ Import Namespace="System.Collections.Specialized" %>
<%@ Import Namespace="AlmeZo.CALLEDOR.Utilities.Web" %>
<%@ Import Namespace="AlmeZo.CALLEDOR.Utilities.WebUtilities" %>
<%@ Import Namespace="AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility" %>
<script runat="server">
    // Example (README): what the console's tree pages do with 031. The product tree of tb_TreeNode under ?root=<guid>
    // as an obout tree with check boxes, ?check=<guid> pre-checked and ?disable=<guid> disabled; ?columns=bad reads
    // the table without the columns the converter needs.
    protected void Page_Load(object sender, EventArgs e)
    {
        string appData = Server.MapPath("~/App_Data/");
        FlatTreeXmlTohierarchicalTreeXml.SetXmlWrapper((IDMappingWrapper)XmlResourceManager.GetIDMappingResource(appData + "IDMapping.xml"),
            (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(appData + "StringTable.xml", "en_US"), null);
        DataTable nodes = new DataTable("tb_TreeNode");
        string columns = Request["columns"] == "bad" ? "Guid, DisplayName" : "Guid, Type, DisplayName, ParentGuid, IconName, LeftIndex, RightIndex, ProductType, ProductVersion";
        using (SqlConnection connection = new SqlConnection(new WebConnectionStrings("db_CMConnectionString").GetConnectionString()))
            new SqlDataAdapter("SELECT " + columns + " FROM tb_TreeNode ORDER BY LeftIndex", connection).Fill(nodes);
        try
        {
            FlatTreeXmlTohierarchicalTreeXml converter = new FlatTreeXmlTohierarchicalTreeXml(nodes);
            obout_ASPTreeView_2_NET.Tree tree = new obout_ASPTreeView_2_NET.Tree();
            StringCollection disabled = new StringCollection(), discarded = new StringCollection();
            if (Request["disable"] != null)
                disabled.Add("Node" + Request["disable"]);
            converter.ConvertToOboutTree(ref tree, Request["root"], true, new[] { Request["check"] ?? "" }, null, null, "ObTreeExample.aspx", true,
                ref disabled, true, false, false, false, false, FlatTreeXmlTohierarchicalTreeXml.CheckType.CT_checkbox, ref discarded);
            Response.Write(tree.HTML());
        }
        catch (FlatTreeXmlTohierarchicalTreeXmlException error)
        {
            Response.Write(error.Message);
        }
    }
</script>
