namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>The status of a DLP incident.</summary>
    public enum DLPStatus
    {
        New = 0,
        InProgress = 1,
        Escalated = 2,
        Closed = 3
    }
}
