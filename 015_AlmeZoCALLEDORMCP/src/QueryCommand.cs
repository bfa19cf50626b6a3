using System;

#pragma warning disable 1591
namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Int64 element with an eight-byte body and no length prefix.
    /// </summary>
    class Int64Element : AbstractMsgElement
    {
        #region Constructors

        public Int64Element(int id, long data)
            : base(id, DataType.Int64)
        {
            m_data = data;
        }

        #endregion Constructors

        #region MsgElement Members

        private long m_data;

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((int)m_type);
            // Eight bytes, little-endian, as BinaryWriter always writes.
            w.Write(m_data);
        }

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((int)m_type));
            // Example: 1 is written as 00 00 00 00 00 00 00 01 on a little-endian host.
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_data));
        }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Int32 GetInt32() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override UInt32 GetUint32() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Int16 GetInt16() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override UInt16 GetUint16() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override byte[] GetBytes() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override String GetString() { throw new System.InvalidCastException(); }

        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Message GetGroup() { throw new System.InvalidCastException(); }

        /// <summary>
        /// The only accessor that succeeds; GetInt32 never narrows, even for small values.
        /// </summary>
        public override Int64 GetInt64()
        {
            return m_data;
        }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override UInt64 GetUint64() { throw new System.InvalidCastException(); }

        public static Int64Element FromHostOrderBuffer(int id, System.IO.BinaryReader reader)
        {
            // An element cut short throws EndOfStreamException, not IllFormatException.
            return new Int64Element(id, reader.ReadInt64());
        }

        public static Int64Element FromNetworkOrderBuffer(int id, System.IO.BinaryReader reader)
        {
            // Reads the raw long and swaps it back to host order.
            return new Int64Element(id, System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt64()));
        }


        /// <summary>
        /// Requires the same id and value; an Int64 never equals a UInt64 holding the same number.
        /// </summary>
        public override bool Equals(object obj)
        {
            Int64Element that = obj as Int64Element;
            return that != null && m_id == that.m_id && m_type == that.m_type && m_data == that.m_data;
        }
        #endregion
    }

    /// <summary>
    /// UInt64 element with an eight-byte body and no length prefix.
    /// </summary>
    class UInt64Element : AbstractMsgElement
    {
        #region Constructors

        public UInt64Element(int id, ulong data)
            : base(id, DataType.Uint64)
        {
            m_data = data;
        }

        #endregion Constructors
        #region MsgElement Members

        private ulong m_data;

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((int)m_type);
            // Eight bytes, little-endian, as BinaryWriter always writes.
            w.Write(m_data);
        }

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((int)m_type));

            // Goes through long because HostToNetworkOrder has no unsigned overload; the casts
            // keep the bits. Example: ulong.MaxValue becomes -1 and is written as eight FF bytes.
            w.Write((ulong)System.Net.IPAddress.HostToNetworkOrder((long)m_data));
        }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Int32 GetInt32() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override UInt32 GetUint32() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Int16 GetInt16() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override UInt16 GetUint16() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override byte[] GetBytes() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override String GetString() { throw new System.InvalidCastException(); }

        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Message GetGroup() { throw new System.InvalidCastException(); }

        /// <exception cref="InvalidCastException">Thrown due to incompatible con data type with desired one</exception>
        public override Int64 GetInt64() { throw new System.InvalidCastException(); }

        /// <summary>
        /// The only accessor that succeeds; GetInt64 throws even when the value would fit.
        /// </summary>
        public override UInt64 GetUint64()
        {
            return m_data;
        }

        public static UInt64Element FromHostOrderBuffer(int id, System.IO.BinaryReader reader)
        {
            // An element cut short throws EndOfStreamException, not IllFormatException.
            return new UInt64Element(id, reader.ReadUInt64());
        }

        public static UInt64Element FromNetworkOrderBuffer(int id, System.IO.BinaryReader reader)
        {
            // Read unsigned, reinterpreted as long for the swap, then cast back. Example: bytes 80
            // 00 00 00 00 00 00 00 give 9223372036854775808.
            ulong dataInNetworkOrder = reader.ReadUInt64();

            return new UInt64Element(id, (ulong)System.Net.IPAddress.NetworkToHostOrder((long)dataInNetworkOrder));
        }


        /// <summary>
        /// Requires the same id and value.
        /// </summary>
        public override bool Equals(object obj)
        {
            UInt64Element that = obj as UInt64Element;
            return that != null && m_id == that.m_id && m_type == that.m_type && m_data == that.m_data;
        }
        #endregion
    }
}
