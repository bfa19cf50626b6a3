namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>The log kinds that report C&amp;C callbacks (the SLF message type of the log).</summary>
    public enum CnCMessageType
    {
        WebSecurityViolationLog = 1,
        SecurityLog,
        PersonalFirewallLog,
        CAVLog,
        TDA_TMUFE_Log,
        NCIELog
    }
}
