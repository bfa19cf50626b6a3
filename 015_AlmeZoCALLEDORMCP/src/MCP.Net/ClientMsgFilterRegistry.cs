/*
 * Keeps client message filters ordered from highest to lowest Priority. Every Add or Remove
 * re-sorts the whole list, so enumerating the registry yields filters in that order.
 */
using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.MCP
{
    public enum Priority
    {
        Lowest = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Highest = 4
    }

    internal class ClientMsgFilterRegistry : IEnumerable<IClientMsgFilter>
    {
        private List<IClientMsgFilter> m_filters = new List<IClientMsgFilter>();
        public ClientMsgFilterRegistry()
        {
        }

        public void Add(IClientMsgFilter filter)
        {
            m_filters.Add(filter);
            m_filters.Sort(Compare);
        }

        public void Remove(IClientMsgFilter filter)
        {
            m_filters.Remove(filter);
            m_filters.Sort(Compare);
        }

        private static int Compare(IClientMsgFilter x, IClientMsgFilter y)
        {
            // Subtracting x from y sorts in descending order: Compare(High, Low) is 1 - 3 = -2, so
            // High comes first. List.Sort is not stable, so filters of equal priority may not keep
            // their insertion order.
            return (int)y.Priority - (int)x.Priority;
        }

        #region IEnumerable<IClientMsgFilter> 成员

        public IEnumerator<IClientMsgFilter> GetEnumerator()
        {
            return m_filters.GetEnumerator();
        }

        #endregion

        #region IEnumerable 成员

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_filters.GetEnumerator();
        }

        #endregion
    }
}
