using System;
using System.IO;
using System.Net;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// A {@link #MultiMessageReader} object accepts a {@link BinaryReader} object created on top of MsgSink response {@link System.IO.Stream}. This response contains a set of messages, and each message itself is completed. This class can help you get messages one by one.
    /// </summary>
    /// <remarks>
    /// public int ProcessResponse(MsgSink.Response response)
    /// {
    ///     int acceptedCount = 0;
    ///    
    ///     MultiMessageReader msgReader = new MultiMessageReader(response.ContentReader);
    ///     while(msgReader.MoveNext())
    ///     {
    ///         Message m = msgReader.Current;
    ///         // Process your message here
    ///         ++acceptedCount;
    ///     }
    ///    
    ///     return acceptedCount;
    /// }
    /// </remarks>
    public class MultiMessageReader
    {
        /// <param name="reader"><see cref="BinaryReader"/> which contains the content of multiple serialized message</param>
        public MultiMessageReader(BinaryReader reader)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Reads the next message from the underlying data stream.
        /// </summary>
        /// <returns>false if no further message length can be read</returns>
        public bool MoveNext()
        {
            // Read may return fewer bytes than asked, so it loops. End of stream before 4 bytes,
            // including a partial prefix, returns false.
            int count = 0, read;
            while (count < 4 && (read = m_reader.Read(m_lenBuffer, count, 4 - count)) > 0) count += read;
            if (count != 4)
            {
                return false;
            }

            // Each message is preceded by its length as a big-endian Int32. Example: bytes 00 00
            // 00 10 give len 16.
            int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(m_lenBuffer, 0));
            // If the stream ends early, buffer is shorter than len, and FromNetworkStream then
            // throws ArgumentException from MemoryStream.
            byte[] buffer = _ReadMessageBytes(len);

            m_currentMsg = Message.FromNetworkStream(buffer, 0, len);

            return true;
        }

        /// <summary>
        /// return current message in the underlying data stream
        /// </summary>
        /// <returns><see cref="Message"/> indicated by the position of internal pointer.
        /// If you call this method before MoveNext, the result is null.</returns>
        public Message Current
        {
            get
            {
                return m_currentMsg;
            }
        }

        private byte[] _ReadMessageBytes(int len)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Reads in chunks of at most 4096 bytes, so a large declared length does not
                // allocate the whole buffer up front.
                byte[] chunk = new byte[4096];
                int remaining = len;
                while (remaining > 0)
                {
                    int read = m_reader.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // Stops at end of stream instead of looping forever.
                    if (read <= 0)
                    {
                        break;
                    }
                    stream.Write(chunk, 0, read);
                    remaining -= read;
                }
                return stream.ToArray();
            }
        }

        #region Private fields

        BinaryReader m_reader;
        Message m_currentMsg;
        byte[] m_lenBuffer = new byte[4];
        #endregion Private fields
    }
}
