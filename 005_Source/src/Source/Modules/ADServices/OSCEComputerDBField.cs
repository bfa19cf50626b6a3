/*
 * Holds the column names that OSCEServerWrapper.ParseClient uses to key each client record and
 * that OSCEServerDataWrapper uses to copy those records into rows.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public static class OSCEComputerDBField
    {
        public static string FIELD_GUID = "GUID";
        public static string FIELD_ENGINE = "ENGINE";
        public static string FIELD_PATTERN = "PATTERN";
        public static string FIELD_PATTERNLUT = "PATTERNLUT";
        public static string FIELD_PROGRAMVERSION = "PROGRAMVERSION";
        public static string FIELD_VDI = "VDI";
        public static string FIELD_SETTINGID = "SETTINGID";
    }
}
