/*
 * Holds the outcome of one asynchronous message send: a reply or an exception, the caller's state
 * object and a wait handle. Whichever of OnSuccess or OnError is called stores its result, marks
 * the operation finished, releases waiters and then calls the optional completion callback.
 */
using System;
using System.Threading;

namespace AlmeZo.CALLEDOR.MCP
{
    class SendMessageAsyncResult : ISendMessageAsyncResult
    {
        #region Public methods

        /// <summary>
        /// The event starts unsignaled, so AsyncWaitHandle blocks until OnSuccess or OnError runs;
        /// a null handler just means no callback.
        /// </summary>
        public SendMessageAsyncResult(SendMessageHandler handler, object state)
        {
            m_handler = handler;
            m_asyncState = state;
            m_sentDone = new ManualResetEvent(false);
        }
        #endregion Public methods

        #region Public properties

        public Exception Error
        {
            get
            {
                return m_error;
            }
        }

        public MCPResponse Response
        {
            get
            {
                return m_response;
            }
        }

        #endregion Public properties

        #region IAsyncResult Members

        public object AsyncState
        {
            get { return m_asyncState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_sentDone; }
        }

        public bool CompletedSynchronously
        {
            // Always false, since completion is only signaled through OnSuccess or OnError.
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return m_isFinished; }
        }

        #endregion

        #region ISendMessageAsyncResult Members

        /// <summary>
        /// The handler runs on the thread calling this method, after Set, so a waiter on
        /// AsyncWaitHandle may resume while the handler is still running.
        /// </summary>
        public void OnSuccess(MCPResponse response)
        {
            m_response = response;
            m_isFinished = true; // after the response, which IsCompleted promises
            m_sentDone.Set();

            if (m_handler != null)
            {
                m_handler(this);
            }
        }

        public void OnError(Exception e)
        {
            // Response is left unchanged here, so callers should check Error first.
            m_error = e;
            m_isFinished = true; // after the error, which IsCompleted promises
            m_sentDone.Set(); // must next to the assignment e

            if (m_handler != null)
            {
                m_handler(this);
            }
        }

        #endregion ISendMessageAsyncResult Members

        #region Private fields

        Exception m_error;

        private volatile bool m_isFinished;
        private ManualResetEvent m_sentDone;
        private MCPResponse m_response;
        private SendMessageHandler m_handler;
        private object m_asyncState;

        #endregion Private fields
    }
}
