/*
 * Message-only exception for ad hoc query errors, derived from UtilityException.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class AdHocQueryException : UtilityException
    {
        public AdHocQueryException(string message)
            : base(message)
        {
        }
    }
}
