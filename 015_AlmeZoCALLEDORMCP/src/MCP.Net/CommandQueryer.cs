/*
 * Polls the server on a timer for commands addressed to one entity and hands each matching message
 * to the handler registered for its message id. The timer stays idle until Start is called. Each
 * tick runs Query, and Dispose stops further ticks.
 */
using System;
using System.Text;
using System.Threading;

namespace AlmeZo.CALLEDOR.MCP
{
    internal class CommandQueryer : IDisposable
    {
        private CALLEDORConnectionInfo m_calledor;
        private string m_entityGuid;
        private ServerMsgHandlerRegistry m_handlers;
        private Timer m_timer;

        public CommandQueryer(CALLEDORConnectionInfo calledor, string entityGuid, ServerMsgHandlerRegistry handlers)
        {
            m_calledor = calledor;
            m_entityGuid = entityGuid;
            m_handlers = handlers;
            m_timer = new Timer(Query);
        }

        private void Query(object state)
        {
            try
            {
                MCPRequest request = new MCPRequest(m_calledor, m_entityGuid, MessageAction.QueryCommand);
                request.TimeoutSec = 60; // it is a long polling operation, should be at least 300 sec
                using (MCPResponse response = request.MakeRequest())
                {
                    if (response.ReturnCode != 0)
                    {
                        return;
                    }
                    MultiMessageReader reader = new MultiMessageReader(response.ContentReader);
                    while (reader.MoveNext())
                    {
                        Message msg = reader.Current;
                        // Only messages whose first element has id 1001 and holds this entity's
                        // guid, compared case-insensitively, are dispatched. Element 1 carries the
                        // message id, and an unregistered id gets the registry's do-nothing
                        // handler.
                        if (msg.Elements[0].GetString().Equals(m_entityGuid, StringComparison.CurrentCultureIgnoreCase)
                            && msg.Elements[0].ID == 1001)
                        {
                            uint msgId = msg.Elements[1].GetUint32();
                            m_handlers.Get(msgId)(msg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is printed and swallowed, so the timer keeps firing on the next
                // period.
                Console.WriteLine(e.ToString());
            }
        }

        public void Start(int period)
        {
            // Fires the first poll immediately and then every period milliseconds. Ticks are not
            // held back by a poll still in progress, so a period shorter than a slow request lets
            // two polls run at once.
            m_timer.Change(0, period);
        }

        #region IDisposable 成员

        public void Dispose()
        {
            m_timer.Change(-1, -1);
            m_timer.Dispose();
        }

        #endregion
    }
}
