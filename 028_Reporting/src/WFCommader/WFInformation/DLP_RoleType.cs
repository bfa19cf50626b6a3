/*
 * Authentication codes for the DLP role check, nested under DLP_RoleType.
 */
namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    public class DLP_RoleType
    {
        public enum Auth
        {
            NotAuthenciated = 0,
            Authenciated = 1
        }
    }
}
