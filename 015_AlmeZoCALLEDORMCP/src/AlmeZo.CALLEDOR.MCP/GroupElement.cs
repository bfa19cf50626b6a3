/*
 * Holds a nested Message as a single element and writes it as a pair of tags around the nested
 * message's own elements. Both the start tag and the end tag carry the element id and no length
 * field, so a reader finds the end of the group only by matching the id. The parser does that
 * matching through GroupContext. Reading a group back happens in the Message parser, not in this
 * class.
 */
using System;
using System.IO;
using System.Net;

namespace AlmeZo.CALLEDOR.MCP
{
    class GroupElement : AbstractMsgElement
    {
        #region Constructors

        public GroupElement(int id, Message data)
            : base(id, DataType.GroupStart)
        {
            m_msgData = data;
        }
        #endregion Constructors

        #region Public methods

#pragma warning disable 1591
        public override void Write_NetworkOrder(BinaryWriter w)
        {
            // group start element
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            // No length follows the start tag. Example in network order on a little-endian host,
            // for group id 5 holding Int32 id 1 with value 9: 00000005 00000064, then 00000001
            // 00000006 00000009, then 00000005 00000065.
            w.Write(IPAddress.HostToNetworkOrder((int)DataType.GroupStart));

			// nested elements
            m_msgData.Write_NetworkOrder(w);

			// group end element
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)DataType.GroupEnd));
        }

        public override void Write_HostOrder(BinaryWriter w)
        {
            // group start element
            w.Write(m_id);
            w.Write((int)DataType.GroupStart);

            // nested elements
            m_msgData.Write_HostOrder(w);

            // group end element
            w.Write(m_id);
            w.Write((int)DataType.GroupEnd);
        }

        public override int GetInt32() { throw new System.InvalidCastException(); }
        public override uint GetUint32() { throw new System.InvalidCastException(); }
        public override short GetInt16() { throw new System.InvalidCastException(); }
        public override ushort GetUint16() { throw new System.InvalidCastException(); }
        public override byte[] GetBytes() { throw new System.InvalidCastException(); }
        public override Message GetGroup() { return m_msgData; }
        public override string GetString() { throw new System.InvalidCastException(); }
        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }

        public override bool Equals(object obj)
        {
            GroupElement that = obj as GroupElement;
            // Group equality delegates to Message.Equals, which compares the nested element lists
            // in order, so the same values in a different order are unequal.
            return that!=null && m_id == that.m_id &&
                m_type == that.m_type && m_msgData.Equals(that.m_msgData);
        }

        public override long GetInt64() { throw new System.InvalidCastException(); }
        public override ulong GetUint64() { throw new System.InvalidCastException(); }
#pragma warning restore 1591
        #endregion Public methods

        #region Private object fields

        private Message m_msgData;
        #endregion Private object fields
    }
}
