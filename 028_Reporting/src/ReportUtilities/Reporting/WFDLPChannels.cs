/*
 * Builds chart-ready XML strings of channel violation counts from a SQL table-valued function, for
 * charting code to consume. ViolationCnt reads the paging, view and date settings from the HTTP
 * request, turns them into a time window and bucket size, queries fn_DLP_ChannelViolations, and
 * emits one filter and one dataset per channel, with a set for every hour, day, week or month
 * bucket. ViolationCntByChannel does the same for a single channel named by the request, using
 * fn_DLP_ChannelViolationCntByLine, and emits one dataset per bucket. In both methods, rows with
 * flag=0 act as per-channel summaries and rows with flag=1 as per-bucket details, looked up by
 * channel and startTime. Both return the exception message instead of XML when anything throws.
 */
using System;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using System.Web;
using System.Xml;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using log4net;
using WFInformation = AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
	/// <summary>
	/// Summary description for WFReporting.
	/// </summary>
	public partial class WFReporting
	{
		public string ViolationCnt(	WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, 
			string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection )
		{
			// The incoming time is converted to server-local time because every window boundary
			// and the end-time clamp below are computed in local time.
			DateTime CurrentTimeLocal = CurrentTime.ToLocalTime();

			//According to AID, Add the user info
			WFCMScope wf = new WFCMScope();
	
			//Add Ctrl Manager ID
			string strReference = wf.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
			string strScopeSelection = ((int)iUserSelection).ToString("d");

			string UserGuid = CmUser.UserGuid.ToString();
			string ReferenceKey = strReference;
			// The tree selection enum is sent to SQL as its integer value through @UserSelection.
			string UserSelection = ((int)iUserSelection).ToString("d");
      
			// Everything from reading the request onward sits inside this try, so any parse, query
			// or lookup failure becomes the returned string.
			try
			{
				string Module = getRequestValue(Request, "module"); 
				string WID = getRequestValue(Request, "WID"); 
				string G = getRequestValue(Request, "G"); 
				string SORTDIRECTION = getRequestValue(Request, "SORTDIRECTION");
				string SORTFIELD = getRequestValue(Request, "SORTFIELD");
				string D = getRequestValue(Request, "D");
				string V = getRequestValue(Request, "V");
				string F = getRequestValue(Request, "F");
				string T = getRequestValue(Request, "T");
				string topcount = getRequestValue(Request, "topcount");
				string displayasothers = getRequestValue(Request, "displayasothers");
				string userdaterange = getRequestValue(Request, "userdaterange");
				string startdate = getRequestValue(Request, "startdate");
                // The end date gets the last second of its day appended here, so a plain date
                // covers the whole day; the single-day branch below rebuilds it from startdate
                // instead.
                string enddate = getRequestValue(Request, "enddate") + " 23:59:59";
				string datapointdaterange = getRequestValue(Request, "datapointdaterange");
				
				// Any value other than "1" becomes "0", which keeps the later Convert.ToInt32 for
				// @DisplayOther from failing on an empty or unexpected value.
				if(displayasothers != "1")
					displayasothers = "0";
				
				string IntervalValue = "";
				
				WFXML WFUtilityEvent = new WFXML();
				// The DLP root node is filled with children first and only appended to the
				// document at the end, just before InnerXml is read.
				XmlDocument xmlDoc = WFUtilityEvent.CreateXMLDoc();
				XmlNode xmlRoot = WFUtilityEvent.CreateXMLNode(ref xmlDoc, "DLP");
                // Both the caller's time and the server clock are passed on, so the GMT
                // information in the output can relate the two.
                AddGMTNode(ref xmlDoc, ref xmlRoot, CurrentTime, DateTime.Now);

				// The raw request settings are echoed back as child elements of DLP, so whatever
				// renders the XML sees the same settings that produced it.
				XmlElement filterbyelement = xmlDoc.CreateElement("G");
				filterbyelement.InnerText = G;
				xmlRoot.AppendChild(filterbyelement);

				XmlElement viewtypeelement = xmlDoc.CreateElement("V");
				viewtypeelement.InnerText = V;
				xmlRoot.AppendChild(viewtypeelement);

				XmlElement capacityelement = xmlDoc.CreateElement("F");
				capacityelement.InnerText = F;
				xmlRoot.AppendChild(capacityelement);
				
				XmlElement bandwidthelement = xmlDoc.CreateElement("T");
				bandwidthelement.InnerText = T;
				xmlRoot.AppendChild(bandwidthelement);

				XmlElement topcountelement = xmlDoc.CreateElement("topcount");
				topcountelement.InnerText = topcount;
				xmlRoot.AppendChild(topcountelement);

				XmlElement displayasothersElement = xmlDoc.CreateElement("displayasothers");
				displayasothersElement.InnerText = displayasothers;
				xmlRoot.AppendChild(displayasothersElement);

				XmlElement userdaterangeElement = xmlDoc.CreateElement("userdaterange");
				userdaterangeElement.InnerText = userdaterange;
				xmlRoot.AppendChild(userdaterangeElement);

				XmlElement startdateElement = xmlDoc.CreateElement("startdate");
				startdateElement.InnerText = startdate;
				xmlRoot.AppendChild(startdateElement);

				XmlElement enddateElement = xmlDoc.CreateElement("enddate");
				enddateElement.InnerText = enddate;
				xmlRoot.AppendChild(enddateElement);

				XmlElement datapointdaterangeElement = xmlDoc.CreateElement("datapointdaterange");
				datapointdaterangeElement.InnerText = datapointdaterange;
				xmlRoot.AppendChild(datapointdaterangeElement);

				DateTime StartTime, EndTime;
				// A user-chosen range takes the bucket size straight from datapointdaterange;
				// otherwise the D preset picks both the window and the bucket size.
				if(userdaterange =="1")
				{
					//for user time range, interval is datapoints
					if(datapointdaterange =="1")
					{
						// A single-day range runs from 00:00:00 to 23:59:59 of the start date, so
						// the incoming enddate is discarded.
						enddate = startdate + " 23:59:59";
						startdate = startdate + " 00:00:00";
						StartTime = DateTime.ParseExact(startdate,"MM/dd/yyyy HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture); 
						EndTime = DateTime.ParseExact(enddate,"MM/dd/yyyy HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
					}
					else
					{
						// Here the start is parsed as a bare date, which gives midnight, while
						// enddate already carries " 23:59:59" from the read above; both must be in
						// US month/day/year order or ParseExact throws.
						StartTime = DateTime.ParseExact(startdate,"MM/dd/yyyy",System.Globalization.CultureInfo.InvariantCulture); 
						EndTime = DateTime.ParseExact(enddate,"MM/dd/yyyy HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
					}
					IntervalValue = datapointdaterange;
				}
				else
				{
					// Realtime, End Time should be changed to current time
					if(D =="1")
					{						
						// For D=1 the window is today from midnight up to now, counted in
						// hourly-style buckets (IntervalValue 1).
						IntervalValue = "1";
						startdate = CurrentTimeLocal.ToString("yyyy-MM-dd 00:00:00");
						enddate = CurrentTimeLocal.ToString(GetSQLDateFormat());				
					}
					
					if(D =="7")
					{
						IntervalValue = "2";
						// The window spans D calendar days including today: D=7 gives AddDays(-6),
						// so a Wednesday run starts at midnight on the previous Thursday.
						DateTime start = CurrentTimeLocal.AddDays(-(Convert.ToInt32(D)-1));	
						startdate = start.ToString("yyyy-MM-dd 00:00:00");
						enddate = CurrentTimeLocal.ToString(GetSQLDateFormat());				
					}
					
					if(D =="14")
					{						
						IntervalValue = "2";
						DateTime start = CurrentTimeLocal.AddDays(-(Convert.ToInt32(D)-1));	
						startdate = start.ToString("yyyy-MM-dd 00:00:00");
						enddate = CurrentTimeLocal.ToString(GetSQLDateFormat());				
					}
					
					if(D =="30")
					{						
						IntervalValue = "3";	
						DateTime start = CurrentTimeLocal.AddDays(-(Convert.ToInt32(D)-1));	
						startdate = start.ToString("yyyy-MM-dd 00:00:00");
						enddate = CurrentTimeLocal.ToString(GetSQLDateFormat());				
					}
					
					if(D =="90")
					{						
						IntervalValue = "3";	
						DateTime start = CurrentTimeLocal.AddDays(-(Convert.ToInt32(D)-1));	
						startdate = start.ToString("yyyy-MM-dd 00:00:00");
						enddate = CurrentTimeLocal.ToString(GetSQLDateFormat());				
					}
	
					// Any D value outside 1, 7, 14, 30 and 90 leaves IntervalValue empty, and the
					// later Convert.ToInt32 for @ViewType then throws, so the caller gets the
					// exception message.
					StartTime = Convert.ToDateTime(startdate);
					EndTime = Convert.ToDateTime(enddate);
				}
				// The end is clamped to the current local time, so future buckets are never
				// generated or queried.
				EndTime = EndTime >= CurrentTimeLocal ? CurrentTimeLocal : EndTime ;                
				//Display as others is open, topcount is 0
				if(topcount == "0" && (V =="1"|| V== "3"))
					topcount = "5";

				XmlElement filtersNode = xmlDoc.CreateElement("filters");

				// All filter values go in as typed parameters; only the ORDER BY clause is
				// appended as text.
				string sql = "select * from fn_DLP_ChannelViolations(@StartTime,@EndTime,@TopX,@ViewType,@DisplayOther,@UserGuid,@ReferenceKey,@UserSelection)";

				// The sort is applied only for the four accepted direction words, compared
				// case-insensitively; any other direction, or none, falls back to ordering by
				// count descending.
				if(SORTDIRECTION != "" && (string.Compare(SORTDIRECTION, "ascending", true) ==0 ||
					string.Compare(SORTDIRECTION, "descending", true) ==0 || 
					string.Compare(SORTDIRECTION, "asc", true) ==0 ||
					string.Compare(SORTDIRECTION, "desc", true) ==0 ))
				{
					// The grid's column captions are mapped to the function's column names; any
					// other field name is used unchanged.
					if(SORTFIELD =="Channel")
						SORTFIELD = "name";
					if(SORTFIELD == "Violation")
						SORTFIELD = "count";

                    // The field is wrapped in square brackets with any ']' doubled, so the name is
                    // read as one quoted identifier.
                    sql += " order by [" + (SORTFIELD ?? "").Replace("]", "]]") +"] " + SORTDIRECTION;
				}
				else
                    sql += " order by count desc";
				
				SqlCommand iCmd = new SqlCommand();
				iCmd.CommandText = sql;
				iCmd.Parameters.Add("@StartTime",SqlDbType.DateTime).Value = StartTime;
				iCmd.Parameters.Add("@EndTime",SqlDbType.DateTime).Value = EndTime;
				iCmd.Parameters.Add("@TopX",SqlDbType.Int).Value = Convert.ToInt32(topcount);			
				iCmd.Parameters.Add("@ViewType",SqlDbType.Int).Value = Convert.ToInt32(IntervalValue);
				iCmd.Parameters.Add("@DisplayOther",SqlDbType.Int).Value = Convert.ToInt32(displayasothers);
				iCmd.Parameters.Add("@UserGuid",SqlDbType.Char).Value = UserGuid;
				iCmd.Parameters.Add("@ReferenceKey",SqlDbType.VarChar).Value = ReferenceKey;
				iCmd.Parameters.Add("@UserSelection",SqlDbType.Int).Value = Convert.ToInt32(UserSelection);

				// One result table holds both kinds of rows: flag=0 rows give each channel's id,
				// name and total count, and flag=1 rows give a count per channel per bucket start
				// time.
				DataTable resultsTable = WFUtility.GetDBResult(iCmd);

				// The flag=0 rows fix the channel order, which follows the ORDER BY above, and
				// that order is reused for both the filter list and the datasets.
				DataRow[] rows = resultsTable.Select("flag=0");
				for(int row = 0; row <= rows.Length -1; row++)
				{
					XmlNode filter = xmlDoc.CreateNode(XmlNodeType.Element,"filter","");
					XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
					XmlAttribute id = xmlDoc.CreateAttribute("id");
					// Channel ids and names are passed through XmlEncode before being stored as
					// attribute values.
					id.Value = XmlEncode(rows[row]["channel"].ToString());
					seriesName.Value = XmlEncode(rows[row]["name"].ToString());
					filter.Attributes.Append(id);
					filter.Attributes.Append(seriesName);
					filtersNode.AppendChild(filter);
				}
				xmlRoot.AppendChild(filtersNode);
				XmlElement chartNode = xmlDoc.CreateElement("chart");
				XmlNode categoriesNode = xmlDoc.CreateNode(XmlNodeType.Element,"categories","");
				chartNode.AppendChild(categoriesNode);
				xmlRoot.AppendChild(chartNode);
				// Only IntervalValue values 1 to 4 produce categories and datasets; any other
				// numeric value yields an empty chart node with just the filters.
				if(IntervalValue =="1")
				{		
					//one day, x Hour is dataset X
					for(int hour = 0; hour <= 21; hour += 3)
					{
						XmlNode category = xmlDoc.CreateNode(XmlNodeType.Element,"category","");
						XmlAttribute label = xmlDoc.CreateAttribute("label");
						label.Value = hour.ToString();
						category.Attributes.Append(label);
						categoriesNode.AppendChild(category);
					}
				
					for(int row = 0; row <= rows.Length -1; row++)
					{
						XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
						XmlAttribute total = xmlDoc.CreateAttribute("total");
						XmlAttribute id = xmlDoc.CreateAttribute("id");
						id.Value = XmlEncode(rows[row]["channel"].ToString());
						total.Value = rows[row]["count"].ToString();
						seriesName.Value = XmlEncode(rows[row]["name"].ToString());

						XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element,"dataset","");
						dataset.Attributes.Append(seriesName);
						dataset.Attributes.Append(id);
						dataset.Attributes.Append(total);
						for(int hour = 0; hour <= 21;hour +=3)
						{
							// Each bucket is found by matching the channel and a startTime equal
							// to StartTime plus the hour offset, formatted with GetSQLDateFormat,
							// so SQL must return bucket starts that format to exactly that string.
							DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + rows[row]["channel"].ToString() +"' and startTime='"+ StartTime.AddHours(hour).ToString(GetSQLDateFormat()) +"'");
							XmlNode set = xmlDoc.CreateNode(XmlNodeType.Element,"set","");
							XmlAttribute value= xmlDoc.CreateAttribute("value");
							// Buckets with no detail row are written as 0, so every dataset has
							// one set per category.
							if(detailRows.Length ==0)
							{
								value.Value = "0";
							}
							else
							{
								value.Value = detailRows[0]["count"].ToString();
							}
							set.Attributes.Append(value);
							
							dataset.AppendChild(set);
						}
						chartNode.AppendChild(dataset);
					
					}
				}
				
				// Daily buckets run from StartTime forward while the day start is still at or
				// before EndTime: a 7-day preset ending now gives 7 categories.
				if(IntervalValue =="2")
				{
                    //from start to end , x is days
					for(int does =0;StartTime.AddDays(does) <= EndTime;does ++)
					{
						XmlNode category = xmlDoc.CreateNode(XmlNodeType.Element,"category","");
						XmlAttribute label = xmlDoc.CreateAttribute("label");
						label.Value = StartTime.AddDays(does).ToString("yyyy-MM-dd");
						category.Attributes.Append(label);
						categoriesNode.AppendChild(category);
					}
					
					//for every channel, create a dateset
					for(int rowindex = 0; rowindex <= rows.Length-1;rowindex ++)
					{
						XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
						XmlAttribute total = xmlDoc.CreateAttribute("total");
						XmlAttribute id = xmlDoc.CreateAttribute("id");
						id.Value = XmlEncode(rows[rowindex]["channel"].ToString());
						total.Value = rows[rowindex]["count"].ToString();
						seriesName.Value = XmlEncode(rows[rowindex]["name"].ToString());

						XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element,"dataset","");
						dataset.Attributes.Append(seriesName);
						dataset.Attributes.Append(id);
						dataset.Attributes.Append(total);
						
						for(int does =0;StartTime.AddDays(does) <= EndTime;does ++)
						{
							// Day lookups use StartTime plus the day offset, which is midnight for
							// both the preset and user ranges, so detail rows must be keyed on day
							// starts.
							DataRow[] detailRows = resultsTable.Select("flag=1 and channel='"+rows[rowindex]["channel"].ToString()+"' and startTime='"+ StartTime.AddDays(does).ToString(GetSQLDateFormat()) +"'");
							XmlNode set = xmlDoc.CreateNode(XmlNodeType.Element,"set","");
							XmlAttribute value= xmlDoc.CreateAttribute("value");

							if(detailRows.Length ==0)
							{
								value.Value = "0";
							}
							else
							{
								value.Value = detailRows[0]["count"].ToString();
							}

							set.Attributes.Append(value);
							dataset.AppendChild(set);
						}	
						chartNode.AppendChild(dataset);
					}
				}
				
				// Weekly buckets are anchored on the Monday of each week: AddDays(1 - DayOfWeek)
				// moves a Wednesday back two days, but moves a Sunday forward one day to the next
				// Monday.
				if(IntervalValue =="3")
				{
					int intBeginWeekofDay = (int)StartTime.DayOfWeek; 
					DateTime beginSunday = StartTime.AddDays(1- intBeginWeekofDay);

					int intEndWeekofDay = (int)EndTime.DayOfWeek; 
					DateTime endSunday = EndTime.AddDays(1- intEndWeekofDay);

					//for every 7 days
					for(int weeks = 0; beginSunday.AddDays(weeks*7) <= endSunday; weeks++)
					{
						XmlNode category = xmlDoc.CreateNode(XmlNodeType.Element,"category","");
						XmlAttribute label = xmlDoc.CreateAttribute("label");
						//For the start date, if it is last week saturday or Sunday, we ignore it
						if(beginSunday.AddDays(weeks*7) <= StartTime)
						{
							label.Value = StartTime.ToString("yyyy-MM-dd");
						}
						else
						{
							label.Value = beginSunday.AddDays(weeks*7-1).ToString("yyyy-MM-dd");
						}
						category.Attributes.Append(label);
						categoriesNode.AppendChild(category);
					}
				
					for(int rowindex = 0; rowindex <= rows.Length-1;rowindex ++)
					{
						XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
						XmlAttribute total = xmlDoc.CreateAttribute("total");
						XmlAttribute id = xmlDoc.CreateAttribute("id");
						id.Value = XmlEncode(rows[rowindex]["channel"].ToString());
						total.Value = rows[rowindex]["count"].ToString();
						seriesName.Value = XmlEncode(rows[rowindex]["name"].ToString());

						XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element,"dataset","");
						dataset.Attributes.Append(seriesName);
						dataset.Attributes.Append(id);
						dataset.Attributes.Append(total);

						for(int weeks = 0; beginSunday.AddDays(weeks*7) <= endSunday; weeks++)
						{
							// Detail rows are matched on the Monday anchor itself, not on the
							// displayed label, so SQL's weekly startTime values must fall on those
							// Mondays at the same time of day as StartTime.
							DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + rows[rowindex]["channel"].ToString() + "' and startTime='"+ beginSunday.AddDays(weeks*7).ToString(GetSQLDateFormat()) +"'");
							XmlNode set = xmlDoc.CreateNode(XmlNodeType.Element,"set","");
							XmlAttribute value= xmlDoc.CreateAttribute("value");
							if(detailRows.Length ==0)
							{
								value.Value = "0";
							}
							else
							{
								value.Value = detailRows[0]["count"].ToString();
							}
							set.Attributes.Append(value);
							dataset.AppendChild(set);
						}	
						chartNode.AppendChild(dataset);
					}
				}
				
				// Monthly buckets are only reachable through the user-range path, with
				// datapointdaterange set to 4.
				if(IntervalValue =="4")
				{
					//for every month
					int incmonths = 0;
					// The loop anchor is the first day of StartTime's month, rebuilt by formatting
					// the date as yyyy-MM-01 and parsing it back.
					DateTime beginmonth = Convert.ToDateTime(StartTime.ToString("yyyy-MM-01"));
					while(beginmonth.AddMonths(incmonths)  <= EndTime)
					{
						// Only the first month can sit on or before StartTime, so the first label
						// shows the real start date and every later one shows the first of its
						// month.
						if(beginmonth.AddMonths(incmonths) <= StartTime)
						{
							XmlNode category = xmlDoc.CreateNode(XmlNodeType.Element,"category","");
							XmlAttribute label = xmlDoc.CreateAttribute("label");
							label.Value = StartTime.ToString("yyyy-MM-dd");
							category.Attributes.Append(label);
							categoriesNode.AppendChild(category);
						}
						else
						{
							XmlNode category = xmlDoc.CreateNode(XmlNodeType.Element,"category","");
							XmlAttribute label = xmlDoc.CreateAttribute("label");
							label.Value = beginmonth.AddMonths(incmonths).ToString("yyyy-MM-01");
							category.Attributes.Append(label);
							categoriesNode.AppendChild(category);
						}
						incmonths ++;
					}

					for(int rowindex = 0; rowindex <= rows.Length-1;rowindex ++)
					{
						XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
						XmlAttribute total = xmlDoc.CreateAttribute("total");
						XmlAttribute id = xmlDoc.CreateAttribute("id");
						id.Value = XmlEncode(rows[rowindex]["channel"].ToString());
						total.Value = rows[rowindex]["count"].ToString();
						seriesName.Value = XmlEncode(rows[rowindex]["name"].ToString());

						XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element,"dataset","");
						dataset.Attributes.Append(seriesName);
						dataset.Attributes.Append(id);
						dataset.Attributes.Append(total);
					
						// The month counter is shared with the category loop above, so it is reset
						// for each channel before walking the same months again.
						incmonths = 0;
						while(beginmonth.AddMonths(incmonths)  <= EndTime)
						{
							// Month lookups compare startTime with a date-only yyyy-MM-01 string
							// rather than the GetSQLDateFormat form used by the other intervals.
							DataRow[] detailRows = resultsTable.Select("flag=1 and channel='"+ rows[rowindex]["channel"].ToString()+"' and startTime='"+ Convert.ToDateTime(beginmonth).AddMonths(incmonths).ToString("yyyy-MM-01") +"'");
							XmlNode set = xmlDoc.CreateNode(XmlNodeType.Element,"set","");
							XmlAttribute value= xmlDoc.CreateAttribute("value");
							if(detailRows.Length ==0)
							{
								value.Value = "0";
							}
							else
							{
								value.Value = detailRows[0]["count"].ToString();
							}
							set.Attributes.Append(value);
							dataset.AppendChild(set);
							incmonths ++;
						}
						chartNode.AppendChild(dataset);
					}
				}
				
				xmlDoc.AppendChild(xmlRoot);
				return xmlDoc.InnerXml;
			}
			catch(Exception ex)
			{
				// Failures come back as the plain exception message in place of XML, so callers
				// cannot tell them apart by return type alone.
				return ex.Message.ToString();
			}
		}

        /// <summary>
        /// Returns the DLP XML for one channel, given by the request's lable value, split into
        /// buckets of the requested viewtype. The window comes straight from the startdate and
        /// enddate values, clamped to now. Output holds a single summary total and one dataset per
        /// bucket.
        /// </summary>
        public string ViolationCntByChannel(WFInformation.WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser,
            string strWID, HttpRequest Request, WFInformation.WFTMCMScope.TreeSelection iUserSelection)
        {
            // Local time is used for the clamp of EndTime below.
            DateTime CurrentTimeLocal = CurrentTime.ToLocalTime();
            // This outer try also covers building the reference key and reading the user, which
            // happen before the request values are read.
            try
            {
                //According to AID, Add the user info
                WFCMScope wf = new WFCMScope();

                //Add Ctrl Manager ID
                string strReference = wf.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                string strScopeSelection = ((int)iUserSelection).ToString("d");

                string UserGuid = CmUser.UserGuid.ToString();
                string ReferenceKey = strReference;
                string UserSelection = ((int)iUserSelection).ToString("d");

                try
                {
                    //Retrieve the following information from HTTP Request
                    string Module = getRequestValue(Request, "module");
                    string WID = getRequestValue(Request, "WID");
                    string G = getRequestValue(Request, "G");
                    string SORTDIRECTION = getRequestValue(Request, "SORTDIRECTION");
                    string SORTFIELD = getRequestValue(Request, "SORTFIELD");
                    string D = getRequestValue(Request, "D");
                    string V = getRequestValue(Request, "V");
                    string F = getRequestValue(Request, "F");
                    string T = getRequestValue(Request, "T");
                    string viewtype = getRequestValue(Request, "viewtype");
                    string startdate = getRequestValue(Request, "startdate");
                    // Unlike ViolationCnt, enddate is used as given, with no end-of-day time
                    // added.
                    string enddate = getRequestValue(Request, "enddate");
                    string lable = getRequestValue(Request, "lable");
                    string total = getRequestValue(Request, "total");
                    string datapointdaterange = getRequestValue(Request, "datapointdaterange");

                    WFXML WFUtilityEvent = new WFXML();
                    XmlDocument xmlDoc = WFUtilityEvent.CreateXMLDoc();
                    XmlNode xmlRoot = WFUtilityEvent.CreateXMLNode(ref xmlDoc, "DLP");
                    AddGMTNode(ref xmlDoc, ref xmlRoot, CurrentTime, DateTime.Now);

                    // The reference key is echoed into the output as RFKEY.
                    XmlElement referencekeyElement = xmlDoc.CreateElement("RFKEY");
                    referencekeyElement.InnerText = strReference;
                    xmlRoot.AppendChild(referencekeyElement);

                    DateTime StartTime, EndTime;
                    //for user time range, interval is datapoints
                    StartTime = Convert.ToDateTime(startdate);
                    EndTime = Convert.ToDateTime(enddate);

                    // End Time should be changed if end time is greater than the current time
                    EndTime = EndTime > CurrentTimeLocal ? CurrentTimeLocal : EndTime;

                    // Parameters are positional, @1 to @7, in the order the function declares
                    // them.
                    string sql = "select * from fn_DLP_ChannelViolationCntByLine(@1,@2,@3,@4,@5,@6,@7)";

                    SqlCommand iCmd = new SqlCommand(sql);
                    // Each boundary is formatted with GetSQLDateFormat and parsed back, so the
                    // value sent carries only the parts that format keeps.
                    iCmd.Parameters.Add("@1", SqlDbType.DateTime).Value = DateTime.Parse(StartTime.ToString(GetSQLDateFormat()));
                    iCmd.Parameters.Add("@2", SqlDbType.DateTime).Value = DateTime.Parse(EndTime.ToString(GetSQLDateFormat()));
                    iCmd.Parameters.Add("@3", SqlDbType.Int).Value = Convert.ToInt32(viewtype);
                    // The channel is sent to SQL as an integer, and the same string is reused as
                    // the channel value in every detail filter below.
                    iCmd.Parameters.Add("@4", SqlDbType.Int).Value = Convert.ToInt32(lable);
                    iCmd.Parameters.Add("@5", SqlDbType.Char).Value = UserGuid;
                    iCmd.Parameters.Add("@6", SqlDbType.VarChar).Value = ReferenceKey;
                    iCmd.Parameters.Add("@7", SqlDbType.Int).Value = Convert.ToInt32(UserSelection);

                    DataTable resultsTable = WFUtility.GetDBResult(iCmd);

                    DataRow[] summaryrow = resultsTable.Select("flag=0");

                    XmlElement summarysElement = xmlDoc.CreateElement("summarys");
                    XmlAttribute totalAttr = xmlDoc.CreateAttribute("total");
                    // The first flag=0 row provides the total; if the query returns none, indexing
                    // [0] throws and the caller gets the exception message.
                    totalAttr.Value = summaryrow[0]["count"].ToString();

                    XmlNode summaryNode = xmlDoc.CreateNode(XmlNodeType.Element, "summary", "");
                    summaryNode.Attributes.Append(totalAttr);
                    summarysElement.AppendChild(summaryNode);
                    xmlRoot.AppendChild(summarysElement);

                    XmlElement chartNode = xmlDoc.CreateElement("chart");
                    XmlNode categoriesNode = xmlDoc.CreateNode(XmlNodeType.Element, "categories", "");
                    chartNode.AppendChild(categoriesNode);
                    xmlRoot.AppendChild(chartNode);
                    // Each branch writes datasets with only a seriesName label and a total, with
                    // no set children, and leaves the categories node empty.
                    if (viewtype == "0")
                    {
                        //one day, x Hour is dataset X
                        int hour = StartTime.Hour;
                        // Viewtype 0 covers three consecutive hours from StartTime: a start at
                        // 06:00 gives datasets labelled 6, 7 and 8.
                        for (int intervalindex = 0; intervalindex < 3; intervalindex++)
                        {
                            DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + lable + "' and startTime='" + StartTime.AddHours(intervalindex).ToString(GetSQLDateFormat()) + "'");
                            XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
                            XmlAttribute totalRow = xmlDoc.CreateAttribute("total");
                            XmlAttribute id = xmlDoc.CreateAttribute("id");
                            if (detailRows.Length == 0)
                            {
                                totalRow.Value = "0";
                            }
                            else
                            {
                                totalRow.Value = detailRows[0]["count"].ToString();
                            }
                            seriesName.Value = StartTime.AddHours(intervalindex).Hour.ToString();
                            XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            dataset.Attributes.Append(seriesName);
                            dataset.Attributes.Append(totalRow);
                            chartNode.AppendChild(dataset);
                        }
                    }
                    else if (viewtype == "1")
                    {
                        // Viewtype 1 uses eight 3-hour steps from StartTime, labelled with the
                        // hour of day each step reaches.
                        for (int intervalindex = 0; intervalindex <= 21; intervalindex += 3)
                        {
                            DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + lable + "' and startTime='" + StartTime.AddHours(intervalindex).ToString(GetSQLDateFormat()) + "'");
                            XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
                            XmlAttribute totalRow = xmlDoc.CreateAttribute("total");
                            if (detailRows.Length == 0)
                            {
                                totalRow.Value = "0";
                            }
                            else
                            {
                                totalRow.Value = detailRows[0]["count"].ToString();
                            }
                            seriesName.Value = StartTime.AddHours(intervalindex).Hour.ToString();
                            XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            dataset.Attributes.Append(seriesName);
                            dataset.Attributes.Append(totalRow);
                            chartNode.AppendChild(dataset);
                        }
                    }
                    else if (viewtype == "2")
                    {
                        //from start to end , x is days
                        for (int does = 0; StartTime.AddDays(does) <= EndTime; does++)
                        {
                            // The lookup re-parses startdate rather than using StartTime; the two
                            // hold the same value, since only EndTime is clamped.
                            DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + lable + "' and startTime='" + Convert.ToDateTime(startdate).AddDays(does).ToString(GetSQLDateFormat()) + "'");
                            XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
                            XmlAttribute totalRow = xmlDoc.CreateAttribute("total");
                            if (detailRows.Length == 0)
                            {
                                totalRow.Value = "0";
                            }
                            else
                            {
                                totalRow.Value = detailRows[0]["count"].ToString();
                            }
                            seriesName.Value = StartTime.AddDays(does).ToString("yyyy-MM-dd");
                            XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            dataset.Attributes.Append(seriesName);
                            dataset.Attributes.Append(totalRow);
                            chartNode.AppendChild(dataset);
                        }
                    }

                    else if (viewtype == "3")
                    {
                        // Weeks are anchored on Mondays exactly as in ViolationCnt, with a Sunday
                        // start moving forward to the next Monday.
                        int intBeginWeekofDay = (int)StartTime.DayOfWeek;
                        DateTime beginSunday = StartTime.AddDays(1 - intBeginWeekofDay);

                        int intEndWeekofDay = (int)EndTime.DayOfWeek;
                        DateTime endSunday = EndTime.AddDays(1 - intEndWeekofDay);

                        //for every 7 days
                        for (int weeks = 0; beginSunday.AddDays(weeks * 7) <= endSunday; weeks++)
                        {
                            DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + lable + "' and startTime='" + beginSunday.AddDays(weeks * 7).ToString(GetSQLDateFormat()) + "'");
                            XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
                            XmlAttribute totalRow = xmlDoc.CreateAttribute("total");
                            if (detailRows.Length == 0)
                            {
                                totalRow.Value = "0";
                            }
                            else
                            {
                                totalRow.Value = detailRows[0]["count"].ToString();
                            }
                            //For the start date, if it is last week saturday or Sunday, we ignore it
                            if (beginSunday.AddDays(weeks * 7) <= StartTime)
                            {
                                seriesName.Value = StartTime.ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                seriesName.Value = beginSunday.AddDays(weeks * 7 - 1).ToString("yyyy-MM-dd");
                            }

                            XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            dataset.Attributes.Append(seriesName);
                            dataset.Attributes.Append(totalRow);
                            chartNode.AppendChild(dataset);
                        }
                    }

                    else if (viewtype == "4")
                    {
                        //for every month
                        int incmonths = 0;
                        // The month walk starts at the first day of StartTime's month and runs
                        // while each month start is at or before EndTime.
                        DateTime beginmonth = Convert.ToDateTime(StartTime.ToString("yyyy-MM-01"));
                        while (beginmonth.AddMonths(incmonths) <= EndTime)
                        {
                            // Unlike ViolationCnt, month starts here are formatted with
                            // GetSQLDateFormat for the startTime match.
                            DataRow[] detailRows = resultsTable.Select("flag=1 and channel='" + lable + "' and startTime='" + beginmonth.AddMonths(incmonths).ToString(GetSQLDateFormat()) + "'");
                            XmlAttribute seriesName = xmlDoc.CreateAttribute("seriesName");
                            XmlAttribute totalRow = xmlDoc.CreateAttribute("total");
                            if (detailRows.Length == 0)
                            {
                                totalRow.Value = "0";
                            }
                            else
                            {
                                totalRow.Value = detailRows[0]["count"].ToString();
                            }
                            // Only the first month can be on or before StartTime, so it alone is
                            // labelled with the real start date.
                            if (beginmonth.AddMonths(incmonths) <= StartTime)
                            {
                                seriesName.Value = StartTime.ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                seriesName.Value = beginmonth.AddMonths(incmonths).ToString("yyyy-MM-01");
                            }

                            XmlNode dataset = xmlDoc.CreateNode(XmlNodeType.Element, "dataset", "");
                            dataset.Attributes.Append(seriesName);
                            dataset.Attributes.Append(totalRow);
                            chartNode.AppendChild(dataset);
                            incmonths++;
                        }
                    }

                    // The root is attached last, after all its children, and the whole document is
                    // returned as a string.
                    xmlDoc.AppendChild(xmlRoot);
                    return xmlDoc.InnerXml;
                }
                catch (Exception ex)
                {
                    // This inner catch handles failures after the request is read, so the outer
                    // catch only sees errors from the user and reference-key setup.
                    return ex.Message.ToString();
                }
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }
}
