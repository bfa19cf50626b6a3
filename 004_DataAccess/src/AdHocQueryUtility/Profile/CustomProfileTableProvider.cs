/*
 * Builds one page of the current user's ad-hoc query profiles as a paging XML document for a table
 * control. The constructor stores the connection, user key and checkbox group name in base-class
 * fields. GetDocument runs a stored procedure into a DataTable and lets the base class work out
 * the paging window. It then appends one Object per row in that window, holding a checkbox, the
 * name, a view link and a shared marker.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Xml;

using AdHocQueryUtility.NET;
using AlmeZo.CALLEDOR.Utilities.Web;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	public class CustomProfileTableProvider : TableDataProvider
	{
		#region Constructors

		public CustomProfileTableProvider()
		{
		}

		public CustomProfileTableProvider( string connStr, string userGuid, string groupName )
		{
			conn = new SqlConnection();
			conn.ConnectionString = connStr;
			cmd = new SqlCommand();
			cmd.Connection = conn;

			this.userGuid = userGuid;
			m_CheckBoxName = groupName;
		}

		#endregion


		public override System.Xml.XmlDocument GetDocument(int perpage, int requestpage, string sorting, bool asc, string[] checkedlist)
		{
			XmlDocument doc = new XmlDocument();

			string sb_XML = "";
			string strSqlGetData = "";
			
			string strName = Resources.CustomProfileTableProvider_Header_Name;
			string strViewResult = Resources.CustomProfileTableProvider_Header_ViewResult;
			string strShare = Resources.CustomProfileTableProvider_Header_Shared;
			string strCell_View = Resources.CustomProfileTableProvider_Cell_View;

			try
			{
				string[] headname = {"", strName, strViewResult, strShare };
				string[] headtype = {"checkbox", "data", "data", "data"};
				int[] headwidth = { 20, -1, 150, 150 };
				int[] innerdatacountarr = { };
				string filename = "AdHocQuery_CustomProfiles.aspx";

				int asc_ = 0;
				if (asc) asc_ = 1;
				// The sort direction goes into the command text as 1 for ascending and 0 for
				// descending, while the user key is sent as a parameter, with null sent as an
				// empty string.
				strSqlGetData = string.Format("exec sp_ACL_GetMyAdHocQueryProfile @userGuid, {0}", asc_);

				conn.Open();
				
				SqlCommand commGetData = new SqlCommand(strSqlGetData, conn);
				commGetData.Parameters.AddWithValue("@userGuid", userGuid ?? "");
				SqlDataAdapter commQueries = new SqlDataAdapter(commGetData);
				System.Data.DataTable table = new System.Data.DataTable();
				commQueries.Fill(table);

				// startrecord, endrecord and totalrecord are read only after this call. An empty
				// sorting string leaves column 0, and other non-numeric text makes int.Parse
				// throw, which the SqlException handler does not catch.
				InitPagingInfo(table.Rows.Count, perpage, requestpage) ;
				int ss = 0;
				if (sorting != "") 
				{
					ss = int.Parse(sorting);
				} 
              
				sb_XML = "<Page>" + GetPagingControlXml(perpage, requestpage) + "<Table> " + 
						GetHeaders(headname,headtype,innerdatacountarr,headwidth,filename,ss,asc,perpage);

				if(totalrecord>0)
				{
					// startrecord is 1-based and endrecord bounds the 0-based row index, so
					// startrecord 11 and endrecord 20 read rows 10 to 19.
					int len = startrecord-1;
					for(int i = len; i < endrecord; i++) 
					{
						DataRow linerow = table.Rows[i];
						
						string strBasedViewID = linerow["BasedViewID"].ToString();

						// Ad-hoc Queries: 
						// 1. No Custom ViewID, "!" not found.
						// 2. Custom ViewID, or Extended, "!" found.
						bool isNotCustom = (strBasedViewID.IndexOf('!') == -1) ? true : false;

						sb_XML += "<Object>";
						sb_XML += "<Data Type=\"checkbox\" ID=\"" + linerow["ProfileGuid"].ToString() + 
								"\" Check=\"none\" Groupname=\"" + m_CheckBoxName + "\" /> ";

						// Only profiles without '!' get a link to the Edit action, and others show
						// their name as plain text.
						if (isNotCustom)
						{
							sb_XML += "<Data Type=\"data\" Value=\"" + SanitizeXmlAttribute(linerow["ProfileName"].ToString()) +
								"\" HREF=\"AdHocQuery_Processor.aspx?Action=Edit&amp;id=" + linerow["ProfileGuid"].ToString()  + "\"/> ";
						}
						else
						{
							sb_XML += "<Data Type=\"data\" Value=\"" + SanitizeXmlAttribute(linerow["ProfileName"].ToString()) + "\"/> ";
						}

						sb_XML += "<Data Type=\"data\" Value=\"" + strCell_View + "\" HREF=\"AdHocQuery_Processor.aspx?" +
							"Action=View&amp;id=" + linerow["ProfileGuid"].ToString() + "\"/> ";
						// Sharable is cast straight to int, so the column must hold an integer,
						// and any value above zero adds the in-use icon after the empty text
						// detail.
						int shared = (int)(linerow["Sharable"]);

						sb_XML += "<Data Type=\"innerdata\"><Detail Type=\"text\" Value=\"\" />";
						if (shared > 0) {
							sb_XML += "<Detail Type=\"img\" Img=\"../images/in_use_16.gif\" Alt=\"" + "" + "\" Title=\"" + "" +
								"\"/>";
						}
						sb_XML += "</Data>";

						sb_XML += "</Object> ";
					}
				}
			} 
			catch (SqlException e)
			{
				// The XML restarts as a bare table without the paging control, so the closing tags
				// appended below still form a well-formed document.
				message = e.Message; 
				sb_XML = "<Page><Table> ";
			}
			finally
			{
				conn.Close();
			}

			sb_XML += "</Table> </Page>";
			doc.LoadXml(sb_XML);
			return doc;
		}

	}
}
