/*
 * Typed message elements and their binary wire form. Each element writes itself as id, type and
 * payload length, all 32-bit integers, followed by the payload, in either host byte order or
 * network (big-endian) order. The static FromHostOrderBuffer and FromNetworkOrderBuffer methods
 * read back only the length and payload and take the id from the caller. Every element also
 * answers all the Get conversions, converting between numbers and text where it can and throwing
 * InvalidCastException otherwise, and can present itself as a one-element array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Base for concrete elements: it stores the id and DataType that every Write method emits
    /// first, and leaves each conversion to the subclass.
    /// </summary>
    abstract class AbstractMsgElement : MsgElement
    {
        protected Int32 m_id;
        protected DataType m_type;

        public AbstractMsgElement(Int32 id, DataType type)
        {
            this.m_id = id;
            this.m_type = type;
        }

        public DataType DataType { get { return m_type; } }
        public Int32 ID { get { return m_id; } }
        /// <summary>
        /// Writes to buffer of network order.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public abstract void Write_NetworkOrder(System.IO.BinaryWriter writer);
        /// <summary>
        /// Writes to buffer of host order.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public abstract void Write_HostOrder(System.IO.BinaryWriter writer);

        /// <summary>
        /// In the elements here, a conversion that is not supported throws InvalidCastException
        /// rather than returning a default value.
        /// </summary>
        public abstract Int32 GetInt32();
        public abstract UInt32 GetUint32();
        public abstract Int16 GetInt16();
        public abstract UInt16 GetUint16();
        public abstract Byte[] GetBytes();
        public abstract Message GetGroup();
        public abstract String GetString();
        public abstract Int64 GetInt64();
        public abstract UInt64 GetUint64();
        public abstract IMsgElementArray GetElementArray();

        /// <summary>Refuses a string length larger than what the reader's stream still holds.</summary>
        protected static void CheckStringLength(BinaryReader reader, int len)
        {
            if (reader.BaseStream.CanSeek && len > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new IllFormatException("String length is incorrect");
            }
        }
    }

    /// <summary>
    /// Array view over a list of elements. It keeps the caller's list itself, so later changes to
    /// that list are visible through Count and the indexer.
    /// </summary>
    internal class MsgElementArray : IMsgElementArray
    {
        private List<MsgElement> m_array;

        public MsgElementArray(List<MsgElement> array)
        {
            if (array == null)
            {
                throw new ArgumentNullException();
            }
            m_array = array;
        }

        #region MsgElementArray 成员

        public int Count
        {
            get
            {
                return m_array.Count;
            }
        }

        public MsgElement this[int index]
        {
            get
            {
                // The list enforces the index range and throws ArgumentOutOfRangeException outside
                // 0..Count-1.
                return m_array[index];
            }
        }

        #endregion
    }

    /// <summary>
    /// Lets a scalar element be read as an array with exactly one entry; every element in this file
    /// answers GetElementArray this way.
    /// </summary>
    internal class SingleElementArray : IMsgElementArray
    {
        private MsgElement m_elem;

        public SingleElementArray(MsgElement elem)
        {
            if (elem == null)
            {
                throw new ArgumentNullException();
            }
            m_elem = elem;
        }

        #region MsgElementArray 成员

        public int Count
        {
            get
            {
                return 1;
            }
        }

        public MsgElement this[int index]
        {
            get
            {
                if (index > 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                return m_elem;
            }
        }

        #endregion
    }


    /// <summary>
    /// 字符串元素
    /// </summary>
    internal class AStringElement : AbstractMsgElement
    {
        #region actual data
        private String m_strData;
        #endregion

        public AStringElement(Int32 id, String data)
            : base(id, DataType.String)
        {
            m_strData = data;
        }

        /// <summary>
        /// The reader must be positioned at the length field, with the id and type already consumed
        /// by the caller. The length counts the trailing zero byte, so it must be at least 1; for
        /// example, 4 reads the three bytes of "abc" and skips the terminator.
        /// </summary>
        public static AStringElement FromHostOrderBuffer(Int32 id, BinaryReader reader)
        {
            int len = reader.ReadInt32();
            if (len < 1)
            {
                throw new IllFormatException("String length is incorrect");
            }
            CheckStringLength(reader, len);
            byte[] strBuffer = reader.ReadBytes(len - 1);
            reader.ReadBytes(1); // skip '\0'
            String strData = System.Text.Encoding.UTF8.GetString(strBuffer);
            return new AStringElement(id, strData);
        }

        public static AStringElement FromNetworkOrderBuffer(Int32 id, BinaryReader reader)
        {
            // Same as the host-order reader except that the length is converted from big-endian;
            // UTF-8 bytes have no byte order, so the text needs no reordering.
            int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (len < 1)
            {
                throw new IllFormatException("String length is incorrect");
            }
            CheckStringLength(reader, len);
            byte[] strBuffer = reader.ReadBytes(len - 1);
            reader.ReadBytes(1); // skip '\0'
            String strData = System.Text.Encoding.UTF8.GetString(strBuffer);
            return new AStringElement(id, strData);
        }

        #region MsgElement 成员
        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write(((Int32)m_type));
            // The length is the UTF-8 byte count plus one for the zero terminator, not the
            // character count: "é" is 2 bytes, so its length field is 3.
            Int32 len = System.Text.Encoding.UTF8.GetByteCount(m_strData) + 1;
            w.Write(len);
            Byte[] buffer = System.Text.Encoding.UTF8.GetBytes(m_strData);
            w.Write(buffer);
            w.Write((Byte)0);
        }

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            // Only the three integer header fields are converted to big-endian; the UTF-8 payload
            // and terminator are written exactly as in host order.
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_type));
            Int32 len = System.Text.Encoding.UTF8.GetByteCount(m_strData) + 1;
            w.Write(System.Net.IPAddress.HostToNetworkOrder(len));
            Byte[] buffer = System.Text.Encoding.UTF8.GetBytes(m_strData);
            w.Write(buffer);
            w.Write((Byte)0);
        }

        public override int GetInt32()
        {
            Int32 value = 0;
            // Parsing uses the current culture. Text that is not an integer or is out of range,
            // such as "12.5", throws InvalidCastException with the text in the message.
            if (Int32.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to int32");
            }
        }

        public override uint GetUint32()
        {
            uint value = 0;
            // Negative text such as "-1" is rejected by UInt32.TryParse, so it throws as well.
            if (UInt32.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to uint32");
            }
        }

        public override short GetInt16()
        {
            Int16 value = 0;
            // Range is checked by parsing, so "40000" throws here although GetUint16 accepts it.
            if (Int16.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to int16");
            }
        }

        public override ushort GetUint16()
        {
            UInt16 value = 0;
            if (UInt16.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to uint16");
            }
        }

        public override Byte[] GetBytes()
        {
            throw new InvalidCastException("Undefined conversion from string '" + m_strData + "' to byte array. Consider define it?");
        }

        public override Message GetGroup()
        {
            throw new InvalidCastException("Error converting '" + m_strData + "' to group");
        }

        public override String GetString()
        {
            return m_strData;
        }


        public override IMsgElementArray GetElementArray()
        {
            // A string counts as a single element, so as an array it has Count 1 and holds itself.
            return new SingleElementArray(this);
        }

        public override Int64 GetInt64()
        {
            try
            {
                // Parse can throw format, overflow or null-argument exceptions. Each one becomes
                // InvalidCastException to match the other getters.
                return Int64.Parse(m_strData);
            }
            catch
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to long");
            }
        }

        public override UInt64 GetUint64()
        {
            try
            {
                return UInt64.Parse(m_strData);
            }
            catch
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to ulong");
            }
        }
        #endregion
        public override bool Equals(object obj)
        {
            var other = obj as AStringElement;
            if (other == null)
            {
                return false;
            }
            // Equal only to another AStringElement with the same id and ordinally equal text; a
            // WStringElement holding the same text is not equal.
            return m_id == other.m_id && m_type == other.m_type && m_strData.Equals(other.m_strData);
        }
    }

    /// <summary>
    /// UTF-16 string element: the payload is two bytes per code unit plus a two-byte zero
    /// terminator.
    /// </summary>
    internal class WStringElement : AbstractMsgElement
    {
        #region actual data
        private String m_strData;
        #endregion

        public WStringElement(Int32 id, String data)
            : base(id, DataType.WString)
        {
            m_strData = data;
        }

        #region MsgElement 成员

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_type));
            // The length is (code units + 1) * 2. For example, "AB" gives 6: four bytes of text
            // and two of terminator. A character outside the Basic Multilingual Plane counts as
            // two code units.
            int len = (m_strData.Length + 1) * 2;
            w.Write(System.Net.IPAddress.HostToNetworkOrder(len));
            Byte[] buffer = System.Text.Encoding.Unicode.GetBytes(m_strData);
            // Encoding.Unicode always yields little-endian UTF-16, so swapping each byte pair
            // gives big-endian text on any host: "A" goes from 41 00 to 00 41.
            HostToNetworkOrder(buffer);
            w.Write(buffer);
            // The terminator is zero in either byte order, so it is written without swapping.
            w.Write((Byte)0);
            w.Write((Byte)0);
        }

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((Int32)m_type);
            int len = (m_strData.Length + 1) * 2;
            w.Write(len);
            Byte[] buffer = System.Text.Encoding.Unicode.GetBytes(m_strData);
            w.Write(buffer);
            w.Write((Byte)0);
            w.Write((Byte)0);
        }

        private static void HostToNetworkOrder(Byte[] utf16)
        {
            // UTF-16 data always has an even byte count; an odd count cannot be split into pairs,
            // so it is rejected.
            if (utf16.Length % 2 != 0)
            {
                throw new IllFormatException("String data is correpted.");
            }
            for (int i = 1; i < utf16.Length; i += 2)
            {
                swap(ref utf16[i - 1], ref utf16[i]);
            }
        }

        private static void NetworkToHostOrder(Byte[] utf16)
        {
            // Swapping each byte pair is its own inverse, so converting back uses the same
            // routine.
            HostToNetworkOrder(utf16);
        }

        private static void swap(ref byte a, ref byte b)
        {
            Byte t = b;
            b = a;
            a = t;
        }

        public static WStringElement FromHostOrderBuffer(Int32 id, BinaryReader reader)
        {
            // The length must cover at least the two-byte terminator; for example, 6 reads four
            // bytes of text and skips two.
            int len = reader.ReadInt32();
            if (len < 2)
            {
                throw new IllFormatException("String length is incorrect");
            }
            CheckStringLength(reader, len);
            byte[] strBuffer = reader.ReadBytes(len - 2);
            reader.ReadBytes(2); // skip '\0\0'
            String strData = System.Text.Encoding.Unicode.GetString(strBuffer);
            return new WStringElement(id, strData);
        }

        public static WStringElement FromNetworkOrderBuffer(int id, BinaryReader reader)
        {
            int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (len < 2)
            {
                throw new IllFormatException("String length is incorrect");
            }
            CheckStringLength(reader, len);
            // The terminator is skipped first. Then the text bytes are swapped from big-endian
            // back to the little-endian order Encoding.Unicode expects.
            byte[] strBuffer = reader.ReadBytes(len - 2);
            reader.ReadBytes(2);
            NetworkToHostOrder(strBuffer);
            String strData = System.Text.Encoding.Unicode.GetString(strBuffer);
            return new WStringElement(id, strData);
        }

        /// <summary>
        /// The numeric conversions parse the text exactly as AStringElement does, with the same
        /// culture and the same failure behaviour.
        /// </summary>
        public override int GetInt32()
        {
            Int32 value = 0;
            if (Int32.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to int32");
            }
        }

        public override uint GetUint32()
        {
            uint value = 0;
            if (UInt32.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to uint32");
            }
        }

        public override short GetInt16()
        {
            Int16 value = 0;
            if (Int16.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to int16");
            }
        }

        public override ushort GetUint16()
        {
            UInt16 value = 0;
            if (UInt16.TryParse(m_strData, out value))
            {
                return value;
            }
            else
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to uint16");
            }
        }

        public override Byte[] GetBytes()
        {
            throw new InvalidCastException("Undefined conversion from string '" + m_strData + "' to byte array. Consider define it?");
        }

        public override Message GetGroup()
        {
            throw new InvalidCastException("Error converting '" + m_strData + "' to group");
        }

        public override String GetString()
        {
            return m_strData;
        }

        public override IMsgElementArray GetElementArray()
        {
            return new SingleElementArray(this);
        }

        public override Int64 GetInt64()
        {
            try
            {
                return Int64.Parse(m_strData);
            }
            catch
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to long");
            }
        }

        public override UInt64 GetUint64()
        {
            try
            {
                return UInt64.Parse(m_strData);
            }
            catch
            {
                throw new InvalidCastException("Error converting '" + m_strData + "' to ulong");
            }
        }

        #endregion

        /// <summary>
        /// Equality needs the same id and ordinally equal text, and only holds against another
        /// WStringElement.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as WStringElement;
            if (other == null)
            {
                return false;
            }
            return m_id == other.m_id && m_type == other.m_type && m_strData.Equals(other.m_strData);
        }
    }

    /// <summary>
    /// Signed 16-bit element. Its length field is always written as 2, and the readers reject any
    /// other value.
    /// </summary>
    internal class Int16Element : AbstractMsgElement
    {
        #region actual data
        private Int16 m_shortData;
        #endregion

        public Int16Element(Int32 id, Int16 data)
            : base(id, DataType.Int16)
        {
            m_shortData = data;
        }

        #region MsgElement 成员

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_type));
            // The literal 2 is cast to Int32 so the length field takes four bytes, like the id and
            // type before it.
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)2));
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_shortData));
        }

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((Int32)m_type);
            w.Write((Int32)2);
            w.Write(m_shortData);
        }

        public static Int16Element FromHostOrderBuffer(Int32 id, BinaryReader reader)
        {
            // Any length field other than 2 throws before the value is read; for example, 4
            // reports "Data size 2 is expected, but actual 4".
            int dataSize = reader.ReadInt32();
            if (dataSize != 2)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                    2, dataSize));
            }
            return new Int16Element(id, reader.ReadInt16());
        }

        public static Int16Element FromNetworkOrderBuffer(Int32 id, BinaryReader reader)
        {
            int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (len != 2)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                    2, len));
            }
            // Both the length and the value are converted from big-endian; the value uses the
            // two-byte Int16 overload.
            return new Int16Element(id, IPAddress.NetworkToHostOrder(reader.ReadInt16()));
        }

        public override int GetInt32()
        {
            return m_shortData;
        }

        public override uint GetUint32()
        {
            // Negative values are sign-extended and then reinterpreted: -1 becomes 4294967295 in
            // an unchecked context.
            return (UInt32)m_shortData;
        }

        public override short GetInt16()
        {
            return m_shortData;
        }

        public override ushort GetUint16()
        {
            // In an unchecked context, -1 becomes 65535.
            return (UInt16)m_shortData;
        }

        public override Byte[] GetBytes()
        {
            throw new InvalidCastException();
        }

        public override Message GetGroup()
        {
            throw new InvalidCastException();
        }

        public override String GetString()
        {
            // Formatted with the current culture, which is also what the string elements' parsers
            // use.
            return m_shortData.ToString();
        }

        public override IMsgElementArray GetElementArray()
        {
            return new SingleElementArray(this);
        }

        public override Int64 GetInt64()
        {
            return m_shortData;
        }

        public override UInt64 GetUint64()
        {
            // Like GetUint32, negative values wrap: -1 becomes 18446744073709551615.
            return (UInt64)m_shortData;
        }
        #endregion

        public override bool Equals(object obj)
        {
            var other = obj as Int16Element;
            if (other == null)
            {
                return false;
            }
            // Only equal to another Int16Element; a UInt16Element or Int32Element holding the same
            // number is not equal.
            return m_id == other.m_id && m_type == other.m_type && m_shortData == other.m_shortData;
        }
    }

    /// <summary>
    /// Unsigned 16-bit element with the same two-byte layout as Int16Element.
    /// </summary>
    internal class UInt16Element : AbstractMsgElement
    {
        #region actual data
        private UInt16 m_ushortData;
        #endregion

        public UInt16Element(Int32 id, UInt16 data)
            : base(id, DataType.Uint16)
        {
            m_ushortData = data;
        }

        #region MsgElement 成员

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_type));
            w.Write(System.Net.IPAddress.HostToNetworkOrder(2));
            // Cast to Int16 to use the two-byte overload of HostToNetworkOrder. The bits are kept,
            // so 65535 travels as FF FF.
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)m_ushortData));
        }

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((Int32)m_type);
            // The literal 2 is an int, so this writes a four-byte length field, while the next
            // line writes the two-byte value.
            w.Write(2);
            w.Write(m_ushortData);
        }

        public static UInt16Element FromHostOrderBuffer(Int32 id, BinaryReader reader)
        {
            int dataSize = reader.ReadInt32();
            if (dataSize != 2)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                    2, dataSize));
            }
            // The two bytes are read as signed and then reinterpreted, so FF FF yields 65535.
            return new UInt16Element(id, (ushort)reader.ReadInt16());
        }

        public static UInt16Element FromNetworkOrderBuffer(Int32 id, BinaryReader reader)
        {
            int len = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (len != 2)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                    2, len));
            }
            return new UInt16Element(id, (ushort)IPAddress.NetworkToHostOrder(reader.ReadInt16()));
        }

        public override int GetInt32()
        {
            return m_ushortData;
        }

        public override uint GetUint32()
        {
            return m_ushortData;
        }

        public override short GetInt16()
        {
            // Values above 32767 turn negative: 65535 becomes -1 in an unchecked context.
            return (Int16)m_ushortData;
        }

        public override ushort GetUint16()
        {
            return m_ushortData;
        }

        public override Byte[] GetBytes()
        {
            throw new InvalidCastException();
        }

        public override Message GetGroup()
        {
            throw new InvalidCastException();
        }

        public override String GetString()
        {
            return m_ushortData.ToString();
        }

        public override IMsgElementArray GetElementArray()
        {
            return new SingleElementArray(this);
        }

        public override Int64 GetInt64()
        {
            return m_ushortData;
        }

        public override UInt64 GetUint64()
        {
            return m_ushortData;
        }
        #endregion

        public override bool Equals(object obj)
        {
            var other = obj as UInt16Element;
            if (other == null)
            {
                return false;
            }
            return m_id == other.m_id && m_type == other.m_type && m_ushortData == other.m_ushortData;
        }
    }


    internal class Int32Element : AbstractMsgElement
    {
        #region actual data
        private Int32 m_intData;
        #endregion

        public Int32Element(Int32 id, Int32 data)
            : base(id, DataType.Int32)
        {
            m_intData = data;
        }

        #region MsgElement 成员

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_type));
            // The length field is 4, the byte size of the Int32 payload.
            w.Write(System.Net.IPAddress.HostToNetworkOrder(4));
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_intData));
        }

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((Int32)m_type);
            w.Write(4);
            w.Write(m_intData);
        }

        public static Int32Element FromHostOrderBuffer(Int32 id, BinaryReader reader)
        {
            int dataSize = reader.ReadInt32();
            // Any length other than 4 is rejected before the payload is read.
            if (dataSize != 4)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                    4, dataSize));
            }
            return new Int32Element(id, reader.ReadInt32());
        }

        public static Int32Element FromNetworkOrderBuffer(Int32 id, BinaryReader reader)
        {
            int dataSize = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (dataSize != 4)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                   4, dataSize));
            }
            return new Int32Element(id, IPAddress.NetworkToHostOrder(reader.ReadInt32()));
        }

        public override int GetInt32()
        {
            return m_intData;
        }

        public override uint GetUint32()
        {
            // Negative values wrap: -1 becomes 4294967295 in an unchecked context.
            return (UInt32)m_intData;
        }

        public override short GetInt16()
        {
            // Keeps only the low 16 bits: 70000 becomes 4464 in an unchecked context.
            return (Int16)m_intData;
        }

        public override ushort GetUint16()
        {
            return (UInt16)m_intData;
        }

        public override Byte[] GetBytes()
        {
            throw new InvalidCastException();
        }

        public override Message GetGroup()
        {
            throw new InvalidCastException();
        }

        public override String GetString()
        {
            return m_intData.ToString();
        }

        public override Int64 GetInt64()
        {
            return (Int64)m_intData;
        }

        public override UInt64 GetUint64()
        {
            // Sign-extended first, so -1 becomes 18446744073709551615.
            return (UInt64)m_intData;
        }

        public override IMsgElementArray GetElementArray()
        {
            return new SingleElementArray(this);
        }

        #endregion

        public override bool Equals(object obj)
        {
            var other = obj as Int32Element;
            if (other == null)
            {
                return false;
            }
            return m_id == other.m_id && m_type == other.m_type && m_intData == other.m_intData;
        }
    }
    /// <summary>
    /// Unsigned 32-bit element sharing Int32Element's four-byte layout and length check.
    /// </summary>
    internal class UInt32Element : AbstractMsgElement
    {
        #region private member data
        private UInt32 m_uintData;
        #endregion

        public UInt32Element(Int32 id, UInt32 data)
            : base(id, DataType.Uint32)
        {
            m_uintData = data;
        }

        #region MsgElement 成员

        public override void Write_NetworkOrder(System.IO.BinaryWriter w)
        {
            w.Write(System.Net.IPAddress.HostToNetworkOrder(m_id));
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_type));
            w.Write(System.Net.IPAddress.HostToNetworkOrder(4));
            // Cast to Int32 to reach the four-byte HostToNetworkOrder overload; 4294967295 travels
            // as FF FF FF FF.
            w.Write(System.Net.IPAddress.HostToNetworkOrder((Int32)m_uintData));
        }

        public override void Write_HostOrder(System.IO.BinaryWriter w)
        {
            w.Write(m_id);
            w.Write((Int32)m_type);
            w.Write(4);
            w.Write(m_uintData);
        }

        public static UInt32Element FromHostOrderBuffer(Int32 id, BinaryReader reader)
        {
            int dataSize = reader.ReadInt32();
            if (dataSize != 4)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                    4, dataSize));
            }
            // The signed read is reinterpreted, so FF FF FF FF becomes 4294967295.
            return new UInt32Element(id, (uint)reader.ReadInt32());
        }

        public static UInt32Element FromNetworkOrderBuffer(Int32 id, BinaryReader reader)
        {
            int dataSize = IPAddress.NetworkToHostOrder(reader.ReadInt32());
            if (dataSize != 4)
            {
                throw new IllFormatException(string.Format("Data size {0} is expected, but actual {1}",
                   4, dataSize));
            }
            return new UInt32Element(id, (uint)IPAddress.NetworkToHostOrder(reader.ReadInt32()));
        }

        public override int GetInt32()
        {
            // Values above Int32.MaxValue turn negative: 4294967295 becomes -1.
            return (Int32)m_uintData;
        }

        public override uint GetUint32()
        {
            return m_uintData;
        }

        public override short GetInt16()
        {
            // Keeps only the low 16 bits, so 65537 becomes 1.
            return (Int16)m_uintData;
        }

        public override ushort GetUint16()
        {
            return (UInt16)m_uintData;
        }

        public override Byte[] GetBytes()
        {
            throw new InvalidCastException();
        }

        public override Message GetGroup()
        {
            throw new InvalidCastException();
        }

        public override String GetString()
        {
            return m_uintData.ToString();
        }

        public override Int64 GetInt64()
        {
            return (Int64)m_uintData;
        }

        public override UInt64 GetUint64()
        {
            return (UInt64)m_uintData;
        }

        public override IMsgElementArray GetElementArray()
        {
            return new SingleElementArray(this);
        }

        #endregion

        public override bool Equals(object obj)
        {
            var other = obj as UInt32Element;
            if (other == null)
            {
                return false;
            }
            // Only equal to another UInt32Element with the same id and value.
            return m_id == other.m_id && m_type == other.m_type && m_uintData == other.m_uintData;
        }
    }
}
