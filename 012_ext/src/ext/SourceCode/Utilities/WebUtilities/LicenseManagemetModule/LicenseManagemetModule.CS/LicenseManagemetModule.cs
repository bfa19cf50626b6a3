/*
 * Holds the license summary that TM_PR_Wrapper.GetTMCMACInfo fills in. It has one group of flags
 * and a day count for the main product and for each of the OPS, VA and DCS add-ons. The add-on
 * fields are set only when that add-on is activated.
 */
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.LicenseManagemetModule
{
    public struct PRInfoSet
    {
        public bool bIsEnterpriseVersion;
        public bool bIsTrialVersion;
        public bool bIsExpired;
        public bool bIsInGrace;
        public bool bOPSActivate;
        public bool bOPSExpired;
        public bool bIsOPSInGrace;//2011.05.17
        public bool bOPSTrialVersion;
        public bool bVAActivate;
        public bool bVAExpired;
        public bool bVATrialVersion;
        public bool bDCSActivate;
        public bool bDCSExpired;
        public bool bDCSTrialVersion;
        public int nExpiredDays;
        public int nOPSExpiredDays;//2011.05.17
        public int nVAExpiredDays;//2011.05.17
        public int nDCSExpiredDays;//2011.05.17
    }
}
