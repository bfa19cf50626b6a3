namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>The answer of a DLP role check: Authorization holds a DLP_RoleType.Auth code.</summary>
    public class DLP_XMLRESULTTYPE
    {
        public string Authorization;
    }
}
