/*
 * Builds the page-and-table XML that lists the content units of one report template, one row per
 * unit with a checkbox, its order number, a linked title and its type. The three-argument
 * constructor loads the template through TemplateWrapper, and the two-argument one starts from an
 * empty Template. MyTemplate, Name and Description then read and write that shared m_template
 * instance. GetDocument walks m_template's units in order and wraps them in the paging control and
 * headers from the base TableDataProvider. It then parses the string with LoadXml, so every
 * appended piece must form well-formed XML.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
	using System;
	using System.Text;
	using System.Xml;
	using System.Data.SqlClient;
	using System.Web;
	using AlmeZo.CALLEDOR.Utilities.Configuration;
    using AlmeZo.CALLEDOR.Utilities.Web;

	public class ContentTableProvider
		:TableDataProvider
	{
		/// <summary>
		/// Set by GetStortedFolder to the install path followed directly by the App_Data folder; no
		/// separator is inserted between the two.
		/// </summary>
		private string strPhPath;
		private Template				m_template;
        private IConnectionString m_iConnStr;
		private string                    m_tempID = String.Empty;

		/// <summary>
		/// Creates no connection and no template; sorting defaults to ascending on column 1, the
		/// order column.
		/// </summary>
		public ContentTableProvider()
		{
			GetStortedFolder();

			this.default_SortingASC = true;
			this.default_SortingFieldIndex = 1;

		}
	    	#region get physical path
		public void GetStortedFolder()
        	{
            		string strInstallDir = ReportUtility.GetInstallPath();
            		string strReportFolder = "WebUI\\WebApp\\App_Data";
            		strPhPath = strInstallDir + strReportFolder;
        	}
        	#endregion get physical path

		/// <summary>
		/// The userGuid argument is not read; m_template starts as a new empty Template, so Name
		/// and Description can be set before anything is saved.
		/// </summary>
		public ContentTableProvider(IConnectionString connStr, string userGuid)
		{
            		m_iConnStr = connStr;
            		conn = new SqlConnection();
            		conn.ConnectionString = m_iConnStr.GetConnectionString();
            		cmd = new SqlCommand();
            		cmd.Connection = conn;

            		GetStortedFolder();
			m_template = new Template();

		}

		/// <summary>
		/// m_tempID must be assigned before InitTemplate runs, because InitTemplate looks the
		/// template up by that field.
		/// </summary>
		public ContentTableProvider(IConnectionString connStr, string userGuid ,
			string tempid)
		{
            		m_iConnStr = connStr;
            		conn = new SqlConnection();
            		conn.ConnectionString = m_iConnStr.GetConnectionString();
            		cmd = new SqlCommand();
            		cmd.Connection = conn;

            		GetStortedFolder();
			m_tempID = tempid;
			InitTemplate();

		}

		/// <summary>
		/// Parses the template's XmlDoc string on every call and returns a new document; LoadXml
		/// throws XmlException if the string is not well-formed.
		/// </summary>
		public XmlDocument GetTemplateDoc()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(m_template.XmlDoc);		
			return doc;
		}

		public Template MyTemplate
		{
			get
			{
				return m_template;
			}
			set
			{
				m_template = value;
			}
		}

		/// <summary>
		/// Setting this only stores the id; m_template is not reloaded, since InitTemplate runs
		/// only from the three-argument constructor.
		/// </summary>
		public string TemplateID
		{
			get
			{
				return m_tempID;
			}
			set
			{
				m_tempID = value;
			}
		}
		public string Name
		{
			get
			{
				return m_template.Title;
			}
			set
			{
				m_template.Title = value;
			}

		}
		public string Description
		{
			get
			{
				return m_template.Description;
			}
			set
			{
				m_template.Description = value;
			}

		}

		private void InitTemplate()
		{
			TemplateWrapper myWrapper = new TemplateWrapper(m_iConnStr);
			m_template = myWrapper.GetTemplate(m_tempID) ;
		}
		/// <summary>
		/// The sorting and checkedlist arguments are not read; the header marks
		/// default_SortingFieldIndex as the sorted column, with asc giving the direction.
		/// </summary>
		public override System.Xml.XmlDocument GetDocument(int perpage, int requestpage, string sorting, bool asc,string[] checkedlist)
		{
            string[] header = new string[] { 
                String.Empty , 
                TableResource.TableHeader_Order,
                TableResource.TableHeader_Name,
                TableResource.TableHeader_Type};

		    string[] type ={   
                TableHeaderType.CheckBox , 
                TableHeaderType.Data , 
                TableHeaderType.Data , 
                TableHeaderType.Data };

		    // Only column 0, the checkbox column, is listed; the order, name and type columns are
		    // not in the list.
		    int[] sortable ={ 
               0
            };


		    int[] width ={   
                0, 
                10, 
                200 , 
                200 };

            string link = "ContentTemplate.aspx";
            StringBuilder sbTable = new StringBuilder();
            // UnitCount is the record total that the paging control is built from.
            InitPagingInfo(m_template.UnitCount, perpage, requestpage);

            sbTable.Append("<Page>"
                + GetPagingControlXml(perpage, requestpage)
                + "<Table> "
                + GetHeaders(header, type, sortable, width, link,
                this.default_SortingFieldIndex, asc, perpage));
		
				// Units are fetched by 1-based position num, which also becomes the checkbox ID,
				// the order value and the p= link parameter; for example, the third unit gives
				// ID="3" and p=3.
				for(int i=0; i<m_template.UnitCount; i++)
				{
					int num = i+1;
					ContentUnit cu = m_template.GetUnitAt(num);
					StringBuilder myBuilder = new StringBuilder();
					myBuilder.Append("<Object>");
                    myBuilder.Append(
                        "<Data " + RowAttribute.Type + "=\"checkbox\" "
                        + RowAttribute.GroupName + "=\""
                        + this.m_CheckBoxName + "\" ID=\""
                        + num + "\" "                         
                        + RowAttribute.Check +"=\"none\" /> ");
					myBuilder.Append(
                        "<Data " + RowAttribute.Type + "=\"" 
                        + TypeFieldValue.Data + "\" "
                        + RowAttribute.Value + "=\""
                        + num + "\" />");
					// Static text units link to Edit_StaticText.aspx and every other type to
					// Edit_Views.aspx; &amp; is written escaped because the string is parsed as
					// XML, and it becomes & in the attribute value.
					if (cu.MyType == ContentType.StaticText)
					{
                        myBuilder.Append(
                            "<Data " + RowAttribute.Type +"=\"" 
                            + TypeFieldValue.Data + "\" "
                            + RowAttribute.Value +"=\"" 
                            + SanitizeXmlAttribute(cu.Title)
                            +"\" " 
                            + RowAttribute.HREF  + "=\"Edit_StaticText.aspx?type=" 
                            + cu.TypeToString()  + "&amp;p="
                            + num + "\"/>");
					}
					else 
					{
                        myBuilder.AppendLine(
                            "<Data " + RowAttribute.Type + "=\"" 
                            + TypeFieldValue.Data + "\" "
                            + RowAttribute.Value + "=\""
                            + SanitizeXmlAttribute(cu.Title) 
                            + "\" " 
                            + RowAttribute.HREF + "=\"Edit_Views.aspx?type=" 
                            + cu.TypeToString() + "&amp;p="
                            + num + "\"/>" );
					}
                    myBuilder.Append(
                        "<Data " + RowAttribute.Type + "=\""
                        + TypeFieldValue.Data + "\" "
                        + RowAttribute.Value + "=\""
                        + cu.TypeToString() + "\" />");
					myBuilder.Append( "</Object> ");
					sbTable.Append(myBuilder.ToString());
				}
                sbTable.AppendLine("</Table> ");
                sbTable.AppendLine("</Page>");

				// Parsing here is where any malformed fragment from above surfaces, as an
				// XmlException.
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(sbTable.ToString());

				return doc;
		}
	}
}
