/*
 * Enumerations for ACL permissions, account kinds and categories, ACL types and tree consumers.
 * The permission values are distinct powers of two, so they combine with bitwise OR.
 */
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    #region Local Enumeration

    public enum ResourceACLPermissionType {Read = 1, Wrire = 2 , Edit = 4, Delete = 8};
    /// <summary>
    /// LOCAL_ACCOUNT, LOCAL_USER and AD_USER are aliases sharing the values of User, Customized and
    /// AD.
    /// </summary>
    public enum AccountType { User = 1, Group = 2, LOCAL_ACCOUNT = User };
    public enum AccountCategoryType { Root = 1, System = 2, AD = 3, Customized = 4, LOCAL_USER = Customized, AD_USER = AD };
    public enum ResourceACLType { Private = 0, ReportInstance = 1, AdHocQueryCustomProfile = 2, ReportCustomProfile = 3 };

    public enum ACLTreeCustomerType                    
    {
        AdHocQueryUI = 0,
        ReportEngine = 1
    }

    #endregion
}
