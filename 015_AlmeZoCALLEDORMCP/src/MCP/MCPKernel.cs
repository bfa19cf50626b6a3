/*
 * Sends protocol messages to the server on thread-pool threads and lets callers either wait for
 * the response or be called back with it. A single-message send first runs the registered client
 * filters in registration order; a filter can drop the send, fake success or stop further
 * filtering. The send itself builds a MessageSink holding the messages and one
 * SendMessageAsyncResult, queues the sink's SendToDestination with the connection info, and
 * returns the async result at once. EndSendMessage blocks on that result and turns a recorded
 * error into MCPException. Server-side command handlers live in a registry shared with the
 * CommandQueryer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Entry point to send C.P.M. messages 
    /// </summary>
    public class MCPKernel
        : IDisposable
    {
        #region Constructors

        public MCPKernel(string entityGuid, CALLEDORConnectionInfo calledorConnInfo)
        {
            m_entityGuid = entityGuid;
            m_CALLEDORConnInfo = calledorConnInfo;
            // Field initializers run before this body, so m_serverHandlers already exists here.
            // The queryer holds the same registry object, so handlers registered later through
            // RegisterServerMsgHandler are visible to it.
            m_cmdQueryer = new CommandQueryer(m_CALLEDORConnInfo, m_entityGuid, m_serverHandlers);
        }
        #endregion Constructors

        #region Public methods

        public MCPResponse SendMessage(MessageAction action, Message msg, int timeoutSecond)
        {
            IAsyncResult ar = _BeginSendMessage(action, msg, null, null, MsgMode.Sync);

            // The wait is in milliseconds, e.g. timeoutSecond 30 waits 30000 ms. On timeout
            // nothing here cancels the queued send; it still runs and completes the async result
            // later.
            if(false == ar.AsyncWaitHandle.WaitOne(timeoutSecond*1000, false))
            {
                throw(new TimeoutException("CALLEDOR server does not respond in specified period"));
            }

            // The handle is already signaled here, so EndSendMessage returns without blocking and
            // only checks for an error.
            return EndSendMessage(ar);
        }

        /// <exception cref="MCPException">Thrown when both sender and remote responser fail.</exception>
        public MCPResponse SendMessage(MessageAction action, List<Message> msgs, int timeoutSecond)
        {
            // The list path does not consult the client filters; all messages go into one sink and
            // therefore into one request body.
            IAsyncResult ar = _BeginSendMessage(action, msgs, null, null, MsgMode.Sync);

            if (false == ar.AsyncWaitHandle.WaitOne(timeoutSecond * 1000, false))
            {
                throw (new TimeoutException("CALLEDOR server does not respond in specified period"));
            }

            return EndSendMessage(ar);
        }

        private IAsyncResult _BeginSendMessage(MessageAction action, List<Message> msgs, SendMessageHandler handler, object state, MsgMode mode)
        {
            SendMessageAsyncResult ar = new SendMessageAsyncResult(handler, state);
            
            MessageSink sink = MessageSink.Create(m_entityGuid, action);
            sink.AddOneHandler(ar);

            foreach(Message msg in msgs)
            {
                sink.AddOneMessage(msg);
            }

            // The connection info is passed as the work item's state object, and SendToDestination
            // casts it back.
            bool bRet = ThreadPool.QueueUserWorkItem(new WaitCallback(sink.SendToDestination), m_CALLEDORConnInfo);

            if (!bRet)
            {
                throw(new MCPException("Unknown error: Cannot queue the send msg task to System.Threading.ThreadPool."));
            }

            return ar;
        }

        public IAsyncResult BeginSendMessage(MessageAction action, Message msg)
        {
            return _BeginSendMessage(action, msg, null, null, MsgMode.Asycn);
        }

        /// <seealso cref="MCPKernel.BeginSendMessage(MessageAction,Message,SendMessageHandler,object)"/>
        public IAsyncResult BeginSendMessage(MessageAction action, Message msg, SendMessageHandler handler, object state)
        {
            return _BeginSendMessage(action, msg, handler, state, MsgMode.Asycn);
        }

        private IAsyncResult _BeginSendMessage(MessageAction action, Message msg, SendMessageHandler handler, object state, MsgMode mode)
        {
            SendMessageAsyncResult ar = new SendMessageAsyncResult(handler, state);

            // Filters are visited in registration order, and a filter that is not interested is
            // skipped. NextFilter falls through to the next filter.
            foreach(IClientMsgFilter filter in m_clientFilters)
            {
                if(filter.IsInterested(action, mode))
                {
                    FollowUpAction fuResult = filter.ProcMsg(msg, ar);
                    if(fuResult == FollowUpAction.NoSend_NoNextFilter)
                    {
                        // Nothing is sent and ar is returned as it is. It completes only if the
                        // filter itself called OnSuccess or OnError on it; otherwise the
                        // synchronous SendMessage ends in TimeoutException.
                        return ar;
                    }
                    else if(fuResult == FollowUpAction.FakeSendSuccess)
                    {
                        // The filter may already have completed ar. If it has not, ar succeeds
                        // with a null Response, so callers of EndSendMessage can receive null.
                        if (!ar.IsCompleted) ar.OnSuccess(null);
                        return ar;
                    }
                    else if(fuResult == FollowUpAction.Send_NoNextFilter)
                    {
                        break;
                    }
                }
            }

            MessageSink sink = MessageSink.Create(m_entityGuid, action);
            sink.AddOneHandler(ar);
            sink.AddOneMessage(msg);

            bool bRet = ThreadPool.QueueUserWorkItem(new WaitCallback(sink.SendToDestination), m_CALLEDORConnInfo);

            if(!bRet)
            {
                throw(new MCPException("Unknown error: Cannot queue the send msg task to System.Threading.ThreadPool."));
            }

            return ar;
        }

        /// <summary>
        /// Waits for an asynchronous send to finish and returns its response.
        /// </summary>
        /// <returns>returns <see cref="MCPResponse"/> </returns>
        /// <param name="result">the async result returned by BeginSendMessage</param>
        /// <exception cref="MCPException">Thrown when both sender and remote responser fail.</exception>
        public MCPResponse EndSendMessage(IAsyncResult result)
        {
            // Only results created by this class can be ended; any other IAsyncResult makes this
            // cast throw InvalidCastException.
            SendMessageAsyncResult ar = (SendMessageAsyncResult)result;

            // Waits with no timeout, so this returns only after OnSuccess or OnError has run.
            bool bRet = ar.AsyncWaitHandle.WaitOne();
            if (!bRet)
            {
                throw (new MCPException("Unknown error: ManualResetEvent.WaitOne returned false."));
            }

            if (ar.Error != null)
            {
                throw (new MCPException("Unable to send message", ar.Error));
            }

            return ar.Response;
        }

        /// <param name="filter">client filter instance to be registered</param>
        /// <exception cref="DuplicateKeyException">You can register a client filter instance into kernel only once.</exception>
        public void RegisterClientMsgFilter(IClientMsgFilter filter)
        {
            // Duplicate detection uses the registry's list lookup, which relies on the filter's
            // Equals; by default that is reference equality.
            m_clientFilters.Add(filter);
        }

        #region Message dispatching

        public void RegisterServerMsgHandler(uint cmdId, ServerMsgHandler handler)
        {
            // A second handler for the same cmdId replaces the first.
            m_serverHandlers.Set(cmdId, handler);
        }

        public void StartQueryCommand(int period)
        {
            m_cmdQueryer.Start(period);
        }
        #endregion Message dispatching
        #endregion Public methods

        #region Public properties

        public string EntityGuid { get { return m_entityGuid; } }
        public CALLEDORConnectionInfo CALLEDORInfo { get { return m_CALLEDORConnInfo; } }
        #endregion Public properties


        /// <summary>
        /// You should always call this method after finish using MCP Kernel, to release unmanaged resource.
        /// </summary>
        public virtual void Dispose()
        {
            m_cmdQueryer.Dispose();
        }

        #region Private fields
        CommandQueryer m_cmdQueryer;

        private string m_entityGuid;
        private CALLEDORConnectionInfo m_CALLEDORConnInfo;
        private ClientMsgFilterRegistry m_clientFilters = new ClientMsgFilterRegistry();
        private ServerMsgHandlerRegistry m_serverHandlers = new ServerMsgHandlerRegistry();
        #endregion Private fields
    }
}
