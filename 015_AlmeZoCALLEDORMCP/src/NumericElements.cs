/*
 * Fixed-size numeric elements for 16-bit and 32-bit signed and unsigned values. Each writes a
 * 4-byte id, the 4-byte type code and the value itself with no length field, either as it is or
 * converted with IPAddress.HostToNetworkOrder. The static From methods read just the value,
 * because the parser has already consumed the id and the type. Every getter except the one
 * matching the stored type throws InvalidCastException, even where the value would widen without
 * loss.
 */
using System;
using System.IO;
using System.Net;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Two-byte signed value, type code 4; the wire record is 10 bytes: id, type and value.
    /// </summary>
    class Int16Element : AbstractMsgElement
    {
        public Int16Element(int id, short data)
            : base(id, DataType.Int16)
        {
            m_data = data;
        }

        #region MsgElement Member

        public override void Write_HostOrder(BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((int)m_type);
            // BinaryWriter writes little-endian, so id 7 with value 258 becomes 07 00 00 00, 04 00
            // 00 00, 02 01.
            w.Write(m_data);
        }

        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));
            // On a little-endian host each field is byte-swapped first, so id 7 with value 258
            // becomes 00 00 00 07, 00 00 00 04, 01 02.
            w.Write(IPAddress.HostToNetworkOrder(m_data));
        }

        public static Int16Element FromHostOrderBuffer(int id, BinaryReader reader)
        {
            // Exactly two bytes are read. A truncated buffer makes ReadInt16 throw
            // EndOfStreamException, which is not wrapped in IllFormatException here, unlike in the
            // length-prefixed elements.
            return new Int16Element(id, reader.ReadInt16());
        }

        public static Int16Element FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            return new Int16Element(id, IPAddress.NetworkToHostOrder(reader.ReadInt16()));
        }

#pragma warning disable 1591
        /// <summary>
        /// Strict typing: only GetInt16 returns a value. The wider GetInt32 and GetInt64 throw even
        /// though a short fits.
        /// </summary>
        public override Int32 GetInt32() { throw new System.InvalidCastException(); }
        public override UInt32 GetUint32() { throw new System.InvalidCastException(); }
        public override UInt16 GetUint16() { throw new System.InvalidCastException(); }
        public override String GetString() { throw new System.InvalidCastException(); }
        /// <summary>
        /// Wraps this element so callers can treat single and repeated ids alike, with Count 1.
        /// </summary>
        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }
        public override Message GetGroup() { throw new System.InvalidCastException(); }
        public override Int16 GetInt16() { return m_data; }
        public override Byte[] GetBytes() { throw new System.InvalidCastException(); }
        public override Int64 GetInt64() { throw new System.InvalidCastException(); }
        public override UInt64 GetUint64() { throw new System.InvalidCastException(); }

        public override bool Equals(object obj)
        {
            Int16Element that = obj as Int16Element;
            // Equal only to another Int16Element with the same id and value; an Int32Element
            // holding the same number is unequal.
            return that != null
                && m_id == that.m_id
                && m_type == that.m_type
                && m_data == that.m_data;
        }
#pragma warning restore 1591
        #endregion
        #region Private fields
        private short m_data;
        #endregion Private fields
    }

    /// <summary>
    /// Two-byte unsigned value, type code 5; its network form swaps bytes through a signed short.
    /// </summary>
    class UInt16Element : AbstractMsgElement
    {
        public UInt16Element(int id, ushort data)
            : base(id, DataType.Uint16)
        {
            m_data = data;
        }

        #region MsgElement Members

        public override void Write_HostOrder(BinaryWriter w)
        {
            w.Write(m_id);
            // The type code is written as an int, so it takes four bytes on the wire before the
            // two-byte value.
            w.Write((int)m_type);

            w.Write(m_data);
        }

        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));

            // There is no ushort overload, so the value is cast to short; the bits survive.
            // Example on a little-endian host: 65534 becomes (short)-2, is swapped to -257 and is
            // written as FF FE.
            w.Write(IPAddress.HostToNetworkOrder((short)m_data));
        }
        public static UInt16Element FromHostOrderBuffer(int id, BinaryReader reader)
        {
            return new UInt16Element(id, reader.ReadUInt16());
        }

        public static UInt16Element FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            short dataInNetworkOrder = reader.ReadInt16();

            // Reverses the write: FF FE is read as -257, swapped to -2, and cast to 65534 in the
            // default unchecked context.
            return new UInt16Element(id, (ushort)IPAddress.NetworkToHostOrder(dataInNetworkOrder));
        }

#pragma warning disable 1591
        public override Int32 GetInt32() { throw new System.InvalidCastException(); }
        public override UInt32 GetUint32() { throw new System.InvalidCastException(); }
        public override Int16 GetInt16() { throw new System.InvalidCastException(); }

        public override UInt16 GetUint16()
        {
            return m_data;
        }

        public override Byte[] GetBytes() { throw new System.InvalidCastException(); }
        public override String GetString() { throw new System.InvalidCastException(); }
        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }
        public override Message GetGroup() { throw new System.InvalidCastException(); }
        public override Int64 GetInt64() { throw new System.InvalidCastException(); }
        public override UInt64 GetUint64() { throw new System.InvalidCastException(); }

        public override bool Equals(object obj)
        {
            UInt16Element that = obj as UInt16Element;
            return that != null && m_id == that.m_id && m_type == that.m_type && m_data == that.m_data;
        }
