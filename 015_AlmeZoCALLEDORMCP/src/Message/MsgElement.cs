using System;
using System.IO;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Encapsulates a Message-Element
    /// </summary>
    /// <seealso cref="Message"/>
    /// <seealso cref="GetInt32"/>
    /// <seealso cref="GetUint32"/>
    /// <seealso cref="GetInt16"/>
    /// <seealso cref="GetUint16"/>
    /// <seealso cref="GetBytes"/>
    /// <seealso cref="GetGroup"/>
    /// <seealso cref="GetString"/>
    public interface MsgElement
    {
        int ID { get; }
        DataType DataType { get; }

        int GetInt32();
        uint GetUint32();
        short GetInt16();
        ushort GetUint16();
        byte[] GetBytes();
        Message GetGroup();
        string GetString();
        long GetInt64();
        ulong GetUint64();
        IMsgElementArray GetElementArray();
        void Write_NetworkOrder(BinaryWriter writer);
        void Write_HostOrder(BinaryWriter writer);
    }

    abstract class AbstractMsgElement : MsgElement
    {
        public AbstractMsgElement(int id, DataType type)
        {
            m_id = id;
            m_type = type;
        }

        public int ID { get { return m_id; } }
        public DataType DataType { get { return m_type; } }

        public abstract Int32 GetInt32();
        public abstract UInt32 GetUint32();
        public abstract Int16 GetInt16();
        public abstract UInt16 GetUint16();
        public abstract Byte[] GetBytes();
        public abstract Message GetGroup();
        public abstract string GetString();
        public abstract Int64 GetInt64();
        public abstract UInt64 GetUint64();
        public abstract IMsgElementArray GetElementArray();
        public abstract void Write_NetworkOrder(BinaryWriter w);
        public abstract void Write_HostOrder(BinaryWriter w);

        #region Private fields
        protected int m_id;
        protected DataType m_type;
        #endregion Private fields

    }
}
