/*
 * Builds XML chart documents for a reporting web page from SQL table-valued functions, and builds
 * the drill-down links those charts carry. Each chart method follows the same path: it makes a
 * reference key from the WID and user name, fills a parameterized command, runs it through
 * WFUtility, and turns each result row into a chart element with a label, a value and a link.
 * Labels are localized through a string table loaded from App_Data by the user's code page. Links
 * come from GetLinkString, which maps an action type to a template file and summary view ID before
 * MakeAdHocLink adds the scope parameters. Each chart method ends by passing the caller's time and
 * the time captured on entry to AddGMTNode, then appends the root and returns the document's
 * InnerXml. IsSettingEnabled separately asks a stored procedure whether a menu setting is on for a
 * user.
 */
namespace AlmeZo.CALLEDOR.Utilities.Reporting {
    public partial class WFReporting {
        /// <summary>
        /// Returns chart XML with one element per network virus action type and its count for the
        /// chosen day range and scope. A row whose type is "SA_Total" becomes a total element and
        /// every other row becomes a set element. When the query returns no rows, one zero-valued
        /// element per known action type is emitted instead, so the chart still shows every
        /// category. GroupType only selects the string-table group for labels; ViewType and Request
        /// are not read here.
        /// </summary>
        public string NetworkVirusSummary(AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFThreatStatistics.WFGroupType GroupType,
            AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFThreatStatistics.WFViewType ViewType, AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFDayRange DayRange,
            System.DateTime CurrentTime, AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser CmUser, string pageApInfo,
            string strWID, AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMScope.TreeSelection iUserSelection, System.Web.HttpRequest Request) {
            // Captured on entry and passed to AddGMTNode together with the caller-supplied
            // CurrentTime.
            System.DateTime presentTime = System.DateTime.Now;
            AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope aScope = new AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope();
            // This key goes into every drill-down link, and the same key is recomputed for the
            // @ReferenceKey parameter, so the query and its links use one scope.
            string strReferenceKey = aScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            // The "d" format writes the enum's integer in decimal. For example, a selection whose
            // value is 2 becomes "2". This string is passed to each link.
            string strUserSelection = ((int)iUserSelection).ToString("d");
            // Only the first row's Guid is read, so the parent-node table must hold at least one
            // row. An empty table fails at the Rows[0] index below.
            System.Data.DataTable datatable = this.WFUtility.GetParentNode();
            string strget = "";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
            strget = "select * from fn_NetworkVirusSummaryCount(@RootNodeGUID,@UserGUID,@Range,@EndTime,@ReferenceKey,@UserSelection)";
            command.CommandText = strget;
            // AddCommandParameter receives the command by ref and is used here for the
            // string-typed parameters. The integer parameters are added directly.
            AddCommandParameter(ref command, "@RootNodeGUID", datatable.Rows[0]["Guid"].ToString(), System.Data.SqlDbType.Char);
            AddCommandParameter(ref command, "@UserGUID", CmUser.UserGuid.ToString(), System.Data.SqlDbType.Char);
            command.Parameters.Add("@Range", System.Data.SqlDbType.Int).Value = (int)DayRange;
            // The end time is sent as text in the format GetSQLDateFormat returns, after
            // ToLocalTime. A Local-kind value is unchanged by that call, and an Unspecified one is
            // treated as UTC and shifted.
            command.Parameters.Add("@EndTime", System.Data.SqlDbType.VarChar).Value = CurrentTime.ToLocalTime().ToString(GetSQLDateFormat());
            AddCommandParameter(ref command, "@ReferenceKey", aScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString()), System.Data.SqlDbType.VarChar);
            command.Parameters.Add("@UserSelection", System.Data.SqlDbType.Int).Value = (int)iUserSelection;
            // Loaded once per call and reused for every label below. The null check at the first
            // label assignment lets labels fall back to the raw type IDs when no wrapper comes
            // back.
            AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.StringTableXmlWrapper stwrap = (AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.StringTableXmlWrapper)AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.XmlResourceManager.GetStringTableResource(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            System.Xml.XmlNode root = document.CreateNode(System.Xml.XmlNodeType.Element, "chart", "");
            // With the resolver cleared, the document cannot fetch external entities or DTDs
            // through a resolver.
            document.XmlResolver = null;
            // The declaration has to be the document's first child, so it is appended before the
            // root. The root is appended only after all its children are built.
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", ""));
            // The using block disposes the result table once all rows have been turned into nodes.
            using (System.Data.DataTable Dt = WFUtility.GetDBResult(command)) {
                if (Dt.Rows.Count > 0) {
                    foreach (System.Data.DataRow dr in Dt.Rows) {

                        System.Xml.XmlNode nodeNew = null;
                        // "SA_Total" is the one type that is rendered as a total element rather
                        // than a set.
                        if ("SA_Total" != dr["NetworkVirustype"].ToString())
                        {
                            nodeNew = document.CreateNode(System.Xml.XmlNodeType.Element, "set", "");
                        }
                        else
                        {
                            nodeNew = document.CreateNode(System.Xml.XmlNodeType.Element, "total", "");
                        }
                        System.Xml.XmlAttribute attr = document.CreateAttribute("label");
                        // Labels are looked up by type ID in the "WFCategory" section, under the
                        // group named by GroupType and the user's code page. Without a string
                        // table, the raw type ID is shown.
                        attr.Value = (stwrap == null) ? dr["NetworkVirustype"].ToString() :
                            stwrap.GetDisplayNameByID(dr["NetworkVirustype"].ToString(),
                            "WFCategory", GroupType.ToString(),
                            AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
                        nodeNew.Attributes.Append(attr);
                        System.Xml.XmlAttribute attr1 = document.CreateAttribute("value");
                        attr1.Value = dr["NetworkViruscount"].ToString();
                        nodeNew.Attributes.Append(attr1);
                        System.Xml.XmlAttribute attr2 = document.CreateAttribute("link");
                        // The row's type ID is translated through NetworkVirusActionTypeIDMapping
                        // into the action-type constant that GetLinkString switches on. The row
                        // count is forwarded so MakeAdHocLink can use it.
                        attr2.Value = GetLinkString(GlobalVariables.NetworkVirusActionTypeIDMapping[dr["NetworkVirustype"].ToString()],
                                      DayRange, pageApInfo, strReferenceKey, strUserSelection, dr["NetworkViruscount"].ToString());
                        nodeNew.Attributes.Append(attr2);
                        root.AppendChild(nodeNew);
                    }
                }
                else {
                    // This is the fallback for an empty result. It emits one element per mapping
                    // key, in the mapping's key order, each with value "0" and an empty link, so
                    // no drill-down is offered for counts that were not returned.
                    foreach (string strType in GlobalVariables.NetworkVirusActionTypeIDMapping.Keys)
                    {
                        System.Xml.XmlNode nodeNew = null;
                        if ("SA_Total" != strType)
                        {
                            nodeNew = document.CreateNode(System.Xml.XmlNodeType.Element, "set", "");
                        }
                        else
                        {
                            nodeNew = document.CreateNode(System.Xml.XmlNodeType.Element, "total", "");
                        }
                        System.Xml.XmlAttribute attr = document.CreateAttribute("label");
                        // Unlike the row branch, this label lookup has no fallback for a missing
                        // string table.
                        attr.Value = stwrap.GetDisplayNameByID(strType, "WFCategory", GroupType.ToString(), AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
                        nodeNew.Attributes.Append(attr);
                        System.Xml.XmlAttribute attr1 = document.CreateAttribute("value");
                        attr1.Value = "0";
                        nodeNew.Attributes.Append(attr1);
                        System.Xml.XmlAttribute attr2 = document.CreateAttribute("link");
                        attr2.Value = "";
                        nodeNew.Attributes.Append(attr2);
                        root.AppendChild(nodeNew);
                    }
                }
            }

            // AddGMTNode receives the document and root by ref and is called before the root is
            // attached. Any time information it adds therefore lands inside the chart element.
            AddGMTNode(ref document, ref root, CurrentTime, presentTime);
            document.AppendChild(root);
            // InnerXml serializes the whole document, including the UTF-8 declaration added above.
            return document.InnerXml;
        }
        /// <summary>
        /// Returns chart XML with a single labeled group holding one set per row from
        /// fn_ViolationStatusCount. Each set carries a fixed "ServiceViolations" label, the row's
        /// last-update date, its total count and a drill-down link. The scope parameters are built
        /// the same way as in NetworkVirusSummary.
        /// </summary>
        public string ViolationStatus(AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFThreatStatistics.WFGroupType GroupType,
            AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFThreatStatistics.WFViewType ViewType, AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFDayRange DayRange,
            System.DateTime CurrentTime, AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser CmUser, string pageApInfo,
            string strWID, AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMScope.TreeSelection iUserSelection, System.Web.HttpRequest Request) {
            System.DateTime presentTime = System.DateTime.Now;
            AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope aScope = new AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope();
            string strReferenceKey = aScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string strUserSelection = ((int)iUserSelection).ToString("d");
            System.Data.DataTable datatable = this.WFUtility.GetParentNode();
            // string.Format is given no arguments here, so the text is used exactly as written.
            string strget = string.Format("select * from fn_ViolationStatusCount(@RootNodeGUID, @UserGUID, @Range, @EndTime, @ReferenceKey, @UserSelection)");
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
            command.CommandText = strget;
            // Needs at least one parent-node row, as in NetworkVirusSummary.
            command.Parameters.Add("@RootNodeGUID", System.Data.SqlDbType.Char).Value = datatable.Rows[0]["Guid"].ToString();
            command.Parameters.Add("@UserGUID", System.Data.SqlDbType.Char).Value = CmUser.UserGuid.ToString();
            command.Parameters.Add("@Range", System.Data.SqlDbType.Int).Value = (int)DayRange;
            // The formatted end-time string is assigned to a DateTime-typed parameter. Its
            // conversion therefore depends on the provider parsing the text produced by
            // GetSQLDateFormat.
            command.Parameters.Add("@EndTime", System.Data.SqlDbType.DateTime).Value = CurrentTime.ToLocalTime().ToString(GetSQLDateFormat());
            command.Parameters.Add("@ReferenceKey", System.Data.SqlDbType.VarChar).Value = aScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            command.Parameters.Add("@UserSelection", System.Data.SqlDbType.Int).Value = ((int)iUserSelection);
            AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.StringTableXmlWrapper stwrap = (AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.StringTableXmlWrapper)AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.XmlResourceManager.GetStringTableResource(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/StringTable.xml"), AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            System.Xml.XmlNode root = document.CreateNode(System.Xml.XmlNodeType.Element, "chart", "");
            // Every set from the query is placed under this group rather than directly under the
            // chart root.
            System.Xml.XmlNode fatherNode = document.CreateNode(System.Xml.XmlNodeType.Element, "group", "");
            System.Xml.XmlAttribute attr = document.CreateAttribute("label");
            // Falls back to the literal ID "ViolationGroup" when no string table was loaded.
            attr.Value = (stwrap == null) ? "ViolationGroup" : stwrap.GetDisplayNameByID("ViolationGroup", "WFCategory", GroupType.ToString(), AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
            fatherNode.Attributes.Append(attr);
            document.XmlResolver = null;
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", ""));
            // An empty result still yields the group node with no sets, unlike the fixed
            // zero-filled categories in NetworkVirusSummary.
            using (System.Data.DataTable Dt = WFUtility.GetDBResult(command)) {
                foreach (System.Data.DataRow dr in Dt.Rows) {
                    System.Xml.XmlNode nodeNew = document.CreateNode(System.Xml.XmlNodeType.Element, "set", "");
                    System.Xml.XmlAttribute nodeNameAttr = document.CreateAttribute("label");
                    nodeNameAttr.Value = stwrap.GetDisplayNameByID("ServiceViolations", "WFCategory", GroupType.ToString(), AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
                    nodeNew.Attributes.Append(nodeNameAttr);

                    System.Xml.XmlAttribute attr1 = document.CreateAttribute("date");
                    // A NULL last-update date shows the localized "NotAvailable" text instead of
                    // an empty date.
                    attr1.Value = dr["SVS_LastUpdated"] != System.DBNull.Value ? dr["SVS_LastUpdated"].ToString() : stwrap.GetDisplayNameByID("NotAvailable", "WFCategory", GroupType.ToString(), AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser.CodePage);
                    nodeNew.Attributes.Append(attr1);
                    System.Xml.XmlAttribute attr2 = document.CreateAttribute("value");
                    // A NULL total is shown as "0", so the chart always gets a numeric value.
                    attr2.Value = dr["SVS_Total_Count"] != System.DBNull.Value ? dr["SVS_Total_Count"].ToString() : "0";

                    nodeNew.Attributes.Append(attr2);
                    System.Xml.XmlAttribute attr3 = document.CreateAttribute("link");
                    // A link is built only when the total is not NULL. It then uses the
                    // service-violation action type, which GetLinkString maps to
                    // ServiceViolationCount.xml, and passes along the value just stored.
                    attr3.Value = dr["SVS_Total_Count"] != System.DBNull.Value ? GetLinkString(GlobalVariables.XCH_ID_SERVICE_VIOLATIONS, DayRange, pageApInfo, strReferenceKey, strUserSelection, attr2.Value) : "";
                    nodeNew.Attributes.Append(attr3);
                    fatherNode.AppendChild(nodeNew);
                }
            }
            // The group is attached only after its sets are built, and before the time node is
            // added.
            root.AppendChild(fatherNode);

            AddGMTNode(ref document, ref root, CurrentTime, presentTime);
            document.AppendChild(root);
            return document.InnerXml;
        }

        /// <summary>
        /// Builds the drill-down URL for one chart item. Each action-type constant picks an ad hoc
        /// query template file and a summary view ID shared by its family, such as virus, spyware,
        /// violation, web security, network virus, service violation or PFW. Matching uses string
        /// value equality and stops at the first hit, so a null or unrecognized type falls through
        /// to the file-base-scan defaults at the end. The View parameter is always "SummaryPage".
        /// </summary>
        public string GetLinkString(string wstrActionType, AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFDayRange DayRange, string strEncodeApInfo, string strReferenceKey, string strUserSelection, string WFCount)
        {
            string strTemplateFileName = null;
            string strLink = null;
            string strXchSummaryViewID = null;
            string tstrXchSummaryView = "SummaryPage";

            // Each family's template names follow its own prefix, such as VirusFoundIn,
            // SpywareFoundIn or ViolationFoundIn. Adding a new action type means adding a branch
            // before the final else.
            if (wstrActionType == GlobalVariables.XCH_ID_CLEANED)
            {
                strTemplateFileName = "VirusFoundInCleaned.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_DELETED)
            {
                strTemplateFileName = "VirusFoundInDeleted.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_ACCESSDENY)
            {
                strTemplateFileName = "VirusFoundInAccessDenied.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_MOVE)
            {
                strTemplateFileName = "VirusFoundInMove.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PASS)
            {
                strTemplateFileName = "VirusFoundInPass.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_RENAME)
            {
                strTemplateFileName = "VirusFoundInRename.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_FAILED)
            {
                strTemplateFileName = "VirusFoundInFailed.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_OTHER)
            {
                strTemplateFileName = "VirusFoundInOther.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_TOTAL)
            {
                strTemplateFileName = "VirusFoundInTotal.xml";
                strXchSummaryViewID = "SummaryToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_SUCCESSFUL)
            {
                strTemplateFileName = "SpywareFoundInSuccessful.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_CLEANED)
            {
                strTemplateFileName = "SpywareFoundInCleaned.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_DELETED_DROPPED_BLOCKED_STRIPPED)
            {
                strTemplateFileName = "SpywareFoundInDeletedDroppedBlockedStripped.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_QUARANTINED_ARCHIVED_UPLOADED)
            {
                strTemplateFileName = "SpywareFoundInQuarantinedArchivedUploaded.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_PASSED_RENAMED_STAMPED)
            {
                strTemplateFileName = "SpywareFoundInPassedRenamedStamped.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_NO_REQUIRED_ACTION)
            {
                strTemplateFileName = "SpywareFoundInNoRequiredAction.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_FURTHER_ACTION_REQUIRED)
            {
                strTemplateFileName = "SpywareFoundInFurtherActionRequired.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_ACTION_REQUIRED)
            {
                strTemplateFileName = "SpywareFoundInActionRequired.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_UNSUCCESSFUL)
            {
                strTemplateFileName = "SpywareFoundInUnsuccessful.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SPYWARE_TOTAL)
            {
                strTemplateFileName = "SpywareFoundInTotal.xml";
                strXchSummaryViewID = "SpywareToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_DELETED)
            {
                strTemplateFileName = "ViolationFoundInDeleted.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_STRIPT)
            {
                strTemplateFileName = "ViolationFoundInStript.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_FORWARD)
            {
                strTemplateFileName = "ViolationFoundInForward.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_DELIVER)
            {
                strTemplateFileName = "ViolationFoundInDeliver.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_POSTPONE)
            {
                strTemplateFileName = "ViolationFoundInPostpone.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_QUARANTINE)
            {
                strTemplateFileName = "ViolationFoundInQuarantine.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_OTHER)
            {
                strTemplateFileName = "ViolationFoundInOther.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SECURITY_TOTAL)
            {
                strTemplateFileName = "ViolationFoundInTotal.xml";
                strXchSummaryViewID = "ViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_FILENAME)
            {
                strTemplateFileName = "WebSecurityViolationFileName.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_MAIL)
            {
                strTemplateFileName = "WebSecurityViolationMail.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_SERVER)
            {
                strTemplateFileName = "WebSecurityViolationServer.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_URL)
            {
                strTemplateFileName = "WebSecurityViolationURL.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_SCRIPT)
            {
                strTemplateFileName = "WebSecurityViolationScript.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_FILETYPE)
            {
                strTemplateFileName = "WebSecurityViolationFileType.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_USERDEFINE)
            {
                strTemplateFileName = "WebSecurityViolationUserDefine.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_SERVERDEFINE)
            {
                strTemplateFileName = "WebSecurityViolationServerDefine.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_WEBPOLICY)
            {
                strTemplateFileName = "WebSecurityViolationWebPolicy.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_FILEBLOCKING)
            {
                strTemplateFileName = "WebSecurityViolationFileBlocking.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_MOBILECODE)
            {
                strTemplateFileName = "WebSecurityViolationMobileCode.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_SCANPOLICY)
            {
                strTemplateFileName = "WebSecurityViolationScanPolicy.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_URLBLOCKING)
            {
                strTemplateFileName = "WebSecurityViolationUrlBlocking.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_WEBREPUTATION)
            {
                strTemplateFileName = "WebSecurityViolationWebReputation.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_URLFILTERING)
            {
                strTemplateFileName = "WebSecurityViolationURLFiltering.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_ANTISPYWARE)
            {
                strTemplateFileName = "WebSecurityViolationAntiSpyware.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_ANTIPHARMING)
            {
                strTemplateFileName = "WebSecurityViolationAntiPharming.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_ANTIPHISHING)
            {
                strTemplateFileName = "WebSecurityViolationAntiPhishing.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_PHISHSITE)
            {
                strTemplateFileName = "WebSecurityViolationPhishSite.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_PHISHPATTERN)
            {
                strTemplateFileName = "WebSecurityViolationPhishPattern.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_CLIENTPOLICY)
            {
                strTemplateFileName = "WebSecurityViolationClientPolicy.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_OTHER)
            {
                strTemplateFileName = "WebSecurityViolationOther.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_WEB_SECURITY_TOTAL)
            {
                strTemplateFileName = "WebSecurityViolationTotal.xml";
                strXchSummaryViewID = "WebSecurityToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_NETWORK_VIRUS_PASS)
            {
                strTemplateFileName = "NetworkVirusFoundInPass.xml";
                strXchSummaryViewID = "NetworkVirusToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_NETWORK_VIRUS_DROP)
            {
                strTemplateFileName = "NetworkVirusFoundInDrop.xml";
                strXchSummaryViewID = "NetworkVirusToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_NETWORK_VIRUS_QUARANTINE)
            {
                strTemplateFileName = "NetworkVirusFoundInQuarantine.xml";
                strXchSummaryViewID = "NetworkVirusToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_NETWORK_VIRUS_OTHER)
            {
                strTemplateFileName = "NetworkVirusFoundInOther.xml";
                strXchSummaryViewID = "NetworkVirusToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_NETWORK_VIRUS_TOTAL)
            {
                strTemplateFileName = "NetworkVirusFoundInTotal.xml";
                strXchSummaryViewID = "NetworkVirusToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_SERVICE_VIOLATIONS)
            {
                strTemplateFileName = "ServiceViolationCount.xml";
                strXchSummaryViewID = "ServiceViolationToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_UNKNOWN)
            {
                strTemplateFileName = "PFWFoundInUnknown.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_ACCEPTED)
            {
                strTemplateFileName = "PFWFoundInAccepted.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_DROPPED)
            {
                strTemplateFileName = "PFWFoundInDropped.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_REJECTED)
            {
                strTemplateFileName = "PFWFoundInRejected.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_RESET)
            {
                strTemplateFileName = "PFWFoundInReset.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_ASKED)
            {
                strTemplateFileName = "PFWFoundInAsked.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else if (wstrActionType == GlobalVariables.XCH_ID_PFW_TOTAL)
            {
                strTemplateFileName = "PFWFoundInTotal.xml";
                strXchSummaryViewID = "PFWToExport";
            }
            else
            {
                // This catch-all also covers any action type that no branch above matches.
                strTemplateFileName = "VirusFoundInFileBaseScan.xml";
                strXchSummaryViewID = "SummaryToExportBase";
            }

            // Example: for the network-virus pass action with a day range whose integer value is
            // 7, the result is
            // "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=SummaryPage&TemplateFileName=NetworkVirusFoundInPass.xml&dayrange=7&SummaryViewID=NetworkVirusToExport".
            // This is before MakeAdHocLink runs.
            strLink = string.Format("{0}{1}&TemplateFileName={2}&dayrange={3}&SummaryViewID={4}",
                "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=", tstrXchSummaryView, strTemplateFileName, (int)DayRange, strXchSummaryViewID);

            // The link is passed by ref so MakeAdHocLink can extend it with the reference key, the
            // user selection and the count.
            MakeAdHocLink(ref strLink, strReferenceKey, strUserSelection, WFCount);
            return strLink;
        }

        /// <summary>
        /// Asks the dbo.sp_IsSettingEnabled stored procedure whether the menu setting with the
        /// given ID is enabled for the user, and logs entry and outcome at debug level.
        /// </summary>
        protected bool IsSettingEnabled(AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser CmUser, int menuSettingID)
        {
            m_log.Debug(string.Format(" IsSettingEnabled Enter"));
            bool isEnable = false;
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
            {
                cmd.CommandText = "dbo.sp_IsSettingEnabled";
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("@UserGuid", System.Data.SqlDbType.Char).Value = CmUser.UserGuid;
                cmd.Parameters.Add("@MenuID", System.Data.SqlDbType.Int).Value = menuSettingID;
                // Convert.ToBoolean maps the scalar result as follows. A null reference gives
                // false, a number gives true when nonzero, and a string must read "True" or
                // "False". Other values, including DBNull, throw.
                isEnable = System.Convert.ToBoolean(WFUtility.GetDBScalarResult(cmd));
            }
            // The logged status is the converted value, so it matches exactly what the caller
            // receives.
            m_log.Debug(string.Format("The MenuID {0} enable status : {1} for UserID : {2}", menuSettingID, (isEnable ? "true" : "false"), CmUser.UserGuid.ToString()));
            return isEnable;
        }

        /// <summary>
        /// Returns multi-series line-chart XML for the top threats over the day range. The
        /// categories are the dates, and there is one dataset per threat name with a per-date count
        /// and a drill-down link filtered by that name. The code expects the function's rows to be
        /// ordered so that all rows for one name are contiguous and every name covers the same
        /// dates in the same order.
        /// </summary>
        public string TopXThreatTrail(AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTopXThreat.WFGroupType GroupType,
            AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTopXThreat.WFTopValue TopX, AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFDayRange DayRange,
            System.DateTime CurrentTime, AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership.CALLEDOR_MembershipUser CmUser, string strWID,
            AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMScope.TreeSelection iUserSelection, System.Web.HttpRequest Request) {
            System.DateTime presentTime = System.DateTime.Now;
            AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope aScope = new AlmeZo.CALLEDOR.Utilities.CMScope.WFCMScope();
            string strReferenceKey = aScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            string strUserSelection= ((int)iUserSelection).ToString("d");
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            // @Rank receives the integer value of TopX, which limits how many threats the function
            // returns.
            string strSQLCmd = @"select * from fn_CALLEDOR_GetTopThreatTrail(@Rank,@Range,@EndTime,@UserGuid,@ReferenceKey,@UserSelection);";
            cmd.CommandText = strSQLCmd;
            cmd.Parameters.Add("@Rank", System.Data.SqlDbType.Int).Value = (int)TopX;
            cmd.Parameters.Add("@Range", System.Data.SqlDbType.Int).Value = (int)DayRange;
            // Unlike the summary methods, the end time is sent here as a DateTime value, not as
            // formatted text.
            cmd.Parameters.Add("@EndTime", System.Data.SqlDbType.DateTime).Value = CurrentTime.ToLocalTime();
            cmd.Parameters.Add("@UserGuid", System.Data.SqlDbType.Char).Value = CmUser.UserGuid;
            cmd.Parameters.Add("@ReferenceKey", System.Data.SqlDbType.VarChar).Value = aScope.MakeReferenceKey(strWID.ToString(), CmUser.UserName.ToString());
            cmd.Parameters.Add("@UserSelection", System.Data.SqlDbType.Int).Value = (int)iUserSelection;
            // This table is not wrapped in a using block, so it stays alive for both passes below.
            System.Data.DataTable dtResult = this.WFUtility.GetDBResult(cmd);
            AlmeZo.CALLEDOR.Utilities.WFUtility.WFXML wfXML = new AlmeZo.CALLEDOR.Utilities.WFUtility.WFXML();
            System.Xml.XmlDocument document = wfXML.CreateXMLDoc();
            System.Xml.XmlNode chartNode = wfXML.CreateXMLNode(ref document, "chart");
            // The axis and legend captions are fixed English text and are not looked up in the
            // string table.
            wfXML.CreateAttribute(ref document, ref chartNode, "xAxisName", "Date");
            wfXML.CreateAttribute(ref document, ref chartNode, "yAxisName", "Count");
            wfXML.CreateAttribute(ref document, ref chartNode, "legendCaption", "Threat Name");
            // The first pass collects category labels only from the first run of rows sharing a
            // name. It stops at the first different name.
            string strOldName = "";
            System.Xml.XmlNode CategoriesNode = wfXML.CreateXMLNode(ref document, "categories");
            foreach (System.Data.DataRow dr in dtResult.Rows) {
                // If the first row's name is empty, strOldName stays empty and this branch fires
                // again on the next row. The empty-name rows' dates are then also listed before
                // the first non-empty name is adopted.
                if (strOldName.Length == 0) {
                    strOldName = dr["Name"].ToString();
                }
                if (strOldName != dr["Name"].ToString()) {
                    break;
                }
                System.Xml.XmlNode NewNode = wfXML.CreateXMLNode(ref document, "category");
                // Each date label is formatted with WFUtility's short date format, so its count
                // and order match the first threat's rows.
                wfXML.CreateAttribute(ref document, ref NewNode, "label", System.Convert.ToDateTime(dr["Date"]).ToString(this.WFUtility.GetShortDateFormat()));
                CategoriesNode.AppendChild(NewNode);
            }
            chartNode.AppendChild(CategoriesNode);
            System.Xml.XmlNode FatherNode = null;
            // Reset to null rather than an empty string, so the first row always starts a new
            // dataset. A DBNull name renders as "" and never equals null.
            strOldName = null;
            int i = 0;
            System.Data.DataRow drRow = null;
            // The second pass walks the rows once. The inner loop advances i through one
            // contiguous run of a name, and the outer loop then starts the next run at the row
            // that ended it.
            while (i < dtResult.Rows.Count) {
                drRow = dtResult.Rows[i];
                // Because the inner loop consumes a whole run, this comparison is true on every
                // outer iteration. A name appearing in two separate runs would yield two datasets.
                if (strOldName != drRow["Name"].ToString()) {
                    strOldName = drRow["Name"].ToString();
                    FatherNode = wfXML.CreateXMLNode(ref document, "dataset");
                    // Example: rows (A,d1,5), (A,d2,3), (B,d1,1), (B,d2,0) produce categories d1
                    // and d2, a dataset A with values 5 and 3, and a dataset B with values 1 and
                    // 0.
                    while (i < dtResult.Rows.Count) {
                        drRow = dtResult.Rows[i];
                        if (strOldName != drRow["Name"].ToString()) {
                            break;
                        }
                        System.Xml.XmlNode tmpNode = wfXML.CreateXMLNode(ref document, "set");
                        wfXML.CreateAttribute(ref document, ref tmpNode, "value", drRow["Count"].ToString());
                        FatherNode.AppendChild(tmpNode);
                        i++;
                    }
                    // The series name and link attributes are added after the set children, and
                    // both describe the run just read.
                    wfXML.CreateAttribute(ref document, ref FatherNode, "seriesName", strOldName);
                    string encodedVirusName = string.Empty;
                    byte[] encbuff = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(strOldName);
                    // The name is turned into UTF-8 bytes and Base64 encoded, and the result is
                    // URL-encoded because Base64 can contain +, / and =. For example, "Ab" becomes
                    // "QWI=" and then "QWI%3d".
                    encodedVirusName = System.Web.HttpUtility.UrlEncode(System.Convert.ToBase64String(encbuff));
                    // Here View is the group type name rather than "SummaryPage", and no template
                    // file is given. The link filters by the encoded threat name instead.
                    string getStr = "/webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action=WF&View=" + GroupType.ToString() + "&dayrange=" + (int)DayRange + "&virusname=" + encodedVirusName;
                    // An empty string is passed as the count, unlike the summary charts, which
                    // pass the row count.
                    MakeAdHocLink(ref getStr, strReferenceKey, strUserSelection, "");
                    wfXML.CreateAttribute(ref document, ref FatherNode, "link", getStr);
                    chartNode.AppendChild(FatherNode);
                }
            }
            // AppendChild first removes a node from its current parent. The last dataset, already
            // the chart's last child, stays where it is.
            if (FatherNode != null) {
                chartNode.AppendChild(FatherNode);
            }
            // The time information is added after all datasets, and before the chart element is
            // attached to the document.
            AddGMTNode(ref document, ref chartNode, CurrentTime, presentTime);
            document.AppendChild(chartNode);
            return document.InnerXml;
        }
    }
}
