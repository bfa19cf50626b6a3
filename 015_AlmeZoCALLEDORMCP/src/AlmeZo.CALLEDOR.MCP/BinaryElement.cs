using System;
using System.IO;
using System.Net;


namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Binary data element. On the wire it is the id, the type, a four-byte length and then the raw
    /// bytes. In network order only the three Int32 header fields are byte-swapped.
    /// </summary>
    class BinaryElement : AbstractMsgElement
    {
        #region Constructors

        public BinaryElement(int id, byte[] data)
            : base(id, DataType.Byte)
        {
            m_binData = data;
        }

        #endregion Constructors

        #region Public methods

#pragma warning disable 1591
        /// <summary>
        /// Layout is id, type, length, data. The byte array is written unchanged; only the three
        /// integer fields are converted to network order.
        /// </summary>
        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));
            w.Write(IPAddress.HostToNetworkOrder(m_binData.Length));
            w.Write(m_binData);
        }

        public override void Write_HostOrder(BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((int)m_type);
            w.Write(m_binData.Length);
            w.Write(m_binData);
        }
#pragma warning restore 1591

        /// <summary>
        /// Loads a binary data element from a host-ordered byte array.
        /// </summary>
        /// <param name="id">the ID of this element</param>
        /// <param name="reader">Reader input. The reader position must be before the length field of binary data element. (the length field is type of Int32)</param>
        /// <returns>the loaded binary element</returns>
        /// <exception cref="IllFormatException">The format of input data is not correct.</exception>
        public static BinaryElement FromHostOrderBuffer(int id, BinaryReader reader)
        {
            try
            {
                int len = reader.ReadInt32();
                // Rejects a negative length. On a seekable stream it also rejects a length larger
                // than the bytes left, before ReadBytes allocates. Example: with 10 bytes left,
                // len = 12 fails here.
                if (len < 0 || (reader.BaseStream.CanSeek && len > reader.BaseStream.Length - reader.BaseStream.Position))
                {
                    throw new IllFormatException("BinaryData length is incorrect");
                }

                return new BinaryElement(id, reader.ReadBytes(len));
            }
            catch (System.Exception e)
            {
                // Every failure is rethrown as IllFormatException, including the length check
                // above and the end of the stream. Callers of the parser see one exception type
                // for a bad body.
                throw new IllFormatException("BinaryData is incorrect", e);
            }
        }

        /// <summary>
        /// Loads a binary data element from a network-order byte array
        /// </summary>
        /// <param name="id">the ID of this element</param>
        /// <param name="reader">Reader input. The reader position must be before the length field of binary data element. (the length field is type of Int32)</param>
        /// <returns>the loaded binary element</returns>
        /// <exception cref="IllFormatException">The format of input data is not correct.</exception>
        public static BinaryElement FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            try
            {
                // The length prefix is big-endian on the wire, so it is converted before the range
                // check.
                int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                if (len < 0 || (reader.BaseStream.CanSeek && len > reader.BaseStream.Length - reader.BaseStream.Position))
                {
                    throw new IllFormatException("BinaryData length is incorrect");
                }

                return new BinaryElement(id, reader.ReadBytes(len));
            }
            catch (System.Exception e)
            {
                throw new IllFormatException("BinaryData is incorrect", e);
            }
        }
        #endregion Public methods

        #region Private fields
        private byte[] m_binData;
        #endregion Private fields

#pragma warning disable 1591
        public override int GetInt32() { throw new System.InvalidCastException(); }
        public override uint GetUint32() { throw new System.InvalidCastException(); }
        public override short GetInt16() { throw new System.InvalidCastException(); }
        public override ushort GetUint16() { throw new System.InvalidCastException(); }
        /// <summary>
        /// Returns the stored array itself, so the caller's changes to it show up in this element.
        /// </summary>
        public override byte[] GetBytes() { return m_binData; }
        public override Message GetGroup() { throw new System.InvalidCastException(); }
        public override String GetString() { throw new System.InvalidCastException(); }
        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }
        public override long GetInt64() { throw new System.InvalidCastException(); }
        public override ulong GetUint64() { throw new System.InvalidCastException(); }

        /// <summary>
        /// Equal when id, type and byte content match, even if the two arrays are different
        /// instances.
        /// </summary>
        public override bool Equals(object obj)
        {
            BinaryElement that = obj as BinaryElement;
            if (that == null
                || m_id != that.m_id
                || m_type != that.m_type
                || m_binData.Length != that.m_binData.Length)
            {
                return false;
            }

            for (int i = 0; i < m_binData.Length; ++i)
            {
                if(m_binData[i] != that.m_binData[i])
                {
                    return false;
                }
            }

            return true;
        }
#pragma warning restore 1591
    }
}
