/*
 * Collects the messages and async results for one action, then performs the HTTP exchange and
 * reports the outcome to every collected result. MCPKernel fills a sink and queues
 * SendToDestination on the thread pool. That method builds the body from all messages and sends
 * one MCPRequest. It then calls OnSuccess with the same response on each handler, or OnError with
 * the caught exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Conceptually, it resembles a socket.
    /// </summary>
    /// <remarks>
    /// Simply put, the entity need a C.P.M. message transport service. 
    /// Technically, the C.P.M. is simply a kind of customized http-post protocol.
    /// The complicated part is some sending process need to be asynchronously performed.
    /// </remarks>
    class MessageSink
    {
        #region Constructors

        MessageSink(string safeGUID, MessageAction action)
        {
            m_safeGUID = safeGUID;
            m_action = action;
        }

        /// <summary>
        /// Construction goes only through this factory, and MCPKernel creates a fresh sink for each
        /// send.
        /// </summary>
        public static MessageSink Create(string safeGUID, MessageAction action)
        {
            return new MessageSink(safeGUID, action);
        }
        #endregion Constructors

        #region Public methods

        public void AddOneMessage(Message msg)
        {
            m_messages.Add(msg);
        }

        /// <summary>
        /// Adds a handler which is notified when the messages are sent or fail.
        /// </summary>
        public void AddOneHandler(ISendMessageAsyncResult ar)
        {
            m_serverContextHandlers.Add(ar);
        }

        public void SendToDestination(object ctx)
        {
            // The state must be a CALLEDORConnectionInfo; any other object becomes null here.
            CALLEDORConnectionInfo calledorConnInfo = ctx as CALLEDORConnectionInfo;

            string safeGUID = m_safeGUID;

            MCPRequest req = new MCPRequest(calledorConnInfo, safeGUID, m_action);
            req.Content = _BuildMsgContent();
            MCPResponse resp = null;
            Exception exc = null;

            try
            {
                resp = req.MakeRequest();
            }
            catch (Exception e)
            {
                exc = e;
            }

            // Any exception from MakeRequest lands here, including the WebException for a non-200
            // status. Every handler sees the same exception instance.
            if(resp == null)
            {
                foreach(ISendMessageAsyncResult handler in m_serverContextHandlers)
                {
                    handler.OnError(exc);
                }
            }
            else
            {
                foreach (ISendMessageAsyncResult handler in m_serverContextHandlers)
                {
                    // All handlers share one MCPResponse and its single reader, so only one of
                    // them can consume the body.
                    handler.OnSuccess(resp);
                }
            }
        }

        public void SendToDestination()
        {
            SendToDestination(null);
        }

        private byte[] _BuildMsgContent()
        {
            using (MemoryStream strm = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(strm, Encoding.UTF8))
                {
                    foreach (Message msg in m_messages)
                    {
                        // Each message's network-order bytes are appended back to back, with no
                        // count, length prefix or separator between messages.
                        w.Write(msg.ToNetworkStream());
                    }

                    w.Flush();
                    w.Close();

                    // ToArray still works after Close, because a closed MemoryStream keeps its
                    // buffer.
                    return strm.ToArray();
                }
            }
         }
        #endregion Public methods

        #region Private fields

        private string m_safeGUID;
        private MessageAction m_action;
        private List<Message> m_messages = new List<Message>();
        private List<ISendMessageAsyncResult> m_serverContextHandlers = new List<ISendMessageAsyncResult>();
        #endregion Private fields
    }
}
