namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>One directory user as the AD user sync writes it to tb_AD_AllUserTmp.</summary>
    internal class ADUserInfo
    {
        public string DN = "";
        public string ObjGuid = "";
        public string Domain = "";
        public string AccountName = "";
        public string Type = "";
        public string ManagerDN = "";
        public bool IsValid = false;
    }

    /// <summary>The directory server of the AD user sync's tb_ADServiceSetting row.</summary>
    internal class ADConnectInfo
    {
        public string Address = "";
        public string LoginID = "";
        public string Password = "";
    }

    /// <summary>The kind of a proxy address (its prefix), as tb_AD_ProxyMail_A/_B.Type holds it; a plain mail is _SMTP.</summary>
    internal enum CALLEDOR_AD_PROXY_ADDRESS_TYPE
    {
        _UNKNOWN = 0,
        _SMTP = 1,
        _smtp = 2,
        _sip = 3,
        _MS = 4,
        _CCMAIL = 5,
        _NOTES = 6,
        GWISE = 7,
        X400 = 8
    }
}
