namespace AlmeZo.CALLEDOR.Utilities.WFUtility
{
    /// <summary>Error codes of the widgets' JSON answers (WFJSON.ActionResult).</summary>
    public static class ResultCode
    {
        /// <summary>The query failed.</summary>
        public const int SQLERR = 1;
        /// <summary>The user may not see the data.</summary>
        public const int SQLSYN = 2;
    }
}
