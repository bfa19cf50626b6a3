namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>Sort direction of a widget's rows (request field SORTDIRECTION).</summary>
    public enum AlphabeticSort
    {
        ASC,
        DESC
    }
}
