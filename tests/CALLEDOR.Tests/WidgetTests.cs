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
