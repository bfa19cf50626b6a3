namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Part of <see cref="Message"/>
    /// </summary>
    public interface IMsgElementArray
    {
        /// <summary>
        /// 1 for a single element, at least 2 for a repeated id.
        /// </summary>
        int Count { get; }
        MsgElement this[int index] { get; }
    }
}
