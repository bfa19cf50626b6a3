/*
 * Builds XML fragments for a paged, sortable table view: a ColumnHeader element with one Header
 * per column, and a PagingControl element with page and record counts. Each Header carries a type,
 * a Sortable flag, an optional Width and an HREF that re-requests the page with paging, sort and
 * asc query parameters. The constructors create a SqlConnection and a SqlCommand bound to it, and
 * the properties and InitPagingInfo use that pair. InitPagingInfo stores totalrecord, totalpage,
 * startrecord and endrecord in fields, and GetPagingControlXml reads them, so it must run first on
 * the same instance. Exceptions caught while building headers or counting rows leave their text in
 * the field read through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.Security.Application;

namespace AlmeZo.CALLEDOR.Utilities.Web
{
	public class TableDataProvider
	{
		/// <summary>
		/// Bound to cmd in each constructor; cmd keeps that binding even when Connection is later
		/// assigned a new object.
		/// </summary>
		protected SqlConnection conn;
		protected SqlCommand cmd;
		protected string userGuid = "";
		protected string message = "";
		/// <summary>
		/// Used together with default_SortingFieldIndex by the GetHeaders overloads that take no
		/// currentsort and asc arguments.
		/// </summary>
		protected bool default_SortingASC = true;
		/// <summary>
		/// totalrecord, totalpage, startrecord and endrecord are written only by
		/// InitPagingInfo(int, int, int) and read by GetPagingControlXml.
		/// </summary>
		protected int totalrecord;
		protected int totalpage;
		protected int startrecord;
		protected int endrecord;
		protected int default_SortingFieldIndex;
		/// <summary>
		/// Written into the ID attribute of every checkbox and graycheckbox header.
		/// </summary>
		protected string m_CheckBoxName = "selectitems";
		/// <summary>
		/// Each entry is appended verbatim after "&amp;amp;" to every HREF, so entries are expected
		/// to be ready-made name=value text, already escaped for use inside an XML attribute.
		/// </summary>
		protected List<string> m_CustomeQueryString = new List<string>();
		
		//Constructor
		public TableDataProvider(string connStr, string userGuid)
		{
			// The connection is not opened here; ExecuteReader needs an open connection, so a
			// caller opens Connection before InitPagingInfo runs its count query.
			conn = new SqlConnection();
			conn.ConnectionString = connStr;
			cmd = new System.Data.SqlClient.SqlCommand();
			cmd.Connection = conn;
			this.userGuid = userGuid;
		}
		
		//Constructor
		public TableDataProvider(string connStr)
		{
			// userGuid keeps its "" initializer in this constructor.
			conn = new SqlConnection();
			conn.ConnectionString = connStr;
			cmd = new System.Data.SqlClient.SqlCommand();
			cmd.Connection = conn;
		}
		
		//Constructor
		public TableDataProvider()
		{
			// No connection string is set here; one must be assigned through ConnectionString
			// before the connection is opened.
			conn = new SqlConnection();
			cmd = new System.Data.SqlClient.SqlCommand();
			cmd.Connection = conn;
			userGuid = "";
		}
		
		//Properties
		public SqlConnection Connection
		{
			set
			{
				// Replaces only the field; the existing cmd still points at the old connection
				// unless Command or cmd.Connection is also updated.
				conn = value;
			}
			get
			{
				return conn;
			}
		}
		
		public string ConnectionString
		{
			set
			{
				// Writes through to whichever SqlConnection conn currently holds.
				conn.ConnectionString = value;
			}
			get
			{
				return conn.ConnectionString;
			}
		}
		//Properties
		public string UserGuid
		{
			set
			{
				userGuid = value;
			}
			get
			{
				return userGuid;
			}
		}
		
		public string SqlCommandText
		{
			set
			{
				// InitPagingInfo(string, ...) overwrites this text with its own count query.
				cmd.CommandText = value;
			}
			get
			{
				return cmd.CommandText;
			}
		}

        public string CheckBoxName
        {
            set
            {
                m_CheckBoxName = value;
            }
            get
            {
                return m_CheckBoxName;
            }
        }
		
		public string ErrorMessage
		{				
			// Holds the message of the last caught exception; it is only ever overwritten and
			// never reset to "", so a stale message can outlive a later successful call.
			get
			{
				return message;
			}
		}

		public int DefaultSoringField
		{
			set
			{
				// Column index that the default-sort overloads treat as the current sort. The
				// string-list overload compares its text form against header names, e.g. index 2
				// only matches a header whose text without spaces is "2".
				default_SortingFieldIndex = value;
			}
			get
			{
				return default_SortingFieldIndex;
			}
		}

		public bool IsDefaultSoringByASC
		{
			set
			{
				default_SortingASC = value;
			}
			get
			{
				return default_SortingASC;
			}
		}

		public List<string> CustomeQueryStringSet
		{
			set
			{
				// Stores the caller's list reference itself, so later changes the caller makes to
				// that list show up in the HREFs built afterwards.
				this.m_CustomeQueryString = value;
			}
			get
			{
				return m_CustomeQueryString;
			}
		}

		public SqlCommand Command
		{
			set
			{
				// InitPagingInfo executes whatever command is held here, on whatever connection
				// that command carries.
				cmd = value;
			}
			get
			{
				return cmd;
			}
		}

		//Methods
		public virtual XmlDocument GetDocument(int perpage, int requestpage, string sorting, bool asc, string[] checkedlist)
		{
			// Returns a new empty XmlDocument, and every argument is ignored; subclasses override
			// this virtual method to supply the table body.
			XmlDocument xmldoc = new XmlDocument(); 
			return xmldoc;
		}

		public virtual string GetHeaders(string[] headers, string[] types, string[] sortablelist, string url, string currentsort, bool asc, int perpage, bool[] checks)
		{
			// Sortability is decided by matching header text, so sortablelist holds header names
			// rather than column positions.
			System.Text.StringBuilder buffer = new StringBuilder();
			// The opening and closing ColumnHeader tags bracket one self-closing Header element
			// per entry in headers.
			buffer.AppendLine("<ColumnHeader > ");
			int i;
			int j;
			try
			{
				// types must have at least headers.Length entries. checks is read only for columns
				// whose type is "checkbox", so it needs an entry at each such index. A short array
				// throws IndexOutOfRangeException, which is recorded in message and rethrown.
				for (i = 0; i < headers.Length; i++)
				{
					//Check whether sort by this column
					bool IsSortable = false;
					for (j = 0; j < sortablelist.Length; j++)
					{
						// CompareTo returning 0 means the two strings are equal under the current
						// culture's comparison; the loop keeps scanning after a match.
						if (headers[i].CompareTo(sortablelist[j]) == 0)
						{
							IsSortable = true;
						}
					}
					switch (types[i])
					{
						case "checkbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\" ");
							// Only this overload and the next mark a checkbox header as checked;
							// the int-based overloads always write Check="none".
							if (checks[i] == true)
								buffer.Append("Check=\"true\" ");
							break;
						case "graycheckbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\"  Check=\"disable\" ");
							break;
						// "radio" is recognised only in this overload; elsewhere it falls through
						// to default and gets ID="details" plus a Value.
						case "radio":
							buffer.Append("<Header Type=\"radio\" ");
							break;
						case "hidden":
							buffer.Append("<Header Type=\"hidden\" ");
							break;
						default:
							// headers[i] and types[i] go into the attribute text exactly as given.
							buffer.Append("<Header Type=\"" + types[i] + "\" " + "ID=\"details\" " + "Value=\"" + headers[i] + "\" ");
							break;
					}
					//Add Sortable attribute
					if (IsSortable == true)
					{
						buffer.Append("Sortable=\"true\" ");
					}
					else
					{
						buffer.Append("Sortable=\"false\" ");
					}
					//Add HREF attribute
					string header = headers[i].Replace(" ", "");
					// Unlike the int-based overloads, "?" is always added after url, so a url that
					// already has a query string ends up with two "?".
					string str = "HREF=\"" + url + "?paging=" + perpage.ToString() + "&amp;sort=" + header;
					for(int z=0; z< this.m_CustomeQueryString.Count; z++){
						str += "&amp;"+this.m_CustomeQueryString[z];
					}
					buffer.Append(str);
					// Clicking the currently sorted column flips direction and any other column
					// starts ascending. Example: header "User Name", currentsort "UserName", asc
					// true, perpage 20 and one custom entry "a=1" give
					// HREF="url?paging=20&amp;sort=UserName&amp;a=1&amp;asc=false".
					if (header.CompareTo(currentsort) == 0)
					{
						if (asc == true)
						{
							buffer.AppendLine("&amp;asc=false\"/>");
						}
						else
						{
							buffer.AppendLine("&amp;asc=true\"/>");
						}
					}
					else
					{
						buffer.AppendLine("&amp;asc=true\"/>");
					}

				}
			}
			catch (IndexOutOfRangeException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
				// Propagate the exception
				throw ex;
			}

			buffer.AppendLine("</ColumnHeader>");
			return buffer.ToString();
		}

		public virtual string GetHeaders(string[] headers, string[] types, string[] sortablelist, string url, int perpage, bool[] checks)
		{
			System.Text.StringBuilder buffer = new StringBuilder();

			// The default index is turned into text, so only a header whose space-stripped name
			// equals that number, such as "3", is treated as the current sort.
			string currentsort = this.default_SortingFieldIndex.ToString();
			bool asc = this.default_SortingASC;

			buffer.AppendLine("<ColumnHeader > ");
			int i;
			int j;
			try
			{
				for (i = 0; i < headers.Length; i++)
				{
					//Check whether sort by this column
					bool IsSortable = false;
					for (j = 0; j < sortablelist.Length; j++)
					{
						if (headers[i].CompareTo(sortablelist[j]) == 0)
						{
							IsSortable = true;
						}
					}
					switch (types[i])
					{
						case "checkbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\" ");
							if (checks[i] == true)
								buffer.Append("Check=\"true\" ");
							break;
						case "graycheckbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\"  Check=\"disable\" ");
							break;
						// No "radio" case here, so a radio type produces Type="radio" ID="details"
						// Value="header text".
						case "hidden":
							buffer.Append("<Header Type=\"hidden\" ");
							break;
						default:
							buffer.Append("<Header Type=\"" + types[i] + "\" " + "ID=\"details\" " + "Value=\"" + headers[i] + "\" ");
							break;
					}
					//Add Sortable attribute
					if (IsSortable == true)
					{
						buffer.Append("Sortable=\"true\" ");
					}
					else
					{
						buffer.Append("Sortable=\"false\" ");
					}
					//Add HREF attribute
					string header = headers[i].Replace(" ", "");
					string str = "HREF=\"" + url + "?paging=" + perpage.ToString() + "&amp;sort=" + header;
					for (int z = 0; z < this.m_CustomeQueryString.Count; z++)
					{
						str += "&amp;" + this.m_CustomeQueryString[z];
					}
					buffer.Append(str);
					if (header.CompareTo(currentsort) == 0)
					{
						if (asc == true)
						{
							buffer.AppendLine("&amp;asc=false\"/>");
						}
						else
						{
							buffer.AppendLine("&amp;asc=true\"/>");
						}
					}
					else
					{
						buffer.AppendLine("&amp;asc=true\"/>");
					}
				}
			}
			catch (IndexOutOfRangeException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
				// Propagate the exception
                throw ex;
			}

			buffer.AppendLine("</ColumnHeader>");
			return buffer.ToString();
		}

		public virtual string GetHeaders(string[] headers, string[] types, int[] sortablelist, string url, int currentsort,
			bool asc, int perpage)
		{
			//Add Href attribute
			System.Text.StringBuilder buffer = new StringBuilder();
			// Chooses the separator for the query parameters. "List.aspx" becomes "List.aspx?" and
			// "List.aspx?id=5" becomes "List.aspx?id=5&amp;". A url of exactly three characters
			// also gets "?", because LastIndexOf returns -1 and so does Length - 4.
			if (url.LastIndexOf("aspx") == url.Length - 4)
			{
				url += "?";
			}
			else
			{
				url += "&amp;";
			}
			buffer.AppendLine("<ColumnHeader > ");
			int i;
			int j;
			try
			{
				for (i = 0; i < headers.Length; i++)
				{
					//Check whether sort by this column
					bool IsSortable = false;
					for (j = 0; j < sortablelist.Length; j++)
					{
						// Here sortablelist holds zero-based column positions; for example {0, 2}
						// makes the first and third headers sortable.
						if (i == sortablelist[j])
						{
							IsSortable = true;
						}
					}
					switch (types[i])
					{
						case "checkbox":
							// The checkbox header carries Check="none" and no Value; there is no
							// checks array in the int-based overloads.
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Check=\"none\" ");
							break;
						case "graycheckbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\"  Check=\"disable\" ");
							break;
						case "hidden":
							buffer.Append("<Header Type=\"hidden\" ");
							break;
						default:
							buffer.Append("<Header Type=\"" + types[i] + "\" " + "ID=\"details\" " + "Value=\"" + headers[i] + "\" ");
							break;
					}
					//Add Sortable attribute
					if (IsSortable == true)
					{
						buffer.Append("Sortable=\"true\" ");
					}
					else
					{
						buffer.Append("Sortable=\"false\" ");
					}
					//Add HREF attribute
					string str = "HREF=\"" + url + "paging=" + perpage.ToString() + "&amp;sort=" + i.ToString();
					for (int z = 0; z < this.m_CustomeQueryString.Count; z++)
					{
						str += "&amp;" + this.m_CustomeQueryString[z];
					}
					buffer.Append(str);
					// Same direction toggle as the string overloads, keyed on position: with
					// currentsort 1 and asc false, column 1 links with asc=true and every other
					// column also links with asc=true.
					if (i == currentsort)
					{
						if (asc == true)
						{
							buffer.AppendLine("&amp;asc=false\"/>");
						}
						else
						{
							buffer.AppendLine("&amp;asc=true\"/>");
						}
					}
					else
					{
						buffer.AppendLine("&amp;asc=true\"/>");
					}
				}
			}
			catch (IndexOutOfRangeException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
				// Propagate the exception
                throw ex;
			}

			buffer.AppendLine("</ColumnHeader>");
			return buffer.ToString();
		}

		public virtual string GetHeaders(string[] headers, string[] types, int[] sortablelist, string url, int perpage)
		{
			//Add Href attribute
			System.Text.StringBuilder buffer = new StringBuilder();

			// Takes the current sort column and direction from the stored defaults instead of from
			// arguments.
			int currentsort = this.default_SortingFieldIndex;
			bool asc = this.default_SortingASC;

			if (url.LastIndexOf("aspx") == url.Length - 4)
			{
				url += "?";
			}
			else
			{
				url += "&amp;";
			}
			buffer.AppendLine("<ColumnHeader > ");
			int i;
			int j;
			try
			{
				for (i = 0; i < headers.Length; i++)
				{
					//Check whether sort by this column
					bool IsSortable = false;
					for (j = 0; j < sortablelist.Length; j++)
					{
						if (i == sortablelist[j])
						{
							IsSortable = true;
						}
					}
					switch (types[i])
					{
						case "checkbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Check=\"none\" ");
							break;
						case "graycheckbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\"  Check=\"disable\" ");
							break;
						case "hidden":
							buffer.Append("<Header Type=\"hidden\" ");
							break;
						default:
							buffer.Append("<Header Type=\"" + types[i] + "\" " + "ID=\"details\" " + "Value=\"" + headers[i] + "\" ");
							break;
					}
					//Add Sortable attribute
					if (IsSortable == true)
					{
						buffer.Append("Sortable=\"true\" ");
					}
					else
					{
						buffer.Append("Sortable=\"false\" ");
					}
					//Add HREF attribute
					string str = "HREF=\"" + url + "paging=" + perpage.ToString() + "&amp;sort=" + i.ToString();
					for (int z = 0; z < this.m_CustomeQueryString.Count; z++)
					{
						str += "&amp;" + this.m_CustomeQueryString[z];
					}
					buffer.Append(str);
					if (i == currentsort)
					{
						if (asc == true)
						{
							buffer.AppendLine("&amp;asc=false\"/>");
						}
						else
						{
							buffer.AppendLine("&amp;asc=true\"/>");
						}
					}
					else
					{
						buffer.AppendLine("&amp;asc=true\"/>");
					}
				}
			}
			catch (IndexOutOfRangeException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
				// Propagate the exception
                throw ex;
			}

			buffer.AppendLine("</ColumnHeader>");
			return buffer.ToString();
		}

		/// <summary>
		/// width is indexed by column and must have at least headers.Length entries.
		/// </summary>
		public virtual string GetHeaders(string[] headers, string[] types, int[] sortablelist, int[] width, string url, int currentsort,
			bool asc, int perpage)
		{
			//Add Href attribute
			System.Text.StringBuilder buffer = new StringBuilder();
			if (url.LastIndexOf("aspx") == url.Length - 4)
			{
				url += "?";
			}
			else
			{
				url += "&amp;";
			}
			buffer.AppendLine("<ColumnHeader > ");
			int i;
			int j;
			try
			{
				for (i = 0; i < headers.Length; i++)
				{
					//Check whether sort by this column
					bool IsSortable = false;
					for (j = 0; j < sortablelist.Length; j++)
					{
						if (i == sortablelist[j])
						{
							IsSortable = true;
						}
					}
					switch (types[i])
					{
						case "checkbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Check=\"none\" ");
							break;
						case "graycheckbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\"  Check=\"disable\" ");
							break;
						case "hidden":
							buffer.Append("<Header Type=\"hidden\" ");
							break;
						default:
							buffer.Append("<Header Type=\"" + types[i] + "\" " + "ID=\"details\" " + "Value=\"" + headers[i] + "\" ");
							break;
					}
					//Add Sortable attribute
					if (IsSortable == true)
					{
						buffer.Append("Sortable=\"true\" ");
					}
					else
					{
						buffer.Append("Sortable=\"false\" ");
					}
					//Add Width attribute
					if (width[i] != 0)
					{
						buffer.Append("Width=\"" + width[i].ToString() + "\" ");
					}
					//Add HREF attribute
					string str = "HREF=\"" + url + "paging=" + perpage.ToString() + "&amp;sort=" + i.ToString();
					for (int z = 0; z < this.m_CustomeQueryString.Count; z++)
					{
						str += "&amp;" + this.m_CustomeQueryString[z];
					}
					buffer.Append(str);
					if (i == currentsort)
					{
						if (asc == true)
						{
							buffer.AppendLine("&amp;asc=false\"/>");
						}
						else
						{
							buffer.AppendLine("&amp;asc=true\"/>");
						}
					}
					else
					{
						buffer.AppendLine("&amp;asc=true\"/>");
					}
				}
			}
			catch (IndexOutOfRangeException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
				// Propagate the exception
                throw ex;
			}

			buffer.AppendLine("</ColumnHeader>");
			return buffer.ToString();
		}

		public virtual string GetHeaders(string[] headers, string[] types, int[] sortablelist, int[] width, string url, int perpage)
		{
			//Add Href attribute
			System.Text.StringBuilder buffer = new StringBuilder();

			// Same as the width overload above, with the current sort and direction taken from the
			// stored defaults.
			int currentsort = this.default_SortingFieldIndex;
			bool asc = this.default_SortingASC;

			if (url.LastIndexOf("aspx") == url.Length - 4)
			{
				url += "?";
			}
			else
			{
				url += "&amp;";
			}
			buffer.AppendLine("<ColumnHeader > ");
			int i;
			int j;
			try
			{
				for (i = 0; i < headers.Length; i++)
				{
					//Check whether sort by this column
					bool IsSortable = false;
					for (j = 0; j < sortablelist.Length; j++)
					{
						if (i == sortablelist[j])
						{
							IsSortable = true;
						}
					}
					switch (types[i])
					{
						case "checkbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Check=\"none\" ");
							break;
						case "graycheckbox":
							buffer.Append("<Header Type=\"checkbox\" ID=\"" + this.m_CheckBoxName + "\" Value=\"all\"  Check=\"disable\" ");
							break;
						case "hidden":
							buffer.Append("<Header Type=\"hidden\" ");
							break;
						default:
							buffer.Append("<Header Type=\"" + types[i] + "\" " + "ID=\"details\" " + "Value=\"" + headers[i] + "\" ");
							break;
					}
					//Add Sortable attribute
					if (IsSortable == true)
					{
						buffer.Append("Sortable=\"true\" ");
					}
					else
					{
						buffer.Append("Sortable=\"false\" ");
					}
					//Add Width attribute
					if (width[i] != 0)
					{
						buffer.Append("Width=\"" + width[i].ToString() + "\" ");
					}
					//Add HREF attribute
					string str = "HREF=\"" + url + "paging=" + perpage.ToString() + "&amp;sort=" + i.ToString();
					for (int z = 0; z < this.m_CustomeQueryString.Count; z++)
					{
						str += "&amp;" + this.m_CustomeQueryString[z];
					}
					buffer.Append(str);
					if (i == currentsort)
					{
						if (asc == true)
						{
							buffer.AppendLine("&amp;asc=false\"/>");
						}
						else
						{
							buffer.AppendLine("&amp;asc=true\"/>");
						}
					}
					else
					{
						buffer.AppendLine("&amp;asc=true\"/>");
					}
				}
			}
			catch (IndexOutOfRangeException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
				// Propagate the exception
                throw ex;
			}

			buffer.AppendLine("</ColumnHeader>");
			return buffer.ToString();
		}

		/// <summary>
		/// The query must return the total row count as a 32-bit integer in the first column of its
		/// first row. The unboxing cast fails for any other type, and reading with no row present
		/// throws.
		/// </summary>
		protected void InitPagingInfo(string sqlStr, int perpage, int requestpage)
		{
			try
			{
				cmd.CommandText = sqlStr;
				//Execute the query
				SqlDataReader reader = cmd.ExecuteReader(); 
				// The return value of Read is not checked.
				reader.Read();
				//Calcuate paging information
				int total = (int) reader[0]; 
				reader.Close();

				// Computing is delegated so callers that already know the total can call the int
				// overload directly.
				InitPagingInfo(total, perpage, requestpage);
			}
			catch (SqlException ex)
			{
				// Set to class level properties
				this.message = ex.Message;
			}
		}

		protected void InitPagingInfo(int total, int perpage, int requestpage)
		{
			//Calcuate paging information
			this.totalrecord = total; 

			// Page 0 means "first page" when there are records; with zero records it stays 0.
			if ((requestpage == 0) && (this.totalrecord > 0))
				requestpage = 1;

			// A perpage of 99 puts all records on a single page. Any other value is used as the
			// page size, and 0 throws DivideByZeroException here.
			if (perpage != 99)
			{
				// Ceiling division followed by clamping. Example: 45 records, perpage 20,
				// requestpage 5 gives totalpage 3, requestpage clamped to 3, startrecord 41 and
				// endrecord 60 clamped to 45.
				this.totalpage = (this.totalrecord) / perpage;
				if ((this.totalrecord % perpage) != 0) this.totalpage++;
				if (requestpage > this.totalpage)
					requestpage = this.totalpage;
				this.startrecord = perpage * (requestpage - 1) + 1;
				// startrecord is clamped to the total, which with zero records leaves it negative,
				// e.g. -19 for perpage 20, until the final block resets it.
				if (this.startrecord > this.totalrecord)
					this.startrecord = this.totalrecord;
				this.endrecord = perpage * requestpage;
				if (this.endrecord > this.totalrecord)
					this.endrecord = this.totalrecord;
			}
			else
			{	//Default setting
				// In the all-on-one-page case, 10 records give pages 1 and records 1 to 10. With
				// no records, startrecord is clamped down to 0 while totalpage stays 1.
				this.totalpage = 1;
				this.startrecord = 1;
				if (this.startrecord > this.totalrecord)
					this.startrecord = this.totalrecord;
				this.endrecord = this.totalrecord;
			}
            //fix pagination info error
            if (this.totalrecord == 0 && requestpage == 0)
            {
                this.startrecord = 0;
                this.endrecord = 0;
                // requestpage is a local copy; the clamped page number is not stored on the
                // instance.
                requestpage = 0;
            }
		}

		protected string GetPagingControlXml(int perpage, int requestpage)
		{
            //fix pagination info error
            if (requestpage == 0 && this.totalrecord > 0)
                requestpage = 1;

            // When delete-all (specifically one-click auto-cleanup on ManageUser) or delete entry may cause the current page
            // number to go beyond the number of total pages. So we add the following control for Scene Monitor.
            int pagenumber = requestpage;
            // Example: totalpage 3 and requestpage 5 give CurrentPage 3. With zero records and a
            // page size other than 99, totalpage is 0, so the page is reported as 0.
            if (pagenumber > this.totalpage)
            {
                pagenumber = this.totalpage;
            }
			string buffer;
			// Only numbers are inserted, so the fragment needs no escaping; every value except
			// perpage comes from the last InitPagingInfo call.
			buffer = "<PagingControl> <CurrentPage>" + pagenumber.ToString() + "</CurrentPage> <TotalPages>" +
				this.totalpage.ToString() + "</TotalPages> <TotalRecords>" +
				this.totalrecord.ToString() + "</TotalRecords> <StartRecord>" + 
				this.startrecord.ToString() + "</StartRecord> <EndRecord>" + 
				this.endrecord.ToString() + "</EndRecord> <PerPage>" +
				perpage.ToString() + "</PerPage></PagingControl> ";
			return buffer;
		}

        protected string SanitizeXmlAttribute(string attribute)
        {
            // Wraps the Microsoft AntiXss encoder for text placed inside XML attribute values.
            return AntiXss.XmlAttributeEncode(attribute);
        }

        protected string SanitizeXmlText(string text)
        {
            // Wraps the Microsoft AntiXss encoder for text placed as XML element content.
            return AntiXss.XmlEncode(text);
        }
	}
}
