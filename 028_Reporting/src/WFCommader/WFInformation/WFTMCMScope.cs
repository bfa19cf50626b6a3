namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public static class WFTMCMScope
    {
        /// <summary>Which tree nodes a widget counts (request field SELECTION): all that the user reaches, or the
        /// widget's own scope, saved by WFCMScope.PostCMScope.</summary>
        public enum TreeSelection
        {
            ALL = 0,
            UserView = 1
        }

        /// <summary>What the endpoint tree widget does (request field SELECTION of SCloudTreeWidget).</summary>
        public enum SCloudTreeSelection
        {
            BrowseDirectoryTree = 0,
            SearchEndpoint,
            BrowseEndpoint,
            BrowseEndpointTotalCount,
            SearchEndpointTotalCount,
            BrowseWholeDirectoryTree
        }
    }
}
