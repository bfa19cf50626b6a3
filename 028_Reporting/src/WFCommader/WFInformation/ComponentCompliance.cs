namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public static class ComponentCompliance
    {
        /// <summary>Which products the component compliance widget shows (request field G).</summary>
        public enum WFGroupType
        {
            ServerSide = 0,
            ClientSide = 1,
            Both = 2
        }

        public enum WFComponentType
        {
            Pattern = 1,
            Engine = 2
        }

        /// <summary>The StringTable category of each component type, by WFComponentType - 1.</summary>
        public static string[] ComponentTypeCategory = { "Pattern", "Engine" };
    }
}
