using System;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Connection information for the C.P.M protocol.
    /// </summary>
    public class CALLEDORConnectionInfo
    {
        #region Constructors

        /// <param name="server">CALLEDOR server host name/ip</param>
        /// <param name="port">CALLEDOR server listening port</param>
        public CALLEDORConnectionInfo(string server, int port)
        {
            // UriBuilder treats a port of -1 as the scheme's default port.
            m_CalledorUrl.Host = server;
            m_CalledorUrl.Port = port;
            m_CalledorUrl.Scheme = "http";
            m_CalledorUrl.Path = "/ControlManager/ClientCGI/cgiDelegate.dll";
        }

        /// <param name="server">CALLEDOR server host name/ip</param>
        /// <param name="port">CALLEDOR server listening port</param>
        /// <param name="protocol">http or other protocol</param>
        public CALLEDORConnectionInfo(string server, int port, string protocol)
        {
            m_CalledorUrl.Host = server;
            m_CalledorUrl.Port = port;
            // The scheme is used as given; the path is the same for every scheme.
            m_CalledorUrl.Scheme = protocol;
            m_CalledorUrl.Path = "/ControlManager/ClientCGI/cgiDelegate.dll";
        }
        #endregion Constructors

        #region Public properties
        /// <summary>
        /// C.P.M URL to CALLEDOR server
        /// </summary>
        public Uri URL
        {
            // A new Uri is built from the builder on each access.
            get { return m_CalledorUrl.Uri; }
        }
        #endregion Public properties

        #region Private fields

        UriBuilder m_CalledorUrl = new UriBuilder();
        #endregion Private fields
    }
}
