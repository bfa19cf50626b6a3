/*
 * Builds DataTables from report result XML, one table per VIEW element, with every column typed as
 * string. ReadViews streams the file given to the constructor into an internal list, which Count,
 * GetTableAt and GetTableByName expose. ReadTable does the same job over an already loaded
 * XmlDocument and returns a fresh list without touching that state. Views with child rows become
 * ordinary rows. Childless views carrying GroupType, From and To become a one-column table of
 * time-bucket labels from GetTimeGroupList, which logs through log4net configured at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;

using AdHocQueryUtility;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{

	public class ResultTables
	{


		/// <summary>
		/// An empty path skips reading and leaves the preset empty list, so Count is 0. Any other
		/// path is opened and parsed at once, so file and XML errors surface from the constructor.
		/// </summary>
		public ResultTables(String filepath)
		{
			InitLog4net();
			filePath = filepath;
			if(filePath!=string.Empty)
			{
				ReadViews();
			}
		}

		/// <summary>
		/// Reconfigures log4net from the file named by ReportUtility.GetLoggerLocation each time an
		/// instance is built; m_logger itself is static and shared.
		/// </summary>
		private void InitLog4net()
		{
			// Initialize log4net.
			log4net.Config.XmlConfigurator.Configure(new FileInfo(ReportUtility.GetLoggerLocation()));
		}


		public Int32 Count
		{
			get{return m_Tables.Count;}
		}

		public String SourceFile
		{
			get{return filePath;}
		}

		public DataTable GetTableAt(Int32 index)
		{
			return m_Tables[index];
		}

		/// <summary>
		/// Names must match exactly and the first hit wins. When none matches, a new empty table
		/// with that name is returned, so callers never get null.
		/// </summary>
		public DataTable GetTableByName(String tableName)
		{
			for(int i=0; i< m_Tables.Count; i++)
			{
				if ( m_Tables[i].TableName == tableName)
					return m_Tables[i];
			}

			return new DataTable(tableName);
		}

		/// <summary>
		/// Replaces m_Tables on every call, so calling it again rereads the file instead of
		/// appending to the list.
		/// </summary>
		public void ReadViews()
		{

			xReader = new XmlTextReader(new FileStream(filePath, FileMode.Open));

			m_Tables = new List<DataTable>();
			xReader.MoveToContent();
			// The do/while advances with ReadToNextSibling, so only VIEW elements that are
			// siblings of the first one found are read.
			if ( xReader.ReadToDescendant("VIEW") )
			{
				do
				{
					
					DataTable aTable =  new DataTable();
					// Get Display Name;
					if ( xReader.HasAttributes)
						aTable.TableName = xReader.GetAttribute("DisplayName");

					// Exactly two attributes marks a data view with ITEM children. Any other count
					// goes to the empty-element time branch, and a non-empty element with another
					// count yields a table with no columns.
					if ( xReader.AttributeCount == 2)		// no Empty Element
					{
						/*** handle blanks ***/
						if(xReader.ReadToDescendant("ITEM") )
						{

							// The first ITEM defines the schema: each FIELD adds a column named
							// from its DisplayName, and its text is buffered in datalist because
							// the row can only be built after all columns exist.
							List<String> datalist = new List<string>();

							if (xReader.ReadToDescendant("FIELD") )
							{
								do
								{
									DataColumn aColumn = aTable.Columns.Add();
									aColumn.ColumnName = xReader.GetAttribute("DisplayName");
									aColumn.DataType = typeof(string);
									if(xReader.IsEmptyElement)
									{
										datalist.Add(string.Empty);
									}
									else
									{
										datalist.Add(xReader.ReadString());
									}


								}
								while(xReader.ReadToNextSibling("FIELD") );
							}

							// create data for the first ITEM
							DataRow aRow = aTable.NewRow();
							for(Int32 j=0;j<datalist.Count;j++)
							{
								aRow[j] = datalist[j];
							}
							aTable.Rows.Add(aRow);
							
							// Later ITEMs are filled by position, so their FIELDs must follow the
							// first ITEM's column order and must not outnumber its columns.
							while(xReader.ReadToNextSibling("ITEM") )
							{
								aRow = aTable.NewRow();
								Int32 aIndex=0;
								if (xReader.ReadToDescendant("FIELD") )
								{
									do
									{
										aRow[aIndex] = xReader.ReadString();
										aIndex++;
									}
									while(xReader.ReadToNextSibling("FIELD") );
									
									
								}
								aTable.Rows.Add(aRow);


							}
						}
					}
					else if ( xReader.IsEmptyElement)
					{

						// Time view: one column named by FieldName and one row per bucket label.
						// From and To go through DateTime.Parse with the current culture, and
						// GroupType goes through Enum.Parse.
						aTable.Columns.Add(xReader.GetAttribute("FieldName"), typeof(string));
						
						GroupType aTimeGroup = (GroupType) Enum.Parse(typeof(GroupType), xReader.GetAttribute("GroupType"));
						DateTime aFrom = DateTime.Parse(xReader.GetAttribute("From"));
						DateTime aTo = DateTime.Parse(xReader.GetAttribute("To"));
						 Dictionary<String, TimeRange> aDict = GetTimeGroupList(aTimeGroup, aFrom, aTo);

						 Dictionary<String,TimeRange>.KeyCollection aKeyCollection = aDict.Keys;

						foreach (String aKey in aKeyCollection)
						{
							DataRow aRow = aTable.NewRow();
							aRow[0] = aKey;
							aTable.Rows.Add(aRow);

						}
					}
					
					m_Tables.Add(aTable);
					
				}
				while(xReader.ReadToNextSibling("VIEW"));

			}
			
			xReader.Close();
		
		}

		/// <summary>
		/// Each node selected by xPath must carry DisplayName, or the attribute lookup yields null
		/// and .Value throws.
		/// </summary>
		public List<DataTable> ReadTable(ref XmlDocument xDoc, string xPath)
		{
			List<DataTable> DataTableList = new List<DataTable>();
			String aReference = xPath;
			XmlNodeList aViewsNodeList = xDoc.SelectNodes(aReference);
			for(Int32 i=0; i< aViewsNodeList.Count; i++)
			{
				XmlNode aViewNode = aViewsNodeList[i];
				DataTable aDataTable = new DataTable(aViewNode.Attributes["DisplayName"].Value);

				// handle 時間選項
				//<VIEW FieldName="PROCESSED_THREAT_TIME" DisplayName="報告時間" GroupType="1" From="2008-9-3 11:26:06" To="2008-9-3 11:26:06" />

				// if view has no Childnode
				if (!aViewNode.HasChildNodes)
				{
					// A childless node without a non-empty GroupType is still returned, as an
					// empty table with no columns.
					if(aViewNode.Attributes["GroupType"] != null  &&
						aViewNode.Attributes["GroupType"].Value != string.Empty)
					{
						aDataTable.Columns.Add(new DataColumn(aViewNode.Attributes["FieldName"].Value, typeof(String)));

						GroupType aTimeGroup = (GroupType) Enum.Parse(typeof(GroupType), aViewNode.Attributes["GroupType"].Value);
						DateTime aFrom = DateTime.Parse(aViewNode.Attributes["From"].Value);
						DateTime aTo = DateTime.Parse(aViewNode.Attributes["To"].Value);
						Dictionary<String, TimeRange> aDict = GetTimeGroupList(aTimeGroup, aFrom, aTo);

						Dictionary<String,TimeRange>.KeyCollection aKeyCollection = aDict.Keys;

						foreach (String aKey in aKeyCollection)
						{
							DataRow aRow = aDataTable.NewRow();
							aRow[0] = aKey;
							aDataTable.Rows.Add(aRow);

						}
					}
				}
				else
				{
					// The first child's children supply the column names. The row loop below also
					// starts at index 0, so that first child is added as a data row too.
					XmlNode aHeaderRowNode = aViewNode.ChildNodes[0];
					// create Table and add Columns
					for(Int32 j=0; j<aHeaderRowNode.ChildNodes.Count; j++)
					{
						DataColumn aColumn = aDataTable.Columns.Add();
						aColumn.ColumnName = aHeaderRowNode.ChildNodes[j].Attributes["DisplayName"].Value;
						aColumn.DataType = typeof(String);

					}

					// AddRows
					for(Int32 j=0; j<aViewNode.ChildNodes.Count;j++)
					{
						XmlNode aDataRowNode = aViewNode.ChildNodes[j];
						DataRow aRow = aDataTable.NewRow();
						for(Int32 k=0;k<aDataRowNode.ChildNodes.Count; k++)
						{
							// Cells take each child's InnerXml, so any markup inside a value is
							// kept as text.
							aRow[k] = aDataRowNode.ChildNodes[k].InnerXml;
						}
						aDataTable.Rows.Add(aRow);
				
					}
				}

				DataTableList.Add(aDataTable);

			}

			return DataTableList;;
		}


		/// <summary>
		/// Splits the span ending at to into consecutive labelled buckets after snapping the start
		/// down. Hour drops minutes (seconds stay), Day goes to midnight, Week to midnight of the
		/// Sunday on or before, and Month to the first of the month. Example for Month, 15 Mar to
		/// 10 May: buckets 1 Mar–1 Apr and 1 Apr–1 May, then 1 May cut to end at 10 May, three in
		/// all.
		/// </summary>
		private Dictionary<String, TimeRange> GetTimeGroupList(GroupType type, DateTime from, DateTime to)
		{
			m_logger.Info(string.Format("START GetTimeGroupList(), GroupType = {0}, Time range From {1} to {2}", type.ToString(), from.ToString(), to.ToString()));
			Dictionary<String, TimeRange> aDict = new Dictionary<String, TimeRange>();

			DateTime aCheckPoint = from;

			switch (type)
			{
				case GroupType.Hour:
					aCheckPoint = aCheckPoint.AddMinutes(0-aCheckPoint.Minute);
					break;
				case GroupType.Day:
					aCheckPoint = aCheckPoint.Date;
					break;
				case GroupType.Week:
					aCheckPoint = aCheckPoint.AddDays(0-(Int32)(aCheckPoint.DayOfWeek)).Date;
					break;
				case GroupType.Month:
					aCheckPoint = new DateTime(aCheckPoint.Year, aCheckPoint.Month, 1);
					break;
				default:
					break;
			}

			m_logger.Info(string.Format("Start from check point ={0}  ", aCheckPoint.ToString()));


	
			TimeRange aRange =new TimeRange();
			String TimeLabel;
			while (true)
			{
				aRange = new TimeRange();
				aRange.Start = aCheckPoint;
				TimeLabel = GetTimeLabel(type, aRange);
				// Non-month types step by the enum's integer value taken as hours; months use
				// AddMonths because their lengths vary.
				if (type != GroupType.Month)
					aCheckPoint = aCheckPoint.AddHours((Int32)type);
				else
					aCheckPoint = aCheckPoint.AddMonths(1);
				// The step that reaches or passes to ends the loop before adding. The final bucket
				// is therefore added after the loop with its end clamped to to, and at least one
				// bucket is always returned.
				if (aCheckPoint >= to)
					break;
				aRange.End = aCheckPoint;
				
				
				// Dictionary.Add throws if two buckets produce the same label.
				aDict.Add(TimeLabel, aRange);
			}


			aRange.End = to;
			aDict.Add(TimeLabel, aRange);

			return aDict;
		}

		// Get Label of the time group
		private string GetTimeLabel(GroupType gType, TimeRange pair)
		{
			// Hour buckets are labelled by StartTime; every other type is labelled by StartDay.
			if(gType == GroupType.Hour)
			{
				return pair.StartTime;
			}
			else
			{
				return pair.StartDay;
			}
		}

		private readonly static ILog m_logger = LogManager.GetLogger(typeof(ResultTables));
		
		// Instance field
		private XmlReader xReader;
		private String filePath = "";
		private List<DataTable> m_Tables = new List<DataTable>();


	}
}
