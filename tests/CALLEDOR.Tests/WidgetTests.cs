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
        static readonly string osce = Guid.NewGuid().ToString().ToUpper(), dsm = Guid.NewGuid().ToString().ToUpper();
        static readonly Lazy<string> cookie = new Lazy<string>(() =>
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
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

        static string Widget(string query, out int status, string session = "")
        {
            string c = session == "" ? cookie.Value : session;
            return WebHost.Console.Get("WFReportingHandler.ashx", query + "&TIME=2030-01-10T12:00:00", ref c, out status);
        }

        static string Value(string xml, string element, string label)
        {
            return Regex.Match(xml, "<" + element + " label=\"" + label + "\" value=\"(\\d+)\"").Groups[1].Value;
        }

        [Fact]
        public void SummaryAndThreatWidgetsCountTheLogsOfTheirWindow()
        {
            int status;
            string oneDay = Widget("T=3&D=1&WID=av&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status);
            Assert.Equal(200, status);
            Assert.Equal("1", Value(oneDay, "set", "Cleaned"));
            Assert.Equal("1", Value(oneDay, "set", "Deleted"));
            Assert.Equal("2", Value(oneDay, "total", "Total"));
            Assert.Equal("3", Value(Widget("T=3&D=7&WID=av&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status), "total", "Total"));
            Assert.Equal("1", Value(Widget("T=40&D=7&WID=pfw&SELECTION=ALL&G=OverallThreat&V=LocalViewType", out status), "set", "Dropped"));

            string top = Widget("T=57&D=30&WID=top&SELECTION=ALL&G=TopVirus&TOPX=Top5", out status);
            Assert.Matches("<set label=\"EICAR-W\" value=\"2\".*<set label=\"WORM-W\" value=\"1\"", top);
            string overTime = Widget("T=56&D=7&WID=ts&SELECTION=ALL&G=ViolationType&V=OverTimeViewType&SORTDIRECTION=ASC&SORTFIELD=", out status);
            Assert.Contains("<category label=\"01/04\" infectedTime=\"01/04/2030\" />", overTime);
            Assert.Contains("<dataset seriesName=\"Firewall violations\" AggID=\"3\"><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"0\" /><set value=\"1\" /><set value=\"0\" /></dataset>", overTime);
            Assert.Contains("AggID=\"5\"", overTime);
        }

        [Fact]
        public void ScopeIsSavedReadAndCounted()
        {
            int status;
            Assert.Contains("errcode=\"0\"", Widget("T=3&WID=scoped&SCOPE=post&ENTITY=" + dsm, out status));
            Assert.Equal("<CMScope WID=\"scoped\"><Node Guid=\"" + dsm + "\" Name=\"DSM-W\" /></CMScope>", Widget("T=3&WID=scoped&SCOPE=get", out status));
            string scoped = Widget("T=3&D=7&WID=scoped&SELECTION=UserView&G=OverallThreat&V=LocalViewType", out status);
            Assert.Equal("1", Value(scoped, "total", "Total"));
        }

        [Fact]
        public void RequestsWithoutSessionOrKnownTypeAreTurnedAway()
        {
            int status;
            Assert.Equal("Signed out", Widget("T=3&D=1&WID=av", out status, null));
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
        static readonly string folder = Guid.NewGuid().ToString().ToUpper(), server = Guid.NewGuid().ToString().ToUpper(),
            online = Guid.NewGuid().ToString().ToUpper(), offline = Guid.NewGuid().ToString().ToUpper();
        static readonly Lazy<string> cookie = new Lazy<string>(() =>
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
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
            Widget("T=3&SCOPE=post&ENTITY=" + folder, session);
            return session;
        });

        static string Widget(string query, string session = null)
        {
            string c = session ?? cookie.Value;
            int status;
            string answer = WebHost.Console.Get("WFReportingHandler.ashx", query + "&WID=s&SORTDIRECTION=ASC&SORTFIELD=&TIME=2030-02-10T12:00:00"
                + (query.Contains("SELECTION=") ? "" : "&SELECTION=UserView"), ref c, out status);
            return answer;
        }

        static void Feedback(string value)
        {
            ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly, "-f", System.IO.Path.Combine(Install.Folder, "SystemConfiguration.xml"),
                "-x", "/SystemConfiguration/Parameter[@Name='m_iSPNFeedbackEnable']/@Value", "-v", value);
        }

        [Fact]
        public void ApplicationStatusAndComplianceCountTheScope()
        {
            Assert.Contains("<set name=\"OSCE-S\" Online=\"1\"", Widget("T=4&G=ClientSide"));
            Assert.Matches("Offline=\"1\"[^>]*total=\"2\"", Widget("T=4&G=ClientSide"));
            Assert.Contains("{\"ConnectionStatus\":0,\"Number\":1}", Widget("T=4&G=ServerSide"));
            Assert.Matches("version=\"1.0\"[^>]*latestversion=\"5\" uptodatenumber=\"2\"[^>]*outofdatenumber=\"1\"[^>]*ratenumber=\"66\"", Widget("T=5&G=ServerSide&ACCEPTLEVEL=1"));
        }

        [Fact]
        public void SmartProtectionNetworkWidgetsFollowTheFeedbackSetting()
        {
            Assert.NotNull(cookie.Value);
            try
            {
                Feedback("0");
                Assert.Contains("feedbackdisable=\"/webapp/Administration/feedback_settings.aspx\" feedbacklink=\"true\"", Widget("T=30&D=7"));
                Feedback("1");
                Assert.Matches("<set malware=\"MAL-S\" global=\"4321\" local=\"1\"", Widget("T=30&D=7"));
            }
            finally
            {
                Feedback("0");
            }
        }

        [Fact]
        public void DirectoryAndEndpointTrees()
        {
            string ous = Widget("T=1&SELECTION=ADExpand");
            Assert.Contains("\"NAME\": \"OU-S\"", ous);
            Assert.Contains("\"ENABLE\": \"1\"", ous);
            string endpoints = Widget("T=43&SELECTION=BrowseEndpoint&GUID=" + server);
            Assert.Contains("\"label\": \"PC-S1\"", endpoints);
            Assert.Contains("\"label\": \"PC-S2\"", endpoints);
            Assert.Contains("\"TotalCount\": \"1\"", Widget("T=43&SELECTION=SearchEndpointTotalCount&PRODUCTIDLIST=1&SEARCHCRITERIA=" + Uri.EscapeDataString("{\"DisplayName\":{\"a\":\"PC-S2\"}}")));
        }

        [Fact]
        public void PolicyResultCountsDeploymentsAndQuickLaunchTheRights()
        {
            string policies = Widget("T=41&G=1");
            Assert.Matches("PolicyName=\"Policy-S\"[^>]*DeployedCount=\"1\" NonDeployedCount=\"0\" OfflineCount=\"1\"", policies);
            Assert.Contains("<set NoPolicy=\"1\"", policies);
            Assert.Equal("{\n  \"PolicyURL\": true,\n  \"ProductURL\": true\n}", Widget("T=42").Replace("\r", ""));
        }
    }
}
