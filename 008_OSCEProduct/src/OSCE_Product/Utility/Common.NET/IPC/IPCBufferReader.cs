using System;
using System.IO;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Reads the fields of an IPC reply in order (little-endian): numbers as they are, strings as an Int32
    /// byte count and the text, UTF-16LE (PopUnicodeStr) or ASCII (PopUnicodeStrFromAsciiStr). See IPCClient.
    /// </summary>
    public class IPCBufferReader
    {
        private BinaryReader m_reader;

        public IPCBufferReader(byte[] buffer)
        {
            m_reader = new BinaryReader(new MemoryStream(buffer));
        }

        public UInt16 PopUInt16()
        {
            return m_reader.ReadUInt16();
        }

        public int PopInt32()
        {
            return m_reader.ReadInt32();
        }

        public string PopUnicodeStr()
        {
            return Encoding.Unicode.GetString(m_reader.ReadBytes(m_reader.ReadInt32()));
        }

        public string PopUnicodeStrFromAsciiStr()
        {
            return Encoding.ASCII.GetString(m_reader.ReadBytes(m_reader.ReadInt32()));
        }
    }
}
