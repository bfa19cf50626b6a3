namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
	using System.Collections;
	
	/// <summary>
	/// this Enum is used to indicate the result type.
	/// </summary>
	public enum QueryResultType
	{    
		/// <summary>
		/// Enums used to indicate that the result table is in memory
		/// </summary>
		MemoryResult,

		/// <summary>
		/// Enums used to indicate that the result is saved in disk file
		/// </summary>
		FileResult
	};

	/// <summary>
	/// this class is used to store the actual data of a query result.
	/// </summary>
	public class QueryResult
	{
		/// <summary>
		/// Query result type, memory or file result
		/// </summary>
		private QueryResultType m_resultType;

		/// <summary>
		/// Doc Name from Job Ticket
		/// </summary>
		private string	m_docName;	

		/// <summary>
		/// DataTable instance, it is created with the real query result table structure
		/// </summary>
		private System.Data.DataTable m_resultTable;

		/// <summary>
		/// Query result file path in file result mode.
		/// </summary>
		private string	m_resultFilePath;

		/// <summary>
		/// Whole query result or just partial
		/// </summary>
		private bool m_isFullResult;

		/// <summary>
		/// the number of records which will be output
		/// </summary>
		private int m_actualSize;

		/// <summary>
		/// the number of records to be get, might be larger than the actual result size
		/// </summary>
		private int m_expectedSize;
        
		/// <summary>
		/// Backing field for MaxQuerySize. Like the other sizes it stays 0 until a caller sets it.
		/// </summary>
		private int m_maxquerySzie;

        /// <summary>
        /// The query result consuming time
        /// </summary>
		private double m_queryTime;

        /// <summary>
        /// The result rendering time
        /// </summary>
		private double m_resultRenderTime;

        /// <summary>
        /// The query count consuming time
        /// </summary>
		private double m_queryCountTime;
        
		/// <summary>
		/// The baseview id
		/// </summary>
		private string m_baseViewId;

		/// <summary>
		/// Constructor by passing result name, result type and tabel of result
		/// </summary>
		/// <param name="resultName">Result name from Job Ticket.</param>
		/// <param name="type">Query result type</param>
		/// <param name="resultTbl">DataTable object.</param>
		private QueryResult(string resultName, QueryResultType type, System.Data.DataTable resultTbl)
		{
			// Reached only through CreateMemoryResult. The file path is set to empty here, so
			// FilePath is not null for a memory result.
			m_resultType = type;
			m_docName = resultName;
			m_resultTable = resultTbl;
			m_resultFilePath = string.Empty;
            m_actualSize = 0;
		    m_expectedSize = 0;
			m_queryTime = 0;
			m_maxquerySzie = 0;
			m_resultRenderTime = 0;
			m_queryCountTime = 0;
			// A result counts as full until the caller marks it partial.
			m_isFullResult = true;
		}

		/// <summary>
		/// Constructor  by passing result name, result type and tabel of result new
		/// </summary>
		/// <param name="resultName">Result name from Job Ticket.</param>
		/// <param name="type">Query result type</param>
		/// <param name="resultFilePath">File path of result file.</param>
		private QueryResult(string resultName, QueryResultType type, string resultFilePath)
		{
			m_resultType = type;
			m_docName = resultName;
			m_resultFilePath = resultFilePath;
			// A file result holds no table, so GetResultTable throws for it instead of reading
			// this field.
			m_resultTable = null;
            m_actualSize = 0;
		    m_expectedSize = 0;
			m_maxquerySzie = 0;
			m_queryTime = 0;
			m_resultRenderTime = 0;
			m_queryCountTime = 0;
			m_isFullResult = true;
		}

		/// <summary>
		/// A static method used to construct query result to memory mode
		/// </summary>
		/// <param name="resultName">Result name from Job Ticket.</param>
		/// <param name="resultTbl">DataTable object.</param>
		/// <returns>The created QueryResult object.</returns>
		public static QueryResult CreateMemoryResult(string resultName, System.Data.DataTable resultTbl)
		{
			return new QueryResult(resultName, QueryResultType.MemoryResult, resultTbl);
		}

		/// <summary>
		/// A static method used to construct query result to file mode.
		/// </summary>
		/// <param name="resultName">Result name from Job Ticket.</param>
		/// <param name="filePath">The file path of result.</param>
		/// <returns>The created QueryResult object.</returns>
		public static QueryResult CreateFileResult(string resultName, string filePath)
		{
			return new QueryResult(resultName, QueryResultType.FileResult, filePath);
		}

		/// <summary>
		/// Give out the result type.
		/// Read only property.
		/// </summary>
		public QueryResultType ResultType { get{return	m_resultType;} }

		/// <summary>
		/// The name of result, defined in Job Ticket.
		/// Read only property.
		/// </summary>
		public string Name {get{return m_docName;}}

		/// <summary>
		/// The file path of file result.
		/// Read only property.
		/// </summary>
		public string FilePath {get{return m_resultFilePath;}}

		/// <summary>
		/// The baseview id
		/// </summary>
		public string BaseViewId
		{
			get{return m_baseViewId;}
			set{m_baseViewId = value;}
		}

		/// <summary>
		/// Do this result include full result of query or just partial of it.
		/// This property is useful when query result is too large, the application limit the number of returned records.
		/// </summary>
		public bool IsFullResult
		{
			get{return m_isFullResult;}
			set{m_isFullResult = value;}
		}

		/// <summary>
		/// expected records number to be returned in result.
		/// </summary>
		public int ExpectedSize
		{
			get{return m_expectedSize;}
			set{m_expectedSize = value;}
		}

		/// <summary>
		/// Max records number to be returned for this result.
		/// </summary>
		public int MaxQuerySize
		{
			get{return m_maxquerySzie;}
			set{m_maxquerySzie = value;}
		}

		/// <summary>
		/// Actual records number in this result.
		/// </summary>
		public int ActualSize
		{
			get{return m_actualSize;}
			set{m_actualSize = value;}
		}
		
		/// <summary>
		/// Query time in milisecond
		/// </summary>
		public double QueryTime
		{
			get{return m_queryTime;}
			set{m_queryTime = value;}
		}

		/// <summary>
		/// Result rendering time in milisecond
		/// </summary>
		public double ResultRenderTime
		{
			get{return m_resultRenderTime;}
			set{m_resultRenderTime = value;}
		}

		/// <summary>
		/// Count query time
		/// </summary>
		public double QueryCountTime
		{
			get{return m_queryCountTime;}
			set{m_queryCountTime = value;}
		}

		/// <summary>
		/// DefaultTranslator reports no translatable field, so values and column types are copied
		/// unchanged. Only captions pass through XML encoding.
		/// </summary>
		public System.Data.DataTable GetResultTable()
		{
			return GetResultTable(new DefaultTranslator());
		}
		
		
		/// <summary>
		/// Do actually table transformation on the result
		/// </summary>
		/// <returns>A DataTable object of the transformed table.</returns>
		public System.Data.DataTable GetResultTable(IResultTranslator translator)
		{
			// A fresh table is built on every call and the stored result table is not modified.
			System.Data.DataTable tbl = new System.Data.DataTable();

			
			// do table translation only on the memory result mode
			if (m_resultType == QueryResultType.MemoryResult)
			{
				tbl.TableName = translator.GetViewDisplayNameById(m_resultTable.TableName);

				// build column
				ArrayList arr = new ArrayList();

				// Holds one flag per source column, in column order. The row loop reads each flag
				// by the same index, so both loops must walk the columns in the same order.
				foreach ( System.Data.DataColumn oriCol in m_resultTable.Columns)
				{
					// Only the name, caption and data type carry over. Other settings of the
					// source column are not copied.
					System.Data.DataColumn col = new System.Data.DataColumn(oriCol.ColumnName);
					col.Caption = translator.GetFieldDisplayNameById(col.ColumnName);					
					bool isTranslatableField = translator.IsTranslatableField(col.ColumnName);
					
					arr.Add(isTranslatableField);
					if (isTranslatableField)
					{
						// A translated cell holds a display-name string, so the column becomes
						// string whatever the source type was.
						col.DataType = System.Type.GetType("System.String");
					}
					else
					{
						col.DataType = oriCol.DataType;
					}

					tbl.Columns.Add(col);
				}

				// build rows
				foreach (System.Data.DataRow oriRow in m_resultTable.Rows)
				{
					System.Data.DataRow row = tbl.NewRow();
					
					// set each column value
					for(int i=0; i<m_resultTable.Columns.Count; i++)
					{
						if ((bool)arr[i])
						{
							string oriValue = string.Empty;
							// Booleans become "1" or "0" before lookup, because the translator
							// matches values by their text; true becomes "1". A null boolean skips
							// this step and goes through ToString.
							if(m_resultTable.Columns[i].DataType == System.Type.GetType("System.Boolean") && !oriRow.IsNull(i))
							{
								oriValue = Convert.ToInt32(oriRow[i]).ToString();
							}
							else
							{
								// A DBNull cell reaches the translator as an empty string.
								oriValue = oriRow[i].ToString();
							}
							
							row[i] = translator.GetValueDisplayNameByValue(m_resultTable.Columns[i].ColumnName, oriValue);
						}
						else
						{
							// Cells in non-translatable columns are copied as they are, DBNull
							// included.
							row[i] = oriRow[i];
						}
					}

					// add row
					tbl.Rows.Add(row);
				}
			}
			// other mode, we can't do table translation, so raise exception.
			else
			{
				// Only in-memory results carry a table that can be translated.
				throw new AdHocQueryException("Error: you can't do table translation on a file mode result.");
			}

			return tbl;
		}
	}
}
