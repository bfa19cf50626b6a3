/*
 * Queries a remote server's console CGI endpoints over HTTP or HTTPS to read its version, sign in,
 * and walk its domain tree collecting client records. Login checks the version through GetVersion,
 * switching protocol once on failure, then posts the account and a hashed, encrypted password once
 * per instance and keeps that request, whose CookieContainer carries the session. GetDomain and
 * GetClients each call Login(false) and send that cookie container with their GET requests, so
 * they share one session. GetClients recurses into each sub-container ParseClient reports, and
 * parsed records accumulate in ClientRecords for OSCEServerDataWrapper to store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Web;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.InteropServices;
using log4net;
using EncryptDecryptUtility;
using Nini.Ini;
using Nini.Config;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public class OSCEServerWrapper
    {
        /// <summary>
        /// Native export called by GetMD5HashStr with the input bytes, their count, and a
        /// StringBuilder whose capacity is passed as hashLen to receive the result.
        /// </summary>
        [DllImport("libMessageDigest.dll", EntryPoint = "GetMD5Hash")]
        public static extern uint GetMD5Hash(Byte[] input, uint inputLen, StringBuilder pszHash, int hashLen);
	/// <summary>
	/// Assigned in the static constructor, which runs before any instance constructor, so both
	/// constructors can log with it.
	/// </summary>
	private static readonly ILog m_logger;

        #region Fields & Properties

        private string id_ = string.Empty;
        /// <summary>
        /// ID and Password are read only when Login builds the sign-in request, which happens once
        /// per instance; changing them after that has no effect on the session.
        /// </summary>
        public string ID
        {
            get { return this.id_; }
            set { this.id_ = value; }
        }

        private string pwd_ = string.Empty;
        public string Password
        {
            get { return this.pwd_; }
            set { this.pwd_ = value; }
        }

        private string host_ = string.Empty;

        private bool isHttps_ = false;
	/// <summary>
	/// Login can flip this value when the first version query fails, and every URL built afterwards
	/// uses the flipped scheme.
	/// </summary>
	public bool IsHTTPS
        {
            get{ return isHttps_;}
            set{ isHttps_ = value; }
        }

        /// <summary>
        /// Default kept by the four-argument constructor, which takes no port.
        /// </summary>
        private int port_ = 4343;

        /// <summary>
        /// Null until the first Login builds the sign-in request; once set, later Login calls skip
        /// signing in, and GetDomain and GetClients reuse its CookieContainer for the session
        /// cookies.
        /// </summary>
        private HttpWebRequest myReq_;

        private bool loggedIn_ = false;
        /// <summary>
        /// Set only when the sign-in response carried cookies: true then if the status is OK and a
        /// non-empty "key" cookie is present.
        /// </summary>
        public bool LoggedIn
        {
            get
            {
                return loggedIn_;
            }
        }


        private string domainOutput_ = string.Empty;
        public string DomainOutput
        {
            get { return domainOutput_; }
        }

        /// <summary>
        /// Filled by ParseDomain; nothing in this class clears it, so calling GetDomain twice
        /// appends the same entries again.
        /// </summary>
        private List<string> domainEntities_ = new List<string>();
        public List<string> DomainEntities
        {
            get { return domainEntities_; }
        }

        /// <summary>
        /// Each record is keyed by OSCEComputerDBField names; GetClients appends to it across all
        /// calls and recursion levels.
        /// </summary>
        private List<Dictionary<string, object>> clientRecords_ = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> ClientRecords
        {
            get { return clientRecords_; }
        }
        #endregion

        #region Methods

        //
        // Preliminaries
        //
        public static bool TrustAllCertificatesCallback(
            Object sender,
            X509Certificate cert,
            X509Chain chain,
            SslPolicyErrors errors)
        {
            // Accepts a server certificate only when the SSL check reported no policy errors, so a
            // self-signed or mismatched certificate makes the HTTPS request throw; in GetVersion
            // that yields -1 and Login retries over HTTP.
            return errors == SslPolicyErrors.None;
        }


        //
        // Constructor
        //
        public OSCEServerWrapper(string id, string pwd, bool isHttps, string host, int port)
        {
            id_ = id;
            pwd_ = pwd;
            host_ = host;
            isHttps_ = isHttps;
            port_ = port;
		m_logger.DebugFormat("__OSCE__: New OSCE Server. IsHTTPS = {0}, URL = {1}, Port = {2}.", 
						isHttps, host, port);
        }
        static OSCEServerWrapper(){
		m_logger = LogManager.GetLogger(typeof(OSCEServerWrapper));
            	// Installed on ServicePointManager, so the check applies to every HttpWebRequest
            	// in the process, not only this class's.
            	ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(OSCEServerWrapper.TrustAllCertificatesCallback);
	}

        //support without pot
        public OSCEServerWrapper(string id, string pwd, bool isHttps, string host)
        {
            id_ = id;
            pwd_ = pwd;
            isHttps_ = isHttps;
            host_ = host;
		m_logger.DebugFormat("__OSCE__: New OSCE Server. IsHTTPS = {0}, URL = {1}.", isHttps, host);
        }
        //
        // OSCE Login
        //
        public float Login(bool bQueryVersion)
        {
            // Stays 0 when bQueryVersion is false, so a successful sign-in then returns 0 and a
            // response without cookies returns -1.
            float nVer = 0;

	    if (bQueryVersion)
	    {
            	nVer = OSCEServerWrapper.GetVersion(host_, port_, isHttps_);
	    	// A negative value means the request or its parse failed; the scheme is flipped once
	    	// and the query retried, and the flip is kept for all later requests.
	    	if (nVer < 0) //unsupported was returned
	    	{
			//firstly, a destination server maybe would not allow us to access by this protocol.
			m_logger.WarnFormat("__OSCE__: First try. Login the OSCE Server fail. IsHTTPS = {0}, URL = {1}, PORT = {2}.", isHttps_, host_, port_);
			isHttps_ = !isHttps_;
		    	nVer = OSCEServerWrapper.GetVersion(host_, port_, isHttps_);
		    	if (nVer < 0) //there is NOT supported.
		    	{
				//maybe user inputs a wrong setting parameters, or server down.
				m_logger.WarnFormat("__OSCE__: Second try. Login the OSCE Server fail. IsHTTPS = {0}, URL = {1}, PORT = {2}.", isHttps_, host_, port_);
				return nVer;
		    	}
	    	}

            	// Versions below 10.5, including the 0 GetVersion returns on an IniException, are
            	// returned without signing in; for example 10.0 returns 10.0 and myReq_ stays
            	// null.
            	if (nVer < 10.5)
			return nVer;

		m_logger.DebugFormat("__OSCE__: Check version over. Version = {0}.", nVer);
	    }

            if (myReq_ == null)
            {
                EncryptDecrypt ec = new EncryptDecrypt();
                // The password goes through GetMD5HashStr and then EncryptDecrypt.NewEncryptStr
                // before being URL-encoded into the TMlogonEncrypted field.
                string pwdHash = ec.NewEncryptStr(OSCEServerWrapper.GetMD5HashStr(pwd_));

                List<KeyValuePair<string, string>> loginUrlPair = new List<KeyValuePair<string, string>>();
                loginUrlPair.Add(new KeyValuePair<string, string>("TxtAccount", id_));
                loginUrlPair.Add(new KeyValuePair<string, string>("TMlogonEncrypted", pwdHash));
                // Joins pairs as key=value with & and URL-encodes only the values; for example
                // account "a b" becomes TxtAccount=a+b.
                string postData = string.Join("&", Array.ConvertAll(loginUrlPair.ToArray(),
                    item => item.Key + "=" + HttpUtility.UrlEncode(item.Value)));

                byte[] postDataBytes = Encoding.ASCII.GetBytes(postData);
                string urlstr = string.Format("{0}://{1}:{2}/officescan/console/html/cgi/cgiChkMasterPwd.exe",
                                    isHttps_ ? "https" : "http",
                                    host_,
                                    port_);
                myReq_ = (HttpWebRequest)WebRequest.Create(urlstr);
                myReq_.Method = "POST";
                myReq_.CookieContainer = new CookieContainer();
                myReq_.ContentType = "application/x-www-form-urlencoded";
                myReq_.ContentLength = postDataBytes.Length;
                myReq_.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";
                myReq_.Referer = "";
                myReq_.Expect = ""; //to prevent response: 100 Command continued

                using (Stream st4post = myReq_.GetRequestStream())
                {
                    st4post.Write(postDataBytes, 0, postDataBytes.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)myReq_.GetResponse())
                {
                    m_logger.DebugFormat("__OSCE__: Status code = {0}, Cookie count = {1}.",
					resp.StatusCode, resp.Cookies.Count);
                    // resp.Cookies is filled through the CookieContainer set above; with no cookie
                    // at all the sign-in counts as failed and -1 is returned, while loggedIn_
                    // keeps its previous value.
                    if (resp.Cookies.Count > 0)
                    {
                        loggedIn_ = ((resp.StatusCode == HttpStatusCode.OK) && (resp.Cookies["key"] != null) && (resp.Cookies["key"].ToString() != string.Empty));
                        m_logger.Debug(string.Format("__OSCE__: StatusCode({0}), Key({1})", resp.StatusCode, resp.Cookies["key"]));
                    }
		    else nVer = -1; //cookie failed
                }
            }
            return nVer;
        }

        //
        // Get Domain Information
        //
        public void GetDomain()
        {
            // Signs in first if needed; myReq_ must be non-null afterwards because its
            // CookieContainer is read below.
            Login(false);

            string urlstr = string.Format("{0}://{1}:{2}/officescan/cgi/cgiGetDomain.exe?type=1&subtype=0&withNoAccess=1", 
				isHttps_ ? "https" : "http", host_, port_);
            HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(urlstr);
            myReq.Method = "GET";
            myReq.CookieContainer = myReq_.CookieContainer;
            myReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";

            HttpWebResponse resp0 = (HttpWebResponse)myReq.GetResponse();
            Stream stream0 = resp0.GetResponseStream();
            StreamReader sReader0 = new StreamReader(stream0);
            domainOutput_ = sReader0.ReadToEnd(); //instance variable in class
            m_logger.DebugFormat("__OSCE__: cgiGetDomain({0})", DomainOutput);

            ParseDomain();
        }

        private void ParseDomain()
        {
            // Lines are split on CRLF with empty lines dropped, and each line's first
            // tab-separated field is taken as a domain GUID; for example "G1\tName" adds G1, while
            // a line starting with a tab adds nothing.
            string[] nLine = DomainOutput.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		m_logger.DebugFormat("__OSCE__: ParseDomain: {0}", nLine.Length);
            foreach (string domains in nLine)
            {
                m_logger.DebugFormat("__OSCE__: DomainStr({0})", domains);
                string[] info = domains.Split('\t');
                if (info.Length > 0)
                {
                    m_logger.DebugFormat("__OSCE__: DomainGuid({0})", info[0]);
                    if (info[0] != string.Empty)
                    {
                        domainEntities_.Add(info[0]);
                    }
                }
            }
        }

        //
        // Get Clients Information
	// Use recursion to traverse all sub domain
        //
        public void GetClients(string domainGuid)
        {
            // Every recursive call runs Login(false) again, which returns at once after the first
            // sign-in because myReq_ is already set.
            Login(false);

		string urlstr = string.Format("{0}://{1}:{2}/officescan/cgi/cgiGetClient.exe?domain={3}&type=1&subtype=0", 
			isHttps_ ? "https" : "http", host_, port_, domainGuid);

		m_logger.DebugFormat("__OSCE__: GetClients URL = {0}", urlstr);

            HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(urlstr);
            myReq.Method = "GET";
            myReq.CookieContainer = myReq_.CookieContainer;
            myReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";

            HttpWebResponse resp0 = (HttpWebResponse)myReq.GetResponse();
            Stream stream0 = resp0.GetResponseStream();
            StreamReader sReader0 = new StreamReader(stream0);
            string clientOutput = sReader0.ReadToEnd();

            if (clientOutput != string.Empty)
            {                
                foreach (string output in clientOutput.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    m_logger.DebugFormat("__OSCE__: GetClients: ClientStr({0})", output);
                    // ParseClient stores client lines in clientRecords_ and returns a GUID only
                    // for container lines, which are walked depth-first before the next line of
                    // this response.
                    string domainGuidSub = ParseClient(output);
			if (domainGuidSub != string.Empty)
			{
				GetClients(domainGuidSub);
			}
                }
            }
            m_logger.DebugFormat("__OSCE__: GetClients({0}):Output({1})", domainGuid, clientOutput);
        }

        //
	//Function to convert ctime(The value is exactly the same as GetClient.cgi returned ) to ACE Console time.
	//
        private static DateTime CTimeToDate(long ctime)
        {
            // ctime is seconds since the 1970 epoch and a tick is 100 ns, so seconds are
            // multiplied by 10,000,000; for example 86400 gives one day after the epoch, which is
            // then converted to the machine's local time.
            TimeSpan ts = TimeSpan.FromTicks(ctime * 10000000);
            DateTime start = new DateTime(1970, 1, 1).Add(ts);
            return TimeZone.CurrentTimeZone.ToLocalTime(start);
        }

        public string ParseClient(string clientOutput) //return a output containing a client domain (GUID)
        {
            string clientDomainGuid = string.Empty;
            string[] infos = clientOutput.Split('\t');
            // Each line needs at least 22 tab-separated fields; field 21 equal to "2" marks a
            // container, whose field 0 is returned as its GUID, while any other line is treated as
            // a client.
            if (infos[21] != "2")
            {
                // Client lines with 72 or fewer fields are dropped without a record, since field
                // 72 supplies the GUID.
                if (infos.Length > 72)
                {
                    Dictionary<string, object> records = new Dictionary<string, object>();
                    records[OSCEComputerDBField.FIELD_GUID] = (object)(infos[72]);
                    records[OSCEComputerDBField.FIELD_ENGINE] = (object)(infos[12]);
                    records[OSCEComputerDBField.FIELD_PATTERN] = (object)(infos[60]);
                    // Field 36 is read as Unix seconds; Int32.Parse here and int.Parse below throw
                    // FormatException when field 36 or 19 is not numeric.
                    records[OSCEComputerDBField.FIELD_PATTERNLUT] = (object)CTimeToDate(Int32.Parse(infos[36]));
                    records[OSCEComputerDBField.FIELD_PROGRAMVERSION] = (object)(infos[13]);
                    // VDI is 1 when field 19 is at least 524288 and 0 below it; for example 524287
                    // gives 0 and 524288 gives 1.
                    records[OSCEComputerDBField.FIELD_VDI] = int.Parse(infos[19]) < 524288 ? 0 : 1;
                    m_logger.DebugFormat("__OSCE__: OSCEClientGuid({0}), OUGuid({1}), ComputerName({2}), IP({3}), Domain({4}), NodeType({5}), Eng({6}), Program({7}), VDI({8}), LUT({9}), Ptn({10})",
                        infos[0], infos[72], infos[1], infos[9], "N/A", infos[21], infos[12], infos[13], 
                        int.Parse(infos[19]) < 524288 ? 0 : 1,
                        infos[36], infos[60]);
                    clientRecords_.Add(records);
                }
            }
            else
            {
                clientDomainGuid = infos[0].ToString();
                m_logger.DebugFormat("__OSCE__: Get a OSCE's container, infos[21]={0}, GUID = {1}.", infos[21], clientDomainGuid);
            }
            return clientDomainGuid;
        }
	#endregion

	#region helper function
	public static string GetMD5HashStr(string src)
	{

		// ASCII encoding turns each non-ASCII character into '?'.
		Byte[] toBeEncrypted = Encoding.ASCII.GetBytes(src);
		uint nLen = (uint) toBeEncrypted.Length;
		// The native call gets the builder's capacity of 1024 as the buffer size; the returned
		// string is whatever it wrote there.
		StringBuilder sb = new StringBuilder(1024);
		OSCEServerWrapper.GetMD5Hash(toBeEncrypted, nLen, sb, sb.Capacity);
		return sb.ToString();
	}

	public static float GetVersion(string hostname, int port, bool isHttps)
	{
            string urlstr = string.Format("{0}://{1}:{2}/officescan/cgi/cgiRqINI.exe?UID=A619782e-01b1-424a-a048-4dd5e9ce08c9&RELEASE=10.5&TYPE=14",
                                    isHttps ? "https" : "http",     
                                    hostname,
                                    port);
		// Starts at -1 so a failure before a version is parsed returns -1, which makes Login
		// switch scheme and retry.
		float nVer = -1;
		string str = string.Empty;

		try
		{
			HttpWebRequest myReq = (HttpWebRequest) WebRequest.Create(urlstr);
	    		myReq.Method = "GET";
            		myReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";
			HttpWebResponse resp = (HttpWebResponse) myReq.GetResponse();
			Stream stream = resp.GetResponseStream();
			StreamReader sReader = new StreamReader(stream);
			str = sReader.ReadToEnd();
		}
		catch (Exception e)
		{
			// Any exception from connecting or reading, such as a WebException for a refused
			// connection or an error status, returns -1.
			m_logger.ErrorFormat("__OSCE__: GetVersion HTTP Connect Failed: {0}", e.Message);
			return nVer;
		}

		try
		{
			byte[] bytes1 = Encoding.ASCII.GetBytes(str);
			MemoryStream xmlString = new MemoryStream(bytes1);			
			IniConfigSource source = new IniConfigSource(xmlString);
			// The body is parsed as INI text, and PccNT_Version in section INI_CRITICAL_SECTION is
			// parsed with the invariant culture, so "10.6" gives 10.6 on any locale.
			nVer = float.Parse(source.Configs["INI_CRITICAL_SECTION"].Get("PccNT_Version"), System.Globalization.CultureInfo.InvariantCulture);
		}
		catch(IniException e1)
		{
			m_logger.ErrorFormat("__OSCE__: GetVersion query INI field Failed: Exception = {0}.", e1.Message);
			// 0 sorts below 10.5, so Login returns it without signing in.
			nVer = 0;    //NOT support
		}
		catch (Exception e2)
		{
		    	// Other errors, such as a non-numeric version value, leave nVer at -1.
		    	m_logger.ErrorFormat("__OSCE__: GetVersion parse INI Failed: Exception = {0}.", e2.Message);
		}

		return (nVer);
	}
	#endregion
    }

}
