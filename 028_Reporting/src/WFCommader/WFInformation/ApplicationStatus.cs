namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public static class ApplicationStatus
    {
        /// <summary>Which products the application status widget shows (request field G).</summary>
        public enum WFGroupType
        {
            ServerSide = 0,
            ClientSide = 1
        }

        public enum WFGroupTypeSQL
        {
            ServerSide = 0,
            ClientSide = 1
        }
    }
}
