namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public static class ApplicationCompliance
    {
        /// <summary>Which products the compliance widget shows (request field G).</summary>
        public enum WFGroupType
        {
            ServerSide = 0,
            ClientSide = 1
        }
    }
}
