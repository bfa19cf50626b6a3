/*
 * Ordered list of client filters that rejects registering the same filter twice. MCPKernel
 * enumerates it in registration order, and the Priority property of filters plays no part here.
 */
using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.MCP
{
    class ClientMsgFilterRegistry : IEnumerable<IClientMsgFilter>
    {
        #region Public methods

        public void Add(IClientMsgFilter filter)
        {
            // IndexOf compares with the filter's Equals, so two distinct instances count as
            // duplicates only if Equals says so.
            if(m_list.IndexOf(filter) >= 0)
            {
                throw(new DuplicateKeyException("Cannot register a filter twice. The filter is: " + filter.GetType().FullName));
            }
            m_list.Add(filter);
        }
        #endregion Public methods

        #region Private fields
        private List<IClientMsgFilter> m_list = new List<IClientMsgFilter>();
        #endregion Private fields

        #region IEnumerable<IClientMsgFilter> Members

        public IEnumerator<IClientMsgFilter> GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        #endregion
    }
}
