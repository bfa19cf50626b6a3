/*
 * Identifies one log version by its kind, message ID and major and minor strings. It also
 * precomputes the XPath that LogMetaHelper uses to find that version's Dequeue node.
 */
using System;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class LogSignature
    {
        private int m_msgId;
        private string m_major;
        private string m_minor;
        private string m_label;
        private string m_name;
        private string m_xpathOfDequeueNode;
        private LogType m_logType;

        public LogSignature(string tag, int msgId, string major, string minor)
        {
            m_msgId = msgId;
            m_major = major;
            m_minor = minor;
            m_name = "";
            // With ID 12, major "1" and minor "0", Label is "12,1,0".
            m_label = string.Format("{0},{1},{2}", m_msgId, m_major, m_minor);
            // The tag is parsed into LogType ignoring case and throws ArgumentException when it
            // names no member. The XPath keeps the tag's original spelling, and
            // formatXPathOfDequeueNode must run after the fields it reads have been set.
            m_logType = (LogType)Enum.Parse(typeof(LogType), tag, true);
            m_xpathOfDequeueNode = formatXPathOfDequeueNode(tag);
        }

        public LogSignature(string tag, int msgId, string major, string minor, string name)
        {
            m_msgId = msgId;
            m_major = major;
            m_minor = minor;
            m_name = name;
            m_label = string.Format("{0},{1},{2}", m_msgId, m_major, m_minor);
            m_logType = (LogType)Enum.Parse(typeof(LogType), tag, true);
            m_xpathOfDequeueNode = formatXPathOfDequeueNode(tag);
        }

        public LogType LogType
        {
            get { return m_logType; }
        }

        public int MsgId
        {
            get { return m_msgId; }
        }

        public string Label
        {
            get { return m_label; }
        }

        public string XPathOfDequeueNode
        {
            get { return m_xpathOfDequeueNode; }
        }

        /// <summary>
        /// Format: LogName(MsgId) v Major.Minor
        /// </summary>
        public override string ToString()
        {
            // With name "Foo", ID 12, major "1" and minor "0" this returns "Foo(12) v1.0". The
            // four-argument constructor leaves the name empty, which gives "LogId:12 v1.0".
            if (m_name.Length > 0)
                return string.Format("{0}({3}) v{1}.{2}", m_name, m_major, m_minor, m_msgId);
            else
                return string.Format("LogId:{0} v{1}.{2}", m_msgId, m_major, m_minor);
        }

        private string formatXPathOfDequeueNode(string tag)
        {
            // For tag "BatchLog", ID 12, major "1" and minor "0" this yields
            // "//BatchLog[@msgID='12']/Version[@major='1'][@minor='0']/Dequeue".
            return string.Format("//{3}[@msgID='{0}']/Version[@major='{1}'][@minor='{2}']/Dequeue", m_msgId, m_major, m_minor, tag);
        }
        
    }
}
