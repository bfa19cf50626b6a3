using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>Please use <see cref="CacheService"/> instead.</summary>
    public class SimpleLogQueue : ILogQueue
    {
        #region Constructors

        /// <param name="capacity">maximum capacity of this queue</param>
        public SimpleLogQueue(int capacity)
        {
            // Capacity is only a flush threshold; the lists keep growing past it if Add is called
            // without Flush.
            m_capacity = capacity;

            m_queue = new List<Message>(m_capacity);
            m_handlers = new List<ISendMessageAsyncResult>(m_capacity);
        }
        #endregion Constructors
        /// <summary>
        /// Add a message to the queue. Please use <see cref="CacheService"/> instead.
        /// </summary>
        /// <param name="log">A message to be queued for the next transmission</param>
        /// <param name="ar">the async result notified when the message is sent</param>
        public void Add(Message log, ISendMessageAsyncResult ar)
        {
            // Messages and handlers are kept in parallel lists, and Add appends to both so their
            // positions stay aligned.
            m_queue.Add(log);
            m_handlers.Add(ar);
        }

        /// <summary>
        /// Checks whether the queue has reached its capacity.
        /// </summary>
        /// <returns>true if the queue should be flushed</returns>
        public bool ReachFlushCondition()
        {
            // A capacity of zero or less makes this true even for an empty queue.
            return m_queue.Count >= m_capacity;
        }

        /// <param name="dest">destination queue which can accept this queued messages</param>
        public void Flush(ILogQueueFlushDestination dest)
        {
            // All messages are handed over before any handler. Both lists are cleared only after
            // both loops, so if dest throws nothing is cleared.
            foreach (Message msg in m_queue)
            {
                dest.AddOneMessage(msg);
            }
            foreach (ISendMessageAsyncResult handler in m_handlers)
            {
                dest.AddOneHandler(handler);
            }

            m_queue.Clear();
            m_handlers.Clear();
        }

        /// <summary>
        /// Get or set the capacity of this queue
        /// </summary>
        public int Capacity
        {
            get
            {
                return m_capacity;
            }
            set
            {
                m_capacity = value;
            }
        }

        /// <summary>
        /// Get the message count in this queue
        /// </summary>
        /// <value>message count</value>
        public int Count
        {
            get
            {
                return m_queue.Count;
            }
        }

        #region Private fields

        /// <summary>
        /// volatile makes a new capacity visible to other threads without a lock.
        /// </summary>
        volatile int m_capacity;
        List<Message> m_queue;
        List<ISendMessageAsyncResult> m_handlers;
        #endregion Private fields
    }
}
