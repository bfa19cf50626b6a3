using System;
using System.Collections.Generic;

using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// Shared string keys and numeric IDs. Everything except the arrays is const, so assemblies
    /// that use these keep the old values until they are rebuilt.
    /// </summary>
    public class Global
    {
        public const string OP_ASS_DATE_WIZARD = "OP_ASS_DATE_WIZARD";

        /// <summary> 
        /// <para> In NaturXMLEngine, the default criteria between field="X" condition and field="Y" is "AND" </para>
        /// <para> When criteria evalued as TRUE,it return Natur_Numeric value as Uuser what he/she wants. </para>
        /// <para> This constant "NUMERIC_FTASS" indicate that user wants : </para>
        /// <para> 2 means that a criteria is evaluated to TRUE and TRUE; </para> 
        /// <para> 1 means that a criteria is evaluated to TRUE and FASLE; </para> 
        /// <para> 0 means that a criteria is evaluated to FALSE and FALSE.  </para>
        /// </summary>
        public const string NUMERIC_FTASS = "FT_ASS_NUMERIC";
        /// <summary>
        /// Same string as CALLEDOR_ROLE_TYPE_SUPER_USER below. Changing one without the other makes
        /// them name different roles.
        /// </summary>
        public const string ROLE_ID_SUPER_USERS = "_SuperUsers";
        /// <summary>
        /// Same string as CALLEDOR_ROLE_TYPE_DEFAULT below, and the same rule applies.
        /// </summary>
        public const string ROLE_ID_DEFAULT_USERS = "_DefaultUsers";
        public const string ROLE_ID_SSO_USERS = "SSO_Users";
        public const string ROLE_ID_ADMINISTRATORS = "Administrators";
        public const string ROLE_ID_POWER_USERS = "Power_Users";

        #region SESSION defined string
        public const string ACCOUNT_ID_SSO_USER = "SSO_User";
        /// <summary>
        /// Session keys must stay unique across this class. Two constants with the same string
        /// would read and overwrite one shared value.
        /// </summary>
        public const string SESSION_ID_HIDE_EXPIRED_AC = "ID_HIDE_EXPIRED_AC";
        public const string SESSION_USER_INFORMATION = "UserInfo";
        public const string SESSION_EDIT_USER_INFORMATION = "EditUserInfo";
        public const string SESSION_SELECTED_NODE_ID_LIST
            = "SelectedNodeIDList";
        public const string SESSION_SESSION_NODE_ID = "SelectNodeID";
        #region User Management Module
        public const string SESSION_IMPORT_AD_USER_INFORMATION = "ImportADUserInfo";
        public const string SESSION_QUERY_AD_USERS_INFORMATION = "QueryADUsersInfo";
        public const string SESSION_EDIT_USER_ROLE = "EditUserRole";
        public const string SESSION_QUERY_AD_USERS_CRITERIA = "QueryADUsersCriteria";
        public const string SESSION_SELECTED_USER_PERMISSION = "SelectedUserPermission";
        #endregion

        #region Query UI Module
        public const string SESSION_ADHOC_QUERY_UI_QUERY_DOCUMENT
            = "AdHocQuery_QueryDocument";
        public const string SESSION_ADHOC_QUERY_UI_QUERY_RESULT_READER
            = "AdHocQuery_ResultReader";
        public const string SESSION_ADHOC_QUERY_UI_MACHINE_WIZARD_CHECKLIST
            = "AdHocQuery_MacWiz_CheckList";
        public const string SESSION_ADHOC_QUERY_UI_CRITERIA_ENTRY_SERVICE
            = "AdHocQuery_Criteria_EntryService";
        public const string SESSION_ADHOC_QUERY_UI_LATEST_CUSTOM_VIEW_GUID
            = "AdHocQuery_LatestUsedCustomViewGuid";
        public const string SESSION_ADHOC_QUERY_UI_SELECT_PRODUCT_TREE_CHECKLIST
            = "AdHocQuery_SelectProductTree_CheckList";
        // 增加 Query UI 上一次一般查詢的條件設定
        public const string SESSION_ADHOC_QUERY_UI_LAST_UI_QUERY
            = "AdJpcQuery_Last_UIQuery";
        // 记忆上次主控台上一次查询选取
        public const string SESSION_ADHOC_QUERY_UI_PRODUCT_CATEGORY_LIST
            = "AdHocQuery_ProductCategory_List";
        public const string SESSION_ADHOC_QUERY_TEMP_QUERY_LIST = "AdHocQuery_TempQuery_List";
        #endregion
        public const string SESSION_UPDATE_COMPONENT_BLACK_LIST = "Update_ComponentBlackList";

        public const string SESSION_RANDOM_CHALLENGE = "RandomChallenge";

        #region report wizard operation
        public const string SESSION_REPORT_TEMPLATE_ASSOCIATED_CUSTOMVIEW_ID
            = "Report_Template_Associated_CustomViewID";
        public const string SESSION_REPORT_WIZARD_UI_TEMPLATE_DOC
            = "Report_TemplateDoc";
        public const string SESSION_REPORT_WIZARD_UI_TEMPLATE_UNIT_CONTENT
            = "Report_TemplateUnit";
        public const string SESSION_REPORT_WIZARD_UI_TEMPLATE_AVAILABLE_FIELDS
            = "Report_Available_Fields";
        public const string SESSION_REPORT_WIZARD_UI_TEMPLATE_ID
            = "Report_TemplateID";
        public const string SESSION_REPORT_WIZARD_UI_TEMPLATE_DEL_CUSTOMVIEWS
            = "Report_Deleted_CustomViews";
        public const string SESSION_REPORT_WIZARD_UI_SUBSCRIPTION_INSTANCE
            = "Report_Profile";
        public const string SESSION_REPORT_WIZARD_UI_SUBSCRIPTION_ID
            = "Report_ProfileID";
        public const string SESSION_REPORT_WIZARD_UI_FORWARD_INSTANCES
            = "Report_ForwardList";
        public const string SESSION_REPORT_WIZARD_UI_TEMP_ORIGINAL_CUSTOMEVIEWS
            = "Report_OriginalViews";
        public const string SESSION_REPORT_WIZARD_UI_TEMP_CUSTOMEVIEWS
            = "Report_CustomViews";
        #endregion

        #region License display constant
        /// <summary>
        /// Short keys like AC, ExportStatus and FilePath share the session with every other key, so
        /// any new key must avoid these strings.
        /// </summary>
        public const string SESSION_LICENSE_MANAGEMENT_AC_KEY = "AC";
        public const string SESSION_LICENSE_MANAGEMENT_MODIFY_AC_KEY = "ModifiedNoteAC";
        public const string SESSION_LICENSE_MANAGEMENT_NEW_AC_INFO = "New_AC_Info";
        public const string SESSION_CALLEDOR_LICENSE_INFORMATION = "CALLEDOR_AC_INFO";
        #endregion
        #region configure memory settings
        /// <summary>
        /// User Management page.
        /// <para>Used for setting AD is enable or not enable.</para>
        /// </summary>
        public const string SESSION_IS_AD_ENABLE = "IsADEnable";
        /// <summary>
        /// Used for storing localization of date time or money and thunbers format.
        /// </summary>
        public const string SESSION_CALLEDOR_DOT_NET_CULTURE = "CALLEDOR_DOT_NET_CULTURE";
        /// <summary>
        /// Avoid insert or delete in the same time.
        /// </summary>
        public const string SESSION_DIRECTORY_MANAGEMENT_OCCUPIED = "DM_OCCUPIED";
        // Session variable name
        public const string SESSION_PRODUCT_TREE_DATA_PROVIDER = "ProductTree_DataProvider";
        public const string SESSION_PRODUCT_TREE_SEARCH_FLD_GUIDS = "ProductTree_SearchFolderGUIDs";
        #endregion

        #region AdHoc Query Exportation
        public const string SESSION_ADHOC_QUERY_EXPORT_STATUS = "ExportStatus";
        public const string SESSION_ADHOC_QUERY_EXPORT_FILE_PATH = "FilePath";
        #endregion
        #region  Adhoc Query From Widget
        public const string SESSION_ADHOC_QUERY_FROM_WIDGET = "AdHocQueryFromWidget";
        public const string SESSION_ADHOC_QUERY_FROM_WIDGET_USERSCOPE = "AdHocQueryFromWidgetUserScope";
        #endregion
        /// <summary>
        /// <para>Indicate the AdhocQuyery is called from License management page.</para>
        /// <para>Because that Sava and export report button will be diabled when AdhocQyery is called from License management page.</para>
        /// </summary>
        public const string SESSION_ADHOC_QUERY_FROM_LICENSE_MANAGEMENT = "AdHocQueryFromLicenseManagement";
        #endregion

        #region  Application variables
        /// <summary>
        /// Application variable name. 
        /// <para>Avoiding delete and insert datadictionary in the same time.</para>
        /// </summary>
        public const string APPLICATION_DIRECTORY_MANAGEMENT_OCCUPIED = "DM_OCCUPIED";
        #endregion end  Application variables

        #region Stored store procedure

        /// <summary>
        ///  0 -- > frexists the user
        /// 1 -- > remove the user from the role                 
        /// 2 -- > query the headcount of the users in the role
        /// </summary>
        public const string STOREPROCEDURE_REMOVE_USER_FROM_ROLE = "sp_RemoveUserFromRole";

        /// <summary>
        /// return value == 0 if  Successful
        /// <para>                  1 if role is not exist</para>
        /// <para>                  2 if users appears in this role.</para>
        /// </summary>
        public const string STOREPROCEDURE_DELETE_ROLE = "sp_DeleteRole";
        /// <summary>
        /// <para>return value = 0 if insert successful  </para>
        /// <para>                 = 1 if account is not exist </para>
        /// <para>                 = 2 if role is not exist</para>
        /// <para>                 = 3 if account-role relation has already exit</para>
        ///                 
        /// </summary>
        public const string STOREPROCEDURE_INSERT_USER_IN_ROLE = "sp_InsertUserInRole";
        /// <summary>
        /// ac key activation stored procedure
        /// <para> return value =1 if the autenticaion code is incorrect </para>
        /// <para>return value =2 if the number of mids is different from tha in db </para>
        /// <para>return value =0 if all are right  </para>
        /// </summary>
        public const string STOREPROCEDURE_ACTIVATE_ACCOUNT = "sp_ActivateAccount";

        /// <summary>
        /// check menuid by user guid stored procedure
        /// </summary>
        public const string STOREPROCEDURE_CHECK_MENUID_BY_USERGUID = "sp_CheckMenuIdByUserGuid";

        /// <summary>
        /// AC List Information stored procedure
        /// </summary>
        public const string STOREPROCEDURE_GET_AC_LIST_INFO = "sp_GetACListInfo";
        /// <summary>
        /// QueryAccountDetailInformation stored procedure
        /// </summary>
        public const string STOREPROCEDURE_QUERY_AC_DETAIL_INFORMATION = "sp_QueryACDetailInformation";
        #endregion end  Stored procedures.

        #region Default Pages URL

        /// <summary>
        /// Indicate user need to go to account user management page.
        /// </summary>
        public const string PAGE_USER_MANAGEMENT_ACCOUNT_LIST = "AccountList.aspx";
        #endregion end  Default Pages URL

        #region custom the HTML tag attribute name and it's value
        /// <summary>
        /// Attribute name and value are separate constants that hold the same text. Changing one
        /// does not change the other.
        /// </summary>
        public const string HTML_ATTRIBUTE_READ_ONLY = "ReadOnly";
        public const string HTML_ATTRIBUTE_REA_ONLY_VALUE = "ReadOnly";
        #endregion

        #region HTML control name.
        public const string TABLE_CONTROL_SELECT_ITEMS = "selectitems";
        #endregion

        #region Page ID used for MS Agent.
        /// <summary>
        /// These page IDs reappear as strings in the menu lists below, e.g. 4050 here and "4050" in
        /// m_StandardMenuDenyList. Renumbering a page means changing both places.
        /// </summary>
        public const int PAGE_ID_PRODUCT_TREE = 2000;

        public const int PAGE_ID_REPORT_ADHOC_NEW_QUERY = 4020;
        public const int PAGE_ID_REPORT_ADHOC_QUERY = 4030;
        public const int PAGE_ID_REPORT_REPORTS_SUBSCRIPTION = 4050;
        public const int PAGE_ID_REPORT_REPORTS_TEMPLATE = 4060;
        public const int PAGE_ID_REPORT_REPORTS_MAINTENANCE = 4070;
        public const int PAGE_ID_REPORT_REPORTS_MYREPORTS = 4080;

        public const int PAGE_ID_UPDATE_SCHEDULE_DOWNLOAD_EXCEPTION = 5030;
        public const int PAGE_ID_UPDATE_DEPLOYMENT_PLAN = 5040;
        public const int PAGE_ID_UPDATES_UPDATE_DEPLOYMENT_SETTINGS = 5050;
        public const int PAGE_ID_UPDATES_COMPONENT_LIST = 5060;
        public const int PAGE_ID_UPDATES_COMPONENT_BLACK_LIST = 5080;

        public const int PAGE_ID_USER_MANAGER_MY_ACCOUNT = 6010;
        public const int PAGE_ID_USER_MANAGER_ACCOUNT_LIST = 6020;
        public const int PAGE_ID_USER_MANAGER_ACCOUNT_TYPE_LIST = 6030;

        public const int PAGE_ID_ADMINISTRATION_CASCADING = 6060;
        public const int PAGE_ID_ADMINISTRATION_LOGAGGREGATION = 6070;
        public const int PAGE_ID_ADMINISTRATION_EVENT_CENTER_SETTINGS = 6090;

        public const int PAGE_ID_LICENSE_MANAGEMENT = 6100;
        public const int PAGE_ID_ADMINISTRATION_PROXY_SETTINGS = 6130;
        public const int PAGE_ID_ADMINISTRATION_WORLD_VIRUS_TRACKING_SETTINGS = 6150;
        public const int PAGE_ID_ADMINISTRATION_HEARTBEAT_SETTINGS = 6160;
        // Deployment Plan/计划任务设置
        public const int PAGE_ID_ADMINISTRATION_AGENT_COMMUNICATION_SCHEDULE_SETTINGS = 6180;
        public const int PAGE_ID_ADMINISTRATION_LOGMAINTAINENCE = 6110;
        public const int PAGE_ID_ADMINISTRATION_TIMEOUT_SETTINGS = 6190;
        public const int PAGE_ID_ADMINISTRATION_FEEDBACK_SETTINGS = 6210;

        public const int PAGE_ID_ADMINISTRATION_WIDGET_SETTINGS = 6250;
        public const int PAGE_ID_ADMINISTRATION_ENDPOINT_PROTECTION_VERIFICATION = 6240;
        public const int PAGE_ID_LICENSE_INFORMATION = 8000;
        #endregion

        #region OSCE Site Inforamtion
        public const string SYSTEM_DATABASE_CONNECTION_STRING = "db_CMConnectionString";
        /// <summary>
        /// Local host ip address
        /// </summary>
        public const string LOCAL_HOST = "127.0.0.1";

        public const string WF_PAGE = "widget/index.php";
        #endregion //end OSCE Site Information

        #region Application Specific
        public const string CALLEDOR_COMMAND_PROCESSOR = "ID_CMD_PROCESSOR";
        public const string CALLEDOR_CAS_PROCESSOR = "ID_CAS_PROCESSOR";

        public const string CALLEDOR_ROLE_TYPE_DEFAULT = "_DefaultUsers";
        public const string CALLEDOR_ROLE_TYPE_SUPER_USER = "_SuperUsers";

        /// <summary>
        /// Configure DB KeyValue column should match with this value.
        /// </summary>
        public const string SYSTEN_CONFIGURE_AD_ENABLE = "m_ADEnable";

        /// <summary>
        /// CALLEDOR60, default supported culture.
        /// </summary>
        public const string CALLEDOR_DOT_NET_DEFAULT_CULTURE = "en-US";

        /// <summary>
        /// CALLEDOR60, overall supported cultures.
        /// </summary>
        public const string CALLEDOR_DOT_NET_SUPPORTED_CULTURE = "en-US, ja-JP, zh-TW, zh-CN, fr-FR, ko-KR";
        #endregion Application Specific

        public const string THIRDPARTY_ABCPDF_KEY_TYPE = "License";
        public const string THIRDPARTY_ABCPDF_KEY_VALUE = @"YOUR_ABCPDF_LICENSE_KEY";

        public const string THIRDPARTY_CHART_DIRECTOR_KEY_VALUE = "YOUR_CHARTDIRECTOR_LICENSE_KEY";

        // URL
        public const string WEB_APP_VIRTUAL_PATH = @"/WebApp/Login.aspx";
        /// <summary>
        /// Same as WEB_APP_VIRTUAL_PATH without the page name.
        /// </summary>
        public const string WEB_APP_VIRTUAL_PATH_Ex = @"/WebApp";

        public const string XML_DATA_SOURCE_FILENAME = "DataSource.xml";

        /// <summary>
        /// {0} is a string.Format slot, so these paths must be formatted before use. For example,
        /// the suffix x gives ~/css/Tabsx.css.
        /// </summary>
        public const string CSS_PATH_TREND_STYLE = @"~/css/trend-style{0}.css";
        public const string CSS_PATH_CALLEDOR50_STYLE = @"~/css/calledor50-style{0}.css";
        public const string CSS_PATH_TOP = @"~/css/top{0}.css";
        public const string CSS_PATH_TOP_MENU = @"~/css/top-menu{0}.css";
        public const string CSS_PATH_DRAGDROP_STYLE = @"~/css/DragDrop{0}.css";
        public const string CSS_PATH_AJAX_TAB = @"~/css/Tabs{0}.css";

        /* ==> The max length of value which the field in column TemplateName or InstanceName,
           * ==> which the table belongs to   tb_Report / tb_ReportTemplate,
         * ==> allows to contain in the tmcmdb. */
        public const int RPT_NAME_MAX_LENGTH = 256;

        /* ==> The max length of value which the field in column ReportFilePath ,
         * ==> which the table belongs to tb_Report,   allows to contain in the tmcmdb. */
        public const int RPT_FILEPATH_MAX_LENGTH = 512;

        /// <summary>
        /// Server-relative paths, so a scheme and host must be prepended before requesting them.
        /// </summary>
        public const string OSCE_PATH_CHECK_MASTER =
            @"/officescan/console/html/cgi/cgiChkMasterPwd.exe";

        public const string OSCE_PATH_AUTH_MANAGEMENT =
            @"/officescan/console/html/cgi/cgiAuthManagement.exe";

        public const string OSCE_PATH_CHECK_INFORMATION =
            @"/officescan/cgi/cgiCheckInfo.exe";

        public const string OSCE_PATH_SHOW_SERVER_ADMINISTRATION =
            @"/officescan/console/html/cgi/cgiShowServerAdm.exe";

        public const string OSCE_PATH_SHOW_SUMMARY =
            @"/officescan/console/html/cgi/cgiShowSummary.exe";

        public const string SESSION_OSCE_CONNECTION_INFORMATION = "OSCEConnInfo";
        public const string COOKIE_NAME_SESSION_EXPIRED = "session_expired";
        public const int SESSION_TIMEOUT_DEFAULT = 30;
        public const int SESSION_TIMEOUT_MAX = 525600;
        /// <summary>
        /// One below SESSION_TIMEOUT_MAX, so it stays within the allowed range while still marking
        /// the no-timeout case.
        /// </summary>
        public const int SESSION_TIMEOUT_NO_TIMEOUT = 525599;
        public const string SESSION_ENABLE_CONSOLE_TIMEOUT = "m_iEnableConsoleTimeOut";
        public const string SESSION_CONSOLE_TIMEOUT_VALUE = "m_iConsoleTimeOut";
        public const string ROLE_DLP_COMPLIANCE_OFFICER = "DLP_Compliance_Officer";
        public const string ROLE_DLP_INCIDENT_INVESTIGATOR = "DLP_Incident_Reviewer";
        /// <summary>
        /// Each entry matches a page ID as text. Membership is by exact string, so "4050" and
        /// "04050" differ. 4040 has no PAGE_ID constant above.
        /// </summary>
        private static string[] m_StandardMenuDenyList = new string[] { 
            "4040", // Risk entity mgmt
            "4050", // report subscription
            "4060", // report template mgmt
            "4070", // report maintenance
            "4080", // my report
            "6060"  // cascading
        };

        /// <summary>
        /// Returns the shared array itself, not a copy; the other Get properties below do the same.
        /// Callers must only read the array, or every later caller sees their change.
        /// </summary>
        public static string[] GetStandadrMenuDenyList
        {
            get
            {
                return m_StandardMenuDenyList;
            }
        }

        /// <summary>
        /// Together with the VA list below, this splits 3010 to 3090 into two groups. Every one of
        /// these IDs also appears in the expired deny list.
        /// </summary>
        private static string[] m_OPSRelativeMenuList = new string[] { "3010", "3020", "3030" };

        public static string[] GetOPSRelativeMenuList
        {
            get
            {
                return m_OPSRelativeMenuList;
            }
        }

        private static string[] m_VARelativeMenuList = new string[] { 
            "3040", "3050", "3060", "3070", "3080", "3090" };

        public static string[] GetVARelativeMenuList
        {
            get
            {
                return m_VARelativeMenuList;
            }
        }

        /// <summary>
        /// Reads a field declared further down. All static field initializers run before any static
        /// member is used, so the textual order does not matter here.
        /// </summary>
        public static string[] GetCALLEDORRepiredDenyMenuList
        {
            get
            {
                return m_CALLEDORExpiredDenyMenuList;
            }
        }

        public static string[] GetDisableCheckedMenuList
        {
            get
            {
                return m_DisableCheckedList;
            }
        }

        /// <summary>
        /// IDs left out of this list, such as 4080 and 6010, are not denied by it.
        /// </summary>
        private static string[] m_CALLEDORExpiredDenyMenuList = new string[] 
        {   // Control Manager
            "1000",
            // Directory Management
            "2000",
            //--> Product Tree Management <--
            "3000",      
            "3010",
            "3020",
            "3030",
            "3040",
            "3050",
            "3060",
            "3070",
            "3080",
            "3090",
            //=== Report Service ===
            "4020",
            "4030",
            "4040",
            "4050",
            "4060",
            "4070",
            "4090",
            //=== Update Service ===
            "5000",
            "5010",
            "5020",
            "5030",
            "5040",
            "5050",
            "5070",
            //===  User Management ===
            "6020", // Account List
            "6030", // Account Type List
            // Administration
            "6040", // Active Directory Settings
            "6050", // SMTP Settings
            "6060", // Cascading
            "6070", // Log Aggregation
            "6080", // Notification
            "6090", // Event Center Settings
            "6100", // License Management
            "6110", // Log Maintenance
            "6120", // Outbreak Prevention Settings
            "6130", // Proxy Settings
            "6140", // Gracefully Shutdown
            "6150", // World Virus Tracking Settings
            "6160", // Heartbeat Settings
            "6180", // Agent-Communication Schedule Settings
            "6190", // Console Timeout Settings
            "6200", // PLEDTExport
            "6210", // Authaorization Key Management
            "6220", // Web Server address
            "6230", // Feedback Setting
            "6240", // EndPoint Protection
            "6250"  // Widget
        };

        /// <summary>
        /// Stored in lowercase, and IsPrivateTable lowercases both sides before comparing.
        /// </summary>
        private static string[] m_CALLEDORAccountTableInfo = new string[] 
        {
            "tb_account", 
            "tb_accountmenurelation", 
            "tb_accountrelation", 
            "tb_accountresourcerelation" 
        };

        /// <summary>
        /// judge whether a table is Account Management Private Table
        /// </summary>
        /// <param name="strTableNmae">table Name</param>
        /// <returns>true/false</returns>
        public static bool IsPrivateTable(string strTableNmae)
        {
            // The match is on the whole name and ignores case, so TB_Account matches but
            // dbo.tb_account does not. A null argument throws NullReferenceException.
            bool bFind = false;
            foreach (string sTableName in m_CALLEDORAccountTableInfo)
            {
                if (sTableName.ToLower() == strTableNmae.ToLower())
                {
                    bFind = true;
                    break;
                }
            }

            return bFind;
        }

        /// <summary>
        /// A public field, read directly or through GetDisableCheckedMenuList; both return the same
        /// array. The 7000-series IDs appear in no other list in this class.
        /// </summary>
        public static string[] m_DisableCheckedList = new string[] 
        {   // Control Manager
            "1000",
            "1001",
            "1010", // Directory Management
            // Report Service
            "4080",
            //--> User Management <--
            "6010",
            //--> Administration <--
            "7000", // Active Diretory Settings
            "7010", // SMTP Settings
            "7020", // Notification
            "7030", // Outbreak Prevention Settings
            "7040", // Gracefully Shutdown
            "7050", // Endpoint Protection
            "7060", // Endpoint Protection Verification
            "7070"  // Log Aggregation
        };

        // used to be a lock Object
        public static object lockThis = new object();
    }
}
