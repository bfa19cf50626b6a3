/*
 * Reads the reply header from an HTTP response stream. The first CRLF-terminated line is discarded
 * and the second is parsed as the return code. The reader is left positioned at the body for the
 * caller.
 */
using System;
using System.Text;
using System.IO;

namespace AlmeZo.CALLEDOR.MCP
{
    public class MCPResponse
        : IDisposable
    {
        public MCPResponse(Stream responseStream)
        {
            m_reader = new BinaryReader(responseStream, Encoding.UTF8);

            _ReadUntilCRLF(m_reader);
            // The parsed line still ends in '\r', which int.Parse accepts as trailing white space.
            m_retCode = int.Parse(_ReadUntilCRLF(m_reader));
        }

        #region Public properties
        public int ReturnCode
        {
            get
            {
                return m_retCode;
            }
        }

        public BinaryReader ContentReader
        {
            get { return m_reader; }
        }
        #endregion Public properties

        #region IDisposable members

        public void Dispose()
        {
            m_reader.Close();
        }
        #endregion IDisposable members

        #region Private fields

        BinaryReader m_reader;
        int m_retCode;
        #endregion Private fields

        #region Private methods
        private string _ReadUntilCRLF(BinaryReader reader)
        {
            StringBuilder sb = new StringBuilder();
            char c1 = '\0';
            char c2 = '\0';

            while ((c2 = reader.ReadChar()) != '\n')
            {
                sb.Append(c2);
                c1 = c2;
            }

            // A line ending in a bare LF fails here, and so does an LF-only line, where c1 stays
            // '\0'. Running out of input first makes ReadChar throw EndOfStreamException instead.
            if (c1 != '\r' || c2 != '\n')
            {
                throw new IllFormatException("MCP header is ill-formed");
            }

            return sb.ToString();
        }
        #endregion Private methods
    }
}
