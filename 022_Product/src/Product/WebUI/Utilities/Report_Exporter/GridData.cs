/*
 * Holds a grid unit's title and its named tables in the order they were added. Tables are read
 * back only by position. Names may repeat, because a list rather than a dictionary keeps them.
 */
using System.Collections.Generic;
using System.Data;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>The data of a grid table unit: its tables in order, by name.</summary>
    public class GridData : ContentData
    {
        private readonly List<KeyValuePair<string, DataTable>> m_Tables = new List<KeyValuePair<string, DataTable>>();

        public GridData(string title)
        {
            m_Title = title;
        }

        public void AddTable(string name, DataTable table)
        {
            m_Tables.Add(new KeyValuePair<string, DataTable>(name, table));
        }

        public int TableCount
        {
            get { return m_Tables.Count; }
        }

        public DataTable GetTableAt(int index)
        {
            return m_Tables[index].Value;
        }
    }
}
