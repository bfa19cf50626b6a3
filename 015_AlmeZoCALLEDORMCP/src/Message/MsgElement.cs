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
        /// <summary>
        /// Ids need not be unique in a message; a repeated id appears as one DataType.Multiple
        /// entry in id lookup.
        /// </summary>
        int ID { get; }
        DataType DataType { get; }

        /// <summary>
        /// Typed getters do no conversion. Reading another type throws InvalidCastException; for
        /// example, GetInt32 on an Int16 element.
        /// </summary>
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

}
