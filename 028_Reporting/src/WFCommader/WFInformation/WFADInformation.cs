namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFADInformation
{
    /// <summary>What the AD widget shows (request field SELECTION of ADWidget).</summary>
    public enum ADSelection
    {
        ADExpand = 0,
        ADServerList,
        ADComputer
    }
}
