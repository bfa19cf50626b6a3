namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public static class WFThreatStatistics
    {
        /// <summary>How threats are grouped (request field G); the name is the StringTable subcategory of the labels.</summary>
        public enum WFGroupType
        {
            OverallThreat = 1,
            ViolationType = 2
        }

        /// <summary>Counts for the whole range, or per day (request field V).</summary>
        public enum WFViewType
        {
            LocalViewType = 0,
            OverTimeViewType = 1
        }
    }
}
