/*
 * Builds one page of the profiles returned by sp_ACL_GetAvailableAdHocQueryProfile as a paging XML
 * document. It follows the same steps as CustomProfileTableProvider: fill a DataTable, let the
 * base class set the paging window, and append one Object per row. Each Object holds a checkbox,
 * the name, a view link and the owner name.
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
	public class ShareProfileTableProvider : TableDataProvider
	{
		#region Constructors

		public ShareProfileTableProvider()
		{
		}

		public ShareProfileTableProvider( string connStr, string userGuid, string groupName )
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
			
			string strName = Resources.ShareProfileTableProvider_Header_Name;
			string strViewResult = Resources.ShareProfileTableProvider_Header_ViewResult;
			string strOwner = Resources.ShareProfileTableProvider_Header_Owner;

			string strCell_View = Resources.ShareProfileTableProvider_Cell_View;

			try
			{
				string[] headname = {"", strName, strViewResult, strOwner };
				string[] headtype = {"checkbox", "data", "data", "data"};
				int[] headwidth = { 20, -1, 150, 150 };
				int[] innerdatacountarr = { };
				string filename = "AdHocQuery_CustomProfiles.aspx";

				int asc_ = 0;
				if (asc) asc_ = 1;
				// No user key is sent, and only the sort flag is formatted into the command: 1 for
				// ascending, 0 for descending.
				strSqlGetData = string.Format("exec sp_ACL_GetAvailableAdHocQueryProfile {0}", asc_);

				conn.Open();
				
				SqlDataAdapter commShareQuery = new SqlDataAdapter(strSqlGetData, conn);
				System.Data.DataTable table = new System.Data.DataTable();
				commShareQuery.Fill(table);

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
					// The loop reads 0-based rows startrecord-1 up to endrecord-1, for example
					// rows 0 to 9 when startrecord is 1 and endrecord is 10.
					int len = startrecord-1;
					for(int i = len; i < endrecord; i++) 
					{
						DataRow linerow = table.Rows[i];
						
						sb_XML += "<Object>";
						sb_XML += "<Data Type=\"checkbox\" ID=\"" + linerow["ProfileGuid"].ToString() + 
							"\" Check=\"none\" Groupname=\"" + m_CheckBoxName + "\" /> ";
						// The name is plain text in an innerdata detail, with no edit link.
						sb_XML += "<Data Type=\"innerdata\"><Detail Type=\"text\" Value=\"" + 
								SanitizeXmlAttribute(linerow["ProfileName"].ToString()) + "\" /></Data>";

						sb_XML += "<Data Type=\"data\" Value=\"" + strCell_View + "\" HREF=\"AdHocQuery_Processor.aspx?" +
							"Action=View&amp;id=" + linerow["ProfileGuid"].ToString() + "\"/> ";
						sb_XML += "<Data Type=\"innerdata\"><Detail Type=\"text\" Value=\"" + 
							SanitizeXmlAttribute(linerow["OwnerName"].ToString()) + "\" Width=\"50px\" /></Data>";

						sb_XML += "</Object> ";
					}
				}
			} 
			catch (SqlException e)
			{
				message = e.Message; 
				// The XML restarts as a bare table so the closing tags below still form a
				// well-formed document, and the finally block closes the connection either way.
				sb_XML = "<Page><Table>";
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
