using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>
    /// Prefixes and schema class names used to build and match LDAP paths and directory entries.
    /// </summary>
    public static class AdStringDefinition
    {
        public static string STR_LDAP_PREFIX = "LDAP://";
        public static string STR_GC_PREFIX = "GC://";
        public static string STR_DC_PREFIX = "DC=";
        public static string STR_OU_PREFIX = "OU=";
        public static string STR_CN_PREFIX = "CN=";
        public static string STR_CON_SCHEMANAME = "container";
        public static string STR_OU_SCHEMANAME = "organizationalUnit";
        public static string STR_COMPUTER_SCHEMANAME = "computer";
        public static string STR_TYPE_DOMAIN = "domain";
        public static string STR_TYPE_OU = "ou";
        public static string STR_CON_SPECIALCONTAINER = "Computers";
    }

    /// <summary>
    /// These strings serve both as keys in the per-host dictionaries and as column names in
    /// tb_ADOuComputerRelation, so renaming one breaks both sides.
    /// </summary>
    public static class ADOuComputerDBField
	{
		public static string FIELD_GUID = "GUID";
		public static string FIELD_PARENTGUID = "PARENTGUID";
		public static string FIELD_NAME = "NAME";
		public static string FIELD_TYPE = "TYPE";
	}

	public class ADRelationRecord
	{
		public Guid m_GUID;
		/// <summary>
		/// Stays Guid.Empty until a parent is assigned.
		/// </summary>
		public Guid m_parentGUID = Guid.Empty;
		public string m_name;
		public UInt16 m_type;
	}
}

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    // The kind of server a tb_ADServiceSetting row names; the collectors' writers clear their tables by it.
    public enum ADSettingType
    {
        AD_ADSERVER = 1,
        AD_OSCESERVER = 2,
        AD_DSMSERVER = 3
    }

    // How ADServerWrapper binds: to the global catalog of the server, or to the server with the account given.
    public enum ADServiceConnectType
    {
        AD_CONNECT_TYPE_FORCE_GC,
        SIMPLE_PASSWORD
    }
}
