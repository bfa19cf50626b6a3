namespace AlmeZo.CALLEDOR.WFErrorFilter
{
    /// <summary>Message codes of the widgets' JSON errors.</summary>
    public static class MsgCode
    {
        /// <summary>The information could not be read.</summary>
        public const int MC_MCD_GET_INFO = 459;
    }
}
