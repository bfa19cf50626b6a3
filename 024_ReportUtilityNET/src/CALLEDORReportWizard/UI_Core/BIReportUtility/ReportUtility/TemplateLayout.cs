/*
 * Keeps an ordered list of layout tables and converts it to and from XML.
 * GenerateTemplateLayoutDoc walks tables, rows, columns and items and writes nested table, tr, td
 * and Item elements, adding span and size attributes only when they are non-zero. Each
 * GenerateTemplateLayoutObject overload reads that same shape back and appends the parsed tables
 * after any tables already in the list. ResetPriority renumbers the item ids across all tables in
 * list order.
 */
using System;
using System.Xml;
using System.Collections;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
	public class TemplateLayout
	{
        private const string ROW_SPAN = "rowspan";
        private const string COL_SPAN = "colspan";
        private const string ContentItme = "Item";
        private const string SubTABLE = "table";
        private const string PRIPRITY_ID = "id";
        private const string WIDE_PERCENTENT = "width";
        private const string Height_PERCENTENT = "height";

		/// <summary>
		/// Last generated XML string; when the table list is empty it is returned unchanged, so it
		/// is null until a non-empty generation has run.
		/// </summary>
		private string m_strLayout = null;
		private ArrayList m_TableList = new ArrayList();

		public TemplateLayout() { }

        public int TotalTableCount { get { return m_TableList.Count; } }

        public void AddTable(TemplateLayout_Table table)
        {
            m_TableList.Add(table);
        }
        public TemplateLayout_Table GetTable(int iIndex)
        {
            // Only the upper bound is checked: an index at or past the count gives null, while a
            // negative index reaches ArrayList indexing, which throws.
            if (iIndex < this.m_TableList.Count)
            {
                return (TemplateLayout_Table)m_TableList[iIndex];
            }
            return null;
        }
        public bool RemoveTable(int iIndex)
        {
            if (iIndex < this.m_TableList.Count)
            {
                m_TableList.RemoveAt(iIndex);
                return true;
            }
            return false;
        }
        public void RemoveAllTable()
        {
            m_TableList.Clear();
        }
        public ArrayList GetAllTables()
        {
            // Returns the live list, so a caller's changes alter this layout directly.
            return m_TableList;
        }

		public void ResetPriority()
		{
			// Numbering starts at 1, and the counter is passed by ref so each table carries on
			// from the value the previous table left it at.
			int iPriority = 1;
			for (int index = 0; index < m_TableList.Count; index++)
			{
                ((TemplateLayout_Table)m_TableList[index]).ResetPriorityIDs(ref iPriority);
			}
		}

		public string GenerateTemplateLayoutDoc()
		{
			// With no tables the cached string is left as it was instead of being replaced by an
			// empty TemplateLayout element.
			if(m_TableList.Count > 0)
			{
				StringBuilder builder = new StringBuilder();
                builder.Append("<TemplateLayout>");
				for (int index = 0; index < m_TableList.Count; index++)
				{
					AddTableString(ref builder, index);
				}
                builder.Append("</TemplateLayout>");
				m_strLayout = builder.ToString();
			}
			return m_strLayout;
		}

        private void AddTableString(ref StringBuilder builder, int iIndex)
        {
            builder.Append("<table>");
            TemplateLayout_Table tableItem = (TemplateLayout_Table)m_TableList[iIndex];
            if (tableItem.TotalRowCount > 0)
            {
                for (int iRow = 0; iRow < tableItem.TotalRowCount; iRow++)
                {
                    AddRowString(ref builder, tableItem.GetRow(iRow));
                }
            }
            builder.Append("</table>");
        }

        private void AddRowString(ref StringBuilder builder, TemplateLayout_Row row)
        {
            builder.Append("<tr>");
            if (row.TotalColumnCount > 0)
            {
                for (int index = 0; index < row.TotalColumnCount; index++)
                {
                    AddColumnString(ref builder, row.GetColumn(index));
                }
            }
            builder.Append("</tr>");
        }

        private void AddColumnString(ref StringBuilder builder, TemplateLayout_Column column)
        {
            builder.Append("<td");
            // A span of 0 writes no attribute, so parsing the output leaves that cell's span at
            // whatever default the column starts with.
            if (column.ColSpan != 0)
            {
                // Produces text such as <td colspan = "2" >; whitespace around the equals sign is
                // legal XML and is accepted when the document is read back.
                builder.Append(string.Format(" colspan = \"{0}\" ", column.ColSpan));
            }
            if (column.RowSpan != 0)
            {
                builder.Append(string.Format(" rowspan = \"{0}\" ", column.RowSpan));
            }
            builder.Append(">");
            if (column.TotalUnitCount > 0)
            {
                for (int index = 0; index < column.TotalUnitCount; index++)
                {
                    AddItemString(ref builder, column.GetContentItem(index));
                }
            }
            builder.Append("</td>");
        }

        private void AddItemString(ref StringBuilder builder, TemplateLayout_Item unit)
        {
            // The id attribute carries Priority, which ParseItemString reads back into Priority.
            builder.Append(string.Format("<Item id=\"{0}\"", unit.Priority));
            if (unit.Width != 0.0)
            {
                // Formatting uses the current culture, as does Double.Parse when reading, so the
                // two sides agree only when they run under the same culture.
                builder.Append(string.Format(" width = \"{0}\" ", unit.Width));
            }
            if (unit.Height != 0.0)
            {
                builder.Append(string.Format(" height = \"{0}\" ", unit.Height));
            }
            builder.Append("/>");
        }

        public void GenerateTemplateLayoutObject(ref XmlDocument m_TemplateLayout)
        {
            // The XPath is relative to the document, so its root element must be TemplateLayout.
            XmlNodeList tableNodeList = m_TemplateLayout.SelectNodes("TemplateLayout/table");
            if (tableNodeList.Count > 0)
            {
                foreach (XmlNode childNode in tableNodeList)
                {
                    ParseTableString(childNode);
                }
            }
        }

        public void GenerateTemplateLayoutObject(ref XmlNode layoutNode)
        {
            // The XPath is relative to this node, so it must be the parent of a TemplateLayout
            // element, not that element itself.
            XmlNodeList tableNodeList = layoutNode.SelectNodes("TemplateLayout/table");
            if (tableNodeList.Count > 0)
            {
                foreach (XmlNode childNode in tableNodeList)
                {
                    ParseTableString(childNode);
                }
            }
        }

        private void ParseTableString(XmlNode childNode)
        {
            TemplateLayout_Table table = new TemplateLayout_Table();
            if (childNode.HasChildNodes)
            {
                // Every child node becomes a row without its name being checked, and the same
                // holds for cells and items below.
                XmlNodeList rowNodeList = childNode.ChildNodes;
                foreach (XmlNode childRowNode in rowNodeList)
                {
                    ParseRowString(childRowNode, ref table);
                }
            }
            m_TableList.Add(table);
        }

        private void ParseRowString(XmlNode childNode, ref TemplateLayout_Table tableItem)
        {
            TemplateLayout_Row row = new TemplateLayout_Row();
            if (childNode.HasChildNodes)
            {
                XmlNodeList rowNodeList = childNode.ChildNodes;
                foreach (XmlNode childColumnNode in rowNodeList)
                {
                    ParseColumnString(childColumnNode, ref row);
                }
            }
            tableItem.AddRow(row);
        }

        private void ParseColumnString(XmlNode childNode, ref TemplateLayout_Row rowItem)
        {
            TemplateLayout_Column column = new TemplateLayout_Column();
            if (childNode.Attributes[ROW_SPAN] != null)
            {
                // A non-numeric value makes int.Parse throw, which ends the load; tables already
                // appended stay in the list and the current one is dropped.
                column.RowSpan = int.Parse(childNode.Attributes[ROW_SPAN].Value);
            }
            if (childNode.Attributes[COL_SPAN] != null)
            {
                column.ColSpan = int.Parse(childNode.Attributes[COL_SPAN].Value);
            }
            if (childNode.HasChildNodes)
            {
                XmlNodeList rowNodeList = childNode.ChildNodes;
                foreach (XmlNode childItemNode in rowNodeList)
                {
                    ParseItemString(childItemNode, ref column);
                }
            }
            rowItem.AddColumn(column);
        }


        private void ParseItemString(XmlNode childNode, ref TemplateLayout_Column columnItem)
        {
            TemplateLayout_Item item = new TemplateLayout_Item();
            // Width and height are read only when an id is present; an Item without an id is still
            // added, with default values.
            if (childNode.Attributes[PRIPRITY_ID] != null)
            {
                item.Priority = int.Parse(childNode.Attributes[PRIPRITY_ID].Value);
                if (childNode.Attributes[WIDE_PERCENTENT] != null)
                {
                    item.Width = Double.Parse(childNode.Attributes[WIDE_PERCENTENT].Value);
                }
                if (childNode.Attributes[Height_PERCENTENT] != null)
                {
                    item.Height = Double.Parse(childNode.Attributes[Height_PERCENTENT].Value);
                }
            }
            columnItem.AddItem(item);
        }

	}
}
