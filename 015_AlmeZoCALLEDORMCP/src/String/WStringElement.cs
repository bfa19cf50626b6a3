using System;
using System.IO;
using System.Net;
using System.Text;

namespace AlmeZo.CALLEDOR.MCP
{
	/// <summary>
	/// String Element using UTF-16
    /// Support saving string to binary format in network-byte-order or host-byte-order.
    /// Genelal procedure: 
    /// <list type="number">
    /// <listheader>
    ///     <description>Save string to byte array.</description>
    /// </listheader>
    ///     <item><description>Write the number of bytes of this string to stream. The type of number is 32 bit integer.</description></item>
    ///     <item><description>Write byte array to stream.</description></item>
    ///  </list>
    /// </summary>
    class WStringElement
        : AbstractMsgElement
    {
        /// <param name="id">the element id</param>
        /// <param name="data">the element value</param>
		public WStringElement(int id, string data)
			: base(id, DataType.WString)
		{
			// A null string is accepted here. Writing it later throws ArgumentNullException from
			// Encoding.Unicode.GetBytes.
			m_strData = data;
		}

        /// <summary>
        /// The implementation of the serialization in host-order methods.
        /// </summary>
        /// <param name="w"><see cref="System.IO.BinaryWriter"/></param>
        /// <exception cref="System.IO.IOException">An I/O error occurs. </exception>
		public override void Write_HostOrder(BinaryWriter w)
		{
			w.Write(m_id);
			w.Write((int)m_type);

			// Encoding.Unicode is UTF-16 little-endian with no BOM, and the prefix counts bytes.
			// Example: "ab" gives 4 bytes, so the prefix is 4.
			byte[] bytes = Encoding.Unicode.GetBytes(m_strData);

			// A byte count, not a character count, so readers must not halve or double it.
			w.Write(bytes.Length);
			w.Write(bytes);
		}

        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));

            byte[] bytes = Encoding.Unicode.GetBytes(this.m_strData);

            w.Write(IPAddress.HostToNetworkOrder(bytes.Length));
            // The text stays little-endian UTF-16 in the network form too; only id, type and
            // length are swapped.
            w.Write(bytes);
        }

        /// <summary>
        /// Loads a string element from a host-ordered byte array.
        /// </summary>
        /// <param name="id">the ID of this element</param>
        /// <param name="reader">Reader input. The reader position must be before the length field of string element. (the length field is type of Int32)</param>
        /// <returns>the loaded string element</returns>
        /// <exception cref="IllFormatException">The format of input data is not correct.</exception>
        public static WStringElement FromHostOrderBuffer(int id, BinaryReader reader)
        {
            try
            {
                int len = reader.ReadInt32();
                // Rejects a negative length, and on a seekable stream a length past the remaining
                // bytes, before ReadBytes allocates.
                if (len < 0 || (reader.BaseStream.CanSeek && len > reader.BaseStream.Length - reader.BaseStream.Position))
                {
                    throw new IllFormatException(string.Format("String Element length is incorrect, ID = {0}", id));
                }
                byte[] stringInBytes = reader.ReadBytes(len);

                // Decoded with the same little-endian UTF-16 encoding that both write methods use.
                return new WStringElement(id, Encoding.Unicode.GetString(stringInBytes));
            }
            catch (System.Exception e)
            {
                // Every failure, including end of stream and the length check, is rethrown as
                // IllFormatException with the element id.
                throw new IllFormatException(string.Format("String Element is incorrect, ID = {0}", id), e);
            }
        }

        /// <summary>
        /// Loads a string element from a network-ordered byte array.
        /// </summary>
        /// <param name="id">the ID of this element</param>
        /// <param name="reader">Reader input. The reader position must be before the length field of string element. (the length field is type of Int32)</param>
        /// <returns>the loaded string element</returns>
        /// <exception cref="IllFormatException">The format of input data is not correct.</exception>
        public static WStringElement FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            try
            {
                // The length prefix is big-endian; the text bytes after it are still little-endian
                // UTF-16.
                int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                if (len < 0 || (reader.BaseStream.CanSeek && len > reader.BaseStream.Length - reader.BaseStream.Position))
                {
                    throw new IllFormatException(string.Format("String Element length is incorrect, ID = {0}", id));
                }
                byte[] stringInBytes = reader.ReadBytes(len);

                // No byte swap is applied to the text, matching Write_NetworkOrder.
                return new WStringElement(id, Encoding.Unicode.GetString(stringInBytes));
            }
            catch (System.Exception e)
            {
                // Failures are rethrown as IllFormatException with the element id.
                throw new IllFormatException(string.Format("String Element is incorrect, ID = {0}", id), e);
            }
        }

#pragma warning disable 1591
        public override Int32 GetInt32() { throw new System.InvalidCastException(); }
        public override UInt32 GetUint32() { throw new System.InvalidCastException(); }
        public override Int16 GetInt16() { throw new System.InvalidCastException(); }
        public override UInt16 GetUint16() { throw new System.InvalidCastException(); }
        public override Byte[] GetBytes() { throw new System.InvalidCastException(); }

        public override string GetString()
        {
            return m_strData;
        }

        public override IMsgElementArray GetElementArray() { return new SingleElementArray(this); }
        public override Message GetGroup() { throw new System.InvalidCastException(); }
        public override Int64 GetInt64() { throw new System.InvalidCastException(); }
        public override UInt64 GetUint64() { throw new System.InvalidCastException(); }

        public override bool Equals(object obj)
        {
            WStringElement that = obj as WStringElement;
            // Ordinal, case-sensitive comparison. The type check keeps a WStringElement from ever
            // equalling an AStringElement.
            return that != null && m_id == that.m_id &&
                m_type == that.m_type && m_strData.Equals(that.m_strData);
        }
#pragma warning restore 1591
        #region Private variables
        private String m_strData;
        #endregion Private variables
    }
}
