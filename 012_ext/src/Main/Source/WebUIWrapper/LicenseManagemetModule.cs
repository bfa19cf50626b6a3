/*
 * Reads and maintains license key records for a web UI, taking them from a SQL Server database, an
 * IPC command process and a local license wrapper. LicenseManagementModule is the entry point: its
 * constructor resolves the connection string and configures log4net, and its query methods each
 * open their own connection or IPC channel, do one request and close it again. Database rows are
 * mapped by column position into ACInfo and ACRelativeProductInfo objects supplied by the caller,
 * so the caller owns the objects and lists being filled. IPC replies are read field by field in a
 * fixed order to complete an ACInfo, while TMCMACInfo is filled from the local wrapper with no
 * IPC. Caught SQL and socket exceptions are logged and turned into default results or error codes
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.IPC;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.DB;

using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.LicenseManagemetModule
{
    /// <summary>
    /// Holds one product row linked to a key. GetACDetailInformation creates one per result row of
    /// sp_QueryACDetailInformation, GetProductInfoFromReader fills it by column position, and the
    /// filled object is appended to ACInfo.ProductInfo.
    /// </summary>
    public class ACRelativeProductInfo
    {
        private string m_strEntityName;
        private int m_iProductType;
        private string m_strProductVersion;
        private DateTime m_dtExpiredDate;
        private string m_strDescription;
        /// <summary>
        /// GetProductInfoFromReader stores the raw database integer here through Enum.ToObject, so
        /// an integer outside the declared PRState members is kept as is rather than rejected.
        /// </summary>
        private PRState m_enState;

        #region Get/ Set property
        public string EntityName
        {
            get
            {
                return m_strEntityName;
            }
            set
            {
                m_strEntityName = value;
            }
        }
        public string Description
        {
            get
            {
                return m_strDescription;
            }
            set
            {
                m_strDescription = value;
            }
        }
        public int ProductType
        {
            get
            {
                return m_iProductType;
            }
            set
            {
                m_iProductType = value;
            }
        }
        public string ProductVersion
        {
            get
            {
                return m_strProductVersion;
            }
            set
            {
                m_strProductVersion = value;
            }
        }
        public DateTime ExpiredDate
        {
            get
            {
                return m_dtExpiredDate;
            }
            set
            {
                m_dtExpiredDate = value;
            }
        }
        public PRState LicenseState
        {
            get
            {
                return m_enState;
            }
            set
            {
                m_enState = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Resolves the install path and the Web.Config path at most once per successful lookup and
    /// caches both in static fields shared by every caller in the process.
    /// </summary>
    public class LicenseManagementUtility
    {
        /// <summary>
        /// A parameter name looked up in the system configuration, not a path itself;
        /// GetCalledorACInfoWithoutIPC looks up the same name with its own literal.
        /// </summary>
        const string INSTALL_PATH = "m_strTMS_InstallPath";
        /// <summary>
        /// A relative path that GetLoggerLocation appends directly to the install path, with no
        /// separator added between them.
        /// </summary>
        const string WEB_CONFIGURE_PATH = @"WebUI\WebApp\Web.Config";

        private static string m_InstallPath = String.Empty;
        private static string m_LoggerLocation = String.Empty;

        /// <summary>
        /// An empty string doubles as the "not loaded yet" marker, so if the configuration lookup
        /// yields an empty value nothing is really cached and the next call reads the configuration
        /// again.
        /// </summary>
        public static string GetInstallPath()
        {
            if (m_InstallPath == String.Empty)
            {
                SystemConfigurationXmlWrapper factoryDefaultXmlWrapper = new SystemConfigurationXmlWrapper();
                factoryDefaultXmlWrapper.LoadFromFile("");

                string strXmlPath = INSTALL_PATH;
                m_InstallPath = factoryDefaultXmlWrapper.GetValueByParameterName(strXmlPath);
            }

            return m_InstallPath;
        }

        /// <summary>
        /// Builds the path by plain concatenation, so the install path must already end with a
        /// backslash: an install path of X\ gives X\WebUI\WebApp\Web.Config, while X alone would
        /// give XWebUI\WebApp\Web.Config.
        /// </summary>
        public static string GetLoggerLocation()
        {
            if (m_LoggerLocation == String.Empty)
            {
                // GetInstallPath is called here, so this also triggers the configuration read when
                // the install path has not been cached yet.
                m_LoggerLocation = GetInstallPath() + WEB_CONFIGURE_PATH;
            }

            return m_LoggerLocation;
        }
    }

    /// <summary>
    /// Flat holder for the overall license result plus per-component flags and day counts for OPS,
    /// VA and DCS. GetCalledorACInfoWithoutIPC sets every field from a PRInfoSet, so a field added
    /// here also needs a matching copy there.
    /// </summary>
    public class TMCMACInfo
    {
        private enACKeyType m_enKeyType;
        private enProductVersion m_ProductVersion;
        private bool m_bIsExpired;
        private bool m_bIsOPSActivate;
        private bool m_bIsOPSExpired;
        private bool m_bIsOPSTrialVersion;
        private bool m_bIsVAActivate;
        private bool m_bIsVAExpired;
        private bool m_bIsVATrialVersion;
        private bool m_bIsDCSActivate;
        private bool m_bIsDCSExpired;
        private bool m_bIsDCSTrialVersion;
        /// <summary>
        /// Grace-period flags exist only for the overall license and for OPS; VA and DCS have
        /// activate, expired and trial flags only.
        /// </summary>
        private bool m_bIsInGracePeriod;
        private bool m_bIsOPSInGracePeriod;
        /// <summary>
        /// Day counts are copied unchanged from the PRInfoSet n*ExpiredDays values; this class does
        /// not compute or range-check them.
        /// </summary>
        private int m_ExpiredDays;
        private int m_OPSExpiredDays;
        private int m_VAExpiredDays;
        private int m_DCSExpiredDays;

        #region Get / Set Property
        public enACKeyType ACType
        {
            get
            {
                return m_enKeyType;
            }
            set
            {
                m_enKeyType = value;
            }
        }
        public bool IsExpired
        {
            get
            {
                return m_bIsExpired;
            }
            set
            {
                m_bIsExpired = value;
            }
        }
        public enProductVersion ProductVersionType
        {
            get
            {
                return m_ProductVersion;
            }
            set
            {
                m_ProductVersion = value;
            }
        }
        public bool IsOPSActivate
        {
            get
            {
                return m_bIsOPSActivate;
            }
            set
            {
                m_bIsOPSActivate = value;
            }
        }
        public bool IsOPSExpired
        {
            get
            {
                return m_bIsOPSExpired;
            }
            set
            {
                m_bIsOPSExpired = value;
            }
        }
        public bool IsInGracePeriod
        {
            get
            {
                return m_bIsInGracePeriod;
            }
            set
            {
                m_bIsInGracePeriod = value;
            }
        }
        public bool IsOPSInGracePeriod
        {
            get
            {
                return m_bIsOPSInGracePeriod;
            }
            set
            {
                m_bIsOPSInGracePeriod = value;
            }
        }
        public bool IsOPSTrialVersion
        {
            get
            {
                return m_bIsOPSTrialVersion;
            }
            set
            {
                m_bIsOPSTrialVersion = value;
            }
        }
        public bool IsVAActivate
        {
            get
            {
                return m_bIsVAActivate;
            }
            set
            {
                m_bIsVAActivate = value;
            }
        }
        public bool IsVAExpired
        {
            get
            {
                return m_bIsVAExpired;
            }
            set
            {
                m_bIsVAExpired = value;
            }
        }
        public bool IsVATrialVersion
        {
            get
            {
                return m_bIsVATrialVersion;
            }
            set
            {
                m_bIsVATrialVersion = value;
            }
        }
        public bool IsDCSActivate
        {
            get
            {
                return m_bIsDCSActivate;
            }
            set
            {
                m_bIsDCSActivate = value;
            }
        }
        public bool IsDCSExpired
        {
            get
            {
                return m_bIsDCSExpired;
            }
            set
            {
                m_bIsDCSExpired = value;
            }
        }
        public bool IsDCSTrialVersion
        {
            get
            {
                return m_bIsDCSTrialVersion;
            }
            set
            {
                m_bIsDCSTrialVersion = value;
            }
        }
        public int GetExpiredDays
        {
            get
            {
                return m_ExpiredDays;
            }
            set
            {
                m_ExpiredDays = value;
            }
        }
        public int GetOPSExpiredDays
        {
            get
            {
                return m_OPSExpiredDays;
            }
            set
            {
                m_OPSExpiredDays = value;
            }
        }
        public int GetVAExpiredDays
        {
            get
            {
                return m_VAExpiredDays;
            }
            set
            {
                m_VAExpiredDays = value;
            }
        }
        public int GetDCSExpiredDays
        {
            get
            {
                return m_DCSExpiredDays;
            }
            set
            {
                m_DCSExpiredDays = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// One key record as shown in the UI. Database columns fill key, count, status, type, expiry,
    /// seat count and note; the IPC reply adds APName, ProductCode and OSVersion and may overwrite
    /// status, type and expiry; product rows are appended to ProductInfo.
    /// </summary>
    public class ACInfo
    {
        private string m_strACKey;
        private PRState m_enStatus;
        private enACKeyType m_enKeyType;
        private DateTime m_ExpirationDate;
        private int m_iCount;
        private string m_ProductCode;
        private string m_APName;
        private string m_OSVersion;
        private string m_Description;
        private int m_iSeatCount;

        /// <summary>
        /// Created once in Init and exposed through a getter only, so the reference never changes
        /// but callers can still add to or clear the list through it.
        /// </summary>
        private List<ACRelativeProductInfo> m_relativeProductInfo;

        #region Get / Set Property
        public string ACKey
        {
            get
            {
                return m_strACKey;
            }
            set
            {
                m_strACKey = value;
            }
        }
        public PRState KeyStatus
        {
            get
            {
                return m_enStatus;
            }
            set
            {
                m_enStatus = value;
            }
        }
        public enACKeyType KeyType
        {
            get
            {
                return m_enKeyType;
            }
            set
            {
                m_enKeyType = value;
            }
        }
        public DateTime ExpirationDate
        {
            get
            {
                return m_ExpirationDate;
            }
            set
            {
                m_ExpirationDate = value;
            }
        }
        public int ProductCount
        {
            get
            {
                return m_iCount;
            }
            set
            {
                m_iCount = value;
            }
        }
        public string ProductCode
        {
            get
            {
                return m_ProductCode;
            }
            set
            {
                m_ProductCode = value;
            }
        }
        public string APName
        {
            get
            {
                return m_APName;
            }
            set
            {
                m_APName = value;
            }
        }
        public string OSVersion
        {
            get
            {
                return m_OSVersion;
            }
            set
            {
                m_OSVersion = value;
            }
        }

        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }

        public List<ACRelativeProductInfo> ProductInfo
        {
            get
            {
                return m_relativeProductInfo;
            }
        }
        public int SeatCount
        {
            get
            {
                return m_iSeatCount;
            }
            set
            {
                m_iSeatCount = value;
            }
        }
        #endregion

        /// <summary>
        /// Gives every field a non-null value so string fields can be measured with .Length without
        /// null checks, as GetACList and DeployACtoProductList do. ExpirationDate defaults to the
        /// current moment, so an item that is never filled looks as if it expires now.
        /// </summary>
        private void Init()
        {
            m_strACKey = "";
            m_enStatus = PRState.NotActivated;
            m_enKeyType = enACKeyType.Trial;
            m_ExpirationDate = DateTime.Now;
            m_relativeProductInfo = new List<ACRelativeProductInfo>();
            m_iCount = 0;
            m_ProductCode = "";
            m_APName = "";
            m_OSVersion = "";
            m_Description = "";
            m_iSeatCount = 0;
        }

        public ACInfo()
        {
            Init();
        }

        /// <summary>
        /// Appends without checking for null or duplicates; GetACDetailInformation relies on this
        /// and only filters out rows with an empty entity name.
        /// </summary>
        public void AddProductInfo(ACRelativeProductInfo productInfo)
        {
            m_relativeProductInfo.Add(productInfo);
        }
    }

    /// <summary>
    /// Data access for key records. Each database method builds its own SqlConnection from the
    /// stored connection string and closes it in finally, and each IPC method looks up the command
    /// processor port before sending a single request.
    /// </summary>
    public class LicenseManagementModule
    {
        /// <summary>
        /// Resolved once in the constructor; every query then opens a fresh SqlConnection from this
        /// string.
        /// </summary>
        private string m_strConnectionStr;
        private static readonly ILog m_log = LogManager.GetLogger(typeof(ACRelativeProductInfo));
        /// <summary>
        /// Kept for later use beyond the constructor, because the IPC methods pass it to
        /// ProcessInfoTable.GetProcessInfoTable to look up the command processor port.
        /// </summary>
        private WebConnectionStrings m_objWebConnectionString;

        #region Column enum
        /// <summary>
        /// Ordinals of the columns returned by sp_GetACListInfo; the values must stay in the
        /// procedure's output order because GetACInfoDataFromReader reads by position, not by name.
        /// </summary>
        private enum enACInfoColumn
        {
            AC = 0,
            Products,
            Status,
            Type,
            ExpiredDate,
            SeatCount,
            Note
        }

        /// <summary>
        /// Ordinals of the columns returned by sp_QueryACDetailInformation, read by position in
        /// GetProductInfoFromReader, so reordering either side shifts every value.
        /// </summary>
        private enum enProductInfoColumn
        {
            EntityName = 0,
            ProductType,
            ProductVersion,
            State,
            Description,
            ExpiredDate
        }
        #endregion

        #region Sql Server Reader

        #region Read AC Information
        /// <summary>
        /// Get the information of AC from sql server reader.
        /// </summary>
        /// 
        /// <param name="acItem">
        /// The AC information storage
        /// </param>
        /// 
        /// <param name="reader">
        /// The sql reader.
        /// </param>
        private void GetACInfoDataFromReader(ref ACInfo acItem, ref SqlDataReader reader)
        {
            // SqlDataReader getters throw SqlNullValueException on a NULL column, so every column
            // read here except Note must be non-null in the result set.
            acItem.ACKey = reader.GetString((int)enACInfoColumn.AC);
            acItem.ProductCount = reader.GetInt32((int)enACInfoColumn.Products);

            int iPRState = reader.GetInt32((int)enACInfoColumn.Status);

            // The Type column is a bit: true maps to Full and false to Trial, unlike the IPC
            // reply, which sends the key type as an integer.
            if (reader.GetBoolean((int)enACInfoColumn.Type) == true)
            {
                acItem.KeyType = enACKeyType.Full;
            }
            else
            {
                acItem.KeyType = enACKeyType.Trial;
            }

            acItem.ExpirationDate = reader.GetDateTime((int)enACInfoColumn.ExpiredDate);
            // Status is cast without a range check, so an integer outside PRState is carried
            // through unchanged.
            acItem.KeyStatus = (PRState)iPRState;
            acItem.SeatCount = reader.GetInt32((int)enACInfoColumn.SeatCount);
            // Note is the only column checked for DBNull; a NULL note becomes an empty string so
            // that later Description.Length checks stay valid.
            if (reader.GetValue((int)enACInfoColumn.Note) != DBNull.Value)
            {
                acItem.Description = reader.GetString((int)enACInfoColumn.Note);
            }
            else
            {
                acItem.Description = "";
            }

        }
        #endregion
        #region Read Product Information
        /// <summary>
        /// Get the information of a product related to an AC from sql server reader.
        /// </summary>
        /// 
        /// <param name="productInfo">
        /// The product information storage
        /// </param>
        /// 
        /// <param name="reader">
        /// The sql reader.
        /// </param>
        private void GetProductInfoFromReader(ref ACRelativeProductInfo productInfo, ref SqlDataReader reader)
        {
            productInfo.EntityName = reader.GetString((int)enProductInfoColumn.EntityName);
            productInfo.ProductType = reader.GetInt32((int)enProductInfoColumn.ProductType);
            productInfo.ProductVersion = reader.GetString((int)enProductInfoColumn.ProductVersion);
            // Enum.ToObject keeps any integer, including ones with no named PRState member, so
            // FormatACState's default branch is what handles unexpected values.
            productInfo.LicenseState = (PRState)Enum.ToObject(typeof(PRState),reader.GetInt32((int)enProductInfoColumn.State));
            productInfo.ExpiredDate = reader.GetDateTime((int)enProductInfoColumn.ExpiredDate);
        }
        #endregion

        #endregion

        #region Public Method
        /// <summary>
        /// Both the connection string and the log4net setup depend on configuration files being
        /// readable at construction time; a failure here throws before any query can run.
        /// </summary>
        public LicenseManagementModule()
        {
            m_objWebConnectionString = new WebConnectionStrings("db_CMConnectionString");
            m_strConnectionStr = m_objWebConnectionString.GetConnectionString();
            // log4net is reconfigured on every construction of this class, not once per process.
            InitLog4net();
        }

        #region Log4net
        private void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(Confirguration.Membership.MemberShipProviderUtility.GetLoggerLocation()));
        }
        #endregion

        #region Get ACList And Detail ACInformation
        public void GetACList(ref List<ACInfo> acList, bool bAsc, string strUserGuid, bool bHideExpiredAC)
        {
            SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
            SqlCommand myCommand = new SqlCommand("sp_GetACListInfo", myConnection);
            myCommand.CommandType = CommandType.StoredProcedure;

            // The 36-character fixed length matches the hyphenated text form of a GUID.
            myCommand.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = strUserGuid;
            myCommand.Parameters.Add("@asc", SqlDbType.Bit).Value = bAsc;
            myCommand.Parameters.Add("@IsExpired", SqlDbType.Bit).Value = bHideExpiredAC;

            SqlDataReader myReader = null;

            try
            {
                myConnection.Open();

                myReader = myCommand.ExecuteReader();
                // Each row becomes a new ACInfo, so the list entries never share state with one
                // another.
                while (myReader.Read() == true)
                {
                    ACInfo acItem = new ACInfo();
                    // Get the data from sql server.
                    GetACInfoDataFromReader(ref acItem, ref myReader);
                    // Rows with an empty key are dropped rather than added as blank entries.
                    if (acItem.ACKey.Length > 0)
                    {
                        acList.Add(acItem);
                    }
                }
            }
            catch (SqlException e)
            {
                // The exception is only logged; rows read before the failure stay in acList, so
                // the caller may receive a partial list with no error signal.
                m_log.Error(" SQL Exception : Can't get ACs information. ", e);
            }
            finally
            {
                // The reader is null if Open or ExecuteReader failed, and it is closed before the
                // connection because an open reader keeps the connection busy.
                if (myReader != null)
                {
                    myReader.Close();
                }

                myConnection.Close();
            }
        }

        /// <summary>
        /// Appends product rows for strAC to acItem.ProductInfo without clearing it first, so
        /// calling this twice for the same item duplicates every product. On SqlException it logs
        /// and leaves whatever was appended before the failure.
        /// </summary>
        public void GetACDetailInformation(ref ACInfo acItem, string strAC)
        {
            SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
            SqlCommand myCommand = new SqlCommand("sp_QueryACDetailInformation", myConnection);
            myCommand.CommandType = CommandType.StoredProcedure;

            myCommand.Parameters.Add("@AC", SqlDbType.VarChar, 31).Value = strAC;

            SqlDataReader myReader = null;

            try
            {
                myConnection.Open();

                myReader = myCommand.ExecuteReader();
                while (myReader.Read() == true)
                {
                    ACRelativeProductInfo productInfo = new ACRelativeProductInfo();
                    // Get the data from sql server.
                    GetProductInfoFromReader(ref productInfo, ref myReader);
                    // Rows with an empty entity name are skipped.
                    if (productInfo.EntityName.Length > 0)
                    {
                        acItem.AddProductInfo(productInfo);
                    }
                }
            }
            catch (SqlException e)
            {
                m_log.Error(String.Format("SQL Exception : Can't get AC : {0} information.",strAC), e);
            }
            finally
            {
                if (myReader != null)
                {
                    myReader.Close();
                }

                myConnection.Close();
            }
        }
        #endregion

        #region GetACProductCodeRelativeInfomation
        /// <summary>
        /// Fills the IPC-side fields of acItem by asking the command processor about acItem.ACKey.
        /// The item is changed only when the reply carries the expected command id and a zero
        /// return; on any error code it is left untouched.
        /// </summary>
        public LicenseManagemebtRrrorCode GetACProductCodeRelativeInfomation(ref ACInfo acItem)
        {
            // Get Connection Port.
            ProcessInfoTable info = ProcessInfoTable.GetProcessInfoTable(m_objWebConnectionString);
            // The port lookup happens outside the try block, so failures while finding the process
            // table or port reach the caller instead of being turned into an error code.
            int commPort = info.ProcessesInfo["ID_CMD_PROCESSOR"].Port;

            // Connect WCS.
            CALLEDORLicenseManagementIPC ipc = new CALLEDORLicenseManagementIPC(commPort);

            // Send connect message to WCS.
            try
            {
                // Only SocketException is caught below; parse errors in the reply, such as a short
                // or non-numeric date, propagate to the caller.
                byte[] reply = ipc.GetACInfo(acItem.ACKey);
                IPCBufferReader ipcReader = new IPCBufferReader(reply);

                // For GetACInfo IPC Task
                // Reply : Command ID, Return (0:success, others:failed), Status, Type, APName, ProductCode, OSVersion, ExpiredDate(YYYYMMDD)
                ushort command_id = ipcReader.PopUInt16();

                // A reply with any other command id is treated as a system error, and no further
                // fields are read from the buffer.
                if (command_id != 8504)
                {
                    return LicenseManagemebtRrrorCode.LICENSE_MGMT_RECONGTITION_RESULT_SYS_ERROR;
                }
                // Today's date at midnight is captured once and compared with the parsed expiry
                // date, which is also at midnight.
                DateTime dtCurrDate = DateTime.Today;
                int iReturn = ipcReader.PopInt32();
                
                // A zero return means the reply goes on to carry the state, type and string
                // fields; any non-zero value maps to LICENSE_MGMT_NOT_EXIST_IN_FAKE_CHECK_LIST.
                if (iReturn == 0)
                {
                    // reply success
                    int iPRState = ipcReader.PopInt32();
                    int iKeyType = ipcReader.PopInt32();

                    // The pops must stay in reply order (APName, ProductCode, OSVersion, then
                    // date), because each read advances the buffer position.
                    acItem.APName = ipcReader.PopUnicodeStrFromAsciiStr();
                    acItem.ProductCode = ipcReader.PopUnicodeStrFromAsciiStr();
                    acItem.OSVersion = ipcReader.PopUnicodeStrFromAsciiStr();

                    string strDate = ipcReader.PopUnicodeStrFromAsciiStr();
                    // Characters 0–3 are parsed as the year, 4–5 as the month and 6–7 as the day;
                    // a string shorter than eight characters throws ArgumentOutOfRangeException,
                    // and non-digits throw FormatException.
                    acItem.ExpirationDate = new DateTime(Int32.Parse(strDate.Substring(0, 4)), Int32.Parse(strDate.Substring(4, 2)), Int32.Parse(strDate.Substring(6, 2)));

                    // TMR only have visual in grace period and expire if the maintain end date before today.
                    if (iPRState == (int)PRState.Expired && dtCurrDate > acItem.ExpirationDate)
                    {
                        // The AC is so maintain end date. set AC state in Maintainance Exp.
                        acItem.KeyStatus = PRState.MaintenanceExpired;
                    }
                    else
                    {
                        // This branch also covers an Expired state whose expiry is today or later:
                        // with equal dates, dtCurrDate > ExpirationDate is false, so the state
                        // stays Expired instead of becoming MaintenanceExpired.
                        acItem.KeyStatus = (PRState)Enum.ToObject(typeof(PRState), iPRState);
                    }
                    // Enum.ToObject keeps any integer, so an unknown key type code is stored as
                    // is.
                    acItem.KeyType = (enACKeyType)Enum.ToObject(typeof(enACKeyType), iKeyType);
                }
                else
                {
                    return LicenseManagemebtRrrorCode.LICENSE_MGMT_NOT_EXIST_IN_FAKE_CHECK_LIST;
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                m_log.Error(String.Format(" Socket Exception : Decompose AC, {0}, error. ", acItem.ACKey), e);
                return LicenseManagemebtRrrorCode.LICENSE_MGMT_RECONGTITION_RESULT_SYS_ERROR;
            }

            return LicenseManagemebtRrrorCode.LICENSE_MGMT_NO_ERROR;
        }
        #endregion

        #region DeployACtoProductList
        /// <summary>
        /// Sends a deploy request for acItem.ACKey and strEntityList and passes the IPC result code
        /// straight through. Only a SocketException is replaced, and it becomes the system error
        /// code.
        /// </summary>
        public LicenseManagemebtRrrorCode DeployACtoProductList(ref ACInfo acItem, string strAccountID, string strEntityList)
        {
            string strAC = acItem.ACKey;
            m_log.InfoFormat("Deploy AC to Product List :  Account id :{0}, AC : {1}, Entity List : {2}. ", strAccountID, strAC, strEntityList);
            LicenseManagemebtRrrorCode iReturn = LicenseManagemebtRrrorCode.LICENSE_MGMT_NO_ERROR;
            
            // Get Connection Port.
            ProcessInfoTable info = ProcessInfoTable.GetProcessInfoTable(m_objWebConnectionString);
            int commPort = info.ProcessesInfo["ID_CMD_PROCESSOR"].Port;

            // Connect WCS.
            CALLEDORLicenseManagementIPC ipc = new CALLEDORLicenseManagementIPC(commPort);

            // Send connect message to WCS.
            try
            {
                // Description must be non-null here; ACInfo.Init and GetACInfoDataFromReader both
                // make it an empty string rather than null. A non-empty note selects the overload
                // that also sends it.
                if (acItem.Description.Length != 0)
                {
                    iReturn = ipc.DeployACRequest(strAC, acItem.Description, strAccountID, strEntityList);
                }
                else
                {
                    iReturn = ipc.DeployACRequest(strAC, strAccountID, strEntityList);
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                m_log.Error(String.Format(" Socket Exception : Deploy AC, {0}, fail. ", strAC), e);
                iReturn = LicenseManagemebtRrrorCode.LICENSE_MGMT_RECONGTITION_RESULT_SYS_ERROR;
            }

            return iReturn;
        }
        #endregion

        #region DeleteSelectedAC
        /// <summary>
        /// Deletes the key row only when IsACInUsed reports false. Because IsACInUsed also returns
        /// false when its own query fails, the delete is still attempted in that case; a failed
        /// delete is only logged and the caller is not told.
        /// </summary>
        public void DeleteSelectedAC(string strAC)
        {
            m_log.InfoFormat(" ==> Begin delete AC : {0}", strAC);

            if (!IsACInUsed(strAC))
            {
                SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
                // The key is passed as a parameter, not spliced into the SQL text.
                SqlCommand myCommand = new SqlCommand("DELETE FROM tb_ACInfo WHERE tb_ACInfo.AC = @AC ", myConnection);
                myCommand.Parameters.Add("@AC", SqlDbType.Char, 31).Value = strAC;

                try
                {
                    myConnection.Open();
                    // Get the data from sql server.
                    myCommand.ExecuteNonQuery();

                }
                catch (SqlException e)
                {
                    // The caller gets no result from this method, so the log is the only record of
                    // a failed delete.
                    m_log.Error(String.Format(" SQL Exception : Delete AC, {0}, fail. ", strAC), e);
                }
                finally
                {
                    myConnection.Close();
                }
            }

            m_log.Info(" <== End delete AC.");
        }
        #endregion

        #region IsACInUsed
        /// <summary>
        /// Runs sp_DeleteUnusedEntityForLicense for strAC and reads the first column of its first
        /// row as an integer: a positive value means in use (true), zero or a negative value means
        /// not in use (false). A SqlException is logged and yields false.
        /// </summary>
        public bool IsACInUsed(string strAC)
        {
            SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
            SqlCommand myCommand = new SqlCommand("exec sp_DeleteUnusedEntityForLicense @AC", myConnection);
            myCommand.Parameters.Add("@AC", SqlDbType.VarChar, 31).Value = strAC;

            int iVersionCount = 0;
            bool bReturn = false;

            try
            {
                myConnection.Open();
                // Get the data from sql server.
                iVersionCount = (int)myCommand.ExecuteScalar();

                // For example, a scalar of 2 returns true and a scalar of 0 returns false.
                if (iVersionCount <= 0)
                {
                    bReturn = false;
                }
                else
                {
                    bReturn = true;
                }

            }
            catch (SqlException e)
            {
                // bReturn keeps its initial false, so a failed check reads the same as "not in
                // use".
                m_log.Error(String.Format("SQL Exception : Check AC, {0}, is in used fail. ", strAC), e);
            }
            finally
            {
                myConnection.Close();
            }

            return bReturn;
        }
        #endregion

        #region FormatAC
        /// <summary>
        /// Inserts six hyphens, each index counted on the already grown string, which splits the
        /// key into groups of 2, 4, 5, 5, 5, 5 and the rest. A 31-character key becomes 37
        /// characters in the form xx-xxxx-xxxxx-xxxxx-xxxxx-xxxxx-xxxxx. The input must be at least
        /// 26 characters long, or the last Insert throws ArgumentOutOfRangeException; at exactly 26
        /// the string ends with a hyphen.
        /// </summary>
        public static string FormatAC(string strAC)
        {
            strAC = strAC.Insert(2, "-");
            strAC = strAC.Insert(7, "-");
            strAC = strAC.Insert(13, "-");
            strAC = strAC.Insert(19, "-");
            strAC = strAC.Insert(25, "-");
            strAC = strAC.Insert(31, "-");
            return strAC;
        }
        #endregion

        #region FormatACState
        /// <summary>
        /// Maps a key state to its display string from the LicenseStatus entries of the string
        /// table, looked up by string ID.
        /// </summary>
        public static string FormatACState(StringTableXmlWrapper strMap, PRState acState)
        {
            string strState = "";

            switch (acState)
            {
                case PRState.NotActivated:
                    strState = strMap.GetDisplayNameByID("ID_NOT_ACTVIATED", "SLF_PRODUCT_TVCS", "LicenseStatus");
                    break;
                case PRState.Activated:
                    strState = strMap.GetDisplayNameByID("ID_ACTIVATED", "SLF_PRODUCT_TVCS", "LicenseStatus");
                    break;
                case PRState.ActivatedInGrace:
                    strState = strMap.GetDisplayNameByID("ID_IN_GRACE_PERIOD", "SLF_PRODUCT_TVCS", "LicenseStatus");
                    break;
                case PRState.MaintenanceExpired:
                    strState = strMap.GetDisplayNameByID("ID_MAINTAIN_EXP", "SLF_PRODUCT_TVCS", "LicenseStatus");
                    break;
                case PRState.Expired:
                // Any PRState value without its own case, including integers carried through from
                // the database or IPC, gets the ID_NOT_ACTVIATED string.
                default:
                    strState = strMap.GetDisplayNameByID("ID_NOT_ACTVIATED", "SLF_PRODUCT_TVCS", "LicenseStatus");
                    break;
            }
            return strState;
        }
        #endregion

        #region FormatType
        /// <summary>
        /// Maps a key type to its display string from the ACType entries; Full has its own ID and
        /// every other value shows the Trial string.
        /// </summary>
        public static string FormatType(StringTableXmlWrapper strMap, enACKeyType keyType)
        {
            string strType = "";

            switch (keyType)
            {
                case enACKeyType.Full:
                    strType = strMap.GetDisplayNameByID("ID_FULL", "SLF_PRODUCT_TVCS", "ACType");
                    break;
                case enACKeyType.Trial:
                default:
                    strType = strMap.GetDisplayNameByID("ID_TRIAL", "SLF_PRODUCT_TVCS", "ACType");
                    break;
            }
            return strType;
        }
        #endregion

        #region GetCalledorACInfo
        /// <summary>
        /// Fills calledorACInfo from the local license wrapper rather than from the command
        /// process. The install path is read fresh from the system configuration on each call, not
        /// through LicenseManagementUtility's cache, and an empty path throws before the wrapper is
        /// used.
        /// </summary>
        public void GetCalledorACInfoWithoutIPC(
            ref TMCMACInfo calledorACInfo
            )
        {
            //get cm root folder from Common.xml
            SystemConfigurationXmlWrapper factoryDefaultXmlWrapper = new SystemConfigurationXmlWrapper();
            factoryDefaultXmlWrapper.LoadFromFile("");
            string strXmlPath = "m_strTMS_InstallPath";
            string strCMInstallPath = factoryDefaultXmlWrapper.GetValueByParameterName(strXmlPath);
            m_log.Info("strCMInstallPath = " + strCMInstallPath);

            // Throws a plain Exception instead of returning a status, so callers must catch it.
            if (strCMInstallPath == "")
            {
                throw new System.Exception("ERROR!! Can't find CALLEDOR installation path. m_strTMS_InstallPath doesn't exist.");
            }

            PRInfoSet prInfoSet = new PRInfoSet();
            // The root folder must be set before GetTMCMACInfo, which fills prInfoSet by
            // reference.
            TM_PR_Wrapper tmPRWrapper = new TM_PR_Wrapper();
            tmPRWrapper.m_strCMRootFolder = strCMInstallPath;
            tmPRWrapper.GetTMCMACInfo(ref prInfoSet);
            
            bool bIsEnterpriseVersion = prInfoSet.bIsEnterpriseVersion;
            bool bIsTrialVersion = prInfoSet.bIsTrialVersion;
            
            calledorACInfo.IsExpired = prInfoSet.bIsExpired;
            calledorACInfo.IsInGracePeriod = prInfoSet.bIsInGrace;
            calledorACInfo.IsOPSActivate = prInfoSet.bOPSActivate;
            calledorACInfo.IsOPSTrialVersion = prInfoSet.bOPSTrialVersion;
            calledorACInfo.IsOPSInGracePeriod = prInfoSet.bIsOPSInGrace;
            calledorACInfo.IsOPSExpired = prInfoSet.bOPSExpired;
            calledorACInfo.IsVAActivate = prInfoSet.bVAActivate;
            calledorACInfo.IsVATrialVersion = prInfoSet.bVATrialVersion;
            calledorACInfo.IsVAExpired = prInfoSet.bVAExpired;
            calledorACInfo.IsDCSActivate = prInfoSet.bDCSActivate;
            calledorACInfo.IsDCSTrialVersion = prInfoSet.bDCSTrialVersion;
            calledorACInfo.IsDCSExpired = prInfoSet.bDCSExpired;
            calledorACInfo.GetExpiredDays = prInfoSet.nExpiredDays;
            calledorACInfo.GetOPSExpiredDays = prInfoSet.nOPSExpiredDays;
            calledorACInfo.GetVAExpiredDays = prInfoSet.nVAExpiredDays;
            calledorACInfo.GetDCSExpiredDays = prInfoSet.nDCSExpiredDays;
            
            // Only two version types are produced: any non-enterprise result maps to SME.
            if (bIsEnterpriseVersion)
            {
                calledorACInfo.ProductVersionType = enProductVersion.Enterprise;
            }
            else
            {
                calledorACInfo.ProductVersionType = enProductVersion.SME;
            }

            // The trial flag alone decides the key type: true gives Trial and false gives Full.
            if (bIsTrialVersion)
            {
                calledorACInfo.ACType = enACKeyType.Trial;
            }
            else
            {
                calledorACInfo.ACType = enACKeyType.Full;
            }

            // Logs the raw PRInfoSet values rather than the copied ones, so the log still shows
            // what the wrapper returned even if a mapping above changes.
            m_log.Info("[PRInfo]:bIsEnterpriseVersion=" + prInfoSet.bIsEnterpriseVersion);
            m_log.Info("[PRInfo]:bIsExpired=" + prInfoSet.bIsExpired);
            m_log.Info("[PRInfo]:bIsTrialVersion=" + prInfoSet.bIsTrialVersion);
            m_log.Info("[PRInfo]:bIsInGrace=" + prInfoSet.bIsInGrace);
            m_log.Info("[PRInfo]:");
            m_log.Info("[PRInfo]:bOPSActivate=" + prInfoSet.bOPSActivate);
            m_log.Info("[PRInfo]:bOPSExpired=" + prInfoSet.bOPSExpired);
            m_log.Info("[PRInfo]:bIsOPSInGrace=" + prInfoSet.bIsOPSInGrace);
            m_log.Info("[PRInfo]:bOPSTrialVersion=" + prInfoSet.bOPSTrialVersion);
            m_log.Info("[PRInfo]:");
            m_log.Info("[PRInfo]:bVAActivate=" + prInfoSet.bVAActivate);
            m_log.Info("[PRInfo]:bVAExpired=" + prInfoSet.bVAExpired);
            m_log.Info("[PRInfo]:bVATrialVersion=" + prInfoSet.bVATrialVersion);
            m_log.Info("[PRInfo]:");
            m_log.Info("[PRInfo]:bDCSActivate=" + prInfoSet.bDCSActivate);
            m_log.Info("[PRInfo]:bDCSExpired=" + prInfoSet.bDCSExpired);
            m_log.Info("[PRInfo]:bDCSTrialVersion=" + prInfoSet.bDCSTrialVersion);
            m_log.Info("[PRInfo]:");
            m_log.Info("[PRInfo]:nExpiredDays=" + prInfoSet.nExpiredDays);
            m_log.Info("[PRInfo]:nOPSExpiredDays=" + prInfoSet.nOPSExpiredDays);
            m_log.Info("[PRInfo]:nVAExpiredDays=" + prInfoSet.nVAExpiredDays);
            m_log.Info("[PRInfo]:nDCSExpiredDays=" + prInfoSet.nDCSExpiredDays);

        }//end of GetCalledorACInfoWithoutIPC

        /// <summary>
        /// Delegates to the IPC-free path, so both entry points fill calledorACInfo in the same
        /// way.
        /// </summary>
        public void GetCalledorACInfo(ref TMCMACInfo calledorACInfo)
        {
            GetCalledorACInfoWithoutIPC(ref calledorACInfo);
        }
        #endregion

        #region GetACStatus
        /// <summary>
        /// Reads the stored Status for strAC. A missing row, an unlisted value or a SqlException
        /// all yield NotActivated.
        /// </summary>
        public PRState GetACStatus(string strAC)
        {
            SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
            SqlCommand myCommand = new SqlCommand("SELECT Status FROM tb_ACInfo WHERE AC = @AC", myConnection);
            myCommand.Parameters.Add("@AC", SqlDbType.VarChar, 31).Value = strAC;

            PRState prState = PRState.NotActivated;

            try
            {
                myConnection.Open();

                // Get return from sql server.
                Object obj = myCommand.ExecuteScalar();
                
                // If null, it means the AC is not found.
                if (obj == null)
                {
                    // ExecuteScalar returns null when no row matches, so an unknown key reads as
                    // NotActivated.
                    prState = PRState.NotActivated;
                }
                else
                {
                    // Unboxing to PRState needs the column to come back as a boxed int; the switch
                    // then maps each named state to itself and any other integer to NotActivated.
                    switch ((PRState)obj)
                    {
                        case PRState.NotActivated:
                            prState = PRState.NotActivated;
                            break;
                        case PRState.Activated:
                            prState = PRState.Activated;
                            break;
                        case PRState.ActivatedInGrace:
                            prState = PRState.ActivatedInGrace;
                            break;
                        case PRState.MaintenanceExpired:
                            prState = PRState.MaintenanceExpired;
                            break;
                        case PRState.Expired:
                            prState = PRState.Expired;
                            break;
                        default:
                            prState = PRState.NotActivated;
                            break;
                    }
                }
            }
            catch (SqlException e)
            {
                // The exception message is written into the log text as well as attached to the
                // entry.
                m_log.Error(String.Format ("SQL Exception : Check AC, {0}, status fail. {1}", strAC, e.Message), e);
                
            }
            finally
            {
                myConnection.Close();
            }

            // After a failure prState still holds its initial NotActivated.
            return prState;
        }
        #endregion

        #region IsACExist
        /// <summary>
        /// Counts rows with the given key: a count of 1 or more returns true and 0 returns false. A
        /// SqlException is logged and also yields false, so "missing" and "query failed" look the
        /// same to the caller.
        /// </summary>
        public bool IsACExist(string strAC)
        {

            SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
            SqlCommand myCommand = new SqlCommand("SELECT Count(AC) FROM tb_ACInfo WHERE AC = @AC", myConnection);
            myCommand.Parameters.Add("@AC", SqlDbType.VarChar, 31).Value = strAC;

            int iVersionCount = 0;
            bool bReturn = false;
            
            try
            {
                myConnection.Open();
                // The return is the count of AC.
                iVersionCount  = (int) myCommand.ExecuteScalar();

                // For example, a count of 1 returns true and a count of 0 returns false.
                if (iVersionCount <= 0)
                {
                    bReturn = false;
                }
                else
                {
                    bReturn = true;
                }

            }
            catch(SqlException e)
            {
                m_log.Error(String.Format("SQL Exception : Check AC, {0}, is in used fail. ", strAC), e);
            }
            finally 
            {
                myConnection.Close();
            }

            return bReturn;
        }
        #endregion

        #region UpdateACNote
        /// <summary>
        /// Replaces the Note column for strAC and returns true only when at least one row was
        /// updated. A key with no row and a SqlException both return false.
        /// </summary>
        public bool UpdateACNote(string strAC, string strDescription)
        {
            SqlConnection myConnection = new SqlConnection(m_strConnectionStr);
            SqlCommand myCommand = new SqlCommand("UPDATE tb_ACInfo SET Note = @Note WHERE AC = @AC", myConnection);
            myCommand.Parameters.Add("Note", SqlDbType.NVarChar, 64).Value = strDescription;
            myCommand.Parameters.Add("@AC", SqlDbType.VarChar, 31).Value = strAC;

            int iVersionCount = 0;
            bool bReturn = false;

            try
            {
                myConnection.Open();
                // The return is the number of row affected.
                iVersionCount = (int)myCommand.ExecuteNonQuery();

                // ExecuteNonQuery gives the number of affected rows, so 0 means no row matched
                // strAC.
                if (iVersionCount <= 0)
                {
                    bReturn = false;
                }
                else
                {
                    bReturn = true;
                }

            }
            catch (SqlException e)
            {
                m_log.Error(String.Format("SQL Exception : Check AC, {0}, is in used fail. ", strAC), e);
            }
            finally
            {
                myConnection.Close();
            }

            // On failure bReturn keeps its initial false.
            return bReturn;
        }
        #endregion
        #endregion
    }
}
