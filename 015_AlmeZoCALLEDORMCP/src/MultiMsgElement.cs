/*
 * Stands in for several elements that share one id. Message.Add replaces a lone element with this
 * container when a second element with the same id arrives, and it appends any later ones. Writing
 * emits each child in turn, so the wire form equals separate elements and parsing rebuilds the
 * container. Scalar getters read the first child, while GetElementArray exposes all of them.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Represents an element which has a id and some values
    /// </summary>
    class MultiMsgElement
        : AbstractMsgElement, IMsgElementArray
    {
        #region Constructors

        /// <summary>
        /// The id comes from the first element. The container always holds at least two children,
        /// since nothing removes them.
        /// </summary>
        public MultiMsgElement(MsgElement firstElement, MsgElement secondElement)
            : base(firstElement.ID, DataType.Multiple)
        {
            m_container.Add(firstElement);
            m_container.Add(secondElement);
        }

        #endregion Constructors

        #region Public methods

        public override void Write_HostOrder(BinaryWriter w)
        {
            foreach(MsgElement one in m_container)
            {
                one.Write_HostOrder(w);
            }
        }

        public override void Write_NetworkOrder(BinaryWriter w)
        {
            foreach (MsgElement one in m_container)
            {
                one.Write_NetworkOrder(w);
            }
        }

        public void Add(MsgElement one)
        {
            // Only the id is checked, so children may have different data types, e.g. an Int32 and
            // then a string under id 3. The getters then follow the first child's type.
            if(one.ID != m_id)
            {
                throw (new FatalException("Illegal call to MultiMsgElement.Add(), ids are not the same"));
            }

            m_container.Add(one);
        }

#pragma warning disable 1591
        public override int GetInt32()
        {
            // Reads only the first value: ids 3 = 10 and then 3 = 20 give 10. Index through
            // GetElementArray for the rest.
            return m_container[0].GetInt32();
        }

        public override uint GetUint32()
        {
            return m_container[0].GetUint32();
        }

        public override short GetInt16()
        {
            return m_container[0].GetInt16();
        }

        public override ushort GetUint16()
        {
            return m_container[0].GetUint16();
        }

        public override byte[] GetBytes()
        {
            return m_container[0].GetBytes();
        }

        public override Message GetGroup()
        {
            return m_container[0].GetGroup();
        }

        public override string GetString()
        {
            return m_container[0].GetString();
        }
#pragma warning restore 1591
        #endregion Public methods

        #region IMsgElementArray
        public override IMsgElementArray GetElementArray()
        {
            return this;
        }

        public MsgElement this[int index]
        {
            get { return m_container[index]; }
        }

        public int Count
        {
#pragma warning disable 1591
            get { return m_container.Count; }
#pragma warning restore 1591
        }

        public override long GetInt64()
        {
            return m_container[0].GetInt64();
        }

        public override ulong GetUint64()
        {
            return m_container[0].GetUint64();
        }

        #endregion IMsgElementArray

        #region Private fields
        private List<MsgElement> m_container = new List<MsgElement>();
        #endregion Private fields
    }
}
