namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMRole
{
    public static class WFARRole
    {
        /// <summary>The menu right that the AD widget's computer list needs.</summary>
        public const int WF13736 = 13736;
    }
}