#pragma warning restore 1591
        #endregion

        #region Private fields
        private ushort m_data;
        #endregion Private fields
    }

    /// <summary>
    /// Four-byte signed value, type code 6; the record is 12 bytes.
    /// </summary>
    class Int32Element : AbstractMsgElement
    {
        public Int32Element(int id, int data)
            : base(id, DataType.Int32)
        {
            m_data = data;
        }

        #region MsgElement Members

        public override void Write_HostOrder(BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((int)m_type);

            w.Write(m_data);
        }

        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));

            // Example: value 9 on a little-endian host is written as 00 00 00 09, whereas host
            // order writes 09 00 00 00.
            w.Write(IPAddress.HostToNetworkOrder(m_data));
        }

        public static Int32Element FromHostOrderBuffer(int id, BinaryReader reader)
        {
            // Reads the bytes Write_HostOrder produced, little-endian through BinaryReader,
            // whatever the machine. A short buffer throws EndOfStreamException.
            return new Int32Element(id, reader.ReadInt32());
        }

        public static Int32Element FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            return new Int32Element(id, IPAddress.NetworkToHostOrder(reader.ReadInt32()));
        }

#pragma warning disable 1591
        /// <summary>
        /// The only getter that answers; GetUint32 throws even for non-negative values.
        /// </summary>
        public override Int32 GetInt32()
        {
            return m_data;
        }

        public override UInt32 GetUint32() { throw new System.InvalidCastException(); }
        public override Int16 GetInt16() { throw new System.InvalidCastException(); }
        public override UInt16 GetUint16() { throw new System.InvalidCastException(); }
        public override Byte[] GetBytes() { throw new System.InvalidCastException(); }
        public override String GetString() { throw new System.InvalidCastException(); }
        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }
        public override Message GetGroup() { throw new System.InvalidCastException(); }
        public override Int64 GetInt64() { throw new System.InvalidCastException(); }
        public override UInt64 GetUint64() { throw new System.InvalidCastException(); }

        public override bool Equals(object obj)
        {
            Int32Element that = obj as Int32Element;
            // Requires the same id and value; an Int16Element with an equal number and id is not
            // equal.
            return that != null
                && m_id == that.m_id
                && m_type == that.m_type
                && m_data == that.m_data;
        }
#pragma warning restore 1591
        #endregion

        #region Private fields
        private int m_data;
        #endregion Private fields
    }

    /// <summary>
    /// Four-byte unsigned value, type code 7, also a 12-byte record.
    /// </summary>
    class UInt32Element : AbstractMsgElement
    {
        public UInt32Element(int id, uint data)
            : base(id, DataType.Uint32)
        {
            m_data = data;
        }

        #region MsgElement Members

        public override void Write_HostOrder(BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((int)m_type);
            w.Write(m_data);
        }

        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));
            // Cast to int because HostToNetworkOrder has no uint overload. For example, 4294967295
            // becomes -1 and is written as FF FF FF FF, with all bits kept.
            w.Write(IPAddress.HostToNetworkOrder((int)m_data));
        }

        public static UInt32Element FromHostOrderBuffer(int id, BinaryReader reader)
        {
            // The raw four bytes are read as uint, so a value written by Write_HostOrder needs no
            // cast.
            return new UInt32Element(id, reader.ReadUInt32());
        }

        public static UInt32Element FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            int dataInNetworkOrder = reader.ReadInt32();

            // Reverses the write: the swapped int is cast back to uint, so -1 returns 4294967295.
            return new UInt32Element(id, (uint)IPAddress.NetworkToHostOrder(dataInNetworkOrder));
        }

#pragma warning disable 1591
        public override Int32 GetInt32() { throw new System.InvalidCastException(); }

        public override UInt32 GetUint32()
        {
            return m_data;
        }

        public override Int16 GetInt16() { throw new System.InvalidCastException(); }
        public override UInt16 GetUint16() { throw new System.InvalidCastException(); }
        public override Byte[] GetBytes() { throw new System.InvalidCastException(); }
        public override String GetString() { throw new System.InvalidCastException(); }
        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }
        public override Message GetGroup() { throw new System.InvalidCastException(); }
        public override Int64 GetInt64() { throw new System.InvalidCastException(); }
        public override UInt64 GetUint64() { throw new System.InvalidCastException(); }

        public override bool Equals(object obj)
        {
            UInt32Element that = obj as UInt32Element;
            // Compares unsigned values, so this never equals an Int32Element holding -1.
            return that != null && m_id == that.m_id && m_type == that.m_type && m_data == that.m_data;
        }
#pragma warning restore 1591
        #endregion

        #region Private fields
        private uint m_data;
        #endregion Private fields
    }
}
