namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public static class WFTopXThreat
    {
        /// <summary>Which threats are ranked (request field G); the name is the AdHoc view of the drill-down.</summary>
        public enum WFGroupType
        {
            TopVirus = 1
        }

        /// <summary>How many are ranked (request field TOPX).</summary>
        public enum WFTopValue
        {
            Top5 = 5,
            Top10 = 10
        }
    }
}
