/*
 * Performs one HTTP POST to the server URL. The body is a one-line text header carrying the action
 * number and the sender id, followed directly by the raw message content. The reply is wrapped in
 * an MCPResponse.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace AlmeZo.CALLEDOR.MCP
{
    class MCPRequest
    {
        #region Constructors

        public MCPRequest(CALLEDORConnectionInfo conn, string senderGUID, MessageAction action)
        {
            m_connInfo = conn;
            // Example: action SendLog (2) and sender id G give
            // "Action=2&SLF_ProductGUID=G&MsgVer=3.5" followed by CRLF. The id is inserted
            // verbatim.
            m_header = string.Format("Action={0}&SLF_ProductGUID={1}&MsgVer=3.5\r\n", (int)action, senderGUID);
        }
        #endregion Constructors

        #region Public methods

        public MCPResponse MakeRequest()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_connInfo.URL);

            req.Method = "POST";
            // TimeoutSec is in seconds and the request timeout is in milliseconds, so the default
            // 30 gives 30000.
            req.Timeout = m_timeoutSec * 1000;
            req.ContentType = "application/octet-stream";

            Stream reqStream = req.GetRequestStream();
            BinaryWriter writer = new BinaryWriter(reqStream, Encoding.UTF8);
            _writeHeader(writer);
            _writeContent(writer);

            writer.Flush();
            // Closing the writer closes the request stream, which completes the body before
            // GetResponse is called.
            writer.Close();

            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

            if (resp.StatusCode != HttpStatusCode.OK)
            {
                throw (new WebException("Remote Http status is not OK."));
            }

            return new MCPResponse(resp.GetResponseStream());
        }
        #endregion Public methods

        #region Public properties

        public byte[] Content
        {
            set
            {
                // A null value is stored as an empty array, so _writeContent can always read
                // Length.
                if (value == null)
                {
                    m_content = new byte[0];
                }
                else
                {
                    m_content = value;
                }
            }

            get { return m_content; }
        }

        public int TimeoutSec
        {
            get { return m_timeoutSec; }
            set { m_timeoutSec = value; }
        }
        #endregion Public properties

        #region Private fields

        private CALLEDORConnectionInfo m_connInfo;

        private readonly string m_header;
        private byte[] m_content = new byte[0];
        private int m_timeoutSec = 30;
        #endregion Private fields

        #region Private methods
        private void _writeHeader(BinaryWriter writer)
        {
            // Writing a char array emits just the UTF-8 bytes; Write(string) would put a length
            // prefix before the text.
            writer.Write(m_header.ToCharArray());
        }

        private void _writeContent(BinaryWriter writer)
        {
            writer.Write(m_content, 0, m_content.Length);
        }
        #endregion Private methods
    }
}
