/*
 * Tests the dashboard widgets through WFReportingHandler.ashx in the hosted console. Each class
 * seeds its own rows once, inside a Lazy that also signs in and returns the session cookie; the
 * rows are inserted on the first test that needs them and reused by the rest of the class.
 * Requests carry a fixed TIME that ends each widget's D-day window, and the seeded log times lie
 * at known distances before it, so every count can be predicted. The C&C tests pass the current
 * time instead, because their logs are stamped with the current day. Answers are XML or JSON text,
 * checked by substring and by regular expression.
 */
using System;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>The dashboard widgets through their entry, WFReportingHandler.ashx, in the hosted console.</summary>
    public class WidgetTests
    {
        const string Root = "00000000-0000-0000-0000-000000000001";
        /// <summary>
        /// Two tree nodes whose virus logs the summary widgets count; new GUIDs keep them apart
        /// from other classes' rows.
        /// </summary>
        static readonly string osce = Guid.NewGuid().ToString().ToUpper(), dsm = Guid.NewGuid().ToString().ToUpper();
        static readonly Lazy<string> cookie = new Lazy<string>(() =>
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
                // The first node gets two virus logs on the request's day, one cleaned and one
                // deleted. The second node gets one log five days earlier and one more than a
                // month earlier, beyond every window used here. The first node also gets one
                // dropped firewall log from the day before.
                new SqlCommand("EXEC sp_ACL_DM_InsertTreeNode '" + osce + "', 2, 'OSCE-W', '" + Root + "', ''; EXEC sp_ACL_DM_InsertTreeNode '" + dsm + "', 2, 'DSM-W', '" + Root + "', '';"
                    + "INSERT INTO tb_VirusLog VALUES ('" + osce + "', '2030-01-10 08:00:00', 'EICAR-W', 'VLF_CleanSuccess'), ('" + osce + "', '2030-01-10 09:00:00', 'EICAR-W', 'VLF_DeleteSuccess'),"
                    + " ('" + dsm + "', '2030-01-05 09:00:00', 'WORM-W', 'VLF_CleanSuccess'), ('" + dsm + "', '2029-12-01 09:00:00', 'WORM-W', 'VLF_CleanSuccess');"
                    + "INSERT INTO tb_PersonalFirewallLog VALUES ('" + osce + "', '2030-01-09 07:00:00', 'PFW_Dropped')", conn).ExecuteNonQuery();
            }
            string session = null;
            int status;
            Assert.Equal("OK", SignInTests.SignIn(ref session, "root", "calledor", out status));
            return session;
        });

        /// <summary>
        /// An empty session means the class's signed-in cookie; null or any other value is sent as
        /// given, so tests can try a missing or forged session. Every query gets the fixed TIME
        /// appended.
        /// </summary>
        static string Widget(string query, out int status, string session = "")
        {
            string c = session == "" ? cookie.Value : session;
            return WebHost.Console.Get("WFReportingHandler.ashx", query + "&TIME=2030-01-10T12:00:00", ref c, out status);
        }

        static string Value(string xml, string element, string label)
        {
            // Takes the number from the element with that label; if there is no match it returns
            // an empty string, so a missing element fails the equality check.
            return Regex.Match(xml, "<" + element + " label=\"" + label + "\" value=\"(\\d+)\"").Groups[1].Value;
        }

        [Fact]
        public void SummaryAndThreatWidgetsCountTheLogsOfTheirWindow()
        {
            int status;
            // A one-day window holds only the request day's two logs: one cleaned and one deleted.
            string oneDay = Widget("T=3&D=1&WID=av&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status);
            Assert.Equal(200, status);
            Assert.Equal("1", Value(oneDay, "set", "Cleaned"));
            Assert.Equal("1", Value(oneDay, "set", "Deleted"));
            Assert.Equal("2", Value(oneDay, "total", "Total"));
            // Seven days also take in the second node's log from five days before, for a total of
            // 3; the older log is still outside.
            Assert.Equal("3", Value(Widget("T=3&D=7&WID=av&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status), "total", "Total"));
            // The firewall log from the day before counts under Dropped.
            Assert.Equal("1", Value(Widget("T=40&D=7&WID=pfw&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status), "set", "Dropped"));

            // Over 30 days, the first virus name counts twice and the second once, because its
            // older log is about 40 days back; the first name is listed first.
            string top = Widget("T=57&D=30&WID=top&SELECTION=ALL&G=TopVirus&TOPX=Top5", out status);
            Assert.Matches("<set label=\"EICAR-W\" value=\"2\".*<set label=\"WORM-W\" value=\"1\"", top);
            string overTime = Widget("T=56&D=7&WID=ts&SELECTION=ALL&G=ViolationType&V=OverTimeViewType&SORTDIRECTION=ASC&SORTFIELD=", out status);
            // The seven-day categories start six days before the request day and are labelled
            // month/day.
            Assert.Contains("<category label=\"01/04\" infectedTime=\"01/04/2030\" />", overTime);
            // One set per day: the single firewall log falls in the sixth slot, the day before the
            // request day.
            Assert.Contains("<dataset seriesName=\"Firewall violations\" AggID=\"3\"><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"1\" /><set value=\"0\" /></dataset>", overTime);
            Assert.Contains("AggID=\"5\"", overTime);
        }

        [Fact]
        public void ScopeIsSavedReadAndCounted()
        {
            int status;
            // SCOPE=post saves ENTITY as the scope of widget id "scoped"; errcode 0 means it was
            // saved.
            Assert.Contains("errcode=\"0\"", Widget("T=3&WID=scoped&SCOPE=post&ENTITY=" + dsm, out status));
            // SCOPE=get returns the saved scope as XML, with the node's display name.
            Assert.Equal("<CMScope WID=\"scoped\"><Node Guid=\"" + dsm + "\" Name=\"DSM-W\" /></CMScope>", Widget("T=3&WID=scoped&SCOPE=get", out status));
            string scoped = Widget("T=3&D=7&WID=scoped&SELECTION=UserView&G=OverallThreat&V=LocalViewType", out status);
            // UserView counts only the saved scope: the second node's single log within seven
            // days.
            Assert.Equal("1", Value(scoped, "total", "Total"));
        }

        [Fact]
        public void RequestsWithoutSessionOrKnownTypeAreTurnedAway()
        {
            int status;
            // No cookie means the request is turned away as signed out.
            Assert.Equal("Signed out", Widget("T=3&D=1&WID=av", out status, null));
            // A session id the server never issued is turned away in the same way.
            Assert.Equal("Signed out", Widget("T=3&D=1&WID=av", out status, "ASP_NET_SessionId=madeup"));
            // The real session value works under the ASP_NET_SessionId name, just like the login
            // cookie.
            Assert.Equal("2", Value(Widget("T=3&D=1&WID=av&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status, "ASP_NET_SessionId=" + cookie.Value.Split('=')[1]), "total", "Total"));
            // An unknown T is named in the answer, which comes with status 400.
            Assert.Contains("Unknown widget request type: 999", Widget("T=999&D=1", out status));
            Assert.Equal(400, status);
        }
    }
}

namespace CALLEDOR.Tests
{
    /// <summary>Status, compliance, SPN, directory and policy widgets, on a folder of their own (the widgets' scope).</summary>
    public class WidgetStatusTests
    {
        const string Root = "00000000-0000-0000-0000-000000000001";
        /// <summary>
        /// A folder under the root, a node under the folder, and two endpoints under that node,
        /// each with a new GUID.
        /// </summary>
        static readonly string folder = Guid.NewGuid().ToString().ToUpper(), server = Guid.NewGuid().ToString().ToUpper(),
            online = Guid.NewGuid().ToString().ToUpper(), offline = Guid.NewGuid().ToString().ToUpper();
        static readonly Lazy<string> cookie = new Lazy<string>(() =>
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
                // The server node and the first endpoint get connection status 0 and build 5, and
                // the second endpoint gets status 2 and build 4. The seed also adds a virus log on
                // the first endpoint on the request day, a top-malware row, an OU relation, an AD
                // server row, a policy on the folder, and policy entries for both endpoints.
                new SqlCommand("EXEC sp_ACL_DM_InsertTreeNode '" + folder + "', 1, 'Branch-S', '" + Root + "', ''; EXEC sp_ACL_DM_InsertTreeNode '" + server + "', 2, 'OSCE-S', '" + folder + "', '';"
                    + "EXEC sp_ACL_DM_InsertTreeNode '" + online + "', 4, 'PC-S1', '" + server + "', ''; EXEC sp_ACL_DM_InsertTreeNode '" + offline + "', 4, 'PC-S2', '" + server + "', '';"
                    + "UPDATE tb_TreeNode SET ProductType = 1 WHERE Guid IN ('" + server + "', '" + online + "', '" + offline + "');"
                    + "INSERT INTO tb_EntityInfo (EntityGuid, ConnectionStatus, ProductVersion, ProductLanguage, ProductBuildNumber) VALUES ('" + server + "', 0, '1.0', 'en', 5), ('" + online + "', 0, '1.0', 'en', 5), ('" + offline + "', 2, '1.0', 'en', 4);"
                    + "INSERT INTO tb_VirusLog VALUES ('" + online + "', '2030-02-10 08:00:00', 'MAL-S', 'VLF_CleanSuccess');"
                    + "INSERT INTO tb_SPNTopMalware VALUES ('MAL-S', 4321, '2030-02-09 00:00:00');"
                    + "INSERT INTO tb_ADOuComputerRelation VALUES ('33333333-0000-0000-0000-000000000001', 'DC=test', 'OU-S', '1');"
                    + "INSERT INTO tb_ADServerSetting (Type, Host, DisplayName) VALUES (1, '127.0.0.1', 'ad-s');"
                    + "INSERT INTO tb_Policy VALUES ('" + folder + "', 'Policy-S', '1', 3, 0, 0);"
                    + "INSERT INTO tb_EntityPolicyInfo VALUES ('" + online + "', '1', '" + folder + "', 1, 0), ('" + offline + "', '1', '" + folder + "', 1, 0)", conn).ExecuteNonQuery();
            }
            string session = null;
            int status;
            Assert.Equal("OK", SignInTests.SignIn(ref session, "root", "calledor", out status));
            // Saves the folder as the scope of widget s before any test runs, so a UserView
            // selection covers only this subtree.
            Widget("T=3&SCOPE=post&ENTITY=" + folder, session);
            return session;
        });

        static string Widget(string query, string session = null)
        {
            string c = session ?? cookie.Value;
            int status;
            // Every request uses widget id s and a fixed sort; the selection is UserView unless
            // the query sets its own.
            string answer = WebHost.Console.Get("WFReportingHandler.ashx", query + "&WID=s&SORTDIRECTION=ASC&SORTFIELD=&TIME=2030-02-10T12:00:00"
                + (query.Contains("SELECTION=") ? "" : "&SELECTION=UserView"), ref c, out status);
            return answer;
        }

        static void Feedback(string value)
        {
            // Sets the feedback parameter in the installed SystemConfiguration.xml through
            // ConfigUpdateTool; the SPN widget's answer follows this value.
            ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly, "-f", System.IO.Path.Combine(Install.Folder, "SystemConfiguration.xml"),
                "-x", "/SystemConfiguration/Parameter[@Name='m_iSPNFeedbackEnable']/@Value", "-v", value);
        }

        [Fact]
        public void ApplicationStatusAndComplianceCountTheScope()
        {
            // On the client side, the server node counts one endpoint as online.
            Assert.Contains("<set name=\"OSCE-S\" Online=\"1\"", Widget("T=4&G=ClientSide"));
            // The other endpoint counts as offline, for a total of 2.
            Assert.Matches("Offline=\"1\"[^>]*total=\"2\"", Widget("T=4&G=ClientSide"));
            Assert.Contains("{\"ConnectionStatus\":0,\"Number\":1}", Widget("T=4&G=ServerSide"));
            // With ACCEPTLEVEL=1 the latest build is 5; two of the three entities have it and one
            // is behind, so the rate is 2*100/3, truncated to 66.
            Assert.Matches("version=\"1.0\"[^>]*latestversion=\"5\" uptodatenumber=\"2\"[^>]*outofdatenumber=\"1\"[^>]*ratenumber=\"66\"", Widget("T=5&G=ServerSide&ACCEPTLEVEL=1"));
        }

        [Fact]
        public void SmartProtectionNetworkWidgetsFollowTheFeedbackSetting()
        {
            // Forces the seeding and sign-in to happen before the settings file changes.
            Assert.NotNull(cookie.Value);
            try
            {
                Feedback("0");
                // With feedback off, the widget returns only a link to the feedback settings page
                // under /webapp.
                Assert.Contains("feedbackdisable=\"/webapp/Administration/feedback_settings.aspx\" feedbacklink=\"true\"", Widget("T=30&D=7"));
                Feedback("1");
                // With feedback on, the malware row shows its global count and a local count of 1,
                // from the first endpoint's log.
                Assert.Matches("<set malware=\"MAL-S\" global=\"4321\" local=\"1\" encyclopedialink=\"http://[^\"]*VName=MAL-S\"", Widget("T=30&D=7"));
            }
            finally
            {
                // Turns feedback off again even if an assertion fails, because the settings file
                // is shared by all tests.
                Feedback("0");
            }
        }

        [Fact]
        public void DirectoryAndEndpointTrees()
        {
            // ADExpand lists the seeded OU together with its enable flag.
            string ous = Widget("T=1&SELECTION=ADExpand");
            Assert.Contains("\"NAME\": \"OU-S\"", ous);
            Assert.Contains("\"ENABLE\": \"1\"", ous);
            // BrowseEndpoint lists the children of the server node by their labels.
            string endpoints = Widget("T=43&SELECTION=BrowseEndpoint&GUID=" + server);
            Assert.Contains("\"label\": \"PC-S1\"", endpoints);
            Assert.Contains("\"label\": \"PC-S2\"", endpoints);
            // The search criteria are JSON, escaped into the query; they match only the second
            // endpoint's name, so the total count is 1.
            Assert.Contains("\"TotalCount\": \"1\"", Widget("T=43&SELECTION=SearchEndpointTotalCount&PRODUCTIDLIST=1&SEARCHCRITERIA=" + Uri.EscapeDataString("{\"DisplayName\":{\"a\":\"PC-S2\"}}")));
        }

        [Fact]
        public void PolicyResultCountsDeploymentsAndQuickLaunchTheRights()
        {
            string policies = Widget("T=41&G=1");
            // For the folder's policy, one endpoint counts as deployed and the endpoint with
            // status 2 counts as offline rather than not deployed.
            Assert.Matches("PolicyName=\"Policy-S\"[^>]*DeployedCount=\"1\" NonDeployedCount=\"0\" OfflineCount=\"1\"", policies);
            Assert.Contains("<set NoPolicy=\"1\"", policies);
            // Root has both quick-launch rights; carriage returns are removed, so the comparison
            // works with either line ending.
            Assert.Equal("{\n  \"PolicyURL\": true,\n  \"ProductURL\": true\n}", Widget("T=42").Replace("\r", ""));
        }
    }
}

namespace CALLEDOR.Tests
{
    /// <summary>DLP, C&amp;C and compromised-host widgets; root is a DLP compliance officer here, "dlpviewer" is not.</summary>
    public class WidgetDLPTests
    {
        const string Root = "00000000-0000-0000-0000-000000000001";
        /// <summary>
        /// Two endpoint nodes; the second GUID is also the dlpviewer account's GUID, and the
        /// resource relation gives that account only its own node.
        /// </summary>
        static readonly string pc1 = Guid.NewGuid().ToString().ToUpper(), pc2 = Guid.NewGuid().ToString().ToUpper();
        /// <summary>
        /// The local current day, used to stamp the C&amp;C logs.
        /// </summary>
        static readonly string today = DateTime.Now.ToString("yyyy-MM-dd");
        static readonly Lazy<string[]> cookies = new Lazy<string[]>(() =>
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
                // The seed adds an account-to-group link and the dlpviewer account with its
                // password and active flag. It also adds two DLP channels and four incidents. Two
                // incidents fall on the request day on the first PC, by mail and then USB. One
                // falls two days earlier on the second PC, by mail. One falls on the day before on
                // the first PC, by USB. Finally come two C&C logs with different detection
                // sources, and two compromised-host logs for one IP with severities 3 and 2.
                new SqlCommand("EXEC sp_ACL_DM_InsertTreeNode '" + pc1 + "', 4, 'PC-D1', '" + Root + "', ''; EXEC sp_ACL_DM_InsertTreeNode '" + pc2 + "', 4, 'PC-D2', '" + Root + "', '';"
                    + "INSERT INTO tb_AccountRelation (AccountGuid, GroupGuid) VALUES ('C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C', '6E9A1D7F-2B3C-4D5E-8F90-A1B2C3D4E5F6');"
                    + "INSERT INTO tb_Account (Guid, ID, DisplayName, Category, Type, CreateTime) VALUES ('" + pc2 + "', 'dlpviewer', 'Viewer', 4, 1, GETDATE());"
                    + "INSERT INTO tb_UserInfo (UserGuid, Password, IsActivate) VALUES ('" + pc2 + "', '73dca53c93f59f7e2962f98c862e3a0f', 1);"
                    + "INSERT INTO tb_AccountResourceRelation VALUES ('" + pc2 + "', '" + pc2 + "', 4);"
                    + "INSERT INTO tb_DLPChannel VALUES (901, 'Mail-D'), (902, 'USB-D');"
                    + "INSERT INTO tb_DLPIncident (EntityGuid, ReceivedTime, Channel, Template, PolicyName, Severity, Status, UserName, UserGUID) VALUES "
                    + "('" + pc1 + "', '2031-03-10 08:10:00', 901, 'PCI-D', 'Fin-D', 134217728, 0, 'CORP\\ann', 'U-ANN'), ('" + pc1 + "', '2031-03-10 09:20:00', 902, 'PCI-D', 'Fin-D', 524288, 1, 'CORP\\ann', 'U-ANN'),"
                    + " ('" + pc2 + "', '2031-03-08 14:00:00', 901, 'HIPAA-D', 'Health-D', 2048, 0, 'CORP\\cid', 'U-CID'), ('" + pc1 + "', '2031-03-09 06:00:00', 902, 'SOX-D', 'Fin-D', 2048, 0, 'CORP\\cid', 'U-CID');"
                    + "INSERT INTO tb_CnCLog (EntityGuid, ClientHostName, LogReceivedTime, CnCDestination, DestinationFormat, City, MsgType, MsgLogID, DetectionSource) VALUES "
                    + "('" + pc1 + "', 'PC-D1', '" + today + " 00:00:01', 'cnc-d.example', 2, 'Oslo', 1, 1, 'GI'), ('" + pc2 + "', 'PC-D2', '" + today + " 00:00:02', 'cnc-d.example', 2, 'Oslo', 3, 2, 'VA');"
                    + "INSERT INTO tb_CompromisedHostLog (EntityGuid, InterestedIP, HostName, LogGenDatetime, Severity, ProductID, ProductGUID, LogNativeID, LogType) VALUES "
                    + "('" + pc1 + "', '192.0.2.7', 'PC-D1', '2031-03-10 07:00:00', 3, 1, '" + pc1 + "', 71, 1), ('" + pc1 + "', '192.0.2.7', 'PC-D1', '2031-03-10 08:00:00', 2, 1, '" + pc1 + "', 72, 2)", conn).ExecuteNonQuery();
            }
            string officer = null, viewer = null;
            int status;
            Assert.Equal("OK", SignInTests.SignIn(ref officer, "root", "calledor", out status));
            Assert.Equal("OK", SignInTests.SignIn(ref viewer, "dlpviewer", "calledor", out status));
            return new[] { officer, viewer };
        });

        /// <summary>
        /// Sends form POSTs; officer picks the first or the second session, and the time defaults
        /// to the request time used for the incidents.
        /// </summary>
        static string Widget(string query, bool officer = true, string time = "2031-03-10T12:00:00")
        {
            string c = cookies.Value[officer ? 0 : 1];
            int status;
            return WebHost.Console.Post("WFReportingHandler.ashx", query + "&WID=d&SELECTION=ALL&TIME=" + time, ref c, out status);
        }

        [Fact]
        public void DLPChartsCountIncidentsPerChannelTemplateAndDay()
        {
            // The mail channel over seven days: one incident two days before (slot 5) and one on
            // the request day (slot 7), for a total of 2.
            string channels = Widget("T=19&D=7&V=1&G=0&F=0&topcount=5&displayasothers=0&userdaterange=0&SORTDIRECTION=&SORTFIELD=");
            Assert.Contains("<dataset seriesName=\"Mail-D\" id=\"901\" total=\"2\"><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"1\" /><set value=\"0\" /><set value=\"1\" /></dataset>", channels);
            // With a top count of 1 and displayasothers set, only one channel keeps its name, and
            // the other channel's incident counts under Others with id -1.
            string others = Widget("T=19&D=1&V=1&G=0&F=0&topcount=1&displayasothers=1&userdaterange=0&SORTDIRECTION=&SORTFIELD=");
            Assert.Contains("<dataset seriesName=\"Others\" id=\"-1\" total=\"1\"><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"1\" />", others);
            // Over seven days, the PCI template has two incidents, one per channel.
            Assert.Contains("<dataset seriesName=\"PCI-D\" total=\"2\">", Widget("T=18&D=7&V=1&G=0&F=0&topcount=5&displayasothers=0&userdaterange=0&SORTDIRECTION=&SORTFIELD="));

            // From Sunday 2031-03-09 to the request's time on Monday: one week, with the Sunday's incident and the Monday's.
            string chart = Widget("T=47&D=7&viewtype=3&startdate=2031-03-09&enddate=2031-03-15&lable=902&topcount=5&displayasothers=0&userdaterange=1");
            // The week's only category is labelled by its starting day.
            Assert.Contains("<categories><category label=\"2031-03-09\" /></categories>", chart);
            Assert.Contains("<dataset seriesName=\"SOX-D\" total=\"1\"><set value=\"1\" /></dataset>", chart);
            Assert.Contains("<dataset seriesName=\"PCI-D\" total=\"1\"><set value=\"1\" /></dataset>", chart);
        }

        [Fact]
        public void IncidentListAndStatusChangeRoundTrip()
        {
            string list = Widget("T=25&D=7&UserDataRange=0&Status=0&PageSize=10");
            // The first mail incident is reported as High with status 0; the backslash in the user
            // name is doubled in the JSON.
            Assert.Contains("\"Severity\":\"High\",\"Policy\":\"Fin-D\",\"Status\":\"0\",\"UserName\":\"CORP\\\\ann\"", list);
            // Takes the list ID of the first PC's morning mail incident on the request day.
            string id = System.Text.RegularExpressions.Regex.Match(list, "\"ID\":\"(\\d+)\",\"ReceivedTime\":\"2031-03-10T08:10:00\"").Groups[1].Value;
            // Status is set by name; Escalated then appears when listing with Status=2.
            Assert.Equal("{\"errcode\":0}", Widget("T=22&ID=" + id + "&Status=Escalated"));
            Assert.Contains("\"ID\":\"" + id + "\"", Widget("T=25&D=7&UserDataRange=0&Status=2"));
            // An ID with no incident gives errcode 1.
            Assert.Equal("{\"errcode\":1}", Widget("T=22&ID=999999&Status=Closed"));
            // T=21 returns the incident's log ID, and T=27 records a download result for it.
            string log = System.Text.RegularExpressions.Regex.Match(Widget("T=21&ID=" + id), "\"LogID\":(\\d+)").Groups[1].Value;
            Assert.Equal("{\"errcode\":0}", Widget("T=27&LogID=" + log + "&Result=1"));
            // The download record carries the account GUID linked in the seed and the request TIME
            // as its download time.
            Assert.Contains("\"LogID\":" + log + ",\"UserGuid\":\"C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C\",\"DownloadTime\":\"2031-03-10T12:00:00\",\"Result\":1", Widget("T=23&ID=" + id));
            // The top-users chart names the user with the High incident.
            Assert.Contains("<dataset seriesName=\"CORP\\ann\" high=\"1\"", Widget("T=59&D=7&userdaterange=0&topcount=5&severity=1,2,3,4,5&userscope=0"));
        }

        [Fact]
        public void AnOfficerOnlyMayReadOrHandleIncidents()
        {
            // The viewer gets errcode 2 both for listing incidents and for changing their status.
            Assert.Equal("{\"errcode\":2}", Widget("T=25&D=7&UserDataRange=0", false));
            Assert.Equal("{\"errcode\":2}", Widget("T=22&ID=1&Status=Closed", false));
            // For the viewer, this chart reports authorization 0 and comes back empty.
            Assert.Contains("<authorization>0</authorization><chart />", Widget("T=52&D=7", false));
        }

        [Fact]
        public void CnCWidgetsAndTheirDrillDownResource()
        {
            // The C&C requests are stamped with the current UTC time, so their window reaches the
            // logs stamped today.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            // Grouped by host, the second PC has one event for the destination.
            Assert.Contains("affectedIdentity=\"PC-D2\" CnCEventNumber=\"1\" CnCObject=\"cnc-d.example\"", Widget("T=10&D=7&G=1&S=&TOPX=50", true, now));
            // Filtering by the GI detection source leaves only the first PC's log.
            Assert.Contains("\"CnCInfectedClient\":\"PC-D1\"", Widget("T=11&D=7&S=GI&G=2&VALUE=cnc-d.example&PageSize=10", true, now));
            string trend = Widget("T=13&D=7&S=", true, now);
            // Takes the trend point's criteria for today and unescapes its quotes, so it can be
            // replayed against the drill-down resource.
            string criteria = System.Text.RegularExpressions.Regex.Match(trend, "\"criteria\": \"(\\{[^\\n]*" + today + "[^\\n]*\\})\"").Groups[1].Value.Replace("\\\"", "\"");
            Assert.Contains("\"ClientHostName\":\"PC-D1\"", Widget("T=62&resource=/EndpointResource/WidgetDrillDown&criteria=" + Uri.EscapeDataString(criteria), true, now));
            // The same criteria, sent with the viewer's session, return only the viewer's own
            // node.
            string viewer = Widget("T=62&resource=/EndpointResource/WidgetDrillDown&criteria=" + Uri.EscapeDataString(criteria), false, now);
            Assert.Contains("\"ClientHostName\":\"PC-D2\"", viewer);
            Assert.DoesNotContain("PC-D1", viewer);
        }

        [Fact]
        public void CompromisedHostWidgets()
        {
            // Grouped by IP: two logs, with the later time as the latest detection.
            Assert.Contains("\"InterestedIP\":\"192.0.2.7\",\"LogCount\":2,\"LatestDetectionTime\":\"2031-03-10 08:00:00\"", Widget("T=9&D=7&mode=0&topX=5&lowestSeverity=1"));
            // lowestSeverity=3 keeps the severity-3 log (71) and drops the severity-2 one (72).
            string detail = Widget("T=8&D=7&InterestedIP=192.0.2.7&lowestSeverity=3&top=0&bottom=9&sortColumnId=LogGenDatetime&sortAsc=0&MaxTbIds=999999");
            Assert.Contains("\"LogNativeID\":71", detail);
            Assert.DoesNotContain("\"LogNativeID\":72", detail);
            // A partial IP in the criteria matches the one IP, so the total count is 1.
            Assert.Contains("\"TotalCount\":1", Widget("T=7&D=7&top=0&bottom=9&criteria=192.0.2&needTotalCount=1"));
        }
    }
}

namespace CALLEDOR.Tests
{
    /// <summary>Sensitive-file widgets and the suspicious-object list, on detections of their own in 2032.</summary>
    public class WidgetSensitiveFileTests
    {
        static readonly string pc = Guid.NewGuid().ToString().ToUpper();
        static readonly Lazy<string> cookie = new Lazy<string>(() =>
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
                // Three detections: a-f.xlsx on the request day and again two days earlier, and
                // b-f.pdf on the request day. There are also two suspicious objects, with risk
                // levels 3 and 2.
                new SqlCommand("EXEC sp_ACL_DM_InsertTreeNode '" + pc + "', 4, 'PC-F', '00000000-0000-0000-0000-000000000001', '';"
                    + "INSERT INTO tb_SensitiveFileLog (EntityGuid, MachineName, FilePath, FileName, Template, DetectedTime) VALUES "
                    + "('" + pc + "', 'PC-F', 'C:\\d', 'a-f.xlsx', 'PCI-F', '2032-05-10 08:00:00'), ('" + pc + "', 'PC-F', 'C:\\d', 'a-f.xlsx', 'PCI-F', '2032-05-08 08:00:00'),"
                    + " ('" + pc + "', 'PC-F', 'C:\\d', 'b-f.pdf', 'HIPAA-F', '2032-05-10 09:00:00');"
                    + "INSERT INTO tb_SuspiciousObject (Type, Value, Source, RiskLevel, EntityGuid, LastDetected) VALUES "
                    + "('URL', 'http://f.example/', 'Virtual Analyzer', 3, '" + pc + "', '2032-05-10 07:00:00'), ('IP', '198.51.100.77', 'Global Intelligence', 2, NULL, '2032-05-09 07:00:00')", conn).ExecuteNonQuery();
            }
            string session = null;
            int status;
            Assert.Equal("OK", SignInTests.SignIn(ref session, "root", "calledor", out status));
            return session;
        });

        static string Widget(string query)
        {
            string c = cookie.Value;
            int status;
            // Every request is a POST over a seven-day window that ends at the fixed TIME.
            return WebHost.Console.Post("WFReportingHandler.ashx", query + "&WID=f&SELECTION=ALL&D=7&TIME=2032-05-10T12:00:00", ref c, out status);
        }

        [Fact]
        public void SensitiveFilesOverTimeAndTopFiles()
        {
            // Seven daily slots: one detection two days before (slot 5) and two on the request day
            // (slot 7).
            Assert.Contains("<dataset seriesName=\"files\"><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"1\" /><set value=\"0\" /><set value=\"2\" /></dataset>", Widget("T=33"));
            // Files are ranked by detection count, so a-f.xlsx with 2 comes before b-f.pdf with 1.
            Assert.Contains("<chart><set label=\"a-f.xlsx\" value=\"2\" /><set label=\"b-f.pdf\" value=\"1\" />", Widget("T=34&topcount=5"));
        }

        [Fact]
        public void SuspiciousObjectListPagesRiskiestFirst()
        {
            // Sorted riskiest first, page position 2 with size 1 holds the risk-2 object alone,
            // while TotalCount still counts both objects.
            string list = Widget("T=38&StartIndex=2&PageSize=1");
            Assert.Contains("\"Value\":\"198.51.100.77\"", list);
            Assert.DoesNotContain("f.example", list);
            Assert.Contains("\"TotalCount\":2", list);
        }
    }
}
