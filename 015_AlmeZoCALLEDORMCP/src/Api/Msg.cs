namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Represents a CALLEDOR C.P.M. message which can be directly readable by user
    /// </summary>
    /// <remarks>
    /// <para>You can use <see cref="AlmeZo.CALLEDOR.MCP.Message"/> or <see cref="AlmeZo.CALLEDOR.MCP.ReadOnlyMessage"/> to create an instance.</para>
    /// </remarks>
    /// <seealso cref="AlmeZo.CALLEDOR.MCP.Message"/>
    /// <seealso cref="AlmeZo.CALLEDOR.MCP.ReadOnlyMessage"/>
    public interface IReadableMessage
    {
        /// <summary>
        /// You can treat this interface as serializable interface. This method is to serialize the message to network order byte array.
        /// </summary>
        byte[] ToNetworkStream();

        /// <summary>
        /// You can treat this interface as serializable interface. This method is to serialize the message to host order byte array.
        /// </summary>
        byte[] ToHostStream();

        /// <summary>
        /// Element list of this message
        /// </summary>
        MessageElementCollection Elements { get; }
    }
}
