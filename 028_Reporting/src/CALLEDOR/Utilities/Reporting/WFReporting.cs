/*
 * Builds two dashboard widget payloads from SQL Server data. WebSecuritySummary runs one
 * table-valued function that returns a count per blocking type. It folds those counts into file,
 * URL, URL-filtering, anti-phishing and standalone categories, then renders them as a chart XML
 * string: group elements hold their sub-category set elements, and each element carries a label,
 * the count and a drill-down link. ADWidget reads the SELECTION request field and answers with
 * JSON: an OU tree for ADExpand, a server list for ADServerList, or one page of computers for
 * ADComputer. Neither method calls the other; they share only logging, the connection string and
 * helpers of the partial class.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web;
using System.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using log4net;


using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFThreatStatistics;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFADInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMScope;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMRole;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    /// <summary>
    /// For search Dashboard Information
    /// </summary>
    public partial class WFReporting
    {
        #region WebSecuritySummary

        /// <summary>
        /// WFReporting.WebSecuritySummary
        /// [In] GroupType This is the WFCategory parameter.
        /// [In] ViewType Select Blocking or Detection.
        /// [In] DayRange Include: Today, Last 24 hours, Last 7 days and Last 30 days.
        /// [In] CurrentTime This is the User Browser send current time
        /// [Out] The Web Security Summary result...
        /// </summary>
        public string WebSecuritySummary(
	        WFGroupType				GroupType,
		WFViewType				ViewType,
	        WFDayRange				DayRange,
		DateTime				CurrentTime,
		CALLEDOR_MembershipUser	CmUser,
		string					pageApInfo,
		string					strWID,
	        TreeSelection			iUserSelection,
        HttpRequest Request
	)
        {
		// Server-side time taken when the method starts. It is handed to AddGMTNode at the end,
		// together with the browser-supplied CurrentTime.
		DateTime strTime = DateTime.Now;

		// Running sum of every BT_Count row, whether or not its blocking type belongs to a named
		// category. The part not claimed by any category later becomes iOther.
		int	iTotalCount = 0;
		int	iBTCount = 0;

		int iBlockingType;

		WFCMScope scope = new WFCMScope();
		// Reference key built from the widget ID and the user name. It is embedded in every
		// drill-down link, and the same key is computed again for the @ReferenceKey parameter.
		string strReferenceKey = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());

		// Numeric value of the tree selection, formatted as a decimal string so it can be passed
		// into every link.
		string strProductType = ((int)iUserSelection).ToString("d");

		// Category and sub-category counters. Each one ends up as one entry in dicResultCluster,
		// and so as one element in the chart XML.
		int iFileBlocking  = 0;
		int iFileName      = 0;
		int iTrueFileType  = 0;
		int iJAVAVBScript  = 0;
		int iMobileCode    = 0;
		int iURLBlocking   = 0;
		int iWebmailSite   = 0;
		int iWebServer     = 0;
		int iURLPattern    = 0;
		int iWebReputation = 0;
		int iURLFiltering  = 0;
		int iUserDefined   = 0;
		int iServerDefined = 0;
		int iWebPolicy     = 0;
		int iAntiSpyware     = 0;
		int iAntiPharming     = 0;
		int iAntiPhishing  = 0;
		int iPhishSite  = 0;
		int iPhishPattern  = 0;
		int iClientPolicy  = 0;
		int iOthers        = 0;

		// Step 1. Generate the potential root node data
		DataTable resultTable = this.WFUtility.GetParentNode();
		// The root node GUID comes from the first row of the GetParentNode table, so that table
		// must hold at least one row or Rows[0] throws. The function always gets
		// WFGroupType.ViolationType as @Type; the GroupType argument only picks the label section
		// later.
		string cmd = "select * from fn_WebSecuritySummaryCount(@Type, @RootNodeGUID, @UserGUID, @Range, @EndTime, @ReferenceKey, @UserSelection)";
		SqlCommand queryExe = new SqlCommand();
		queryExe.CommandText = cmd;
		// Each enum is turned into its integer by formatting with "d" and parsing back, which
		// gives the same number as the plain cast.
		queryExe.Parameters.Add("@Type", SqlDbType.Int).Value = int.Parse (((int)WFGroupType.ViolationType).ToString("d"));
		queryExe.Parameters.Add("@RootNodeGUID", SqlDbType.Char).Value = resultTable.Rows[0]["Guid"].ToString();
		queryExe.Parameters.Add("@UserGUID", SqlDbType.Char).Value = CmUser.UserGuid.ToString();
		queryExe.Parameters.Add("@Range", SqlDbType.Int).Value = int.Parse (((int)DayRange).ToString("d"));
		// The browser time is converted to server local time and formatted with GetSQLDateFormat
		// before it is bound as the end of the day range.
		queryExe.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime().ToString(GetSQLDateFormat());
		queryExe.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = scope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
		queryExe.Parameters.Add("@UserSelection", SqlDbType.Int).Value = int.Parse(((int)iUserSelection).ToString("d"));

		// htcResult maps each raw blocking type number to its count as returned by the function.
		// dicResultCluster holds the derived totals under the string keys that drive the XML.
		Dictionary<string, int> dicResultCluster = new Dictionary<string, int>();
		Hashtable htcResult = new Hashtable();
		using (DataTable rntTable = this.WFUtility.GetDBResult(queryExe))
		{
			foreach (System.Data.DataRow dr in rntTable.Rows)
			{
				// Both casts unbox directly, so both columns must come back as SQL int. A NULL or
				// another numeric type would throw InvalidCastException.
				iBlockingType = (int)dr["SLF_BlockingType"];
				iBTCount      = (int)dr["BT_Count"];

				// Hashtable.Add throws on a repeated key, so the function must return each
				// blocking type at most once.
				htcResult.Add(iBlockingType, iBTCount);
				iTotalCount += iBTCount;	// Summerize		
			}
		}
		// Get result
		iFileName      = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_FILENAME);
		iTrueFileType  = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_TRUE_FILETYPE);
		iJAVAVBScript  = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_JAVA_VB_SCRIPT);
		iMobileCode    = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_POLICY_JAVA_SCAN);
		int iPolicyMMC  = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_POLICY_MMC);
		// Mobile code combines the policy Java scan and policy MMC types. For example, counts of 1
		// and 4 give iMobileCode 5.
		iMobileCode  = iMobileCode + iPolicyMMC; 

		// Policy blocking
		int unsupportedFileType = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_UNSUPPORTED_FILE_TYPE);
		int exceedFileCountLimit = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_EXCEED_FILE_COUNT_LIMIT);
		int exceedFileSizeLimit = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_EXCEED_FILE_SIZE_LIMIT);
		int exceedDecompressLayerLimit = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_EXCEED_DECOMPRESS_LAYER_LIMIT);
		int exceedDecompressTimeLimit = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_EXCEED_DECOMPRESS_TIME_LIMIT);
		int passwordProtectedFile = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PASSWORD_PROTECTED_FILE);
		// Six scan-limit blocking types are reported together as iScanPolicy and are also counted
		// into file blocking. For example, file name 3, true file type 2, script 0, mobile code 5
		// and policy 2 give iFileBlocking 12.
		int policyBlocking = unsupportedFileType + exceedFileCountLimit + exceedFileSizeLimit + exceedDecompressLayerLimit + exceedDecompressTimeLimit + passwordProtectedFile;

		// File blocking, Web Antivirus (old name)
		iFileBlocking = iFileName + iTrueFileType + iJAVAVBScript + iMobileCode + policyBlocking;

		// URL Blocking
		iWebmailSite   = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_WEB_MAIL_SITE);
		iWebServer     = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_WEB_SERVER);
		// URL pattern merges three raw types: URL pattern, URL blocking and string pattern.
		iURLPattern    =
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_URL_PATTERN) +
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_URL_BLOCKING) +
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_STRING_PATTERN);
		iWebReputation = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_WEB_REPUTATION);
		
		// For example, webmail 2, web server 0, pattern 3 and reputation 1 give iURLBlocking 6.
		iURLBlocking   = iWebmailSite + iWebServer + iURLPattern + iWebReputation;

		// URL Filtering
		iUserDefined   =
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_URL_FILTERING) +
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_USER_DEFINE);
		// User-defined merges the URL filtering and user-define types. Server-defined and web
		// policy each come from a single type, and the three are summed into iURLFiltering.
		iServerDefined = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_SERVER_DEFINE);
		iWebPolicy     = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_WEB_POLICY);
		
		// unique
		iURLFiltering = iUserDefined + iServerDefined + iWebPolicy;

		// Anti-Spyware
		iAntiSpyware     = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_RESTRICTED_SPYWARE_TYPE);

		// Anti-Pharming
		iAntiPharming     = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHARMING);

		// Anti-phishing is split into the phish reputation type, shown as the site count, and six
		// phish pattern types summed into iPhishPattern.
		iPhishSite  = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_REPUTATION);
		iPhishPattern  = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_PHISH) + 
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_SPYWARE) + 
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_VIRUS_ACCOMPLICE) + 
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_DISEASE_VECTOR) + 
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_FORGED_SIGNATURE) + 
			GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_PHISH_MAL_APPLET);

		// Anti-Pharming + Suspicious List + Anti-Spyware + Virus/Malaware + Disease Vector + Anti-Phishing + Suspect Applet
		iAntiPhishing = iPhishPattern + iPhishSite;

		// Client Ip Blocking + Destination Port Blocking
		int iClientIPBlocking = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_CLIENT_IP_BLOCKING);
		// Client IP blocking and destination port blocking together form iClientPolicy, which is
		// drawn directly under the chart root rather than inside a group.
		int iDestinationPortBlocking = GetIntValueFromHashTable(ref htcResult, GlobalVariables.SLF_BLOCKING_TYPE_DESTINATION_PORT_BLOCKING);
		iClientPolicy = iClientIPBlocking + iDestinationPortBlocking;

		// Other
		iOthers = iTotalCount - 
			iFileBlocking -
			iURLBlocking -
			iURLFiltering - 
			iAntiSpyware - 
			iAntiPharming - 
			iAntiPhishing - 
			iClientPolicy;

		// iOther, computed just above, is the part of iTotal not covered by the seven category
		// totals. For example, a total of 20 with file 12, URL 6 and all else 0 leaves 2. Each key
		// added here is tested by name in the loop and the switch below, and is also looked up in
		// WebSecurityActionTypeIDMapping to build its link.
		dicResultCluster.Add("iFileBlocking", iFileBlocking);
		dicResultCluster.Add("iFileName", iFileName);
		dicResultCluster.Add("iTrueFileType", iTrueFileType);
		dicResultCluster.Add("iJAVAVBScript", iJAVAVBScript);
		dicResultCluster.Add("iMobileCode", iMobileCode);
		// The policy sum is stored under the key iScanPolicy, the name that the switch and the
		// label lookup use.
		dicResultCluster.Add("iScanPolicy", policyBlocking);
		dicResultCluster.Add("iURLBlocking", iURLBlocking);
		dicResultCluster.Add("iWebmailSite", iWebmailSite);
		dicResultCluster.Add("iWebServer", iWebServer);
		dicResultCluster.Add("iURLPattern", iURLPattern);
		dicResultCluster.Add("iWebReputation", iWebReputation);
		dicResultCluster.Add("iURLFiltering", iURLFiltering);
		dicResultCluster.Add("iUserDefined", iUserDefined);
		dicResultCluster.Add("iServerDefined", iServerDefined);
		dicResultCluster.Add("iWebPolicy", iWebPolicy);
		dicResultCluster.Add("iAntiSpyware", iAntiSpyware);
		dicResultCluster.Add("iAntiPharming", iAntiPharming);
		dicResultCluster.Add("iAntiPhishing", iAntiPhishing);
		dicResultCluster.Add("iPhishSite", iPhishSite);
		dicResultCluster.Add("iPhishPattern", iPhishPattern);
		dicResultCluster.Add("iClientPolicy", iClientPolicy);
		// iOther, like every key not named in the switch, falls to its default branch and becomes
		// a set element directly under chart.
		dicResultCluster.Add("iOther", iOthers);
		dicResultCluster.Add("iTotal", iTotalCount);
		

		// The string table is loaded from App_Data for the user code page. When this returns null,
		// each label falls back to the raw dictionary key.
		StringTableXmlWrapper resultXmlWrapper = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

		XmlDocument xmldoc = new XmlDocument();
		// With no resolver, the document does not fetch external DTDs or entities.
		xmldoc.XmlResolver = null;
		xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0","UTF-8",""));

		// The chart root gets its four group elements now, so they come before every top-level
		// set. The total element is appended only after the loop, so it follows them.
		XmlNode noderoot    = xmldoc.CreateNode(XmlNodeType.Element, "chart", "");
		XmlNode nodeFile    = xmldoc.CreateNode(XmlNodeType.Element, "group", "");
		XmlNode nodeURL     = xmldoc.CreateNode(XmlNodeType.Element, "group", "");
		XmlNode nodeURLFilt = xmldoc.CreateNode(XmlNodeType.Element, "group", "");
		XmlNode nodePhishing= xmldoc.CreateNode(XmlNodeType.Element, "group", "");
		XmlNode nodeTotal   = xmldoc.CreateNode(XmlNodeType.Element, "total", "");
		noderoot.AppendChild(nodeFile);
		noderoot.AppendChild(nodeURL);
		noderoot.AppendChild(nodeURLFilt);
		noderoot.AppendChild(nodePhishing);

		// Fill category and its group node
		foreach (KeyValuePair<string, int> result in dicResultCluster)
		{
			// Primary keys reuse the already-created group or total element, so the loop fills in
			// their attributes. Every other key gets a fresh set element.
			XmlNode categoryNode = null;
			if ("iFileBlocking" == result.Key.ToString()) 
				categoryNode = nodeFile;
			else if ("iURLBlocking" == result.Key.ToString()) 
				categoryNode = nodeURL;
			else if ("iURLFiltering" == result.Key.ToString()) 
				categoryNode = nodeURLFilt;
			else if ("iAntiPhishing" == result.Key.ToString()) 
				categoryNode = nodePhishing;
			else if ("iTotal" == result.Key.ToString()) 
				categoryNode = nodeTotal;
			else 
				categoryNode = xmldoc.CreateNode(XmlNodeType.Element, "set", "");

			XmlAttribute attr1 = xmldoc.CreateAttribute("label");
			// The label is looked up by key within the WFCategory section for the GroupType name.
			attr1.Value = resultXmlWrapper == null ? 
				result.Key.ToString() : 
				resultXmlWrapper.GetDisplayNameByID(
					result.Key.ToString(), 
					"WFCategory", 
					GroupType.ToString(), 
					CALLEDOR_MembershipUser.CodePage);
			categoryNode.Attributes.Append(attr1);

			XmlAttribute attr2 = xmldoc.CreateAttribute("value");
			attr2.Value = result.Value.ToString();
			categoryNode.Attributes.Append(attr2);

			XmlAttribute attr3 = xmldoc.CreateAttribute("link");
			// The link is built by GetLinkString from the action type ID mapped to the key, the
			// day range, page info, reference key, product type and the count itself.
			attr3.Value = GetLinkString(GlobalVariables.WebSecurityActionTypeIDMapping[result.Key.ToString()], 
														DayRange,
														pageApInfo, 
														strReferenceKey, 
														strProductType,
														result.Value.ToString()
															);
			categoryNode.Attributes.Append(attr3);

			// Primary elements are already attached, or attached after the loop for total, so they
			// are left alone. Sub-category sets go under their group; for example, iWebServer goes
			// under the URL group. Anything else, such as iAntiSpyware, iAntiPharming,
			// iClientPolicy and iOther, goes straight under chart.
			switch(result.Key.ToString()) 
			{
				//--- primary (Total includes)
				case "iFileBlocking": 
				case "iURLBlocking": 
				case "iURLFiltering": 
				case "iAntiPhishing": 
				case "iTotal": 
					break;
				//--- sub (File)
				case "iFileName": 
				case "iTrueFileType": 
				case "iJAVAVBScript": 
				case "iMobileCode":
				case "iScanPolicy":
					nodeFile.AppendChild(categoryNode);
					break;
				//--- sub (URL)
				case "iWebmailSite":
				case "iWebServer":
				case "iURLPattern":
				case "iWebReputation":
					nodeURL.AppendChild(categoryNode);
					break;
				//--- sub (URL filter)
				case "iUserDefined":
				case "iServerDefined":
				case "iWebPolicy":
					nodeURLFilt.AppendChild(categoryNode);
					break;
				//--- sub (Anti-Phishing)
				case "iPhishSite":
				case "iPhishPattern":
					nodePhishing.AppendChild(categoryNode);
					break;
				default:
					noderoot.AppendChild(categoryNode);
					break;
			}
		}
		// Total is appended after all top-level sets. AddGMTNode then receives both the browser
		// time and the server time taken at entry.
		noderoot.AppendChild(nodeTotal);
		AddGMTNode (ref xmldoc,ref noderoot, CurrentTime, strTime);
		// The root is attached to the document only after it is complete. InnerXml then returns
		// the declaration followed by the whole chart tree as one string.
		xmldoc.AppendChild(noderoot);

        return xmldoc.InnerXml;
    }

		#endregion

		#region AD_Info

		///<summary>
		/// Get AD information.
		///</summary> 
		public string ADWidget(
		WFDayRange DayRange,
		DateTime CurrentTime,
		
		CALLEDOR_MembershipUser CmUser,
		string strWID,
        HttpRequest Request)
		{
			// Every reply starts as the empty string in result. It is returned unchanged whenever
			// a branch fails before assigning it.
			string selectValue = Request["SELECTION"];
			ADSelection adSelection;
			String result = string.Empty;

            // Parse and check SELECTION parameter.
            try
            {
                // Enum.Parse throws on a missing or unknown SELECTION name; the catch logs it and
                // returns the empty string. A numeric string that names no member still parses and
                // reaches the default branch.
                adSelection = (ADSelection)Enum.Parse(typeof(ADSelection), Request["SELECTION"]);
                m_log.DebugFormat("Get for ADWidget: SELECTION = {0}.", adSelection);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("ADWidget parse SELECTION fail !!. Exception : {0}", ex.Message);

                return result;
            }

            switch (adSelection)
            {
                // ADExpand first checks whether any enabled AD server exists, and loads an OU list
                // only if one does. It then builds DOMAIN_TREE JSON carrying DATASTORE rows plus
                // the SIBLING, ENABLE and SHOWLINK flags, each as "1" or "0".
                case ADSelection.ADExpand:
                    {
                        m_log.Debug("Start to check there is any Enable AD Server.");

                        int i = 0;
                        int j = 0;
                        bool hasSibling = false;
                        bool isEnable = false;
                        bool showADLink = false;
                        DataTable dtResult = null;

                        // Query database for check there is enabled AD server or not.
                        try
                        {
                            using (SqlConnection conn = new SqlConnection(strConnectionStr))
                            {
                                using (SqlCommand queryCmd = new SqlCommand(@"sp_AD_QueryServerList", conn))
                                {
                                    queryCmd.CommandType = CommandType.StoredProcedure;

                                    // Set mask for query AD server.
                                    queryCmd.Parameters.Add("@bIncludeADServer", SqlDbType.Bit).Value = true;
                                    queryCmd.Parameters.Add("@bIncludeOSCEServer", SqlDbType.Bit).Value = false;
                                    queryCmd.Parameters.Add("@bIncludeDSMServer", SqlDbType.Bit).Value = false;
                                    queryCmd.Parameters.Add("@bOnlyEnable", SqlDbType.Bit).Value = true;

                                    // The mask asks only for enabled AD servers, and any returned
                                    // row counts as an enabled server. A failure here is logged
                                    // and leaves isEnable false, which skips the OU query.
                                    conn.Open();
                                    dtResult = new DataTable();

                                    using (SqlDataAdapter adpt = new SqlDataAdapter(queryCmd))
                                    {
                                        adpt.Fill(dtResult);
                                    }
                                }
                            }

                            m_log.DebugFormat("Query data from database, column = {0}, row = {1}",
                                dtResult.Columns.Count, dtResult.Rows.Count);

                            if (dtResult.Rows.Count > 0)
                            {
                                isEnable = true;
                            }
                            else
                            {
                                m_log.Debug("End to check there is any Enable AD Server. Count = 0.");
                            }
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Check enable AD Server fail !!. Exception : {0}", ex.Message);
                        }

                        // Check show AD link or not for RBAC.
                        if (this.IsSettingEnabled(CmUser, WFARRole.WF13736))
                        {
                            // SHOWLINK follows the role setting checked through IsSettingEnabled.
                            // It does not depend on whether any server is enabled.
                            showADLink = true;
                        }

                        if (isEnable)
                        {
                            m_log.Debug("End to check there is any AD Server. HAS AD Server.");
                            m_log.Debug("Start to query AD OU list.");

                            // Query database for get root/child OU list.
                            dtResult = new DataTable();
                            // This connection is never opened explicitly; SqlDataAdapter.Fill
                            // opens a closed connection itself and closes it again afterwards.
                            using (SqlConnection conn = new SqlConnection(strConnectionStr))
                            {
                                using (SqlCommand queryCmd = new SqlCommand(@"sp_AD_QueryOuList", conn))
                                {
                                    queryCmd.CommandType = CommandType.StoredProcedure;

                                    string strTargetAD = Request["GUID"];

                                    // A missing, empty or Guid.Empty GUID selects the root OU
                                    // list, read from index 1 with up to 1000 entries. Any other
                                    // value is treated as a parent OU whose children are paged.
                                    if (null == strTargetAD || 0 == strTargetAD.Length ||
                                        0 == strTargetAD.CompareTo(Guid.Empty.ToString()))
                                    {
                                        try
                                        {
                                            m_log.Debug("Query AD Root.");

                                            queryCmd.Parameters.Add("@targetOuGUID", SqlDbType.UniqueIdentifier).Value = Guid.Empty;
                                            queryCmd.Parameters.Add("@nStartIndex", SqlDbType.Int).Value = 1;
                                            queryCmd.Parameters.Add("@nCount", SqlDbType.Int).Value = 1000;

                                            using (SqlDataAdapter adpt = new SqlDataAdapter(queryCmd))
                                            {
                                                adpt.Fill(dtResult);
                                            }

                                            m_log.DebugFormat("Query data from database, column = {0}, row = {1}",
                                                dtResult.Columns.Count, dtResult.Rows.Count);
                                        }
                                        catch (Exception ex)
                                        {
                                            m_log.ErrorFormat("Query root OU fail !!. Exception : {0}", ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        string startIndex = Request["startIndex"];
                                        string cnt = Request["COUNT"];
                                        m_log.DebugFormat("Get for ADWidget: GUID = {0}, startIndex = {1}, COUNT = {2}.", strTargetAD, startIndex, cnt);

                                        try
                                        {
                                            // Missing or empty paging fields become 0, and any
                                            // value of 0 or less is reset to start 1 or count 10.
                                            // For example, startIndex "" with COUNT "25" becomes 1
                                            // and 25. Non-numeric text makes Convert.ToInt32
                                            // throw, and a malformed GUID makes new Guid throw;
                                            // both are caught below and leave dtResult with no
                                            // rows.
                                            int iStartIndex = (null == startIndex || 0 == startIndex.Length) ? 0 : Convert.ToInt32(startIndex);
                                            int iCount = (null == cnt || 0 == cnt.Length) ? 0 : Convert.ToInt32(cnt);

                                            if (iStartIndex <= 0 || iCount <= 0)
                                            {
                                                iStartIndex = iStartIndex <= 0 ? 1 : iStartIndex;
                                                iCount = iCount <= 0 ? 10 : iCount;

                                                m_log.DebugFormat("Reset StartIndex = {0} and Count = {1} because StartIndex or Count is 0.", iStartIndex, iCount);
                                            }

                                            queryCmd.Parameters.Add("@targetOuGUID", SqlDbType.UniqueIdentifier).Value = new Guid(strTargetAD);
                                            queryCmd.Parameters.Add("@nStartIndex", SqlDbType.Int).Value = iStartIndex;
                                            queryCmd.Parameters.Add("@nCount", SqlDbType.Int).Value = iCount;

                                            using (SqlDataAdapter adpt = new SqlDataAdapter(queryCmd))
                                            {
                                                adpt.Fill(dtResult);
                                            }

                                            m_log.DebugFormat("Query data from database, column = {0}, row = {1}",
                                                dtResult.Columns.Count, dtResult.Rows.Count);
                                        }
                                        catch (Exception ex)
                                        {
                                            m_log.ErrorFormat("Query child OU list fail !!. Exception : {0}", ex.Message);
                                        }
                                    }
                                }
                            }
                        }

                        // Parse and fill query result in to JSON Object.
                        i = 0;
                        j = 0;
                        hasSibling = false;
                        JObject jsonQueryResult = null;

                        // Root object.
                        {
                            jsonQueryResult = new JObject();

                            JObject jsonRes = new JObject();
                            jsonQueryResult.Add("DOMAIN_TREE", jsonRes);

                            JArray jsonDS = new JArray();
                            jsonRes.Add("DATASTORE", jsonDS);

                            // When isEnable is false, no OU query runs. dtResult is then null or
                            // the server-check table, normally with no rows, so DATASTORE stays
                            // empty and ENABLE is "0".
                            if (null != dtResult)
                            {
                                if (dtResult.Rows.Count > 0)
                                {
                                    for (j = 0; j < dtResult.Rows.Count; j++)
                                    {
                                        JObject jsonOU = new JObject();

                                        // Every column except SIBLING is copied as a string
                                        // property named after the column. The SIBLING value is
                                        // read only when it is the last column of the last row,
                                        // and "1" there sets the top-level SIBLING flag.
                                        for (i = 0; i < dtResult.Columns.Count; i++)
                                        {
                                            if (0 != dtResult.Columns[i].ColumnName.CompareTo("SIBLING"))
                                            {
                                                jsonOU.Add(dtResult.Columns[i].ColumnName, dtResult.Rows[j][i].ToString());
                                            }
                                            else if (j == dtResult.Rows.Count - 1 && i == dtResult.Columns.Count - 1)
                                            {
                                                if (0 == dtResult.Rows[j][i].ToString().CompareTo("1"))
                                                {
                                                    hasSibling = true;
                                                    m_log.Debug("Set SIBLING to true.");
                                                }
                                            }
                                        }

                                        jsonDS.Add(jsonOU);
                                    }
                                }
                            }

                            jsonRes.Add("SIBLING", hasSibling ? "1" : "0");
                            jsonRes.Add("ENABLE", isEnable ? "1" : "0");
                            jsonRes.Add("SHOWLINK", showADLink ? "1" : "0");

                            result = jsonQueryResult.ToString();
                        }

                        m_log.Debug("End to query AD OU list.");
                    }
                    break;

                // ADServerList answers {"SERVERLIST": [...]} with one object per row and every
                // value as a string. AD servers are always excluded; SERVERTYPE "OSCE" or "DSM"
                // includes that one kind, and any other value includes neither. On failure, result
                // stays empty.
                case ADSelection.ADServerList:
                    {
                        m_log.Debug("Start to query AD Server list.");

                        DataTable dtResult = new DataTable();

                        // Query for AD Server list.
                        try
                        {
                            string serverType = Request["SERVERTYPE"];
                            bool enableIncludeOsceServer = false;
                            bool enableIncludeDsmServer = false;

                            if (0 == serverType.CompareTo("OSCE"))
                                enableIncludeOsceServer = true;
                            else if (0 == serverType.CompareTo("DSM"))
                                enableIncludeDsmServer = true;

                            using (SqlConnection conn = new SqlConnection(strConnectionStr))
                            {
                                using (SqlCommand queryCmd = new SqlCommand(@"sp_AD_QueryServerList", conn))
                                {
                                    queryCmd.CommandType = CommandType.StoredProcedure;

                                    // Set mask for query AD server list.
                                    queryCmd.Parameters.Add("@bIncludeADServer", SqlDbType.Bit).Value = false;
                                    queryCmd.Parameters.Add("@bIncludeOSCEServer", SqlDbType.Bit).Value = enableIncludeOsceServer;
                                    queryCmd.Parameters.Add("@bIncludeDSMServer", SqlDbType.Bit).Value = enableIncludeDsmServer;
                                    queryCmd.Parameters.Add("@bOnlyEnable", SqlDbType.Bit).Value = true;

                                    conn.Open();

                                    using (SqlDataAdapter adpt = new SqlDataAdapter(queryCmd))
                                    {
                                        adpt.Fill(dtResult);
                                    }
                                }
                            }

                            m_log.DebugFormat("Query data from database, column = {0}, row = {1}",
                                dtResult.Columns.Count, dtResult.Rows.Count);

                            int i = 0;
                            int j = 0;
                            result = string.Empty;
                            JArray jsonRecords = new JArray();
                            JObject jsonDataResult = new JObject();
                            // The SERVERLIST array is attached before rows are added, so an empty
                            // query still yields an object holding an empty array.
                            jsonDataResult.Add("SERVERLIST", jsonRecords);

                            if (dtResult.Rows.Count > 0)
                            {
                                for (j = 0; j < dtResult.Rows.Count; j++)
                                {
                                    JObject jsonServer = new JObject();

                                    for (i = 0; i < dtResult.Columns.Count; i++)
                                    {
                                        jsonServer.Add(dtResult.Columns[i].ColumnName, dtResult.Rows[j][i].ToString());
                                    }

                                    jsonRecords.Add(jsonServer);
                                }
                            }

                            result = jsonDataResult.ToString();
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Query AD Server list fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to query AD Server list.");
                    }
                    break;

                // ADComputer answers one page of computers for an OU. Without a usable GUID it
                // returns the zero-filled template below. Otherwise it counts the computers of the
                // OU, then fetches one page on the same connection.
                case ADSelection.ADComputer:
                    {
                        m_log.Debug("Start to query AD computer list.");

                        // Get request parameters.
                        string osceFilter = Request["OSCEFILTER"];
                        string dsmFilter = Request["DSMFILTER"];
                        string sortField = Request["SORTFIELD"];
                        string startIndex = Request["startIndex"];
                        string cnt = Request["COUNT"];
                        string direction = Request["DIRECTION"];
                        int iStartIndex = 0;
                        int iCount = 0;

                        // Return to client side if guid = empty.
                        JObject jsonQueryCountResult = new JObject();
                        // Template reply with zero counts and empty RECORDS. SORT and DIRECTION
                        // echo the request values as given, before any default is applied.
                        jsonQueryCountResult.Add("RECORDSRETURNED", 0);
                        jsonQueryCountResult.Add("TOTALRECORDS", 0);
                        jsonQueryCountResult.Add("startIndex", 0);
                        jsonQueryCountResult.Add("SORT", sortField);
                        jsonQueryCountResult.Add("DIRECTION", direction);
                        jsonQueryCountResult.Add("PAGESIZE", 0);
                        jsonQueryCountResult.Add("RECORDS", new JArray());

                        string strTargetAD = Request["GUID"];

                        if (null == strTargetAD || 0 == strTargetAD.Length ||
                            0 == strTargetAD.CompareTo(Guid.Empty.ToString()))
                        {
                            result = jsonQueryCountResult.ToString();
                            m_log.Debug("End to query AD computer list because GUID is null.");
                        }
                        else
                        {
                            m_log.DebugFormat("Get for ADWidget: GUID = {0}, OSCEFILTER = {1}, DSMFILTER = {2}, SORTFIELD = {3}, startIndex = {4}, COUNT = {5}, DIRECTION = {6}.", strTargetAD, osceFilter, dsmFilter, sortField, startIndex, cnt, direction);

                            // Query database for get total OU count.
                            try
                            {
                                SqlCommand queryCmd;
                                int count = 0;
                                DataTable dtOuCount = new DataTable();
                                using (SqlConnection conn = new SqlConnection(strConnectionStr))
                                {
                                    // Query for get total count of record
                                    queryCmd = new SqlCommand(@"sp_AD_QueryComputerInfoCount", conn);
                                    queryCmd.CommandType = CommandType.StoredProcedure;
                                    queryCmd.Parameters.Add("@targetOuGUID", SqlDbType.UniqueIdentifier).Value = new Guid(strTargetAD);

                                    // The connection is opened once and reused by both commands.
                                    // The using block disposes it even when an exception skips the
                                    // explicit Close.
                                    conn.Open();

                                    SqlDataAdapter adptTotalCount = new SqlDataAdapter(queryCmd);

                                    m_log.Debug("Start the query process...");

                                    adptTotalCount.Fill(dtOuCount);

                                    m_log.DebugFormat("Query data from database, column = {0}, row = {1}",
                                        dtOuCount.Columns.Count, dtOuCount.Rows.Count);

                                    if (dtOuCount.Rows.Count > 0 && dtOuCount.Columns.Count > 0)
                                    {
                                        // The total is the first cell of the first row of the
                                        // count result. If that result has no rows or columns,
                                        // count stays 0.
                                        count = Convert.ToInt32(dtOuCount.Rows[0][0].ToString());
                                        m_log.DebugFormat("Get total count of computer list = {0}.", count);
                                    }

                                    // Query for get data by range condition.
                                    iStartIndex = (null == startIndex || 0 == startIndex.Length) ? 0 : Convert.ToInt32(startIndex);
                                    // Paging defaults match the OU branch: a start of 0 or less
                                    // becomes 1, and a count of 0 or less becomes 10.
                                    iCount = (null == cnt || 0 == cnt.Length) ? 0 : Convert.ToInt32(cnt);

                                    if (iStartIndex <= 0 || iCount <= 0)
                                    {
                                        iStartIndex = iStartIndex <= 0 ? 1 : iStartIndex;
                                        iCount = iCount <= 0 ? 10 : iCount;

                                        m_log.DebugFormat("Reset StartIndex = {0} and Count = {1} because StartIndex or Count is 0.", iStartIndex, iCount);
                                    }

                                    // A missing direction becomes "ASC", and this adjusted value
                                    // is also what the reply echoes.
                                    if (null == direction || 0 == direction.Length)
                                        direction = "ASC";

                                    queryCmd = new SqlCommand(@"sp_AD_QueryComputerInfoByPage", conn);
                                    queryCmd.CommandType = CommandType.StoredProcedure;
                                    queryCmd.Parameters.Add("@targetOuGUID", SqlDbType.UniqueIdentifier).Value = new Guid(strTargetAD);
                                    // The filters, sort field and direction are passed from the
                                    // request to the stored procedure only as typed parameters.
                                    queryCmd.Parameters.Add("@strFilterOSCEList", SqlDbType.NVarChar, 2000).Value = osceFilter;
                                    queryCmd.Parameters.Add("@strFilterDSMList", SqlDbType.NVarChar, 2000).Value = dsmFilter;
                                    queryCmd.Parameters.Add("@strSortByField", SqlDbType.VarChar, 32).Value = sortField;
                                    queryCmd.Parameters.Add("@nStartIndex", SqlDbType.Int).Value = iStartIndex;
                                    queryCmd.Parameters.Add("@nCount", SqlDbType.Int).Value = iCount;
                                    queryCmd.Parameters.Add("@strSortDirection", SqlDbType.VarChar).Value = direction;

                                    adptTotalCount = new SqlDataAdapter(queryCmd);

                                    DataTable dtResult = new DataTable();

                                    m_log.Debug("Start the query process...");

                                    adptTotalCount.Fill(dtResult);

                                    m_log.DebugFormat("Query data from database, column = {0}, row = {1}",
                                        dtResult.Columns.Count, dtResult.Rows.Count);

                                    int i = 0;
                                    int j = 0;
                                    result = string.Empty;
                                    JObject jsonQueryRecordResult = new JObject();
                                    // RECORDSRETURNED is the number of rows on this page, and
                                    // TOTALRECORDS is the count from the first query. startIndex
                                    // echoes the adjusted start, not the raw request value.
                                    jsonQueryRecordResult.Add("RECORDSRETURNED", dtResult.Rows.Count);
                                    jsonQueryRecordResult.Add("TOTALRECORDS", count);
                                    jsonQueryRecordResult.Add("startIndex", iStartIndex);
                                    jsonQueryRecordResult.Add("SORT", sortField);
                                    jsonQueryRecordResult.Add("DIRECTION", direction);

                                    // PAGESIZE is the number of pages: count divided by iCount,
                                    // rounded up. iCount is at least 1 after the reset, so the
                                    // division is defined. For example, 25 computers with COUNT 10
                                    // give 25 % 10 = 5, so 25 / 10 + 1 = 3.
                                    if (0 == (count % iCount))
                                        jsonQueryRecordResult.Add("PAGESIZE", (count / iCount));
                                    else
                                        jsonQueryRecordResult.Add("PAGESIZE", (count / iCount) + 1);

                                    JArray jsonRecords = new JArray();
                                    jsonQueryRecordResult.Add("RECORDS", jsonRecords);

                                    if (dtResult.Rows.Count > 0)
                                    {
                                        for (j = 0; j < dtResult.Rows.Count; j++)
                                        {
                                            JObject jsonServer = new JObject();

                                            for (i = 0; i < dtResult.Columns.Count; i++)
                                            {
                                                jsonServer.Add(dtResult.Columns[i].ColumnName, dtResult.Rows[j][i].ToString());
                                            }

                                            jsonRecords.Add(jsonServer);
                                        }
                                    }

                                    result = jsonQueryRecordResult.ToString();

                                    conn.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                // On an exception, result keeps its empty value, so the client
                                // gets an empty string rather than the template.
                                m_log.ErrorFormat("Query AD computer list fail !!. Exception : {0}", ex.Message);
                            }

                            m_log.Debug("End to query AD computer list.");
                        }
                    }
                    break;

                default:
                    // Reached only for a parsed SELECTION that none of the three cases handles;
                    // result stays empty.
                    m_log.Debug("Invalid SELECTION parameter.");
                    break;
            }

            // Whatever result holds, JSON or empty, is logged in full at debug level before it is
            // returned.
            m_log.Debug("Query result for ADWidget = ");
            m_log.Debug(result);

            return result;
		}

		#endregion
	}
}
