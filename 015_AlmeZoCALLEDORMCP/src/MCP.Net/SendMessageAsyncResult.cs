/*
 * Completion record for an asynchronous send that implements IAsyncResult. OnSuccess or OnError
 * stores the outcome, then sets a manual-reset event that AsyncWaitHandle and IsCompleted expose,
 * and then invokes the optional callback with this object.
 */
using System;
using System.Threading;

namespace AlmeZo.CALLEDOR.MCP
{
    internal class SendMessageAsyncResult : ISendMessageAsyncResult
    {
        private object m_state;
        private ManualResetEvent m_completedEvent = new ManualResetEvent(false);
        private SendMessageHandler m_handler;
        private MCPResponse m_response;
        /// <summary>
        /// Error stays null after a success, and Response stays null after an error.
        /// </summary>
        private volatile Exception m_error;

        public SendMessageAsyncResult(SendMessageHandler handler, object state)
        {
            this.m_handler = handler;
            this.m_state = state;
        }

        #region IAsyncResult 成员

        public object AsyncState
        {
            get { return m_state; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_completedEvent; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            // A zero timeout makes this a non-blocking check of whether the event has been set.
            get { return m_completedEvent.WaitOne(0, true); }
        }

        #endregion

        public MCPResponse Response
        {
            get { return m_response; }
        }

        public void OnSuccess(MCPResponse response)
        {
            // The outcome is stored before the event is set, so it is already in place for a
            // thread that wakes on AsyncWaitHandle.
            this.m_response = response;
            this.m_completedEvent.Set();
            if (m_handler != null)
            {
                m_handler.Invoke(this);
            }
        }

        public void OnError(Exception e)
        {
            this.m_error = e;
            this.m_completedEvent.Set();
            if (m_handler != null)
            {
                m_handler.Invoke(this);
            }
        }

        #region ISendMessageAsyncResult 成员
        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>The error.</value>
        public Exception Error
        {
            get { return m_error; }
        }

        #endregion
    }
}
