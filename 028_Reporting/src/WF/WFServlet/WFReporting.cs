/*
 * Answers tree-widget requests by reading query-string values from the HTTP request, running the
 * stored procedures picked by the SELECTION value, and returning the result as a JSON string; it
 * also builds an XML chart document of personal firewall action counts. In SCloudTreeWidget each
 * switch case fills shared locals: it attaches jArr to jObj under "treeNodes" or "entity", or
 * writes a count property straight into jObj, and it queues result tables in resultTableList.
 * After the connection closes, every queued row is flattened into a JObject and appended to jArr.
 * Both methods rely on other members of the partial class, such as m_log, strConnectionStr,
 * AddCommandParameter, GetLinkString and AddGMTNode.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Xml;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using log4net;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    public partial class WFReporting
    {
        /// <summary>
        /// Returns a JSON object string whose shape depends on SELECTION. BrowseDirectoryTree and
        /// BrowseWholeDirectoryTree give {"treeNodes": [...]}. SearchEndpoint and BrowseEndpoint
        /// give {"entity": [...]}. The two total-count cases give one property named after the
        /// first result column. Query failures inside the switch are logged and leave the array
        /// empty or the count missing. An unparsable SELECTION returns an empty string instead of
        /// JSON.
        /// </summary>
        public string SCloudTreeWidget(
    WFDayRange DayRange,
    DateTime CurrentTime,
    CALLEDOR_MembershipUser CmUser,
    string strWID,
    HttpRequest Request)
        {
            // jObj is the response root. jArr is attached to it by reference in the list-producing
            // cases, so rows added to jArr later, even after the switch, still appear in the
            // output. The total-count cases never attach jArr.
            JObject jObj = new JObject();
            JArray jArr = new JArray();

            WFTMCMScope.SCloudTreeSelection selection;
            string jsonString = Request["SELECTION"];
            string result = string.Empty;
            string temp1 = string.Empty;
            DataTable resultTable = null;
            DataTable resultTableMore = null;
            DataTable resultMoreDomainTable = null;
            SqlConnection conn = null;

            // Holds the tables whose rows the shared conversion after the switch turns into
            // objects in jArr; filling it lets that work run once the connection is closed.
            List<DataTable> resultTableList = new List<DataTable>();

            int intStartIndex = 0;
            int intCount = 0;
            string treeTypeString = Request["treeType"];
            string parentGUID = Request["GUID"];
            string accountGUID = CmUser.UserGuid;
            string policyGUID = Request["POLICYGUID"];
            string productIDList = Request["PRODUCTIDLIST"];
            string searchCriteria = Request["SEARCHCRITERIA"];
            string startIndex = Request["startIndex"];
            string count = Request["COUNT"];
            string sortField = Request["SORTFIELD"];
            string sortDirection = Request["SORTDIRECTION"];
            // A missing or empty paging value becomes 0, and the paging parameters are then left
            // off the command. A non-numeric value makes Convert.ToInt32 throw FormatException
            // here, outside any try block, so the exception reaches the caller.
            intStartIndex = (startIndex == null || startIndex.Length == 0) ? 0 : Convert.ToInt32(startIndex); ;
            intCount = (count == null || count.Length == 0) ? 0 : Convert.ToInt32(count);
            // treeType defaults to 1 when absent. Tree type 1 with no GUID selects the
            // domain-grouping path below, and 0 leaves @nTreeType off every procedure call.
            int treeType = (treeTypeString == null || treeTypeString.Length == 0) ? 1 : Convert.ToInt32(treeTypeString);
            try
            {
                // Enum.Parse accepts a member name or its numeric value as text. A missing (null)
                // or unknown SELECTION throws, and the catch returns the empty result string
                // rather than JSON.
                selection = (WFTMCMScope.SCloudTreeSelection)Enum.Parse(typeof(WFTMCMScope.SCloudTreeSelection), Request["SELECTION"]);
                m_log.DebugFormat("Get scope for SCloudTree: SELECTION = {0}.", selection);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("SCloudTreeWidget parse SELECTION fail !!. Exception : {0}", ex.Message);
                return result;
            }

            try
            {
                // One connection serves the chosen case; BrowseDirectoryTree may run two
                // procedures on it in sequence.
                conn = new SqlConnection(strConnectionStr);
                conn.Open();
                switch (selection)
                {
                    case WFTMCMScope.SCloudTreeSelection.BrowseDirectoryTree:
                        m_log.Debug("Enter SCloudTreeWidget, start BrowseDirectoryTree process.");
                        m_log.DebugFormat("Get for SCloudTreeWidget: treeType = {0}, GUID = {1}, ACCOUNTGUID = {2}, PRODUCTIDLIST = {3}, startIndex = {4}, COUNT = {5}.",
                            treeType,
                            parentGUID,
                            accountGUID,
                            productIDList,
                            startIndex,
                            count);

                        // Attached before querying, so the response still holds an empty
                        // "treeNodes" array if the query fails.
                        jObj.Add("treeNodes", jArr);
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_QueryChild", conn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                // A missing GUID is sent as an empty string, not DBNull, so a
                                // root-level request reaches the procedure as an empty parent key.
                                cmd.Parameters.Add("@strParentGUID", System.Data.SqlDbType.Char, 36).Value = (parentGUID == null || parentGUID.Length == 0) ? ("") : parentGUID;
                                cmd.Parameters.Add("@strAccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                // Optional parameters are added only when they carry a value;
                                // otherwise the procedure receives no argument for them.
                                if (treeType != 0)
                                    cmd.Parameters.Add("@nTreeType", System.Data.SqlDbType.Int).Value = treeType;
                                // Passes the integer value of the enum member that Enum.Parse
                                // produced above.
                                cmd.Parameters.Add("@nSelectionType", System.Data.SqlDbType.Int).Value = (int)selection;
                                if (productIDList != null && productIDList.Length != 0)
                                    cmd.Parameters.Add("@strProductIDList", System.Data.SqlDbType.VarChar, 512).Value = productIDList;
                                if (intStartIndex > 0)
                                    cmd.Parameters.Add("@nStartIndex", System.Data.SqlDbType.Int).Value = intStartIndex;
                                if (intCount > 0)
                                    cmd.Parameters.Add("@nCount", System.Data.SqlDbType.Int).Value = intCount;

                                using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                {
                                    resultTable = new DataTable();
                                    m_log.Debug("Start the query process from sp_SCloudTree_QueryChild...");
                                    d.Fill(resultTable);
                                    m_log.DebugFormat("End the query process from sp_SCloudTree_QueryChild, column = {0}, row = {1}", resultTable.Columns.Count, resultTable.Rows.Count);
                                }
                            }
                            // The second procedure runs only when the first returned at least one
                            // row. Child rows are queued for the flat conversion, except on a root
                            // request (empty GUID) with tree type 1, which the domain grouping
                            // below handles instead.
                            if (resultTable.Rows.Count > 0)
                            {
                                if (!string.IsNullOrEmpty(parentGUID) || treeType != 1)
                                    resultTableList.Add(resultTable);
                                // Uses the same parameter set as the first call. When queued, its
                                // rows follow the first table's rows in jArr.
                                using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_QueryChildMoreElement", conn))
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;

                                    cmd.Parameters.Add("@strParentGUID", System.Data.SqlDbType.Char, 36).Value = (parentGUID == null || parentGUID.Length == 0) ? ("") : parentGUID;
                                    cmd.Parameters.Add("@strAccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                    if (treeType != 0)
                                        cmd.Parameters.Add("@nTreeType", System.Data.SqlDbType.Int).Value = treeType;
                                    cmd.Parameters.Add("@nSelectionType", System.Data.SqlDbType.Int).Value = (int)selection;
                                    if (productIDList != null && productIDList.Length != 0)
                                        cmd.Parameters.Add("@strProductIDList", System.Data.SqlDbType.VarChar, 512).Value = productIDList;
                                    if (intStartIndex > 0)
                                        cmd.Parameters.Add("@nStartIndex", System.Data.SqlDbType.Int).Value = intStartIndex;
                                    if (intCount > 0)
                                        cmd.Parameters.Add("@nCount", System.Data.SqlDbType.Int).Value = intCount;

                                    using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                    {
                                        resultTableMore = new DataTable();
                                        m_log.Debug("Start the query process from sp_SCloudTree_QueryChildMoreElement...");
                                        d.Fill(resultTableMore);
                                        m_log.DebugFormat("End the query process from sp_SCloudTree_QueryChildMoreElement, column = {0}, row = {1}", resultTableMore.Columns.Count, resultTableMore.Rows.Count);
                                    }
                                }
                                // For tree types other than 1, the second table is queued even
                                // when empty; an empty table adds nothing later because the
                                // conversion skips it. For tree type 1 it is queued only when it
                                // has rows and a parent GUID was given, so its rows are left out
                                // on a root request.
                                if ((resultTableMore.Rows.Count > 0 && !string.IsNullOrEmpty(parentGUID)) || treeType != 1)
                                    resultTableList.Add(resultTableMore);
                            }
                            // Root request on tree type 1: instead of returning a flat list, rows
                            // are grouped into one folder node per distinct rootdomain value.
                            if (string.IsNullOrEmpty(parentGUID) && treeType == 1)
                            {
                                if (resultTable != null && resultTable.Rows.Count >= 1)
                                {
                                    // Maps each rootdomain value to the array of row objects under
                                    // it. For example, rows with rootdomain A, B, A give two
                                    // folders: A with two children and B with one.
                                    Dictionary<string, JArray> domainNameWithDomainObj = new Dictionary<string, JArray>();
                                    for (int i = 0; i < resultTable.Rows.Count; i++)
                                    {
                                        JObject domainObj = new JObject();
                                        Dictionary<string, JObject> hasTable = new Dictionary<string, JObject>();
                                        for (int j = 0; j < resultTable.Columns.Count; j++)
                                        {
                                            // Column names are split on '_'. For example,
                                            // "os_name" and "os_version" become the nested object
                                            // {"os": {"name": ..., "version": ...}], while a name
                                            // without '_' is copied as a flat string property.
                                            // Only the first two parts count, so "a_b_c" becomes
                                            // property b of object a. Two columns that map to the
                                            // same pair make JObject.Add throw, and the
                                            // surrounding catch logs that.
                                            string[] strArray = resultTable.Columns[j].ColumnName.Split('_');
                                            if (strArray != null && strArray.Length >= 2)
                                            {
                                                JObject t = null;
                                                string key = strArray[0];
                                                string value = strArray[1];
                                                if (!hasTable.ContainsKey(key))
                                                {
                                                    t = new JObject();
                                                    hasTable.Add(key, t);
                                                    domainObj.Add(key, t);
                                                }
                                                else
                                                {
                                                    t = hasTable[key];
                                                }
                                                // Every cell is stored as text through ToString, so
                                                // a DBNull cell becomes an empty string.
                                                t.Add(value, resultTable.Rows[i][j].ToString());
                                            }
                                            else
                                                domainObj.Add(resultTable.Columns[j].ColumnName, resultTable.Rows[i][j].ToString());
                                        }
                                        JArray domainArray = new JArray();
                                        // The rootdomain column must exist; otherwise the lookup
                                        // throws and the catch below logs it. The column has no
                                        // '_', so the loop above also copies it into each child
                                        // object.
                                        string domainName = resultTable.Rows[i]["rootdomain"].ToString();
                                        if (!domainNameWithDomainObj.TryGetValue(domainName, out domainArray))
                                        {
                                            domainArray = new JArray();
                                            domainNameWithDomainObj.Add(domainName, domainArray);
                                        }
                                        domainArray.Add(domainObj);
                                    }
                                    // Each folder node carries the domain as its label, a fixed
                                    // "folder" style and its rows as children. Folders are
                                    // appended in the dictionary's enumeration order.
                                    foreach (string domainName in domainNameWithDomainObj.Keys)
                                    {
                                        JObject treeRoot = new JObject();
                                        treeRoot.Add("label", domainName);
                                        treeRoot.Add("labelStyle", "folder");
                                        treeRoot.Add("children", domainNameWithDomainObj[domainName]);
                                        jArr.Add(treeRoot); // add domain
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are only logged. Whatever was queued or added to jArr before
                            // the failure is still returned.
                            m_log.ErrorFormat("Execute SCloud BrowseDirectoryTree process fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to BrowseDirectoryTree process.");
                        break;
                    case WFTMCMScope.SCloudTreeSelection.SearchEndpoint:

                        m_log.Debug("Enter SCloudTreeWidget, start to SearchEndpoint process.");
                        m_log.DebugFormat("Get for SCloudTreeWidget: ACCOUNTGUID = {0}, PRODUCTIDLIST = {1}, POLICYGUID = {2}, startIndex = {3}, COUNT = {4}, SEARCHCRITERIA = {5}",
                            accountGUID,
                            productIDList,
                            policyGUID,
                            startIndex,
                            count,
                            searchCriteria);

                        // Attached before querying, so a failed search still yields an empty
                        // "entity" array.
                        jObj.Add("entity", jArr);
                        try
                        {
                            // PolicyUtility turns the SEARCHCRITERIA JSON, together with the
                            // account and product list, into a condition string. That string is
                            // passed to the procedure as @SearchSQL.
                            string strQueryCondition = PolicyUtility.ConvertRuleFromJSONToSQL(accountGUID, productIDList, searchCriteria);
                            m_log.DebugFormat("ConvertRuleFromJSONToSQL result = {0}", strQueryCondition);
                            using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_SearchEntity", conn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.Parameters.Add("@AccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                // Size -1 declares nvarchar(max), so the condition text is not cut
                                // to a fixed length.
                                cmd.Parameters.Add("@SearchSQL", System.Data.SqlDbType.NVarChar, -1).Value = strQueryCondition;
                                if (productIDList != null && productIDList.Length != 0)
                                    cmd.Parameters.Add("@ProductID", System.Data.SqlDbType.VarChar, 512).Value = productIDList;
                                // This procedure uses the names @ProductID, @PolicyID, @StartIndex
                                // and @PageCount rather than the @str/@n names of the browse
                                // procedures, so the two parameter sets cannot be swapped.
                                if (policyGUID != null && policyGUID.Length != 0)
                                    cmd.Parameters.Add("@PolicyID", System.Data.SqlDbType.Char, 36).Value = policyGUID;
                                if (intStartIndex > 0)
                                    cmd.Parameters.Add("@StartIndex", System.Data.SqlDbType.Int).Value = intStartIndex;
                                if (intCount > 0)
                                    cmd.Parameters.Add("@PageCount", System.Data.SqlDbType.Int).Value = intCount;
                                using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                {
                                    resultTable = new DataTable();
                                    m_log.Debug("Start the query process from sp_SCloudTree_SearchEntity...");
                                    d.Fill(resultTable);
                                    m_log.DebugFormat("End the query process from sp_SCloudTree_SearchEntity, column = {0}, row = {1}", resultTable.Columns.Count, resultTable.Rows.Count);
                                }
                            }
                            // Only a non-empty result is queued. Its rows become "entity" items in
                            // the shared conversion after the switch.
                            if (resultTable.Rows.Count > 0)
                                resultTableList.Add(resultTable);
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Execute SCloud SearchEndpoint fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to SearchEndpoint process.");
                        break;
                    case WFTMCMScope.SCloudTreeSelection.BrowseEndpoint:
                        m_log.Debug("Enter SCloudTreeWidget, start BrowseEndpoint process.");
                        m_log.DebugFormat("Get for SCloudTreeWidget: treeType = {0}, GUID = {1}, ACCOUNTGUID = {2}, PRODUCTIDLIST = {3}, POLICYGUID = {4}, startIndex = {5}, COUNT = {6}.",
                            treeType,
                            parentGUID,
                            accountGUID,
                            productIDList,
                            policyGUID,
                            startIndex,
                            count);

                        jObj.Add("entity", jArr);
                        try
                        {
                            // Takes the same parameters as sp_SCloudTree_QueryChild plus an
                            // optional @strPolicyGUID. Each returned row becomes one "entity"
                            // item.
                            using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_QueryEntity", conn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                cmd.Parameters.Add("@strParentGUID", System.Data.SqlDbType.Char, 36).Value = (parentGUID == null || parentGUID.Length == 0) ? ("") : parentGUID;
                                cmd.Parameters.Add("@strAccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                if (policyGUID != null && policyGUID.Length != 0)
                                    cmd.Parameters.Add("@strPolicyGUID", System.Data.SqlDbType.Char, 36).Value = policyGUID;
                                if (treeType != 0)
                                    cmd.Parameters.Add("@nTreeType", System.Data.SqlDbType.Int).Value = treeType;
                                cmd.Parameters.Add("@nSelectionType", System.Data.SqlDbType.Int).Value = (int)selection;
                                if (productIDList != null && productIDList.Length != 0)
                                    cmd.Parameters.Add("@strProductIDList", System.Data.SqlDbType.VarChar, 512).Value = productIDList;
                                if (intStartIndex > 0)
                                    cmd.Parameters.Add("@nStartIndex", System.Data.SqlDbType.Int).Value = intStartIndex;
                                if (intCount > 0)
                                    cmd.Parameters.Add("@nCount", System.Data.SqlDbType.Int).Value = intCount;
                                using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                {
                                    resultTable = new DataTable();
                                    m_log.Debug("Start the query process from sp_SCloudTree_QueryEntity...");
                                    d.Fill(resultTable);
                                    m_log.DebugFormat("End the query process from sp_SCloudTree_QueryEntity, column = {0}, row = {1}", resultTable.Columns.Count, resultTable.Rows.Count);
                                }
                            }
                            if (resultTable.Rows.Count > 0)
                            {
                                resultTableList.Add(resultTable);
                            }
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Execute SCloud BrowseEndpoint fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to BrowseEndpoint/BrowseScopeEndpoint process.");
                        break;
                    case WFTMCMScope.SCloudTreeSelection.BrowseEndpointTotalCount:
                        m_log.Debug("Enter SCloudTreeWidget, start BrowseEndpointTotalCount process.");
                        m_log.DebugFormat("Get for SCloudTreeWidget: treeType = {0}, GUID = {1}, ACCOUNTGUID = {2}, PRODUCTIDLIST = {3}.",
                            treeType,
                            parentGUID,
                            accountGUID,
                            productIDList);

                        try
                        {
                            // No array is attached in this case. The output is one property named
                            // after the first column, holding the first cell as text; for example,
                            // a first column named Total with 42 gives {"Total": "42"}.
                            using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_QueryEntityTotalCount", conn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                cmd.Parameters.Add("@strParentGUID", System.Data.SqlDbType.Char, 36).Value = (parentGUID == null || parentGUID.Length == 0) ? ("") : parentGUID;
                                cmd.Parameters.Add("@strAccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                // Unlike the browse call, this count call sends no selection or
                                // paging parameters.
                                if (treeType != 0)
                                    cmd.Parameters.Add("@nTreeType", System.Data.SqlDbType.Int).Value = treeType;
                                if (productIDList != null && productIDList.Length != 0)
                                    cmd.Parameters.Add("@strProductIDList", System.Data.SqlDbType.VarChar, 512).Value = productIDList;
                                using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                {
                                    resultTable = new DataTable();
                                    m_log.Debug("Start the query process from sp_SCloudTree_QueryEntityTotalCount...");
                                    d.Fill(resultTable);
                                    m_log.DebugFormat("End the query process from sp_SCloudTree_QueryEntityTotalCount, column = {0}, row = {1}", resultTable.Columns.Count, resultTable.Rows.Count);
                                    // Reading Rows[0] throws when the procedure returns no rows.
                                    // The catch then logs it, and the response is "{}".
                                    m_log.DebugFormat("EntityTotalCount = {0}.", resultTable.Rows[0][0].ToString());
                                }
                            }
                            jObj.Add(resultTable.Columns[0].ColumnName, resultTable.Rows[0][0].ToString());
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Execute SCloud BrowseEndpointTotalCount fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to BrowseEndpointTotalCount process.");
                        break;
                    case WFTMCMScope.SCloudTreeSelection.SearchEndpointTotalCount:

                        m_log.Debug("Enter SCloudTreeWidget, start to SearchEndpointTotalCount process.");
                        m_log.DebugFormat("Get for SCloudTreeWidget: ACCOUNTGUID = {0}, PRODUCTIDLIST = {1}, SEARCHCRITERIA = {2}",
                            accountGUID,
                            productIDList,
                            searchCriteria);

                        try
                        {
                            // Uses the same condition conversion as SearchEndpoint, so the count
                            // is taken over the same condition, without the policy filter or
                            // paging.
                            string strQueryCondition = PolicyUtility.ConvertRuleFromJSONToSQL(accountGUID, productIDList, searchCriteria);
                            m_log.DebugFormat("ConvertRuleFromJSONToSQL result = {0}", strQueryCondition);
                            using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_SearchEntityTotalCount", conn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.Parameters.Add("@AccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                cmd.Parameters.Add("@SearchSQL", System.Data.SqlDbType.NVarChar, -1).Value = strQueryCondition;
                                if (productIDList != null && productIDList.Length != 0)
                                    cmd.Parameters.Add("@ProductID", System.Data.SqlDbType.VarChar, 512).Value = productIDList;
                                using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                {
                                    resultTable = new DataTable();
                                    m_log.Debug("Start the query process from sp_SCloudTree_SearchEntityTotalCount...");
                                    d.Fill(resultTable);
                                    m_log.DebugFormat("End the query process from sp_SCloudTree_SearchEntityTotalCount, column = {0}, row = {1}", resultTable.Columns.Count, resultTable.Rows.Count);
                                }
                            }
                            // Produces the same single-property output as the browse count, named
                            // after the first column.
                            jObj.Add(resultTable.Columns[0].ColumnName, resultTable.Rows[0][0].ToString());
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Execute SCloud SearchEndpoint fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to SearchEndpointTotalCount process.");
                        break;
                    case WFTMCMScope.SCloudTreeSelection.BrowseWholeDirectoryTree:
                        m_log.Debug("Enter SCloudTreeWidget, start BrowseWholeDirectoryTree process.");
                        m_log.DebugFormat("Get for SCloudTreeWidget: treeType = {0}, GUID = {1}, ACCOUNTGUID = {2}, PRODUCTIDLIST = {3}, startIndex = {4}, COUNT = {5}.",
                            treeType,
                            parentGUID,
                            accountGUID,
                            productIDList,
                            startIndex,
                            count);

                        jObj.Add("treeNodes", jArr);

                        try
                        {
                            // Fetches the whole tree for the account as flat rows in one call,
                            // with no parent, selection or paging parameters.
                            using (SqlCommand cmd = new SqlCommand("sp_SCloudTree_QueryTree", conn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                cmd.Parameters.Add("@strAccountGUID", System.Data.SqlDbType.Char, 36).Value = accountGUID;
                                if (treeType != 0)
                                    cmd.Parameters.Add("@nTreeType", System.Data.SqlDbType.Int).Value = treeType;
                                if (productIDList != null && productIDList.Length != 0)
                                    cmd.Parameters.Add("@strProductIDList", System.Data.SqlDbType.VarChar, 512).Value = productIDList;

                                using (SqlDataAdapter d = new SqlDataAdapter(cmd))
                                {
                                    resultTable = new DataTable();
                                    m_log.Debug("Start the query process from sp_SCloudTree_QueryTree...");
                                    d.Fill(resultTable);
                                    m_log.DebugFormat("End the query process from sp_SCloudTree_QueryTree, column = {0}, row = {1}", resultTable.Columns.Count, resultTable.Rows.Count);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Execute SCloud BrowseWholeDirectoryTree process fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to BrowseWholeDirectoryTree process.");
                        // translate json format
                        m_log.Debug("Start to translate data to JSON format.");

                        // Translation runs in its own try, even after a failed query. With an
                        // empty table firstGuid stays empty, the final lookup throws, and the
                        // logged failure leaves "treeNodes" empty.
                        try
                        {
                            string firstGuid = string.Empty;
                            // Maps each row's GUID to its node so that later rows can find their
                            // parent. A parent row must come before its children in the result;
                            // otherwise json[parentGuid] throws KeyNotFoundException and
                            // translation stops.
                            Dictionary<string, JObject> json = new Dictionary<string, JObject>();
                            foreach (DataRow row in resultTable.Rows)
                            {
                                JObject jObject = new JObject();
                                foreach (DataColumn column in resultTable.Columns)
                                {
                                    // The parentGUID column is not copied into the node; it only
                                    // links the node into its parent's "children" array, which is
                                    // created on first use. The node is linked before its
                                    // remaining columns are filled, which works because the parent
                                    // holds a reference to the same object.
                                    if (column.ColumnName == "parentGUID")
                                    {
                                        string parentGuid = row[column].ToString();
                                        if (!string.IsNullOrEmpty(parentGuid))
                                        {
                                            JObject parentJObject = json[parentGuid];
                                            if (parentJObject.Property("children") == null)
                                            {
                                                parentJObject.Add("children", new JArray());
                                            }
                                            ((JArray)parentJObject["children"]).Add(jObject);
                                        }
                                    }
                                    else
                                        jObject.Add(column.ColumnName, row[column].ToString());
                                }
                                // The GUID column must hold a string for this cast. A duplicate
                                // GUID makes Dictionary.Add throw.
                                json.Add((string)row["GUID"], jObject);
                                // The first row becomes the single returned root. For example,
                                // rows A (no parent), B (parent A) and C (parent B) give treeNodes
                                // [A], with A.children [B] and B.children [C]. Rows outside the
                                // first row's subtree do not reach the output.
                                if (string.IsNullOrEmpty(firstGuid))
                                    firstGuid = (string)row["GUID"];
                            }

                            jArr.Add(json[firstGuid]);
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("Translate data to JSON format fail !!. Exception : {0}", ex.Message);
                        }

                        m_log.Debug("End to translate data to JSON format.");
                        break;
                    // A parsed value with no case here, such as a numeric SELECTION that matches
                    // none of these members, leaves jObj empty, and the method returns "{}".
                    default:
                        m_log.Debug("Invalid SELECTION parameter.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catches a failed Open or anything thrown outside the per-case try blocks. The
                // response is then whatever jObj already holds.
                m_log.ErrorFormat("Open database connection fail!!. Exception : {0}", ex.Message);
            }
            // Reached both after a normal switch and after the catch above. The conversion below
            // needs only the in-memory tables.
            if (conn != null)
                conn.Close();

            // Shared conversion for the tables queued by the browse and search cases. Each row
            // becomes one JObject appended to jArr, in queue order and then row order, using the
            // same '_' splitting as the domain grouping.
            if (resultTableList.Count > 0)
            {
                try
                {
                    m_log.Debug("Start to convert data to JObject for JSON string translation.");
                    JObject pNode = null;
                    for (int k = 0; k < resultTableList.Count; k++)
                    {
                        resultTable = resultTableList[k];
                        if (resultTable != null && resultTable.Rows.Count >= 1)
                        {
                            for (int i = 0; i < resultTable.Rows.Count; i++)
                            {
                                pNode = new JObject();
                                Dictionary<string, JObject> hasTable = new Dictionary<string, JObject>();
                                for (int j = 0; j < resultTable.Columns.Count; j++)
                                {
                                    string[] strArray = resultTable.Columns[j].ColumnName.Split('_');
                                    if (strArray != null && strArray.Length >= 2)
                                    {
                                        JObject t = null;
                                        string key = strArray[0];
                                        string value = strArray[1];
                                        if (!hasTable.ContainsKey(key))
                                        {
                                            t = new JObject();
                                            hasTable.Add(key, t);
                                            pNode.Add(key, t);
                                        }
                                        else
                                        {
                                            t = hasTable[key];
                                        }
                                        t.Add(value, resultTable.Rows[i][j].ToString());
                                    }
                                    else
                                        pNode.Add(resultTable.Columns[j].ColumnName, resultTable.Rows[i][j].ToString());
                                }
                                // jArr is already attached to jObj under "treeNodes" or "entity",
                                // so these objects appear in the output with no further step.
                                jArr.Add(pNode);
                            }
                        }
                    }
                    m_log.Debug("End to convert data to JObject for JSON string translation.");
                }
                catch (Exception ex)
                {
                    // A failure stops the conversion partway; rows already appended stay in the
                    // response.
                    m_log.ErrorFormat("Convert data to JSON format fail!!. Exception : {0}", ex.Message);
                }
            }
            // Json.NET's ToString writes indented JSON, and the full text is also sent to the
            // debug log.
            result = jObj.ToString();
            m_log.Debug("Leave SCloudTreeWidget, query JSON result for SCloudTreeWidget = ");
            m_log.Debug(result);
            return result;
        }

        /// <summary>
        /// Builds an XML chart with one element per firewall action, each carrying a localized
        /// label, the count and a drill-down link. When the query returns no rows, every action key
        /// in GlobalVariables.PFWActionTypeIDMapping is emitted with value 0 and an empty link.
        /// Returns the document text, including the XML declaration.
        /// </summary>
        public String PersonalFirewallSummary(
            WFThreatStatistics.WFGroupType GroupType,
            WFThreatStatistics.WFViewType ViewType,
            WFDayRange DayRange,
            DateTime CurrentTime,
            CALLEDOR_MembershipUser CmUser,
            string pageApInfo, string strWID,
            WFTMCMScope.TreeSelection iUserSelection,
            HttpRequest Request)
        {
            // Captured on entry and passed to AddGMTNode together with CurrentTime at the end.
            DateTime StartTime = DateTime.Now;
            WFCMScope cmScope = new WFCMScope();
            // The reference key built from the widget ID and user name goes into every drill-down
            // link and is also bound as @ReferenceKey below.
            string strReferenceKey = cmScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // Format "d" writes the enum as its integer text; for example, a member with value 2
            // becomes "2". This is the form used in the SQL text and the links.
            string iUserSelectStr = iUserSelection.ToString("d");

            // Only the Guid in the first row of this table is used as the root node, so an empty
            // table makes Rows[0] throw.
            DataTable rootDT = WFUtility.GetParentNode();

            SqlCommand Cmd = new SqlCommand();
            // Day range and user selection are inserted as enum integers, and the current time as
            // a quoted local-time literal in the format from GetSQLDateFormat. The GUIDs and the
            // reference key go in as parameters.
            Cmd.CommandText = string.Format("select * from fn_PersonalFirewallSummaryCount(@RootNodeGUID,@UserGUID,{0},'{1}',@ReferenceKey,{2})", DayRange.ToString("d"), CurrentTime.ToLocalTime().ToString(GetSQLDateFormat()), iUserSelection.ToString("d"));
            AddCommandParameter(ref Cmd, "@RootNodeGUID", rootDT.Rows[0]["Guid"].ToString(), System.Data.SqlDbType.Char);
            AddCommandParameter(ref Cmd, "@UserGUID", CmUser.UserGuid.ToString(), System.Data.SqlDbType.Char);
            AddCommandParameter(ref Cmd, "@ReferenceKey", cmScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()), System.Data.SqlDbType.VarChar);

            // Resolves the string table path through HttpContext.Current, so the method needs a
            // live request context. The table supplies labels for the code page in
            // CALLEDOR_MembershipUser.CodePage.
            StringTableXmlWrapper s_stringtable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, the document does not resolve external resources.
            doc.XmlResolver = null;
            // The declaration is appended first so that it comes before the chart root, which is
            // appended only after all children and the GMT node are added.
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", ""));
            XmlNode root = doc.CreateNode(XmlNodeType.Element, "chart", "");

            // The using block disposes the result table once the nodes are built; values are
            // copied into attributes as strings.
            using (DataTable dt = WFUtility.GetDBResult(Cmd))
            {
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        XmlNode node = null;
                        // The PFW_Total row becomes a total element, and every other action a set
                        // element.
                        if ("PFW_Total" != row["PFWAction"].ToString())
                            node = doc.CreateNode(XmlNodeType.Element, "set", "");
                        else
                            node = doc.CreateNode(XmlNodeType.Element, "total", "");

                        XmlAttribute attribute = doc.CreateAttribute("label");
                        // Uses the raw action ID as the label when the string table could not be
                        // loaded. Otherwise it looks the ID up under the WFCategory section for
                        // the group type name.
                        attribute.Value = (s_stringtable == null) ? row["PFWAction"].ToString() : s_stringtable.GetDisplayNameByID(row["PFWAction"].ToString(), "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                        node.Attributes.Append(attribute);

                        attribute = doc.CreateAttribute("value");
                        attribute.Value = row["PFWCount"].ToString();
                        node.Attributes.Append(attribute);

                        attribute = doc.CreateAttribute("link");
                        // Maps the action name to its type ID through PFWActionTypeIDMapping and
                        // combines that ID with the day range, page info, reference key, selection
                        // and count.
                        attribute.Value = GetLinkString(GlobalVariables.PFWActionTypeIDMapping[row["PFWAction"].ToString()], DayRange, pageApInfo, strReferenceKey, iUserSelectStr, row["PFWCount"].ToString());
                        node.Attributes.Append(attribute);
                        root.AppendChild(node);
                    }
                }
                else
                {
                    // With no rows, one zero-valued element with an empty link is emitted for each
                    // key in the mapping, so the chart still lists every category; PFW_Total, if
                    // it is a key, becomes the total element.
                    foreach (String action in GlobalVariables.PFWActionTypeIDMapping.Keys)
                    {
                        XmlNode node = null;
                        if ("PFW_Total" != action)
                            node = doc.CreateNode(XmlNodeType.Element, "set", "");
                        else
                            node = doc.CreateNode(XmlNodeType.Element, "total", "");

                        XmlAttribute attribute = doc.CreateAttribute("label");
                        attribute.Value = s_stringtable.GetDisplayNameByID(action, "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                        node.Attributes.Append(attribute);

                        attribute = doc.CreateAttribute("value");
                        attribute.Value = "0";
                        node.Attributes.Append(attribute);

                        attribute = doc.CreateAttribute("link");
                        attribute.Value = "";
                        node.Attributes.Append(attribute);
                        root.AppendChild(node);
                    }
                }
            }

            // AddGMTNode receives the document and root by reference along with both times, and it
            // runs before root is attached to doc.
            AddGMTNode(ref doc, ref root, CurrentTime, StartTime);

            doc.AppendChild(root);
            // InnerXml holds the declaration followed by the chart element, for example
            // <chart><set label="..." value="3" link="..."/>...</chart>.
            return doc.InnerXml;
        }
    }
}
