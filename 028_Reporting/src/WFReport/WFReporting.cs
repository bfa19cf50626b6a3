/*
 * Builds chart XML for three summary reports (anti-virus, spyware and content security) from
 * counts returned by SQL table-valued functions. Each public method takes the root node Guid from
 * WFUtility.GetParentNode and builds a reference key from strWID and the user name. It runs a
 * parameterized query through WFUtility.GetDBResult and turns the counts into "set", "group" and
 * "total" elements carrying label, value and link attributes. Labels come from the StringTable.xml
 * string table and links from GetLinkString. Each method ends the same way: it passes the document
 * and the still-detached chart to AddGMTNode, then appends chart as the root and returns the
 * serialized XML.
 */
using System;
using System.Collections.Generic;

using AlmeZo.CALLEDOR;
using AlmeZo.CALLEDOR.Utilities.CMScope;
using AlmeZo.CALLEDOR.Utilities.WFUtility;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFThreatStatistics;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMScope;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Web;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.Reporting
{
    /// <summary>
    /// This Class was used to query the data from database.
    /// </summary>
    public partial class WFReporting
    {
        /// <summary>
        /// Queries the database for the anti-virus summary counts and builds the bar chart XML.
        /// </summary>
        /// <param name="GroupType">
        /// Group type, that is to say which type will be shown in the category in the bar chart.
        /// </param>
        /// <param name="ViewType">
        /// View type, that is to say which content will be shown in the chart
        /// </param>
        /// <param name="DayRange">
        /// Define the reporting time range.
        /// </param>
        /// <param name="CurrentTime">
        /// The report endtime.
        /// </param>
        /// <returns>
        /// The chart XML.
        /// </returns>
        public string AntiVirusSummary(WFGroupType GroupType, WFViewType ViewType,
                                        WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string pageApInfo, string strWID, WFTMCMScope.TreeSelection iUserSelection, HttpRequest Request)
        {
            // Taken on entry, before any database work, and handed to AddGMTNode at the end
            // together with CurrentTime.
            DateTime startTime = DateTime.Now;

            WFCMScope GroupHelper = new WFCMScope();
            // Computed once and reused in every link; the same MakeReferenceKey call is made again
            // for the @ReferenceKey parameter, so links and query use the same key.
            string FileReferenceKey = GroupHelper.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());

            // Only Rows[0]["Guid"] of this table is read, so the query needs it to hold at least
            // one row.
            DataTable result = this.WFUtility.GetParentNode();

            // With XmlResolver set to null, the document resolves no external resources.
            XmlDocument doc = new XmlDocument(); doc.XmlResolver = null;
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", ""));
            // The chart element stays detached from doc until every child, including AddGMTNode's
            // work, has been added; it becomes the root only at the end.
            XmlNode chart = doc.CreateNode(XmlNodeType.Element, "chart", "");

            using (SqlCommand command = new SqlCommand())
            {

                // The function takes seven arguments by position; the parameter names below must
                // match these placeholders.
                command.CommandText = @"select * from fn_AntiVirusSummaryCount(@Type,@RootNodeGuid,@UserGuid,@Range,@EndTime,@ReferenceKey,@UserSelection);";
                // @Type is the literal 1 here, whereas the spyware and content security queries
                // pass (int)WFGroupType.ViolationType.
                command.Parameters.Add("@Type", SqlDbType.Int).Value = 1;
                command.Parameters.Add("@RootNodeGuid", SqlDbType.Char).Value = result.Rows[0]["Guid"].ToString();
                command.Parameters.Add("@UserGuid", SqlDbType.Char).Value = CmUser.UserGuid.ToString();
                command.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
                // ToLocalTime treats a Utc or Unspecified Kind as UTC and converts it; a Local
                // value is sent unchanged.
                command.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
                command.Parameters.Add("@ReferenceKey", SqlDbType.VarChar).Value = GroupHelper.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
                command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;

                // The string table is loaded on every call; in the row loop below a null wrapper
                // makes the label fall back to the raw virustype text.
                StringTableXmlWrapper stWrapper = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);
                using (DataTable r = this.WFUtility.GetDBResult(command))
                {
                    // Rows present: one node per returned row. No rows: one zero-valued node per
                    // key of AntiVirusSummaryActionTypeIDMapping, so the chart still lists every
                    // category.
                    if (r.Rows.Count > 0)
                    {
                        foreach (DataRow dr in r.Rows)
                        {
                            XmlNode node = null;
                            // The row whose virustype is "TVC_Total" becomes a "total" element and
                            // every other row a "set"; for example, rows A, B and TVC_Total give
                            // set, set, total in query order.
                            if ("TVC_Total" != dr["virustype"].ToString())
                                node = doc.CreateNode(XmlNodeType.Element, "set", "");
                            else
                                node = doc.CreateNode(XmlNodeType.Element, "total", "");

                            XmlAttribute label = doc.CreateAttribute("label");
                            // Display names are looked up under category "WFCategory", keyed by
                            // the virustype and the GroupType enum name.
                            label.Value = stWrapper == null ? dr["virustype"].ToString() : stWrapper.GetDisplayNameByID(dr["virustype"].ToString(), "WFCategory", GroupType.ToString() , CALLEDOR_MembershipUser.CodePage);
                            node.Attributes.Append(label);

                            XmlAttribute value = doc.CreateAttribute("value");
                            value.Value = dr["viruscount"].ToString();
                            node.Attributes.Append(value);

                            XmlAttribute link = doc.CreateAttribute("link");
                            // The virustype is mapped through AntiVirusActionTypeIDMapping to the
                            // id that GetLinkString needs, along with the range, page info,
                            // reference key, selection number and the count itself.
                            link.Value = GetLinkString(GlobalVariables.AntiVirusActionTypeIDMapping[dr["virustype"].ToString()], DayRange, pageApInfo, FileReferenceKey, ((int)iUserSelection).ToString("d"), dr["viruscount"].ToString());
                            node.Attributes.Append(link);

                            chart.AppendChild(node);
                        }
                    }
                    else
                    {
                        // Walks the mapping's own keys in its enumeration order; "TVC_Total" among
                        // them becomes the "total" element, as in the row loop.
                        foreach (string key in GlobalVariables.AntiVirusActionTypeIDMapping.Keys)
                        {
                            XmlNode node = null;
                            if ("TVC_Total" != key)
                                node = doc.CreateNode(XmlNodeType.Element, "set", "");
                            else
                                node = doc.CreateNode(XmlNodeType.Element, "total", "");

                            XmlAttribute label = doc.CreateAttribute("label");
                            label.Value = stWrapper.GetDisplayNameByID(key, "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                            node.Attributes.Append(label);

                            XmlAttribute value = doc.CreateAttribute("value");
                            value.Value = "0";
                            node.Attributes.Append(value);

                            XmlAttribute link = doc.CreateAttribute("link");
                            // Zero-valued placeholder bars carry an empty link rather than a
                            // GetLinkString result.
                            link.Value = "";
                            node.Attributes.Append(link);

                            chart.AppendChild(node);
                        }
                    }
                }
            }

            // AddGMTNode receives doc and chart by reference while chart is still detached, so
            // anything it adds to chart lands before the chart becomes the root.
            AddGMTNode(ref doc, ref chart, CurrentTime, startTime);

            // The declaration was added first, so chart becomes the document element after it.
            doc.AppendChild(chart);

            // InnerXml of the document includes the XML declaration and the whole chart.
            return doc.InnerXml;
        }

        /// <summary>
        /// Returns the count stored under an action-result code, or 0 when the query returned no
        /// row for it, so absent codes add nothing to the subtotals; the stored values are unboxed
        /// ints from TSC_Total.
        /// </summary>
        private int GetIntValueFromHashTable(ref Hashtable table, int key)
        {
            if (table.ContainsKey(key))
                return (int)table[key];
            else
                return 0;
        }
        /// <summary>
        /// Queries the database for the spyware action result counts and builds the grouped bar chart XML.
        /// </summary>
        /// <param name="GroupType">
        /// Group type, that is to say which type will be shown in the category in the bar chart.
        /// </param>
        /// <param name="ViewType">
        /// View type, that is to say which content will be shown in the chart
        /// </param>
        /// <param name="DayRange">
        /// Define the reporting time range.
        /// </param>
        /// <param name="CurrentTime">
        /// The report endtime.
        /// </param>
        /// <returns>
        /// The chart XML.
        /// </returns>
        public string SpywareSummary(WFGroupType GroupType, WFViewType ViewType,
                                        WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string pageApInfo, string strWID, WFTMCMScope.TreeSelection iUserSelection, HttpRequest Request)
        {
            // Same timing start as the other reports, passed to AddGMTNode at the end.
            DateTime startTime = DateTime.Now;

            WFCMScope GroupHelper = new WFCMScope();
            string FileReferenceKey = GroupHelper.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // The selection enum's numeric value as a decimal string, e.g. value 2 gives "2"; it
            // is reused in every link.
            string SelectionID = ((int)iUserSelection).ToString("d");

            // count and nActionResult are per-row scratch values; total accumulates every row's
            // count.
            int count = 0;
            int nActionResult = 0;
            int total = 0;

            // nSuccessfulSubtotal and nFutherActionRequiredSubtotal first hold range sums and are
            // later overwritten with the final group totals, so the order of the computations
            // below matters.
            int nSuccessfulSubtotal = 0;
            int nFutherActionRequiredSubtotal = 0;
            int nCleanedSubtotal = 0;
            int nDeletedDroppedBlockedStrippedSubtotal = 0;
            int nQuarantinedArchivedUploadedSubtotal = 0;
            int nPassedRenamedStampedSubtotal = 0;
            int nNoRequireActionSubtotal = 0;
            int nActionRequiredSubtotal = 0;
            int nUnsuccessfulSubtotal = 0;

            DataTable result = this.WFUtility.GetParentNode();

            SqlCommand command = new SqlCommand();

            command.CommandText = @"select * from fn_SpywareSummaryCount(@Type,@RootNodeGUID,@UserGUID,@Range,@EndTime,@ReferenceKey,@UserSelection)";
            // @Type is always ViolationType here, whatever GroupType is passed in.
            command.Parameters.Add("@Type", SqlDbType.Int).Value = (int)WFGroupType.ViolationType;
            command.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
            command.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
            command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;

            // The three string-valued parameters go through AddCommandParameter with their
            // SqlDbType; these names use the GUID casing of the query text.
            AddCommandParameter(ref command, "@RootNodeGUID", result.Rows[0]["Guid"].ToString(), SqlDbType.Char);
            AddCommandParameter(ref command, "@UserGUID", CmUser.UserGuid.ToString(), SqlDbType.Char);
            AddCommandParameter(ref command, "@ReferenceKey", GroupHelper.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()), SqlDbType.VarChar);

            Dictionary<string, int> resultDic = new Dictionary<string, int>();


            // Maps each action-result code (int) to its row count, so the subtotal code below can
            // look codes up by number.
            Hashtable hashTable = new Hashtable();

            using (DataTable result1 = this.WFUtility.GetDBResult(command))
            {
                foreach (DataRow dr in result1.Rows)
                {
                    // Both direct casts require the columns to arrive as SQL int; any other column
                    // type fails to unbox.
                    nActionResult = (int)dr["TSC_ActionResult"];
                    count = (int)dr["TSC_Total"];
                    // Hashtable.Add throws on a repeated key, so each action-result code may
                    // appear in at most one returned row.
                    hashTable.Add(nActionResult, count);
                    // total sums every returned row, including codes that none of the subtotals
                    // below pick up.
                    total = total + count;

                }
            }

            #region Base on the definition of spywareswmmary we can get the action result name like clean , delete...

            // Sums codes strictly above INCOMPLETE_SCAN_S up to SUCCESS_LIMIT inclusive; for
            // example, counts 3 and 4 in that range give 7. This sum is later folded into
            // nNoRequireActionSubtotal.
            for (int i = GlobalVariables.SLF_SCAN_ACTION_RESULT_INCOMPLETE_SCAN_S + 1; i <= GlobalVariables.SLF_SCAN_ACTION_RESULT_SUCCESS_LIMIT; i++)
            {
                nSuccessfulSubtotal += GetIntValueFromHashTable(ref hashTable, i);
            }

            // Sums codes strictly above INCOMPLETE_SCAN_F up to FAILURE_LIMIT inclusive; this sum
            // is added to the end of nUnsuccessfulSubtotal.
            for (int i = GlobalVariables.SLF_SCAN_ACTION_RESULT_INCOMPLETE_SCAN_F+1 ; i <=GlobalVariables.SLF_SCAN_ACTION_RESULT_FAILURE_LIMIT; i++)
            {
                nFutherActionRequiredSubtotal += GetIntValueFromHashTable(ref hashTable, i);
            }

            // Each remaining subtotal adds fixed codes; a code listed in more than one formula
            // would be counted in each.
            nCleanedSubtotal = GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_S);

            nDeletedDroppedBlockedStrippedSubtotal = GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_DELETE_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_DELETE_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_DROP_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_BLOCK_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_STRIP_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_STRIP_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_REPLACE_S);

            nQuarantinedArchivedUploadedSubtotal = GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_MOVE_S) +
                                            GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_MOVE_S) +
                                            GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_ARCHIVE_S) +
                                            GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_QUARANTINE_S) +
                                            GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_UPLOAD_S) +
                                            GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_QUARANTINE_S) + 
                                            GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_DENY_ACCESS_S);

            nPassedRenamedStampedSubtotal = GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_PASS_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_RENAME_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_LEAVE_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_RENAME_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_STAMP_S) +
                                    GetIntValueFromHashTable(ref hashTable,GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_PASS_S);

            // Reboot, unsafe-to-delete and incomplete-scan successes count as still needing
            // action, not as successful.
            nActionRequiredSubtotal = GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_REBOOT_S) +
                                  GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_UNSAFE_TO_DELETE_S) +
                                  GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_INCOMPLETE_SCAN_S);

            // Adds NA, NA_S and the success range sum from the first loop; this must run before
            // the next statement overwrites nSuccessfulSubtotal.
            nNoRequireActionSubtotal = GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_NA) + 
                                   GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_NA_S) + nSuccessfulSubtotal;

            // Final successful total is the sum of its five subcategories; for example, cleaned 2,
            // deleted 1, quarantined 0, passed 3 and no-action 4 give 10.
            nSuccessfulSubtotal = nCleanedSubtotal + nDeletedDroppedBlockedStrippedSubtotal +
                                  nQuarantinedArchivedUploadedSubtotal + nPassedRenamedStampedSubtotal + nNoRequireActionSubtotal;

            //-------F

            nUnsuccessfulSubtotal = GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_DELETE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_MOVE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_RENAME_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_UNKNOWN) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_PASS_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_LEAVE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_DELETE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_RENAME_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_MOVE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_STRIP_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_STRIP_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_REPLACE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_DROP_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_ARCHIVE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_BLOCK_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_QUARANTINE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_STAMP_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_QUARANTINE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_CLEAN_F_PASS_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_DENY_ACCESS_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_NA_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_REBOOT_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_UNSAFE_TO_DELETE_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_INCOMPLETE_SCAN_F) +
                                    GetIntValueFromHashTable(ref hashTable, GlobalVariables.SLF_SCAN_ACTION_RESULT_UPLOAD_F) + nFutherActionRequiredSubtotal;

            // nUnsuccessfulSubtotal, computed just above, already includes the failure range sum;
            // the final group total adds action-required, e.g. 2 + 5 = 7, and overwrites that
            // range sum.
            nFutherActionRequiredSubtotal = nActionRequiredSubtotal + nUnsuccessfulSubtotal;
            #endregion

            // Each key serves three roles: string-table ID for the label, key into
            // SpywareActionTypeIDMapping for the link, and selector in the switch that places the
            // node.
            resultDic.Add("iSuccessful", nSuccessfulSubtotal);
            resultDic.Add("iCleaned", nCleanedSubtotal);
            resultDic.Add("iDeletedDroppedBlockedStripped", nDeletedDroppedBlockedStrippedSubtotal);
            resultDic.Add("iQuarantinedArchivedUploaded", nQuarantinedArchivedUploadedSubtotal);
            resultDic.Add("iPassedRenamedStamped", nPassedRenamedStampedSubtotal);
            resultDic.Add("iNoRequireAction", nNoRequireActionSubtotal);
            resultDic.Add("iFutherActionRequired", nFutherActionRequiredSubtotal);
            resultDic.Add("iActionRequired", nActionRequiredSubtotal);
            resultDic.Add("iUnsuccessful", nUnsuccessfulSubtotal);
            // iTotal is the sum of all returned rows, not the sum of the two group totals, so rows
            // with codes outside the formulas count only here.
            resultDic.Add("iTotal", total);

            // A null wrapper makes labels fall back to the raw dictionary key.
            StringTableXmlWrapper stWrapper = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

            XmlDocument doc = new XmlDocument(); doc.XmlResolver = null;
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", ""));
            XmlNode chart = doc.CreateNode(XmlNodeType.Element, "chart", "");

            // The two group elements also serve as the nodes for iSuccessful and
            // iFutherActionRequired, so those totals' label, value and link attributes sit on the
            // group elements themselves.
            XmlNode successfulGroup = doc.CreateNode(XmlNodeType.Element, "group", "");
            XmlNode actionRequiredGroup = doc.CreateNode(XmlNodeType.Element, "group", "");
            XmlNode totalNode = doc.CreateNode(XmlNodeType.Element, "total", "");

            // The groups are attached before the loop so they come first under chart; totalNode is
            // attached only after the loop so it follows them.
            chart.AppendChild(successfulGroup);
            chart.AppendChild(actionRequiredGroup);

            foreach (KeyValuePair<string, int> keyvaluepair in resultDic)
            {
                XmlNode node = null;
                // The group totals and iTotal reuse the pre-created elements; every other key gets
                // a new "set" element.
                if ("iSuccessful" == keyvaluepair.Key.ToString())
                    node = successfulGroup;
                else if ("iFutherActionRequired" == keyvaluepair.Key.ToString())
                    node = actionRequiredGroup;
                else if ("iTotal" == keyvaluepair.Key.ToString())
                    node = totalNode;
                else
                    node = doc.CreateNode(XmlNodeType.Element, "set", "");

                XmlAttribute label = doc.CreateAttribute("label");
                //Add the label value
                label.Value = stWrapper == null ? keyvaluepair.Key.ToString() : stWrapper.GetDisplayNameByID(keyvaluepair.Key.ToString(), "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                node.Attributes.Append(label);

                XmlAttribute value = doc.CreateAttribute("value");
                //Add the value value
                value.Value = keyvaluepair.Value.ToString();
                node.Attributes.Append(value);

                XmlAttribute link = doc.CreateAttribute("link");
                //Add the link value
                link.Value = GetLinkString(GlobalVariables.SpywareActionTypeIDMapping[keyvaluepair.Key.ToString()], DayRange, pageApInfo, FileReferenceKey, SelectionID, keyvaluepair.Value.ToString());
                node.Attributes.Append(link);

                //If the set is in the succeeded group then append it into succeeded group,
                //otherwise try to insert it into the action required group;
                switch (keyvaluepair.Key.ToString())
                {
                    // These three nodes are already placed (the groups under chart, the total
                    // after the loop), so they are not appended here.
                    case "iSuccessful":
                    case "iFutherActionRequired":
                    case "iTotal":
                        break;
                    // The five successful subcategories become children of the successful group.
                    case "iCleaned":
                    case "iDeletedDroppedBlockedStripped":
                    case "iQuarantinedArchivedUploaded":
                    case "iPassedRenamedStamped":
                    case "iNoRequireAction":
                        successfulGroup.AppendChild(node);
                        break;
                    // Action-required and unsuccessful become children of the
                    // further-action-required group.
                    case "iActionRequired":
                    case "iUnsuccessful":
                        actionRequiredGroup.AppendChild(node);
                        break;
                    default:
                        chart.AppendChild(node);
                        break;
                }
            }

            // Adds the total after both groups, before AddGMTNode runs.
            chart.AppendChild(totalNode);

            // As in the other reports, AddGMTNode runs on the still-detached chart, so its
            // additions follow the total element.
            AddGMTNode(ref doc, ref chart, CurrentTime, startTime);

            doc.AppendChild(chart);

            return doc.InnerXml;
        }

        /// <summary>
        /// Queries the database for the content security summary counts and builds the bar chart XML.
        /// </summary>
        /// <param name="GroupType">
        /// Group type, that is to say which type will be shown in the category in the bar chart.
        /// </param>
        /// <param name="ViewType">
        /// View type, that is to say which content will be shown in the chart
        /// </param>
        /// <param name="DayRange">
        /// Define the reporting time range.
        /// </param>
        /// <param name="CurrentTime">
        /// The report endtime.
        /// </param>
        /// <returns>
        /// The chart XML.
        /// </returns>
        public string ContentSecuritySummary(WFGroupType GroupType, WFViewType ViewType,
                                        WFDayRange DayRange, DateTime CurrentTime, CALLEDOR_MembershipUser CmUser, string pageApInfo, string strWID, WFTMCMScope.TreeSelection iUserSelection, HttpRequest Request)
        {
            // Follows the same steps as AntiVirusSummary, but with ContentSecurity columns and
            // mapping and ViolationType as @Type.
            DateTime startTime = DateTime.Now;

            WFCMScope GroupHelper = new WFCMScope();
            string FileReferenceKey = GroupHelper.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // Decimal form of the selection enum, computed once for all links.
            string SelectionID = ((int)iUserSelection).ToString("d");

            DataTable result = this.WFUtility.GetParentNode();

            // Loaded before the query; in the row loop a null wrapper makes the label fall back to
            // the raw ContentSecuritytype text.
            StringTableXmlWrapper stWrapper = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), CALLEDOR_MembershipUser.CodePage);

            XmlDocument doc = new XmlDocument(); doc.XmlResolver = null;
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", ""));
            XmlNode chart = doc.CreateNode(XmlNodeType.Element, "chart", "");

            SqlCommand command = new SqlCommand();

            // Column names read below (ContentSecuritytype, ContentSecuritycount) must match what
            // this function returns.
            command.CommandText = @"select * from fn_ContentSecuritySummaryCount(@Type,@RootNodeGUID,@UserGUID,@Range,@EndTime,@ReferenceKey,@UserSelection)";
            command.Parameters.Add("@Type", SqlDbType.Int).Value = (int)WFGroupType.ViolationType;
            command.Parameters.Add("@Range", SqlDbType.Int).Value = (int)DayRange;
            command.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
            command.Parameters.Add("@UserSelection", SqlDbType.Int).Value = (int)iUserSelection;

            // Same three string parameters as the spyware query, added with their SqlDbType.
            AddCommandParameter(ref command, "@RootNodeGUID", result.Rows[0]["Guid"].ToString(), SqlDbType.Char);
            AddCommandParameter(ref command, "@UserGUID", CmUser.UserGuid.ToString(), SqlDbType.Char);
            AddCommandParameter(ref command, "@ReferenceKey", GroupHelper.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()), SqlDbType.VarChar);
            
            using (DataTable r = this.WFUtility.GetDBResult(command))
            {
                // Rows present: one node per row. None: one zero-valued, unlinked node per key of
                // ContentSecurityActionTypeIDMapping.
                if (r.Rows.Count > 0)
                {
                    foreach (DataRow dr in r.Rows)
                    {
                        XmlNode node = null;
                        // A row named "TVC_Total" becomes the "total" element; every other row
                        // becomes a "set".
                        if ("TVC_Total" != dr["ContentSecuritytype"].ToString())
                            node = doc.CreateNode(XmlNodeType.Element, "set", "");
                        else
                            node = doc.CreateNode(XmlNodeType.Element, "total", "");

                        XmlAttribute label = doc.CreateAttribute("label");
                        label.Value = stWrapper == null ? dr["ContentSecuritytype"].ToString() : stWrapper.GetDisplayNameByID(dr["ContentSecuritytype"].ToString(), "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                        node.Attributes.Append(label);

                        XmlAttribute value = doc.CreateAttribute("value");
                        value.Value = dr["ContentSecuritycount"].ToString();
                        node.Attributes.Append(value);

                        XmlAttribute link = doc.CreateAttribute("link");
                        // The row's type is mapped through ContentSecurityActionTypeIDMapping to
                        // the id passed to GetLinkString with the range, reference key, selection
                        // and count.
                        link.Value = GetLinkString(GlobalVariables.ContentSecurityActionTypeIDMapping[dr["ContentSecuritytype"].ToString()], DayRange, pageApInfo, FileReferenceKey, SelectionID, dr["ContentSecuritycount"].ToString());
                        node.Attributes.Append(link);

                        chart.AppendChild(node);
                    }
                }
                else
                {
                    // Placeholder labels are looked up by mapping key, so the chart shows the same
                    // categories with value "0".
                    foreach (string key in GlobalVariables.ContentSecurityActionTypeIDMapping.Keys)
                    {
                        XmlNode node = null;
                        if ("TVC_Total" != key)
                            node = doc.CreateNode(XmlNodeType.Element, "set", "");
                        else
                            node = doc.CreateNode(XmlNodeType.Element, "total", "");

                        XmlAttribute label = doc.CreateAttribute("label");
                        label.Value = stWrapper.GetDisplayNameByID(key, "WFCategory", GroupType.ToString(), CALLEDOR_MembershipUser.CodePage);
                        node.Attributes.Append(label);

                        XmlAttribute value = doc.CreateAttribute("value");
                        value.Value = "0";
                        node.Attributes.Append(value);

                        XmlAttribute link = doc.CreateAttribute("link");
                        // Zero-count placeholders get an empty link, matching the anti-virus
                        // report.
                        link.Value = "";
                        node.Attributes.Append(link);

                        chart.AppendChild(node);
                    }
                }
            }


            // Called before chart joins the document, as in the other two reports.
            AddGMTNode(ref doc, ref chart, CurrentTime, startTime);

            // chart becomes the root element after the declaration.
            doc.AppendChild(chart);

            // Returns the declaration and chart serialized as one string.
            return doc.InnerXml;
        }
    }
}
