/*
 * Builds the XML page for the report template list, with a checkbox column, column headers and one
 * row per template on the requested page. The constructor picks a 12- or 24-hour date pattern from
 * system configuration. GetDocument runs one SQL query that sorts in the database and counts each
 * template's subscriptions. It then writes the requested page's rows into a string. On a database
 * error the message is kept, and the closing tags are still added so the returned XML parses.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Data.Sql;
using System.Data.Common;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Supplies the template table for Templates.aspx. The connection is opened and closed inside
    /// each GetDocument call.
    /// </summary>
    public class TemplateTableProvider: TableDataProvider
    {
        private string strDateTimeFormat = "";

        public TemplateTableProvider() { }

        /// <summary>
        /// The default sort is field 1, the template name, ascending.
        /// </summary>
        public TemplateTableProvider(string connStr, string userGuid)
        {
            conn = new SqlConnection();
            conn.ConnectionString = connStr;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            this.userGuid = userGuid;
            default_SortingFieldIndex = 1;
            default_SortingASC = true;

            //Get 24-hours format setting 
            SystemConfigurationXmlWrapper sysCfg = new SystemConfigurationXmlWrapper();
            sysCfg.LoadFromFile(string.Empty);
            string sys24HTag = sysCfg.GetValueByParameterName("m_iTableDateTimePatternEnable24H");
            // As in the report list, only "1" swaps the pattern to 24-hour form, with hh becoming
            // HH and tt removed. Any other value, empty included, ends with the resource pattern.
            if (sys24HTag == null || sys24HTag == "")
            {
                strDateTimeFormat = TableResource.TableDateTimePattern;
            }
            if (sys24HTag == "1")
            {
                strDateTimeFormat = TableResource.TableDateTimePattern.Replace("hh", "HH");
                strDateTimeFormat = strDateTimeFormat.Replace("tt", "");
            }
            else
            {
                strDateTimeFormat = TableResource.TableDateTimePattern;
            }
        }

        /// <summary>
        /// Sorting is done by the query's ORDER BY, not in memory. The checkedlist argument is not
        /// read.
        /// </summary>
        public override XmlDocument GetDocument(int perpage, int requestpage, String sorting, bool asc, String[] checkedlist)
        {
            // Output document
            XmlDocument xmlDocument = new XmlDocument();

            String strXmlinf = "";
            String linkPage = "";

            try
            {
                // The first header is empty because column 0 holds the row checkboxes.
                String[] sHeaders = new string[] {"",TableResource.TableHeader_Name,
                    TableResource.TableHeader_Description,
                    TableResource.TableHeader_Creator,
                    TableResource.TableHeader_LastEditor,
                    TableResource.TableHeader_LatestUpdatedDate,
                    TableResource.TableHeader_SubscribedSubscription
                };

                String[] sHeaderType = new string[] {TableHeaderType.CheckBox,
                    TableHeaderType.Data,
                    TableHeaderType.Data,
                    TableHeaderType.Data,
                    TableHeaderType.Data,
                    TableHeaderType.Data,
                    TableHeaderType.Data};
                
               
                // Lists the sort indexes 1 and 2 that are passed to GetHeaders.
                int[] columnToSortMap = new int[] {1,2};

                String sortingPage = "Templates.aspx";
                // The left join keeps templates that have no subscriptions; their Quantity comes
                // back NULL. Placeholders {0} and {1} take the ORDER BY column and direction.
                String sqlTemplateList = "Select tb_ReportCustomTemplate.RPT_TemplateID, RPT_TemplateName, RPT_TemplateDescription, "
                        + " RPT_Creator, RPT_ModifiedUser, RPT_LastUpdatedDate, Usage.Quantity, tb_ReportCustomTemplate.RPT_TemplateLocation "
                        + " FROM "
                        + " tb_ReportCustomTemplate Left Join ( "
                        + "	SELECT "
                        + " RPT_TemplateID, COUNT(*) AS Quantity "
                        + " FROM  "
                        + "	tb_ReportSubscriptionToTemplates "
                        + "	GROUP BY "
                        + "	RPT_TemplateID "
	                    + " ) as Usage ON tb_ReportCustomTemplate.RPT_TemplateID = Usage.RPT_TemplateID "
                        + " Order by  " +
                        " {0} {1}"
                        ;

                
                // Order by default format
                String orderBy = "ASC";

                if (!asc)
                {
                    orderBy = "DESC";
                }                

                // Only "1" to "4" pick a column. An empty or unknown value sorts by name, still in
                // the direction the caller gave, since default_SortingASC is not used here.
                switch (sorting)
                {
                    case "1":
                        linkPage = string.Format(sqlTemplateList, "RPT_TemplateName", orderBy);
                        break;
                    case "2":
                        linkPage = string.Format(sqlTemplateList, "RPT_TemplateDescription", orderBy);
                        break;
                    case "3":
                        linkPage = string.Format(sqlTemplateList, "RPT_Creator", orderBy);
                        break;
                    case "4":
                        linkPage = string.Format(sqlTemplateList, "RPT_ModifiedUser", orderBy);
                        break;
                    default:
                        linkPage = string.Format(sqlTemplateList, "RPT_TemplateName", orderBy);
                        break;
                }


                conn.Open();
                SqlDataAdapter SqlAdapter = new SqlDataAdapter(linkPage, conn);
                DataTable tableContent = new DataTable();
                SqlAdapter.Fill(tableContent);
                base.InitPagingInfo(tableContent.Rows.Count, perpage, requestpage);
                // With no sort argument, 0 is passed as the shown sorted column, which is the
                // checkbox column.
                int showingSortedColumn = 0;
                if (sorting != "")
                {
                    showingSortedColumn = int.Parse(sorting);
                }

                strXmlinf = "<Page>" + GetPagingControlXml(perpage, requestpage) + "<Table> "
                               + GetHeaders(sHeaders, sHeaderType, columnToSortMap, sortingPage, showingSortedColumn, asc, perpage);
                
                // totalrecord is set by InitPagingInfo above. startrecord is 1-based and endrecord
                // inclusive, so both are turned into a zero-based, end-exclusive loop.
                if (totalrecord > 0)
                {
                    int iStart = startrecord - 1;
                    int iEnd = endrecord;
                    for (int iRecordLoop = iStart; iRecordLoop < iEnd; iRecordLoop++)
                    {

                        DataRow value = tableContent.Rows[iRecordLoop];                         
                        
                        String id = value["RPT_TemplateID"].ToString();
                        String name =  SanitizeXmlAttribute(value["RPT_TemplateName"].ToString());
                        String desc = SanitizeXmlAttribute(value["RPT_TemplateDescription"].ToString());
                        String creator = value["RPT_Creator"].ToString();
                        String updatedUser = value["RPT_ModifiedUser"].ToString();

                        // For check bos ignore diabled builtin type.
                        TemplateType type = TemplateType.Custom;
                        // A location that contains "BuiltIn" marks the template as built in. The
                        // type number is added to the checkbox ID as "id;type", so the page can
                        // tell the two kinds apart.
                        if (value["RPT_TemplateLocation"].ToString().Contains("BuiltIn"))
                        {
                            type = TemplateType.BuiltIn;
                        }

                        if (updatedUser == string.Empty)
                        {
                            updatedUser = TableResource.TableHeader_NONE;
                        }

                        String updatedTime = TableResource.TableHeader_NONE;

                        if (value["RPT_LastUpdatedDate"].ToString() != string.Empty)
                        {
                            DateTime TimeValue = (DateTime)value["RPT_LastUpdatedDate"];
                            updatedTime = TimeValue.ToString(strDateTimeFormat);
                        }

                        int subCapacity = 0;
                        // A NULL count from the left join reads as empty text and shows as 0.
                        if (value["Quantity"].ToString() != string.Empty)
                        {
                            subCapacity = int.Parse(value["Quantity"].ToString());
                        }

                        // Only the name and description are run through SanitizeXmlAttribute. The
                        // name cell links to LayoutDesigner.aspx with the template ID.
                        strXmlinf = strXmlinf + "<Object>" +
                          "<Data Type=\"checkbox\"  Groupname=\"" + m_CheckBoxName + "\"   " +
                          "ID=\"" + id + ";" + ((int)type).ToString() +"\" " + RowAttribute.Check + "=\"none\" /> " +
                          "<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + name + "\" HREF=\"LayoutDesigner.aspx?tempid=" + id + "\"/> " +
                          "<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + desc + "\" />" +
                          "<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + creator + "\" />" +
                          "<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + updatedUser + "\" />" +
                          "<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + updatedTime + "\" />" +
                          "<Data " + RowAttribute.Type + "=\"" + TypeFieldValue.Data + "\" " + RowAttribute.Value + "=\"" + subCapacity.ToString() + "\" /></Object> ";
                    }
                }
            }
            catch (SqlException e)
            {
                message = e.Message;
                // If the error came before the header string was built, this starts a bare Page
                // and Table, so the closing tags added below still give well-formed XML.
                if (strXmlinf == "")
                {
                    strXmlinf = "<Page><Table> ";
                }
            }
            finally
            {
                conn.Close();
            }

            strXmlinf = strXmlinf + "</Table> </Page>";

            xmlDocument.LoadXml(strXmlinf);
            
            return xmlDocument;
        }

    }
}
