/*
 * Produces a fixed sample table of 102 generated rows, paged like the other providers, without
 * reading any database. Each row has a checkbox, a linked name passed through
 * SanitizeXmlAttribute, an inner-data cell holding two hidden detail lines, and a description.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
	using System;
	using System.Xml;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using AlmeZo.CALLEDOR.Utilities.Web;

	public  class TableTester
		: TableDataProvider
	{
        	/// <summary>
        	/// Sets no connection and no sort defaults.
        	/// </summary>
        	public TableTester()
		{
		}

		public TableTester(string connStr , string userGuid)
		{
            		conn = new SqlConnection();
	            	conn.ConnectionString = connStr;
        	    	cmd = new SqlCommand();
		        cmd.Connection = conn;
            		this.userGuid = userGuid;
			default_SortingFieldIndex = 1;
			default_SortingASC = true;
		}

		public override XmlDocument  GetDocument(int perpage , int requestpage , string sorting , bool asc, string[] checkedlist )
		{

            		XmlDocument doc = new XmlDocument();
            		string builder="";
			try
			{
                		string[] header =  new string[] { "" , "Name" , "Description" , "List" , "" };
				string[] type = new string[] {   "checkbox" , "data" , "data" , "data" , "hidden" };
				// Columns 1 and 2 are offered for sorting, but the key only marks the header; rows
				// always come out in index order.
				int[] sortable = new int[]{ 1 , 2 };
                		int[] width =  new int[]{ 0 , 200 , 0 ,100 , 20 };
				string link = "TestTableControl.aspx";

				// An empty key leaves index 0.
				int sorting_index = 0;
				if ( sorting != "" )
		        		sorting_index = int.Parse(sorting);
			
				m_CheckBoxName = "myselect";
				// 102 is the fixed record total; startrecord-1 through endrecord-1 are then used
				// as zero-based item numbers, so the first page starts at item_0.
				InitPagingInfo(102 , perpage , requestpage );
				builder = "<Page>" 
			    	    	+ GetPagingControlXml(perpage , requestpage) 
			        	+ "<Table> " 
			        	+ GetHeaders(header , type , sortable,  width , link , 
					sorting_index, asc , perpage);
			
				int start = startrecord-1;
				int end = endrecord;
				for ( int i = start ; i < end ; i++ )
				{
									     
					// The name value begins with characters that break XML when written raw, so it
					// goes through SanitizeXmlAttribute before LoadXml.
					builder += "<Object>"	
						+ "<Data Type=\"checkbox\"  Groupname=\"" 
					        + m_CheckBoxName + "\"   ID=\"id_" 
				    	    	+ i.ToString() 
				        	+ "\" Check =\"none\" value=\"" 
				        	+ i.ToString() 
				        	+ "\" />" 
				    	    	+ " <Data Type=\"data\" Value=\"" 
				    	    	+ SanitizeXmlAttribute("<>&item_" + i.ToString())
				    	    	+ "\" HREF=\"TestTableControl.aspx?tempid=item_" 
				    	    	+ i.ToString()
				    	    		+ "\"/>" 
				    	    	+ " <Data Type=\"innerdata\" Text=\"Products" 
				    	    	+ i.ToString() 
				    	    	+ "\" ID =\"MyHidden_" + i.ToString() 
				    	    	+ "\" HiddenTable=\"true\" >" 
				    	    	+ "       <Detail Type=\"text\" Value=\"OSCE 8\"/>" 
				    	    	+ "       <Detail Type=\"text\" Value=\"SPET 8\"/>" 
				    	    	+ "</Data>" 	
				    	    	+ "<Data Type=\"data\" Value=\"item_" 
				    	    	+ i.ToString() + ":description xxx\" />" 
				    	    	+ "</Object> " ;
                        
				}

			}
			catch(SqlException e)
			{
                		message = e.Message;
			}
            		// The closing tags are appended after the try block, so they are added on both
            		// paths.
            		builder += "</Table> </Page>";
            		doc.LoadXml(builder); 
            		return doc;
		}

	}
}
