/*
 * Turns one report content unit into a ContentData object, reshaping DataTables read from a result
 * document through ResultAnalyizer into text, chart, pivot-table or grid data. The constructor
 * stores the path and unit, then ReadResult dispatches on the unit's ContentType, so MyContentData
 * is ready once construction returns. Chart and table readers take label lists from reference
 * tables named Category_0, Category_1 and Series_0 and sum the value column per label. Values
 * whose label is not listed are folded into the Others entry when that label exists. Table values
 * are keyed by joining labels with $, with the word empty standing for an absent dimension.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Data;
	using log4net;

	public class ContentReader
	{
		public ContentReader(string docnames,ContentUnit myunit)	
		{
			// Initialize log4net.
			log4net.Config.XmlConfigurator.Configure(new FileInfo(ReportUtility.GetLoggerLocation()));

			m_DocPath = docnames;
			m_aUnit = myunit;
			m_logger.Info(string.Format("Construct ContentReader, unit type={1},doc path={0}", m_DocPath, m_aUnit.MyType.ToString()));
			ReadResult();
		}

		private void ReadResult()
		{
			// ContentType values not listed in this switch leave m_ContentData null.
			switch (m_aUnit.MyType)
			{

				case ContentType.StaticText:
				
					m_logger.Debug(string.Format("ReadResult,  Trigger ReadTextData()"));
					TextData aTextData = ReadTextData();
					m_ContentData = aTextData;
					break;
				case ContentType.PieChart:
				case ContentType.LineChart:
				case ContentType.BarChart:
				case ContentType.GroupPieChart:
					m_logger.Debug(string.Format("ReadResult,  Trigger ReadChartData()"));
					ChartData aChartData = ReadChartData();
					// Titles are copied after the reader returns, so they are set even when the
					// reader returned early with no data.
					aChartData.CategoryTitle = m_aUnit.CategoryTitle;
					aChartData.SeriesTitle = m_aUnit.SeriesTitle;
					aChartData.ValueTitle = m_aUnit.ValueTitle; 
					m_ContentData = aChartData;
					break;
				case ContentType.DynamicTable:
					m_logger.Debug(string.Format("ReadResult,  Trigger ReadTableData()"));
					TableData aTableData = ReadTableData();
					aTableData.CategoryTitle = m_aUnit.CategoryTitle;
					aTableData.SeriesTitle = m_aUnit.SeriesTitle;
					aTableData.SubCategoryTitle = m_aUnit.SubCategoryTitle;
					aTableData.DataTitle = m_aUnit.ValueTitle; 
					m_ContentData = aTableData;
					break;
				case ContentType.GridTable:
					m_logger.Debug(string.Format("ReadResult,  Trigger ReadGridData()"));
					GridData aGridData = ReadGridData();
					m_ContentData = aGridData;
					break;
			}
		}

		public ContentData MyContentData
		{
			get{return m_ContentData;}
		}

		private TextData ReadTextData()
		{
			TextData aTextData = new TextData();
			aTextData.Type = ContentType.StaticText;
			aTextData.Title = m_aUnit.Title;
			aTextData.Message = m_aUnit.Message;
			aTextData.Style = m_aUnit.StyleDoc;

			return aTextData;
		}

		/// <summary>
		/// Table 0 holds the grid rows. An optional table 1 supplies, in its row 0, a
		/// comma-separated list of split column names in column 0 and a DataView sort expression in
		/// column 1.
		/// </summary>
		private GridData ReadGridData()
		{
			GridData aTableData = new GridData(m_aUnit.Title);
			aTableData.Type = m_aUnit.MyType;

			ResultAnalyizer aAnalyzer = new ResultAnalyizer(m_DocPath, m_aUnit);
			// Having no tables at all is reported with an error message; a table with no rows is
			// only marked as having no data.
			if (aAnalyzer.Count == 0 )
			{
				aTableData.EroorMessage = "Error occurs while generateing result";
				aTableData.HasData = false;
				return aTableData;
			}

			string aSortString = string.Empty;
			DataTable aTable = aAnalyzer.GetTableAt(0);

			if (aTable.Rows.Count == 0)
			{
				aTableData.HasData = false;
				return aTableData;

			}

			string[] SplitKey = new string[0];
			DataTable aOptionTable = new DataTable();
			if (aAnalyzer.Count>1)
			{

				aOptionTable = aAnalyzer.GetTableAt(1);
				if (aOptionTable.Rows.Count > 0)
				{
					if ((string)aOptionTable.Rows[0][0] != string.Empty )
					{
						string aSplitString = (string)aOptionTable.Rows[0][0];
						SplitKey = aSplitString.Split(',');
					}

					if ((string)aOptionTable.Rows[0][1] != string.Empty )
					{
						aSortString = (string)aOptionTable.Rows[0][1];
					}
				}
			}

			// With split keys, the grid is cut into one table per distinct value of the first key;
			// for example, a Region column holding North and South yields tables named North and
			// South. Distinct values are gathered for every key, but only the first key's list
			// drives the split.
			if (SplitKey.Length > 0 )
			{
				// get category new table
				List<string>[] StringLists = new List<string>[SplitKey.Length];
				for(int i=0; i<SplitKey.Length; i++)
				{
					StringLists[i] = new List<string>();
					int ColumnIndex  = aTable.Columns.IndexOf(SplitKey[i]);
					for(int j=0; j<aTable.Rows.Count; j++)
					{
						if (!StringLists[i].Contains((string)aTable.Rows[j][ColumnIndex]))
						{
							StringLists[i].Add((string)aTable.Rows[j][ColumnIndex]);
						}
					}
				}

				for(int j=0; j<StringLists[0].Count; j++)
				{
					int StartColumnId = aTable.Columns.IndexOf(SplitKey[0]);
					string TableName = StringLists[0][j];
					// Single quotes are doubled for the RowFilter literal, so the value O'Neil
					// becomes the filter [Region] = 'O''Neil'.
					string fillter = string.Format(@" [{0}] = '{1}' ", SplitKey[0],TableName.Replace("'", "''"));

					// filter to new table and sort
					DataView aDataView  = new DataView(aTable, fillter, aSortString, DataViewRowState.CurrentRows);

					// create table with new columns
					DataTable aNewTable = new DataTable(TableName);
					// Each piece keeps only the split column and the columns to its right; columns
					// to its left are dropped.
					for(int aIndex=StartColumnId; aIndex<aTable.Columns.Count; aIndex ++)
					{
						DataColumn aNewColumn = new DataColumn(aTable.Columns[aIndex].ColumnName, aTable.Columns[aIndex].DataType);
						aNewTable.Columns.Add(aNewColumn);

					}

					for(int aIndex=0; aIndex <aDataView.Count; aIndex++)
					{
						DataRow aNewRow = aNewTable.NewRow();
						for(int bIndex =0; bIndex < aNewTable.Columns.Count; bIndex++)
						{
							aNewRow[bIndex] = aDataView[aIndex][StartColumnId + bIndex];
						}
						aNewTable.Rows.Add(aNewRow);
					}
					aTableData.AddTable(TableName, aNewTable);
				}
			}
			else
			{
				// Without split keys, the whole table is added unchanged under its own name.
				aTableData.AddTable(aTable.TableName, aTable);
			}

			if(aTableData.TableCount == 0)
				aTableData.HasData = false;

			return aTableData;
		}
		/// <summary>
		/// Column labels come from Series_0 when there is one series, otherwise from a single Total
		/// column. Row labels come from each Category_i table. The branch below is chosen by the
		/// pair of category and series counts; a pair that matches no branch leaves only the labels
		/// and the mapping filled.
		/// </summary>
		private TableData ReadTableData()
		{
			// Convert ViewData to AdHocQuery Result DataTable
			List<string> CatergoryLable = new List<string>();
			List<string>[] SubCatergoryLableList = new List<string>[m_aUnit.CategoryCount];


			TableData aTableData = new TableData();
			aTableData.Type = m_aUnit.MyType;
			aTableData.Title = m_aUnit.Title;
			aTableData.Style = m_aUnit.StyleDoc;
			aTableData.NumOfCategoryFields = m_aUnit.CategoryCount;
			aTableData.NumOfSeriesFields = m_aUnit.SeriesCount;


			// read document
			ResultAnalyizer aAnalyzer = new ResultAnalyizer(m_DocPath, m_aUnit);
			if (aAnalyzer.Count == 0)
			{
				aTableData.EroorMessage = "Error occurs while generateing result";
				aTableData.HasData = false;
				return aTableData;
			}

			DataTable aTable = aAnalyzer.GetTableAt(0);
			DataTable aSubTable = new DataTable();
			DataTable[] aSubCategoryTable = new DataTable[m_aUnit.CategoryCount];

			Int32 RowCount = aTable.Rows.Count;
			if(RowCount==0)
			{
				aTableData.HasData = false;
				return aTableData;
			}

			if(m_aUnit.SeriesCount==1)
			{
				aSubTable = aAnalyzer.GetTableByName("Series_0");
				CatergoryLable = ReadLabels(ref aSubTable);
				aTableData.TableColunmNames = CatergoryLable.ToArray();// series name should not be No Series
			}
			else
			{
				CatergoryLable.Add(m_StrTotalAlias);
				aTableData.TableColunmNames = CatergoryLable.ToArray();// series name should not be No Series (Total)
			}


			for(int i=0; i<m_aUnit.CategoryCount; i++)
			{
				aSubCategoryTable[i] = aAnalyzer.GetTableByName("Category_" + i.ToString() );
				SubCatergoryLableList[i] = ReadLabels(ref aSubCategoryTable[i]);

				// pre-fill category table for for Case Category >2, 
				//ex. Category 1 = A,others
				// Category 2 = 1,2,5 --> Category 1 row ={A, Others ,1, 2, 5, total}}
				// repaired  category  =1,2,others --> Category 1 row = {A, others, 1, 2, others}}
				if(i==0)
				{
					// Every first-category label is registered with an empty item before any
					// values are added, so each label appears even if no data row maps to it.
					for(int j=0; j<SubCatergoryLableList[0].Count; j++)
					{
						aTableData.AddMappingByItem(SubCatergoryLableList[0][j], string.Empty);
					}
				}
			}

			// Get value in two categories DB
			if (m_aUnit.CategoryCount==2)
			{
				// Column 0 holds the first category and column 1 the second, followed by an
				// optional series column, with the value at index CategoryCount + SeriesCount. A
				// category value missing from its label list is replaced by the Others alias when
				// that alias is listed; otherwise HasLabel is set and the row is skipped.
				Int32 Index0=0;
				Int32 Index1 = 1;

				for(int RowIndex=0; RowIndex < aTable.Rows.Count; RowIndex++)
				{
					DataRow aRow = aTable.Rows[RowIndex];
					string TableStr = aRow[Index0].ToString();
					string ItemString = aRow[Index1].ToString();
					bool HasLabel = false;
					// custom category
					if (SubCatergoryLableList[Index0].Contains(TableStr))
					{
						if (SubCatergoryLableList[Index1].Contains(ItemString) )
						{
							aTableData.AddMappingByItem(TableStr, ItemString);
						}
						else if(SubCatergoryLableList[Index1].Contains(m_StrOthersAlias) )
						{
							ItemString = m_StrOthersAlias;
							aTableData.AddMappingByItem(TableStr, ItemString);
						}
						else
						{
							
							HasLabel = true;
						}
					}
					else if(SubCatergoryLableList[Index0].Contains(m_StrOthersAlias) )
					{
						TableStr = m_StrOthersAlias;
						if (SubCatergoryLableList[Index1].Contains(ItemString))
						{
							aTableData.AddMappingByItem(TableStr, ItemString);
						}
						else if(SubCatergoryLableList[Index1].Contains(m_StrOthersAlias) )
						{
							ItemString = m_StrOthersAlias;
							aTableData.AddMappingByItem(TableStr, ItemString);
						}
						else
						{
							HasLabel = true;
						}
					}
					else
					{
						HasLabel = true;
					}
					if (!HasLabel)
					{
						Int32 dIndex = m_aUnit.CategoryCount + m_aUnit.SeriesCount;
						// Example with one series: row (A, 1, X, 5) gives dIndex 3 and adds 5
						// under key A$1$X. With no series the key ends in empty. A series value
						// that is not listed goes to Others if Others is listed; otherwise nothing
						// is added.
						string Key = TableStr + m_StrSplitLetter + ItemString + m_StrSplitLetter;
						// No Series (total)
						if (m_aUnit.SeriesCount ==0)
						{
							Key += m_StrEmptyWord;
							aTableData.AddValue(Key, double.Parse(aRow[dIndex].ToString()));

						}
						else if (CatergoryLable.Contains(aRow[dIndex-1].ToString()))
						{
							Key += aRow[dIndex-1].ToString();
							aTableData.AddValue(Key, double.Parse(aRow[dIndex].ToString()));
						}
						else if(CatergoryLable.Contains(m_StrOthersAlias))
						{
							Key += m_StrOthersAlias;
							aTableData.AddValue(Key, double.Parse(aRow[dIndex].ToString()));
						}
					}

				}
			}
			else if(m_aUnit.CategoryCount==1 && m_aUnit.SeriesCount == 1)
			{
				// Rows are grouped by column 0, and their column-1 values are placed against the
				// series labels. Groups missing from CategoryMapping are summed into ArrayOthers,
				// which is written under the Others row only if that row was registered.
				Dictionary<String, Double[]> aData = ReadDoubleVector(0, 1, ref CatergoryLable, ref aTable);
				double[] ArrayOthers = new double[aTableData.TableColunmNames.Length];
				Dictionary<String, Double[]>.KeyCollection aKeyCollection = aData.Keys;
				foreach (String aKey in aKeyCollection)
				{
					if (aTableData.CategoryMapping.ContainsKey(aKey))
					{
						double[] DataArray = aData[aKey];
						for (int j=0; j<CatergoryLable.Count; j++)
						{
							string Key = aKey + m_StrSplitLetter + CatergoryLable[j];
							aTableData.AddValue(Key, DataArray[j]);
						}

					}
					else
					{
						double[] DataArray = aData[aKey];
						for (int j=0; j<ArrayOthers.Length; j++)
						{
							ArrayOthers[j] += DataArray[j];
						}	
					}
				}


				if (aTableData.CategoryMapping.ContainsKey(m_StrOthersAlias))
				{
					for (int j=0; j<ArrayOthers.Length; j++)
					{
						string Key = m_StrOthersAlias + m_StrSplitLetter + CatergoryLable[j];
						aTableData.AddValue(Key, ArrayOthers[j]);
					}	
				}


			}
			else if (m_aUnit.SeriesCount == 1 && m_aUnit.CategoryCount ==0)
			{
				// When Series_0 has two columns, Series_0's own rows are summed against the series
				// labels; otherwise each main-table row becomes its own series key.
				if (aSubTable.Columns.Count==2)
				{
					ReadTableSingleVector(Orientaion.Series, CatergoryLable, ref aSubTable, ref aTableData);
				}
				else
				{
					ReadTableSingleVector(Orientaion.Series, ref aTable, ref aTableData);
				}
			}
			else if (m_aUnit.SeriesCount == 0 && m_aUnit.CategoryCount ==1)
			{

				Int32 SubRowCount = aSubCategoryTable[0].Rows.Count;
				// Label-based summing over the main table is used when Category_0 has two columns
				// or an Others row is registered, and only then are unlisted values folded into
				// Others.
				if (aSubCategoryTable[0].Columns.Count==2)
				{
					ReadTableSingleVector(Orientaion.Category, SubCatergoryLableList[0], ref aTable, ref aTableData);
				}
				else 
				{

					if (aTableData.CategoryMapping.ContainsKey(m_StrOthersAlias))
					{
						ReadTableSingleVector(Orientaion.Category, SubCatergoryLableList[0], ref aTable, ref aTableData);
					}
					else
					{
						ReadTableSingleVector(Orientaion.Category, ref aTable, ref aTableData);
					}
				}
			}
			else if (m_aUnit.SeriesCount == 0 && m_aUnit.CategoryCount == 0)
			{
				// With no dimensions, only the last column of the first row is read.
				ReadTableSingleVector(Orientaion.DataOnly, ref aTable, ref aTableData);
			}

			return aTableData;

		}


		/// <summary>
		/// A bar chart with more than one result table reads its values from table 1; every other
		/// case reads them from table 0. Category labels come from Category_0 or default to a
		/// single Total label, and series labels come from Series_0.
		/// </summary>
		private ChartData ReadChartData()
		{

			m_logger.Info(string.Format("START ReadChartData()"));

			
			// Convert ViewData to AdHocQuery Result DataTable


			ChartData aChartData = new ChartData();
			aChartData.Type = m_aUnit.MyType;
			aChartData.Title = m_aUnit.Title;
			aChartData.Style = m_aUnit.StyleDoc;
			List<string> SeriesLable = new List<string>();
			List<string> CatergoryLable = new List<string>();

			// read result document
			ResultAnalyizer aResultAnalyzer = new ResultAnalyizer(m_DocPath, m_aUnit);
			if (aResultAnalyzer.Count == 0)
			{
				m_logger.Debug(string.Format("Tables count  = 0, No data"));
				aChartData.HasData = false;
				return aChartData;
			}

			DataTable Table4Calc = new DataTable();
			if (aResultAnalyzer.Count>1 && aChartData.Type == ContentType.BarChart)
				Table4Calc = aResultAnalyzer.GetTableAt(1);
			else
				Table4Calc = aResultAnalyzer.GetTableAt(0);
			DataTable CatergoryRefView = new DataTable();
			DataTable  SeriesRefView   = new DataTable();

			Int32 RowCount = Table4Calc.Rows.Count;
			if(RowCount==0)
			{
				m_logger.Debug(string.Format("Number of result rows = 0, No data"));
				aChartData.HasData = false;
				return aChartData;
			}

			// define category 
			if(m_aUnit.CategoryCount==1)
			{
				string CategoryAlias = "Category_0";
				m_logger.Debug(string.Format("Get reference view data from result ocument, RefView={0}", CategoryAlias));
				CatergoryRefView = aResultAnalyzer.GetTableByName(CategoryAlias);
				CatergoryLable = ReadLabels(ref CatergoryRefView);
				aChartData.CategoryLabel = CatergoryLable.ToArray();
			}
			else
			{
				CatergoryLable.Add(m_StrTotalAlias);
				aChartData.CategoryLabel = CatergoryLable.ToArray();

			}

			// define Series
			if(m_aUnit.SeriesCount==1)
			{
				string SeriesAlias = "Series_0";
				m_logger.Debug(string.Format("Get reference view data from result document, RefView={0}", SeriesAlias));
				SeriesRefView = aResultAnalyzer.GetTableByName(SeriesAlias);
				SeriesLable = ReadLabels(ref SeriesRefView);
			}

			aChartData.NumOfCategoryFields = m_aUnit.CategoryCount;
			aChartData.NumOfSeriesFields = m_aUnit.SeriesCount;

			m_logger.Debug(string.Format("Num of category refView column={0},Num of series refView column={1} ", 
				CatergoryRefView.Columns.Count, SeriesRefView.Columns.Count));
			// Single Vector
			if (m_aUnit.SeriesCount == 1 && m_aUnit.CategoryCount ==0)
			{
				m_logger.Debug(string.Format("Num of serise filed={0}, Num of category field={1}, Num of series refView column={2}", 
					m_aUnit.SeriesCount, m_aUnit.CategoryCount, SeriesRefView.Columns.Count));

				if(SeriesRefView.Columns.Count==2)
				{
					ReadChartSingleVector(Orientaion.Series, SeriesLable, ref SeriesRefView, ref aChartData);
				}
					
				else
				{
					ReadChartSingleVector(Orientaion.Series, SeriesLable, ref Table4Calc, ref aChartData);
				}
			}
			else if (m_aUnit.SeriesCount == 0 && m_aUnit.CategoryCount ==1)
			{
				m_logger.Debug(string.Format("Num of serise filed={0}, Num of category field={1}, Num of category refView column={2}", 
					m_aUnit.SeriesCount, m_aUnit.CategoryCount, CatergoryRefView.Columns.Count));

				if(CatergoryRefView.Columns.Count==2)
				{
					ReadChartSingleVector(Orientaion.Category, CatergoryLable, ref CatergoryRefView, ref aChartData);
				}
				else 
				{
					ReadChartSingleVector(Orientaion.Category, CatergoryLable, ref Table4Calc, ref aChartData);
				}
			}
			// 4 dimension vector
			else if (m_aUnit.SeriesCount == 1 && m_aUnit.CategoryCount == 1)
			{
				m_logger.Debug(string.Format("Num of serise filed={0}, Num of category field={1}, Num of result table column={2  }", 
					m_aUnit.SeriesCount, m_aUnit.CategoryCount, Table4Calc.Columns.Count));
		
				// Grouping here is by column 1 and labelling by column 0, the reverse of
				// ReadTableData. Example with categories [x, y]: rows (x, S1, 2) and (y, S1, 3)
				// give S1 → [2, 3].
				Dictionary<String, Double[]> aData = ReadDoubleVector(1, 0, ref CatergoryLable, ref Table4Calc);
				for (int i=0; i<SeriesLable.Count; i++)
				{
					// Every series label first gets a zero-filled data set, so series with no rows
					// still appear. Groups that are not series labels are summed into ArrayOthers,
					// which replaces the Others set only if Others is a series label.
					aChartData.AddDataSet(SeriesLable[i], new double[CatergoryLable.Count], new string[CatergoryLable.Count]);
				}

				double[] ArrayOthers = new double[aChartData.CategoryLabel.Length];
				Dictionary<String, Double[]>.KeyCollection aKeyCollection = aData.Keys;
				foreach (String aKey in aKeyCollection)
				{
					if (aChartData.DataSet.ContainsKey(aKey))
						aChartData.DataSet[aKey] = aData[aKey];
					else
					{
						double[] DataArray = aData[aKey];
						for (int j=0; j<ArrayOthers.Length; j++)
						{
							ArrayOthers[j] += DataArray[j];
						}	
					}
				}

				if (aChartData.DataSet.ContainsKey(m_StrOthersAlias))
					aChartData.DataSet[m_StrOthersAlias] = ArrayOthers;

			}
			// no category and series
			else if(m_aUnit.SeriesCount == 0 && m_aUnit.CategoryCount == 0)
			{
				m_logger.Debug(string.Format("Num of serise filed={0}, Num of category field={1}", m_aUnit.SeriesCount, m_aUnit.CategoryCount));
				ReadChartSingleVector(Orientaion.DataOnly, ref Table4Calc, ref aChartData);
			}

			m_logger.Info(string.Format("FINISH ReadChartData()"));
			return aChartData;

		}

		// Table Data
		private void ReadTableSingleVector(Orientaion type, ref DataTable table, ref TableData aDataUnit)
		{
			Int32 RowNum = table.Rows.Count;
			Int32 ColumnNum = table.Columns.Count - 1;
			if(type == Orientaion.Category)
			{
				for(int i =0; i< RowNum; i++)
				{
					DataRow aRow = table.Rows[i];
					string Key = aRow[0].ToString() + m_StrSplitLetter + m_StrEmptyWord;
					aDataUnit.AddValue(Key, double.Parse(aRow[ColumnNum].ToString()));
				}
			}
			else if(type == Orientaion.Series)
			{
				for(int i =0; i< RowNum; i++)
				{
					DataRow aRow = table.Rows[i];
					string Key = m_StrEmptyWord + m_StrSplitLetter + aRow[0].ToString();
					aDataUnit.AddValue(Key, double.Parse(aRow[ColumnNum].ToString()));
				}
			}
			else if (type == Orientaion.DataOnly)
			{
				DataRow aRow = table.Rows[0];
				string Key = m_StrEmptyWord + m_StrSplitLetter + m_StrEmptyWord;
				aDataUnit.AddValue(Key, double.Parse(aRow[ColumnNum].ToString()));
			}
		}

		/// <summary>
		/// Sums the last column per label found in column 0. An unlisted label is added to the last
		/// slot when Others is among the labels, otherwise it is dropped. Example: labels [A,
		/// Others] and rows (A,2), (B,3), (A,1) give [3, 3].
		/// </summary>
		private void ReadTableSingleVector(Orientaion type, List<String> labelList, ref DataTable table, ref TableData aDataUnit)
		{
			Int32 RowNum = table.Rows.Count;
			Int32 ColumnNum = table.Columns.Count - 1;
			Int32 theIndex = 0;
			double[] double_list = new double[labelList.Count];

			//First calculate the specific data
			for (Int32 aIndex=0; aIndex< RowNum; aIndex++)
			{
				Int32 Id = labelList.IndexOf(table.Rows[aIndex][theIndex].ToString());
				if (Id>=0)
				{
					// add to dataset
					double_list[Id] += double.Parse(table.Rows[aIndex][ColumnNum].ToString());
				}
				else if(labelList.Contains(m_StrOthersAlias))
				{
					double_list[labelList.Count-1] += double.Parse(table.Rows[aIndex][ColumnNum].ToString());
				}
			}

			if(type == Orientaion.Category)
			{
				for (Int32 i =0; i< labelList.Count; i++)
				{
					string Key = labelList[i] + m_StrSplitLetter + m_StrEmptyWord;
					aDataUnit.AddValue(Key, double_list[i]);
				}
			}
			else if(type == Orientaion.Series)
			{
				for(Int32 i =0; i< labelList.Count; i++)
				{
					string Key = m_StrEmptyWord + m_StrSplitLetter + labelList[i];
					aDataUnit.AddValue(Key, double_list[i]);
				}
			}
			else if (type == Orientaion.DataOnly)
			{

				string Key = m_StrEmptyWord + m_StrSplitLetter + m_StrEmptyWord;
				aDataUnit.AddValue(labelList[0], double_list[0]);
			}
		}


		// Help Functions

		private void AddToList(ref Dictionary<string, Double[]> tmpList, String key, Double[] data)
		{
			// A new key stores the given array itself. An existing key has data added element-wise
			// into its stored array, which must be at least as long as data.
			if(!tmpList.ContainsKey(key))
			{
				tmpList.Add(key, data);
				return;
			}
			else
			{
				for (Int32 i=0; i< data.Length ; i++)
				{
					tmpList[key][i] += data[i];
				}
			}
		}

		/// <summary>
		/// Builds one array per group, indexed like itemLabels, always reading the value from
		/// column 2. A group is flushed when the group column changes, and AddToList sums repeated
		/// keys, so a group split across separate runs is still merged. Example with labels [x, y]:
		/// rows (A,x,1), (A,y,2), (B,x,3) give A → [1, 2] and B → [3, 0].
		/// </summary>
		private Dictionary<String, Double[]> ReadDoubleVector(Int32 groupIndex, Int32 itemIndex, ref List<string> itemLabels, ref DataTable table)
		{
			Dictionary<String, Double[]> aDictionary = new Dictionary<String, Double[]>();
			double[] tempData = new double[itemLabels.Count];
			Int32 valueIndex = 2;
			String checkGroup = string.Empty;

			for(Int32 i =0; i < table.Rows.Count; i++)
			{
				DataRow aRow = table.Rows[i];

				// check if start a new group line
				if(checkGroup == string.Empty)
				{
					checkGroup = aRow[groupIndex].ToString();
				}
				else if(checkGroup != aRow[groupIndex].ToString())
				{
					AddToList(ref aDictionary, checkGroup, tempData);
					tempData = new double[itemLabels.Count];
					checkGroup = aRow[groupIndex].ToString();
				}

				// deal with the content
				Int32 Id = itemLabels.IndexOf(aRow[itemIndex].ToString());
				if (Id >= 0)
				{
					tempData[Id] += double.Parse(aRow[valueIndex].ToString());
				}
				else if (itemLabels.Contains(m_StrOthersAlias))
				{
					// deal with the others
					tempData[itemLabels.Count-1] += double.Parse(aRow[valueIndex].ToString());
				}

			}

			// The last group is flushed only here, after the loop; an empty table adds one
			// all-zero array under the empty-string key.
			AddToList(ref aDictionary, checkGroup, tempData);
			return aDictionary;
		}

		// Chart Data
		private void ReadChartSingleVector(Orientaion type, ref DataTable aTable, ref ChartData aDataUnit)
		{
	
			Int32 RowCount = aTable.Rows.Count;
			Int32 ColumnCount = aTable.Columns.Count - 1;
			Int32 LabelIndex = 0;
			
			m_logger.Debug(string.Format("ReadChartSingleVector():Orientaion type ={0}, No lablelist <Not choose time field>", type.ToString()));

			bool isColor = false;
			// A trailing column named Color carries per-row colours, so the value is read from the
			// column before it.
			if (aTable.Columns[ColumnCount].ColumnName == "Color")
			{
				isColor = true;
				ColumnCount--;
			}
				

			// Category builds one Total data set with one value per row, in row order. Series
			// builds one single-value data set per row, named by column 0. DataOnly uses row 0
			// only.
			if (type == Orientaion.Category)
			{
				double[] DoubleList = new double[RowCount];
				string[] ColorList = new string[RowCount];

				for(Int32 i =0; i < RowCount; i++)
				{
					DataRow aRow = aTable.Rows[i];
					DoubleList[i] =  double.Parse(aRow[ColumnCount].ToString());
					if (isColor)
						ColorList[i] = aRow[ColumnCount + 1].ToString();
					else
						ColorList[i] = "";
				}
				aDataUnit.AddDataSet(m_StrTotalAlias, DoubleList, ColorList);
			}
			else if (type == Orientaion.Series)
			{
				for(Int32 i = 0; i < RowCount; i++)
				{
					DataRow aRow = aTable.Rows[i];
					double[] DoubleList = {double.Parse(aRow[ColumnCount].ToString())};
					aDataUnit.AddDataSet(aRow[LabelIndex].ToString(), DoubleList, new String[RowCount]);
				}

			}
			else if(type == Orientaion.DataOnly)
			{
				DataRow aRow = aTable.Rows[0];

				double[] DoubleList = {double.Parse(aRow[ColumnCount].ToString())};
				aDataUnit.AddDataSet(m_StrTotalAlias, DoubleList, new String[RowCount]);
			}


		}

		private void ReadChartSingleVector(Orientaion type, List<String> labelList, ref DataTable aTable, ref ChartData aDataUnit)
		{

			Int32 RowNum = aTable.Rows.Count;
			Int32 ColumnNum = aTable.Columns.Count - 1;

			Int32 LabelIndex = 0;
			m_logger.Debug(string.Format("ReadChartSingleVector():Orientaion type ={0},Num of lable ={1},", type.ToString(), labelList.Count));

			bool isColor = false;
			if (aTable.Columns[ColumnNum].ColumnName == "Color")
			{
				isColor = true;
				ColumnNum--;
			}

			double[] DoubleList = new double[labelList.Count];
			string[] ColorList = new string[labelList.Count];

			// Sums values per label found in column 0. Unlike the table version, rows whose label
			// is not listed are dropped with no Others folding, and each label keeps the colour of
			// its last matching row.
			for (Int32 i =0; i< RowNum; i++)
			{
				Int32 Id = labelList.IndexOf(aTable.Rows[i][LabelIndex].ToString());
				if (Id>=0)
				{
					DoubleList[Id] += double.Parse(aTable.Rows[i][ColumnNum].ToString());
					if (isColor)
						ColorList[Id] = aTable.Rows[i][ColumnNum + 1].ToString();
					else
						ColorList[Id] = "";
				}
			}

			if(type == Orientaion.Category)
			{
				aDataUnit.AddDataSet(m_StrTotalAlias, DoubleList, ColorList);
			}
			else if(type == Orientaion.Series)
			{
				for(Int32 i =0; i< labelList.Count; i++)
				{
					double[] Single_Double = { DoubleList[i] };
					string[] Single_Color = { ColorList[i] };
					aDataUnit.AddDataSet(labelList[i], Single_Double, Single_Color);
				}
			}
			else if (type == Orientaion.DataOnly)
			{
				double[] Single_Double = { DoubleList[ColumnNum] };
				string[] Single_Color = { ColorList[ColumnNum] };
				aDataUnit.AddDataSet(m_StrTotalAlias, Single_Double, Single_Color);
			}
		}

		/// <summary>
		/// Returns column 0 of each row as text, in row order with duplicates kept; positions in
		/// this list become the array indexes used by the summing methods.
		/// </summary>
		private List<string> ReadLabels(ref DataTable table)
		{
			
			
			
			Int32 Rowcount = table.Rows.Count;
			List<string> aLabelList = new List<string>();
			for (Int32 rowIndex=0; rowIndex<Rowcount ; rowIndex++)
			{
				DataRow aRow = table.Rows[rowIndex];
				aLabelList.Add(aRow[0].ToString());
			}
			return aLabelList;
		}

		// Instance field

		private readonly static ILog m_logger = LogManager.GetLogger(typeof(ContentReader));
		private ContentUnit m_aUnit;
		private ContentData m_ContentData;

		private string m_DocPath;
		private string m_StrTotalAlias = FactoryResource.TextReport_TotalCount;
		private string m_StrOthersAlias = FactoryResource.TextReport_Others;
		/// <summary>
		/// Joins the parts of table value keys, so a label that itself contains $ makes keys
		/// ambiguous.
		/// </summary>
		private string m_StrSplitLetter = "$";
		/// <summary>
		/// Fills the place of an absent category or series dimension in table value keys.
		/// </summary>
		private string m_StrEmptyWord = "empty";

	}
}
