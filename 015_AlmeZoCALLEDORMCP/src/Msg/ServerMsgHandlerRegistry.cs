/*
 * Keeps one handler per command id: Set overwrites, Unregister removes, and Dispatch calls the
 * handler if one is present.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.MCP
{
    class ServerMsgHandlerRegistry
    {
        public void Set(uint cmdId, ServerMsgHandler handler)
        {
            m_handlerMapping[cmdId] = handler;
        }

        public void Unregister(uint cmdId)
        {
            m_handlerMapping.Remove(cmdId);
        }

        public void Dispatch(uint cmdId, IReadableMessage msg)
        {
            ServerMsgHandler handler = null;
            // An unregistered cmdId is ignored silently, and the handler runs synchronously on the
            // dispatching thread.
            if (m_handlerMapping.TryGetValue(cmdId, out handler))
            {
                handler(msg);
            }
        }

        #region Private fields
        Dictionary<uint, ServerMsgHandler> m_handlerMapping = new Dictionary<uint, ServerMsgHandler>();
        #endregion Private fields
    }
}
