/*
 * Models a report page layout as a table of rows, where each row is a list of columns and each
 * column is a list of content items keyed by an integer priority with a width and height. A table
 * is built by filling columns with AddItem, adding them to rows, and then adding rows with AddRow,
 * which refreshes a cached widest-row column count. The GetAll accessors return the live lists, so
 * a caller that changes them changes the layout itself. The priority walks go in row, column, item
 * order.
 */
using System;
using System.Collections;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
	public class TemplateLayout_Item
	{
		private int		m_Priority;
		private double	m_Width;
		private double	m_Height;
		
		/// <summary>
		/// Priority stays at its default of 0, so several items built without setting it collide in
		/// AddItem.
		/// </summary>
		public TemplateLayout_Item()
		{
			m_Width = 0.0f;
			m_Height = 0.0f;
		}
	
		public int Priority
		{
			get
			{
				return m_Priority;
			}
			set
			{
				m_Priority = value;
			}
		}

		public double Width
		{
			get
			{
				return m_Width;
			}
			set
			{
				m_Width = value;
			}
		}

		public double Height
		{
			get
			{
				return m_Height;
			}
			set
			{
				m_Height = value;
			}
		}
	}

	public class TemplateLayout_Column
	{
		private	int			m_iColSpan;
		private	int			m_iRowSpan;

		/// <summary>
		/// AddItem keeps priorities unique here, though the list that GetAllItems hands out can
		/// still be changed directly.
		/// </summary>
		private ArrayList	m_ItemList = new ArrayList();

		public TemplateLayout_Column()
		{
			m_iColSpan = 0;
			m_iRowSpan = 0;
		}

		public int TotalUnitCount
		{
			get
			{
				return m_ItemList.Count;
			}
		}

		public int ColSpan
		{
			get
			{
				return m_iColSpan;
			}
			set
			{
				m_iColSpan = value;
			}
		}

		public int RowSpan
		{
			get
			{
				return m_iRowSpan;
			}
			set
			{
				m_iRowSpan = value;
			}
		}

		/// <summary>
		/// Priority is the identity key, so an item whose priority is already present is rejected
		/// with false even if its size differs. For example, with priorities 1 and 2 present,
		/// adding another priority 2 leaves the count at 2.
		/// </summary>
		public bool AddItem( TemplateLayout_Item contentItem )
		{
			bool bFound = false;

			foreach ( TemplateLayout_Item oneItem in m_ItemList )
			{
				if ( oneItem.Priority == contentItem.Priority )
				{
					bFound = true;
					break;
				}
			}

			// Add the item only if its not there in the list
			if ( !bFound )
			{
				m_ItemList.Add( contentItem );
				return true;
			}

			return false;
		}

		/// <summary>
		/// Removes the first item with the same priority, which need not be the same object. The
		/// break right after Remove is required, because changing an ArrayList inside foreach makes
		/// the next MoveNext throw.
		/// </summary>
		public void RemoveContent( TemplateLayout_Item contentItem )
		{
			foreach ( TemplateLayout_Item oneItem in m_ItemList )
			{
				if ( oneItem.Priority == contentItem.Priority )
				{
					m_ItemList.Remove( oneItem ); 
					break;
				}
			}		
		}

		/// <summary>
		/// An index at or past the end gives null rather than an exception.
		/// </summary>
		public TemplateLayout_Item GetContentItem( int iIndex )
		{

			if ( iIndex < m_ItemList.Count )
			{
				return (TemplateLayout_Item)m_ItemList[ iIndex ];
			}

			return null;
		}

		public ArrayList GetAllItems()
		{
			return m_ItemList;
		}
	}

	public class TemplateLayout_Row
	{
		public int TotalColumnCount
		{
			get
			{
				return m_ColumnList.Count;
			}
		}
		
		private ArrayList m_ColumnList = new ArrayList();

		public TemplateLayout_Row()
		{
		}

		public void AddColumn( TemplateLayout_Column col )
		{
			m_ColumnList.Add( col );
		}

		public TemplateLayout_Column GetColumn( int iIndex )
		{

			if ( iIndex < m_ColumnList.Count )
			{
				return (TemplateLayout_Column)m_ColumnList[ iIndex ];
			}

			return null;
		}

		public bool RemoveColumn( int iIndex )
		{
			if ( iIndex < m_ColumnList.Count )
			{
				m_ColumnList.RemoveAt( iIndex );				
				return true;
			}

			return false;
		}

		public ArrayList GetAllColumn()
		{
			return m_ColumnList;
		}
	}

	public class TemplateLayout_Table
	{
		private int			m_MaxColumnCount;

		private ArrayList	m_RowList = new ArrayList();
		
		public TemplateLayout_Table()
		{
		}

		public int MaxColumnCount
		{
			get
			{
				return m_MaxColumnCount;
			}
		}

		public int TotalRowCount
		{
			get
			{
				return m_RowList.Count;
			}
		}
		
		/// <summary>
		/// Rescans every row, but the cached maximum only grows here. RemoveRow never lowers it,
		/// and columns added to a row after it joins are not counted until GetMaxColumnCount runs.
		/// </summary>
		public void AddRow( TemplateLayout_Row col )
		{
			m_RowList.Add( col );

			foreach( TemplateLayout_Row oneRow in m_RowList )
			{
				if ( oneRow.TotalColumnCount > m_MaxColumnCount )
				{
					m_MaxColumnCount = oneRow.TotalColumnCount;
				}
			}
		}

		/// <summary>
		/// GetRow
		/// </summary>
		public TemplateLayout_Row GetRow( int iIndex )
		{

			if ( iIndex < m_RowList.Count )
			{
				return (TemplateLayout_Row)m_RowList[ iIndex ];
			}

			return null;
		}

		public bool RemoveRow( int iIndex )
		{
			if ( iIndex < m_RowList.Count )
			{
				m_RowList.RemoveAt( iIndex );				
				return true;
			}

			return false;
		}

		public ArrayList GetAllRows()
		{
			return m_RowList;
		}

		/// <summary>
		/// Returns the boxed priorities of every item, keeping duplicates that sit in different
		/// columns.
		/// </summary>
		public ArrayList GetAllContentUnitPriorityIDs()
		{
			ArrayList output = new ArrayList();

			foreach( TemplateLayout_Row  one in m_RowList )
			{
				foreach( TemplateLayout_Column  one2 in one.GetAllColumn() )
				{
					foreach(TemplateLayout_Item one3 in one2.GetAllItems())
					{
						output.Add(one3.Priority);
					}
				}
			}

			return output;
		}

		/// <summary>
		/// Numbers items consecutively and leaves startIndex one past the last number, so several
		/// tables can share one running counter. For example, startIndex 5 over three items gives
		/// 5, 6, 7 and leaves 8.
		/// </summary>
		public void ResetPriorityIDs(ref int startIndex)
		{
			foreach( TemplateLayout_Row  one in m_RowList )
			{
				foreach( TemplateLayout_Column  one2 in one.GetAllColumn() )
				{
					foreach(TemplateLayout_Item one3 in one2.GetAllItems())
					{
						one3.Priority = startIndex++;
					}
				}
			}
		}

		/// <summary>
		/// Recounts from zero, so unlike the cached MaxColumnCount it reflects removals and later
		/// column additions. An empty table gives 0.
		/// </summary>
		public int GetMaxColumnCount()
		{
			m_MaxColumnCount = 0;
			foreach( TemplateLayout_Row oneRow in m_RowList )
			{
				if ( oneRow.TotalColumnCount > m_MaxColumnCount )
				{
					m_MaxColumnCount = oneRow.TotalColumnCount;
				}
			}

			return m_MaxColumnCount;
		}
	}
}
