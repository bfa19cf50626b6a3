/*
 * Pairs a message with an integer id, both fixed at construction and exposed read-only.
 */
namespace AlmeZo.CALLEDOR.MCP
{
    public class MessageEventArgs
    {
        private Message m_msg;
        private int m_id;

        public MessageEventArgs(Message msg, int id)
        {
            m_msg = msg;
            m_id = id;
        }

        public Message Msg
        {
            get { return m_msg; }
        }

        public int ID
        {
            get { return m_id; }
        }
    }
}
