/*
 * Enumerations shared by the web utilities: node filters, license key types, product editions,
 * tree entity kinds, DLP status and severity, license states and errors, index positions, and
 * account management results. Many members are aliases for another member's number. Two such
 * aliases cannot both be case labels in one switch, and ToString on that value may return either
 * name.
 */
using System;
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    #region From file UICommon.cs
    [FlagsAttribute]
    public enum NodeFilterType
    {
        None        = 0x0000000,
        OSCEDomain  = 0x0000001,
        OSCEClient  = 0x0000002,
        Abnormal    = 0x0000004,
        Domain      = 0x0000008,
        Client      = 0x0000010,
        /// <summary>
        /// Min is 0x2 | 0x10 = 0x12, so a filter holding only OSCEClient or only Client does not
        /// equal Min.
        /// </summary>
        Min = OSCEClient | Client,
    }

    public enum enACKeyType
    {
        AC_TRIAL    = 0,
        AC_FULL     = 1,
        Trial       = AC_TRIAL,
        Full        = AC_FULL
    }

    public enum enProductVersion
    {
        EnterpriseVersion = 0,
        StandardVersion = 1,
        Enterprise = EnterpriseVersion,
        SME = StandardVersion,
    }

    public enum TreeEntityType
    {
        Folders = 1,
        Server = 2,
        Domain = 3,
        Client = 4,
        Cluster = 5,
        Folder = Folders,
        Widget = Server,
        AgentGroup = Domain,
        Agent = Client,
        SystemNode = 6
    }

    public enum DlpStatusCode
    {
        New = 0,
        InProgress = 1,
        Escalated = 2,
        Closed = 3
    }

    [FlagsAttribute]
    public enum DlpSeverityCode
    {
        /// <summary>
        /// Each severity has its own bit (1, 4, 2048, 524288 and 134217728), so one value can hold
        /// several severities, tested with a mask or HasFlag.
        /// </summary>
        Undefined = 0x1 << 0,
        Info = 0x1 << 2,
        Low = 0x1 << 11,
        Medium = 0x1 << 19,
        High = 0x1 << 27,
    }

    public enum PRState
    {
        PR_UNKNOWN		= -1,
        PR_NON_EXPIRED	= 0,
        PR_GRACE		= 1,
        PR_EXPIRED		= 2,
        PR_NONACTIVATED = 3,
        NotActivated = PR_NONACTIVATED,
        Activated = PR_NON_EXPIRED,
        ActivatedInGrace = PR_GRACE,
        Expired = PR_EXPIRED,
        /// <summary>
        /// MaintenanceExpired takes 4, the value after PR_NONACTIVATED, and has no PR_ counterpart.
        /// </summary>
        MaintenanceExpired = 4
    }

    public enum LicenseManagemebtRrrorCode
    {     
        PR_SUCCESS			= 0,
        PR_INVALID_FORMAT	= 1,
        PR_AC_EXPIRED		= 2,
        PR_UNKNOWN_ERROR	= 3,
        LICENSE_MGMT_NO_ERROR = PR_SUCCESS,
        LICENSE_MGMT_RECONGTITION_RESULT_SYS_ERROR = PR_UNKNOWN_ERROR,
        /// <summary>
        /// This takes 4, the value after PR_UNKNOWN_ERROR; LICENSE_MGMT_NO_ERROR and the SYS_ERROR
        /// member are aliases of 0 and 3.
        /// </summary>
        LICENSE_MGMT_NOT_EXIST_IN_FAKE_CHECK_LIST = 4
    }

    /// <summary>
    /// Members are consecutive positions from 0, so renumbering one shifts which element each name
    /// selects.
    /// </summary>
    public enum NodeInfoIndex
    { 
        NodeType    = 0,
        TmiChain    = 1,
        NodeID      = 2,
        MenuID      = 3,
        ProductID   = 4,
        EntityID    = 5,
        MenuVersion = 6,
        TreeView    = 7
    }

    #endregion    

    #region From File OSCEWebService.cs

    public enum CriteriaPageEntryService
    {
        AdHocQueryUI = 0,
        ReportService_Template_Add = 1,
        ReportService_Template_Edit = 2,
        EntityAdvancedSearch = 3
    }

    /// <summary>
    /// Codes run consecutively from 1000 to 1010, with no aliases.
    /// </summary>
    public enum enErrorAccountManagement
    {
        AccountOperationSuccessfully = 1000,
        AccountIsNotExist = 1001,
        DeleteSystemAccount = 1002,
        DeleteAccountUnknownError = 1003,

        AddAccountIdIsDuplicate = 1004,
        AddAccountUnsuccessfully = 1005,
        EditAccountUnsuccessfully = 1006,

        DeleteAccountTypeUnsuccessfully = 1007,
        DeleteSystemAccountType = 1008,

        CanNotFindADAccountByUserNameAndDomainName = 1009,
        AccountTypeIsNotExist = 1010
    }
    #endregion //OSCE web service part.

    #region From File Account.cs

    /// <summary>
    /// Consecutive positions from 0, like NodeInfoIndex; renumbering changes which element each
    /// name selects.
    /// </summary>
    public enum LoginTokenIndex
    {
        UserGuid = 0,
        LoginTime = 1,
        EqUserFlag = 2,
        Protocol = 3,
        CodePage = 4
    }

    #endregion
}
