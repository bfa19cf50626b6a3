using System;
using System.Text;
using System.IO;
using System.Net;

namespace AlmeZo.CALLEDOR.MCP
{
	/// <summary>
	/// String Element using UTF-8
	/// </summary>
	class AStringElement
		: AbstractMsgElement
	{
        /// <param name="id">the element id</param>
        /// <param name="data">the Element value</param>
        public AStringElement(int id, string data)
			: base(id, DataType.String)
		{
			// A null string is accepted here. Writing it later throws ArgumentNullException from
			// Encoding.UTF8.GetBytes.
			m_strData = data;
		}

        /// <summary>
        /// Writes this string element into a host-byte-order stream
        /// </summary>
        /// <param name="w">the stream writer</param>
		public override void Write_HostOrder(BinaryWriter w)
		{
			w.Write(m_id);
			w.Write((int)m_type);

			// The length prefix counts encoded bytes, not characters. Example: "é" encodes to 2
			// bytes, so the prefix is 2.
			byte[] bytes = Encoding.UTF8.GetBytes(m_strData);
			w.Write(bytes.Length);
			// Write(byte[]) adds no prefix of its own, unlike Write(string), so the explicit
			// length above is the only one.
			w.Write(bytes);
		}

        /// <summary>
        /// Writes this string element into a network-byte-order stream
        /// </summary>
        /// <param name="w">the stream writer</param>
        public override void Write_NetworkOrder(BinaryWriter w)
        {
            w.Write(IPAddress.HostToNetworkOrder(m_id));
            w.Write(IPAddress.HostToNetworkOrder((int)m_type));

            // UTF-8 bytes have no byte order, so only the length prefix is swapped.
            byte[] bytes = Encoding.UTF8.GetBytes(m_strData);
            w.Write(IPAddress.HostToNetworkOrder(bytes.Length));
            w.Write(bytes);
        }

        /// <summary>
        /// Loads a string element from a host-ordered byte array.
        /// </summary>
        /// <param name="id">the ID of this element</param>
        /// <param name="reader">Reader input. The reader position must be before the length field of string element. (the length field is type of Int32)</param>
        /// <returns>the loaded string element</returns>
        /// <exception cref="IllFormatException">The format of input data is not correct.</exception>
        public static AStringElement FromHostOrderBuffer(int id, BinaryReader reader)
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

                // Encoding.UTF8 replaces invalid sequences with U+FFFD instead of throwing, so
                // malformed text still loads.
                return new AStringElement(id, Encoding.UTF8.GetString(stringInBytes));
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
        /// <param name="reader">reader Reader input. The reader position must be before the length field of string element. (the length field is type of Int32)</param>
        /// <returns>the loaded string element</returns>
        /// <exception cref="IllFormatException">The format of input data is not correct.</exception>
        public static AStringElement FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            try
            {
                // The length prefix is big-endian on the wire; the text bytes follow unchanged.
                int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                if (len < 0 || (reader.BaseStream.CanSeek && len > reader.BaseStream.Length - reader.BaseStream.Position))
                {
                    throw new IllFormatException(string.Format("String Element length is incorrect, ID = {0}", id));
                }
                byte[] stringInBytes = reader.ReadBytes(len);

                return new AStringElement(id, Encoding.UTF8.GetString(stringInBytes));
            }
            catch (System.Exception e)
            {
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
            AStringElement that = obj as AStringElement;
            // Ordinal, case-sensitive comparison. An AStringElement never equals a WStringElement
            // with the same text.
            return that != null && m_id == that.m_id &&
                m_type == that.m_type && m_strData.Equals(that.m_strData);
        }
#pragma warning restore 1591
        private string m_strData;

    }
}
