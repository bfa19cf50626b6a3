using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;

using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Time range of a report
    /// </summary>
    public class TimeRange
    {
        #region Member

        /// <summary>
        /// Start day of Day
        /// </summary>
        public DateTime Start = new DateTime();

        /// <summary>
        /// End day of day
        /// </summary>
        public DateTime End = new DateTime();

        #endregion

        #region Property

        /// <summary>
        /// Get start time, formatted with the date time pattern
        /// </summary>
        public string StartTime
        {
            get { return Start.ToString(UtilityRes.DateTimePattern); }
        }

        /// <summary>
        /// Get end time, formatted with the date time pattern
        /// </summary>
        public string EndTime
        {
            get { return End.ToString(UtilityRes.DateTimePattern); }
        }

        /// <summary>
        /// Get start day, formatted with the date pattern
        /// </summary>
        public string StartDay
        {
            get { return Start.ToString(UtilityRes.DatePattern); }
        }

        /// <summary>
        /// Get end day, formatted with the date pattern
        /// </summary>
        public string EndDay
        {
            get { return End.ToString(UtilityRes.DatePattern); }
        }

        #endregion
    }

    /// <summary>
    /// This class is Report Utility class.
    /// </summary>
    public class ReportUtility
    {
        #region member

        private static String m_InstallPath = String.Empty;
        private static String m_InstallLang = String.Empty;
        private static String m_ReportExportDir = String.Empty;
        private static String m_ReportTemplateDir = String.Empty;
        private static String m_CustomTemplateDir = String.Empty;
        private static String m_XsdPath = String.Empty;
        private static String m_LoggerLocation = String.Empty;
        private static XmlDocument m_CM2TemplateDoc;
        private static TemplateProfileQuery m_TemplateProfileQuery;
        #endregion 

        #region method

        /// <summary>
        /// Get Install Path.
        /// Set the member m_InstallPath once after the first call
        /// </summary>
        /// <returns>The value of install path</returns>
        public static string GetInstallPath()
        {
            if (m_InstallPath == string.Empty)
            {
                SystemConfigurationXmlWrapper wraper = new SystemConfigurationXmlWrapper();
                wraper.LoadFromFile(SystemConfigurationXmlWrapper.xpath);
                m_InstallPath = wraper.GetValueByParameterName("m_strTMS_InstallPath");
            }
            return m_InstallPath;
        }

        /// <summary>
        /// Get install language
        /// Set the member m_InstallLang once after the first call
        /// </summary>
        /// <returns>the value of install language</returns>
        public static string GetInstallLanguage()
        {
            if (m_InstallLang == string.Empty)
            {
                SystemConfigurationXmlWrapper wraper = new SystemConfigurationXmlWrapper();
                wraper.LoadFromFile(SystemConfigurationXmlWrapper.xpath);
                m_InstallLang = wraper.GetValueByParameterName("m_strTMS_Language");		
            }
            return m_InstallLang;
        }

        /// <summary>
        /// Get XSD path(It is the path where stores the XSD files")
        /// Set the member m_XsdPath once after the first call
        /// </summary>
        /// <returns>Return the path for XSD files</returns>
        public static string GetXsdPath()
        {
            if (m_XsdPath == string.Empty)
            {
                SystemConfigurationXmlWrapper wraper = new SystemConfigurationXmlWrapper();
                wraper.LoadFromFile(SystemConfigurationXmlWrapper.xpath);
                m_XsdPath = GetInstallPath() + wraper.GetValueByParameterName("m_adhocQuerySchemaFilePath");
            }
            return m_XsdPath;
        }

        /// <summary>
        /// Get export directory
        /// </summary>
        /// <returns>Getting the location of exports html directory</returns>
        public static string GetReportExportDirectory()
        {
            if (m_ReportExportDir == string.Empty)
            {
                m_ReportExportDir = GetInstallPath() + "WebUI/exports/OutputReports/";
            }
            return m_ReportExportDir;
        }

        /// <summary>
        /// Getting old export directory
        /// </summary>
        /// <returns>Getting the location of exports reports directory</returns>
        public static string GetReportOldExportDirectory()
        {
            return GetInstallPath() + "WebUI/exports/";
        }
        
        /// <summary>
        /// Get Custom Template directory
        /// </summary>
        /// <returns>Getting the location of exports templates custom directory</returns>
        public static string GetCustomTemplateDirectory()
        {
            if (m_CustomTemplateDir == string.Empty)
            {
                m_CustomTemplateDir = GetInstallPath() + "WebUI/exports/Templates/Custom/";
            }

            return m_CustomTemplateDir;
        }
        
        /// <summary>
        /// Getting template directory
        /// </summary>
        /// <returns>Getting the location of exports templates directory</returns>
        public static string GetTemplateDirectory()
        {
            if (m_ReportTemplateDir == string.Empty)
            {
                m_ReportTemplateDir = GetInstallPath() + "WebUI/exports/Templates/";
            }

            return m_ReportTemplateDir;
        }

        /// <summary>
        /// GetLogggerLocation
        /// </summary>
        /// <returns>The location of the logger configuration file</returns>
        public static string GetLoggerLocation()
        {
            if (m_LoggerLocation == string.Empty)
            {
                m_LoggerLocation = GetInstallPath() + "WebUI/WebApp/Web.Config";
            }
            return m_LoggerLocation;
        }

        /// <summary>
        /// Get FileSize Output
        /// </summary>
        /// <param name="size"> file size. </param>
        /// <returns> The exact file size in string format.</returns>
        public static string GetFileSizeOutput(int size)
        {
            int unit;

            if (1024 > size)
            {
                return String.Format(UtilityRes.Size_Byte, size.ToString());
            }
            else if (1024 * 1024 > size)
            {
                unit = size / 1024;
                return String.Format(UtilityRes.Size_KB, unit.ToString());
            }
            else
            {
                int MBsize = size / (1024 * 1024);
                return String.Format(UtilityRes.Size_MB, MBsize.ToString());
            }
        }

        /// <summary>
        /// Check the string value is Vaildate DateTime
        /// </summary>
        /// <param name="input">Input string value</param>
        /// <returns>Return the value is vaildate or not</returns>
        public static bool IsVaildateDate(ref DateTime input)
        {
            if (0 < DateTime.Compare(new DateTime(2000, 1, 1), input) || 0 > DateTime.Compare(new DateTime(2050, 12, 31, 23, 59, 59), input))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Revise XML input string
        /// </summary>                                                                                                                                                                                                                                                      
        /// <param name="input">CA/LIke QueryString</param>                                                                                                                                                                                                                
        /// <returns>XML QueryString</returns>                                                                                                                                                                                                                          
        public static string ReviseXMLInput(String input)
        {
            String returnString = input;
            returnString = returnString.Replace("&", "&amp;");   //  '&' -> &amp; 
            returnString = returnString.Replace(">", "&gt;");    //  '>' -> &gt; 
            returnString = returnString.Replace("<", "&lt;");    //  '<' -> &lt; 
            returnString = returnString.Replace("\"", "&quot;"); //  "  -> &quot; 
            returnString = returnString.Replace("\'", "&apos;"); //  '  -> &apos; 
            
            return returnString;
        }

        /// <summary>
        /// Revise XML output string
        /// </summary>                                                                                                                                                                                                                                                      
        /// <param name="input">XML QueryString</param>                                                                                                                                                                                                                
        /// <returns>CA/LIke QueryString</returns>                                                                                                                                                                                                          
        public static string ReviseXMLOutput(String input)
        {
            String returnString = input;

            returnString = returnString.Replace("&amp;", "&");   
            returnString = returnString.Replace("&lt;", "<");   
            returnString = returnString.Replace("&quot;", "\"");
            returnString = returnString.Replace("&apos;", "\'"); 
            returnString = returnString.Replace("&gt;", ">");

            return returnString;
        }

        /// <summary>
        /// Getting Old Versio of report template retrieved directly from DB.
        /// </summary>
        /// <returns> XmlDocument </returns>
        public static XmlDocument GetCM2TemplateDoc()
        {
            if (m_CM2TemplateDoc != null)
            {
                return m_CM2TemplateDoc;
            }
            XmlDocument doc = new XmlDocument();
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connStr.GetConnectionString();
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select RPT_TemplateID , RPT_TemplateName from dbo.tb_ReportTemplate";
                conn.Open();
                SqlDataReader rd = cmd.ExecuteReader();
                StringBuilder np = new StringBuilder();
                np.AppendLine("<TemplateSet version=\"2.5\">");
                while (rd.HasRows && rd.Read())
                {
                    np.Append("<Template name=\"" + ReviseXMLInput(rd.GetString(1)) + "\" ");
                    np.AppendLine(" ID=\"" + rd.GetInt32(0).ToString() +"\" />");
                }
                np.Append("</TemplateSet>");
                doc.LoadXml(np.ToString());
                m_CM2TemplateDoc = doc;
            }
            catch (SqlException sqlex)
            {
                throw sqlex;
            }
            catch (XmlException xmlex)
            {
                throw xmlex;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return doc;
        }

        /// <summary>
        /// Clear selected Tree Node
        /// </summary>
        /// <param name="instanceID">instanceID</param>
        public static void ClearSelectedTreeNode(string instanceID)
        {
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connStr.GetConnectionString();
            SqlCommand cmd = new SqlCommand();
            try
            {
                conn.Open();
                cmd.Connection = conn;
                cmd.CommandText = "Delete From tb_SelectedTreeNodes Where STN_ReferenceKey=@instanceID ";
                cmd.Parameters.AddWithValue("@instanceID", (object)instanceID ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (SqlException sqlex)
            {
                throw sqlex;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Insert Selected Tree Node
        /// </summary>
        /// <param name="instanceID">instanceID</param>
        /// <param name="nodeGuids">comma separated node guids</param>
        /// <returns>true or false</returns>
        public static bool InsertSelectedTreeNode(string instanceID, string nodeGuids)
        {
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connStr.GetConnectionString();
            SqlCommand cmd = new SqlCommand();
            try
            {
                conn.Open();
                cmd.Connection = conn;
                string[] nodeGuidSet = nodeGuids.Split(',');
                for (int i = 0; i < nodeGuidSet.Length; i++)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = string.Format("EXEC dbo.sp_InsertSelectedTreeNodes @nodeGuid,{0},@instanceID", ACLTreeCustomerType.ReportEngine.ToString("D"));
                    cmd.Parameters.AddWithValue("@nodeGuid", nodeGuidSet[i].Trim());
                    cmd.Parameters.AddWithValue("@instanceID", (object)instanceID ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
            catch (SqlException)
            {
                return false;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return true;
        }
        
        /// <summary>
        /// Getting Old Version Template Query
        /// </summary>
        /// <returns>TemplateProfileQuery</returns>
        public static TemplateProfileQuery GetTemplateProfileQuery()
        {
            if (m_TemplateProfileQuery != null)
            {
                return m_TemplateProfileQuery;
            }
            m_TemplateProfileQuery = new TemplateProfileQuery();
            return m_TemplateProfileQuery;
        }
        #endregion
    }

    /// <summary>
    /// Subscription Utility
    /// </summary>
    public static class SubscriptionUtility
    {
        /// <summary>
        /// Get the template version from its version string
        /// </summary>
        /// <param name="ver">version string</param>
        /// <returns>template version, Unknown if not recognized</returns>
        public static TemplateVersion GetVersion(string ver)
        {
            switch(ver)
            {
                case("2.5"):
                    return TemplateVersion.CM25;
                case ("3.0"):
                    return TemplateVersion.CM30;
                case ("5.0"):
                    return TemplateVersion.CM50;
                default:
                    return TemplateVersion.Unknown;
            }
        }
    }

    /// <summary>
    /// CAS Report Utility
    /// </summary>
    public class CasReportUtility
    {
        #region member

        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(typeof(CasReportUtility));
        private SqlConnection m_conn;
        private SqlCommand m_scmd;
        private IConnectionString m_ConnStr;
        #endregion

        #region constructor

        /// <summary>
        /// Initialize a new instance of the CasReportUtility class.
        /// </summary>
        /// <param name="connStr"> connection string </param>
        public CasReportUtility(IConnectionString connStr)
        {
            InitLog4net();
            m_ConnStr = connStr;
            m_conn = new SqlConnection(m_ConnStr.GetConnectionString());
            m_scmd = new SqlCommand();
            m_scmd.Connection = m_conn;
        }      

        #endregion

        #region private function

        private void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(ReportUtility.GetLoggerLocation()));
        }

        #endregion

        #region public function

        /// <summary>
        /// Insert Delete Queue
        /// </summary>
        /// <param name="itemid">instance ID</param>
        /// <param name="type">0 is Custom Report 1 is Scheduled Report</param>
        public void InsertDeleteQueue(string itemid, int type)
        {
            try
            {
                m_conn.Open();
                m_scmd.Parameters.Clear();
                m_scmd.CommandText = "insert into tb_ReportDelQueue "
                    + "(RPT_ID,RPT_SubmitTime,RPT_Type,RPT_Status) "
                    + "values(@id, @time, @type, 0)";

                m_scmd.Parameters.Add("@id", SqlDbType.Text, 36).Value = itemid;
                m_scmd.Parameters.Add("@time", SqlDbType.DateTime).Value = System.DateTime.Now;
                m_scmd.Parameters.Add("@type", SqlDbType.Int).Value = type;

                m_scmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                m_logger.Error(string.Format("Insert delete queue error, instance ID = {0}", itemid), ex);
                throw ex;
            }
            finally
            {
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
        }

        /// <summary>
        /// IsCascading
        /// </summary>
        public bool IsCascading()
        {
            bool ret = false;
            try
            {
                IProcessInfoTable t = ProcessInfoTable.GetProcessInfoTable(m_ConnStr);
                int port = t.ProcessesInfo["ID_CAS_PROCESSOR"].Port;
                IPC.CALLEDORCasProcessorIPC ipc = new IPC.CALLEDORCasProcessorIPC();
                ret = ipc.IsCascadingChild(port);
            }
            catch (System.Net.Sockets.SocketException socketEx)
            {
                m_logger.Error(socketEx.Message);
                throw socketEx;
            }
            return ret;
        }

        /// <summary>
        /// Notify Cas Server to upload delete list
        /// </summary>
        public void NotifyCasServerToUploadDelList()
        {
            try
            {
                IProcessInfoTable t = ProcessInfoTable.GetProcessInfoTable(m_ConnStr);
                int port = t.ProcessesInfo["ID_CAS_PROCESSOR"].Port;
                IPC.CALLEDORReportServerIPC ipc = new IPC.CALLEDORReportServerIPC();
                ipc.DeletetReportAtServer(port);
            }
            catch (System.Net.Sockets.SocketException socketEx)
            {
                m_logger.Error(socketEx.Message);
                throw socketEx;
            }
        }

        #endregion
    }

    /// <summary>
    /// Report version access controller
    /// </summary>
    public class ReportVersionAccessControl
    {
        #region member
        private static bool isDisableCM25Report = false;

        #endregion

        #region method

        /// <summary>
        /// Initializes the ReportAccess member.
        /// </summary>
        public static void InitReportAccess(IConnectionString connStr, string flag)
        {
            isDisableCM25Report = (flag.ToLower() == "false") ? true : false;
            OldProfileWrapper wrapper = new OldProfileWrapper(connStr);
            if (isDisableCM25Report)
            {
                wrapper.SwitchAllCM25ReportStatus(ProfileStatus.Disable);
            }
        }

        #endregion

        #region property

        /// <summary>
        /// If it is true, it represents is the report version control enabled.
        /// </summary>
        public static bool IsDisableCM25Report { get { return isDisableCM25Report; } }

        #endregion
    }



    /// <summary>
    /// Property Class of SortField  
    /// </summary>
    public class Property
    {
        #region member

        public bool IsAggregated;
        private FieldType m_SortedFieldType;
        private OrderType m_SortedBy = OrderType.DESC;
        public int TopN = 10;
        public bool IsFiltered = true;
        private SortedOn m_SortedOn = SortedOn.Name;

        #endregion

        #region Constructor

        /// <summary>
        /// Parameter: string name
        /// </summary>
        /// <param name="name"></param>
        public Property(string name)
        {
            m_SortedFieldType = (FieldType)Enum.Parse(typeof(FieldType), name);
        }

        /// <summary>
        /// Parameter: FieldType type
        /// </summary>
        /// <param name="type"></param>
        public Property(FieldType type)
        {
            m_SortedFieldType = type;
        }

        /// <summary>
        /// Parameter: field type name, sorting, top n, filter and aggregate
        /// </summary>
        /// <param name="name"></param>
        /// <param name="sorting"></param>
        /// <param name="topn"></param>
        /// <param name="filter"></param>
        /// <param name="aggre"></param>
        public Property(string name, string sorting, int topn, bool filter, bool aggre)
        {
            m_SortedFieldType = (FieldType)Enum.Parse(typeof(FieldType), name);
            m_SortedBy = (OrderType)Enum.Parse(typeof(OrderType), sorting);
            TopN = topn;
            IsFiltered  = filter;
            IsAggregated = aggre;
        }

        /// <summary>
        /// Parameter: field type, sorting, top n, filter and aggregate
        /// </summary>
        /// <param name="type"></param>
        /// <param name="sorting"></param>
        /// <param name="topn"></param>
        /// <param name="filter"></param>
        /// <param name="aggre"></param>
        public Property(FieldType type, string sorting, int topn, bool filter, bool aggre)
        {
            m_SortedFieldType = type;
            m_SortedBy = (OrderType)Enum.Parse(typeof(OrderType), sorting);
            TopN = topn;
            IsFiltered = filter;
            IsAggregated = aggre;
        }

        #endregion

        #region attribute

        /// <summary>
        /// Get or Set SortedFieldType
        /// </summary>
        public FieldType SortedFieldType
        {
            get { return m_SortedFieldType; }
            set { m_SortedFieldType = value; }
        }

        /// <summary>
        /// Get or Set SortedOn
        /// </summary>
        public SortedOn TypeOfSortedOn
        {
            get { return m_SortedOn; }
            set { m_SortedOn = value; }
        }

        /// <summary>
        /// Get or Set SortedBy
        /// </summary>
        public OrderType OrderBy
        {
            get { return m_SortedBy; }
            set { m_SortedBy = value; }
        }

        public string OuterXml
        {
            get
            {
                string strOuterXml = string.Format(
                    "<Property SortedFieldType=\"{0}\" SortedOn=\"{1}\" OrderBy=\"{2}\" EnableFilter=\"{3}\" DisplayQuantity=\"{4}\" Aggregate=\"{5}\"></Property>",
                    m_SortedFieldType.ToString(), m_SortedOn.ToString(), m_SortedBy.ToString(), GetBoolString(IsFiltered), TopN.ToString(), GetBoolString(IsAggregated));

                return strOuterXml;
            }
        }

        private string GetBoolString(bool value)
        {
            if (value)
            {
                return "true";
            }

            return "false";
        }

        #endregion
    }



    /// <summary>
    /// Report Property Class
    /// </summary>
    public class ReportField
    {
        #region member

        private string m_name = string.Empty;
        private FieldType m_fieldType;
        private GroupType m_groupType;
        private int m_functorIndex;
        private int m_categoriedLevel;
        private int m_sortedRank;
        private OrderType m_OrderBy;
        
        #endregion
        
        #region constructor
        
        /// <summary>
        /// Construct the ReportField
        /// </summary>
        /// <param name="fType"></param>
        /// <param name="name"></param>
        public ReportField(FieldType fType, string name)
        {
            m_fieldType = fType;
            m_name = name;
        }


        /// <summary>
        /// Construct the ReportField By using stylesheet node of report template
        /// </summary>
        /// <param name="fType"></param>
        /// <param name="aNode"></param>
        public ReportField(FieldType fType, XmlNode aNode)
        {
            m_fieldType = fType;

            m_name = aNode.Attributes["FieldId"].Value;
            
            if (aNode.Attributes["GroupBy"] != null)
            {
                m_groupType = ContentUnit.ToGroupType(aNode.Attributes["GroupBy"].Value);
            }
            if (aNode.Attributes["FunctorIndex"] != null)
            {
                m_functorIndex = int.Parse(aNode.Attributes["FunctorIndex"].Value);
            }
            if (aNode.Attributes["CategorizedLevel"] != null)
            {
                m_categoriedLevel = int.Parse(aNode.Attributes["CategorizedLevel"].Value);
            }
            if (aNode.Attributes["SortedRank"] != null)
            {
                m_sortedRank = int.Parse(aNode.Attributes["SortedRank"].Value);
            }
            if (aNode.Attributes["OrderBy"] != null)
            {
                m_OrderBy = (OrderType)Enum.Parse(typeof(OrderType), aNode.Attributes["OrderBy"].Value);
            }
        }


        /// <summary>
        /// Construct the ReportField with a functor index
        /// </summary>
        /// <param name="fType"></param>
        /// <param name="name"></param>
        /// <param name="ftIndex"></param>
        public ReportField(FieldType fType, string name, int ftIndex)
        {
            m_fieldType = fType;
            m_name = name;
            m_functorIndex = ftIndex;
        }

        /// <summary>
        /// Construct the ReportField with a group type
        /// </summary>
        /// <param name="fType"></param>
        /// <param name="name"></param>
        /// <param name="gType"></param>
        public ReportField(FieldType fType, string name, GroupType gType)
        {
            m_fieldType = fType;
            m_name = name;
            m_groupType = gType;
        }

        #endregion

        #region property

        /// <summary>
        /// Get or Set the attribute group of tag "Records"
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Get or Set GroupType of tag "Records"
        /// </summary>
        public GroupType GroupType
        {
            get { return m_groupType; }
            set { m_groupType = value; }
        }

        /// <summary>
        /// Get or Set FunctorIndex of tag "Records"
        /// </summary>
        public int FunctorIndex
        {
            get { return m_functorIndex; }
            set { m_functorIndex = value; }
        }

        /// <summary>
        /// Get or Set CategoriedLevel of tag "Records"
        /// if m_categoriedLevel!=0,it represents this field is a categorized filed, if m_categoriedLevel == 0, not
        /// </summary>
        public int CategoriedLevel
        {
            get { return m_categoriedLevel; }
            set { m_categoriedLevel = value; }
        }

        /// <summary>
        /// Get or Set SortedRank of tag "Records"
        /// if m_sortedRank!=0,it represents this field is a sorted filed
        /// </summary>
        public int SortedRank
        {
            get { return m_sortedRank; }
            set { m_sortedRank = value; }
        }
        /// <summary>
        /// Get or Set OrderType of tag "Records"
        /// </summary>
        public OrderType OrderBy
        {
            get { return m_OrderBy; }
            set { m_OrderBy = value; }
        }

        /// <summary>
        /// Judge it is a sorted field or not
        /// </summary>
        public bool IsSortedField
        {
            get { if (m_sortedRank == 0) return false; else return true; }
        }

        /// <summary>
        /// Judge it is a categoried field or not
        /// </summary>
        public bool IsCategorizedField
        {
            get { if (m_categoriedLevel == 0) return false; else return true; }

        }

        /// <summary>
        /// Get or Set FieldType
        /// </summary>
        public FieldType FieldType
        {
            get { return m_fieldType; }
            set { m_fieldType = value; }
        }

        public string OuterXml
        {
            get
            {
                string strOuterXml =
                    "<{0} FieldId=\"{1}\" GroupBy=\"{2}\" FunctorIndex=\"{3}\" CategorizedLevel=\"{4}\" SortedRank=\"{5}\" OrderBy=\"{6}\"/>";
                return string.Format(strOuterXml, m_fieldType.ToString() + "Field", m_name, (int)m_groupType, m_functorIndex,
                    m_categoriedLevel, m_sortedRank, m_OrderBy.ToString());
            }
        }
        #endregion
    }

}
