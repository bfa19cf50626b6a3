namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    #region From File ProductTreeEntities.cs
    /// <summary>
    /// Numbered one for one like eNode_Type below. A cast between the two keeps the node kind only
    /// while both stay numbered alike.
    /// </summary>
    public enum TmiNodeType
    {
        Unknown_Node = 0,
        Product_Entity_Node = 1,    // Direct Product Node
        Account_Entity_Node = 2,
        Domain_Entity_Node = 3,     // Domain Node
        Cascading_Entity_Node = 4,  // Direct Cascading Node
        Service_Entity_Node = 5,    // Server or other Product
        Cluster_Entity_Node = 6,    // Product Cluster, parent
        Agent_Node = 7,             // Agent Node, Client, Client cluster Node, Child
        Folder_Node = 8,
        TMI_Node = 9,
        Temp_View_Node = 10
    }

    public enum eNode_Type
    {
        Unknown_Node = 0,
        Product_Entity_Node = 1,    // Direct Product Node
        Account_Entity_Node = 2,
        Domain_Entity_Node = 3,     // Domain Node
        Cascading_Entity_Node = 4,  // Direct Cascading Node
        Service_Entity_Node = 5,    // Server or other Product
        Cluster_Entity_Node = 6,    // Product Cluster, parent
        Agent_Node = 7,             // Agent Node, Client, Client cluster Node, Child
        Folder_Node = 8,
        TMI_Node = 9,
        Temp_View_Node = 10,
        /// <summary>
        /// These aliases reuse existing values, so Enum.ToString on them may return either name.
        /// </summary>
        Unknown = Unknown_Node,
        Widget = Product_Entity_Node,
        StandaloneWidget = Service_Entity_Node,
        FolderRoot = Folder_Node,
        FolderDomain = Domain_Entity_Node,
        FolderChild = Agent_Node
    }
    /// <summary>
    /// Root is 1 and the rest follow in order, from LocalFolder at 2 to MatchedToRootNode at 5.
    /// Inserting a member renumbers everything after it.
    /// </summary>
    public enum SystemNodeType
    {
        Root = 1,
        LocalFolder,    //local folder
        CascadingFolder, //cascading folder
        NewEntity,      //temporary 
        MatchedToRootNode  //the entities matched to the root: all that an account reaches
    }
    #endregion
}
