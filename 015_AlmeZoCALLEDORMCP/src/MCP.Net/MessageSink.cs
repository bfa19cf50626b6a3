/*
 * Batches length-prefixed messages into one request body, sends them as a single request, and
 * reports the outcome to every registered async result. A process-wide semaphore caps how many
 * sinks exist at once. Create waits for a slot, and SendToDestination returns that slot through
 * Recycle when it finishes, whether the send succeeded or failed.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Threading;

namespace AlmeZo.CALLEDOR.MCP
{
    public class MessageSink : ILogQueueFlushDestination
    {
        /// <summary>
        /// The default cap is 1000 live sinks; only SetConcurrentCount replaces it.
        /// </summary>
        private static Semaphore s_sem = new Semaphore(1000, 1000);
        private static bool s_created = false;

        public static MessageSink Create(string senderGUID, MessageAction action)
        {
            s_created = true;
            // Blocks the caller while the cap is reached, until some sink finishes its send and
            // calls Recycle.
            s_sem.WaitOne();
            return new MessageSink(senderGUID, action);
        }

        /// <summary>
        /// 设置最大 MessageSink 实例数
        /// 必须在创建任何 MessageSink 实例前设置
        /// </summary>
        /// <param name="count">count 必须大于 0 </param>
        public static void SetConcurrentCount(int count)
        {
            // s_created is set by the first Create, even before that call gets a slot, so any call
            // after that point throws.
            if (s_created)
            {
                throw new MCPException("SetConcurrentCount must be called before any instance is created.");
            }
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException("count must be greater than zero");
            }
            s_sem = new Semaphore(count, count);
        }

        public static void Recycle(MessageSink sink)
        {
            s_sem.Release();
        }

        private BinaryWriter m_writer;
        private List<ISendMessageAsyncResult> m_handlers = new List<ISendMessageAsyncResult>();
        private MessageAction m_action;
        private string m_senderGUID;
        private MCPResponse m_response;
        private int m_count;
        private MemoryStream m_stream = new MemoryStream();

        private MessageSink(string senderGUID, MessageAction action)
        {
            m_senderGUID = senderGUID;
            m_writer = new BinaryWriter(m_stream); // default using utf-8
            m_action = action;
            m_count = 0;
        }

        public void AddOneMessage(Message msg)
        {
            Byte[] raw = msg.ToNetworkStream();
            // Each message is framed by its byte length as a big-endian Int32; for example, a
            // 10-byte message is preceded by 00 00 00 0A.
            m_writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)raw.Length));
            m_writer.Write(raw);
            m_writer.Flush();
            m_count++;
        }

        public void AddOneHandler(ISendMessageAsyncResult ar)
        {
            m_handlers.Add(ar);
        }

        public MCPResponse Response
        {
            get
            {
                return m_response;
            }
        }

        public int Count
        {
            get
            {
                return m_count;
            }
        }

        #region ILogQueueFlushDestination 成员

        public void SendToDestination(object state)
        {
            try
            {
                // state must be the connection info. A wrong type throws here and is reported to
                // the handlers as an error, like any send failure.
                CALLEDORConnectionInfo calledor = (CALLEDORConnectionInfo)state;

                MCPRequest request = new MCPRequest(calledor, m_senderGUID, m_action);
                request.Content = m_stream.ToArray();
                request.TimeoutSec = 60;
                m_response = request.MakeRequest();
                _NotifyAsyncComplete(m_response);
            }
            catch (Exception e)
            {
                _NotifyAsyncException(e);
            }
            // Reached after both the success and the error path, so the slot taken in Create is
            // returned either way.
            MessageSink.Recycle(this);
        }

        private void _NotifyAsyncException(Exception e)
        {
            foreach (var handler in m_handlers)
            {
                // A throwing handler is ignored so the remaining handlers are still notified.
                try
                {
                    handler.OnError(e);
                }
                catch (Exception)
                {
                }
            }
        }

        private void _NotifyAsyncComplete(MCPResponse response)
        {
            foreach (var handler in m_handlers)
            {
                try
                {
                    handler.OnSuccess(response);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }
}
