using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <remarks>
    /// The delegate return as was not decided, the proposed one may be something indicating a success receive or error.
    /// </remarks>
    public delegate void ServerMsgHandler(IReadableMessage msg);

    internal class ServerMsgHandlerRegistry
    {
        private Dictionary<uint, ServerMsgHandler> m_handlers;

        public ServerMsgHandlerRegistry()
        {
            m_handlers = new Dictionary<uint, ServerMsgHandler>();
        }

        public void Set(uint msgId, ServerMsgHandler handler)
        {
            // Dictionary.Add throws ArgumentException if the id already has a handler, so each id
            // can have only one.
            m_handlers.Add(msgId, handler);
        }

        public ServerMsgHandler Get(uint msgId)
        {
            try
            {
                return m_handlers[msgId];
            }
            catch (KeyNotFoundException)
            {
                // An unknown id gets a handler that does nothing, so callers can invoke the result
                // without checking it first.
                return new ServerMsgHandler(NullHandler);
            }
        }

        public void NullHandler(IReadableMessage msg)
        {
        }
    }
}
