using System;
using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>020's policy database wrapper as the policy pages and the policy server call it.</summary>
    public class PolicyTests : IDisposable
    {
        readonly Database db = new Database();
        readonly string root;

        public PolicyTests()
        {
            root = Policy.GetRootUserGUID(db.ConnectionString);
        }

        public void Dispose() { db.Dispose(); }

        [Fact]
        public void PoliciesKeepTheirProfilesOrderAndChanges()
        {
            string a = PolicyProfile.CreateProfile(db.ConnectionString, "A", "{\"dlp\":[\"7\"]}", "{}", "1", "1.0", root);
            string b = PolicyProfile.CreateProfile(db.ConnectionString, "B", "{}", "{}", "1", "1.0", root);
            PolicyProfile.CreateProfile(db.ConnectionString, "Other product", "{}", "{}", "2", "1.0", root);
            string first = Policy.CreatePolicy(db.ConnectionString, "First", null, a, root, 60, null, 1);
            string second = Policy.CreatePolicy(db.ConnectionString, "Second", "", b, root, 30, "{}", 1);
            Assert.Equal(new[] { "1 First", "2 Second" }, Policy.GetPolicyList(db.ConnectionString, root, "1").Rows.Cast<DataRow>().Select(r => r["Priority"] + " " + r["DisplayName"]));
            Assert.Equal(new[] { "A", "B" }, PolicyProfile.GetProfileList(db.ConnectionString, "1").Rows.Cast<DataRow>().Select(r => (string)r["DisplayName"]));

            Policy.UpdatePolicy(db.ConnectionString, second, "", a, 15, "{}", 1, root, "Second (A)");
            DataRow updated = Policy.GetPolicy(db.ConnectionString, second, root).Rows[0];
            Assert.Equal(new object[] { "Second (A)", 15, "{\"dlp\":[\"7\"]}" }, new[] { updated["DisplayName"], updated["RepeatCycleInMins"], updated["Settings"] });
            Assert.Equal(a + ";" + a, Policy.GetPolicyProfileIDList(db.ConnectionString, first + ";" + second));
            Assert.Throws<PolicyDatabaseWrapperException>(() => Policy.UpdatePolicy(db.ConnectionString, Guid.NewGuid().ToString(), "", a, 1, "", 1, root, "none"));

            string inUse;
            PolicyProfile.FilterInUseDLPTemplateIDs(db.ConnectionString, "7,8", out inUse);
            Assert.Equal("7", inUse);
            Assert.Equal(-2, PolicyProfile.DeleteProfile(db.ConnectionString, a, root)); // in use
            Policy.DeletePolicy(db.ConnectionString, first + ";" + second, root);
            Assert.Equal(0, PolicyProfile.DeleteProfile(db.ConnectionString, a + "," + b, root));
            Assert.Equal("0", Policy.GetPolicyListTotalCount(db.ConnectionString, root, "1").Rows[0][0].ToString());
        }

        [Fact]
        public void ScopesComeFromChangeListsOfRegisteredEntities()
        {
            string endpoint = Guid.NewGuid().ToString().ToUpper(), other = Guid.NewGuid().ToString().ToUpper();
            Assert.Equal(0, Entity.Register(db.ConnectionString, endpoint, "PC-1", "00000000-0000-0000-0000-000000000001", "1", "11.0", "10.0.0.7;192.168.1.20"));
            Assert.Equal(0, Entity.Register(db.ConnectionString, other, "PC-2", "00000000-0000-0000-0000-000000000001", "1", "11.0", ""));
            Assert.Equal("10.0.0.7", Policy.GetConnectionInfo(db.ConnectionString, endpoint).Rows[0]["IPAddress"]);
            Assert.Throws<PolicyDatabaseWrapperException>(() => Entity.Register(db.ConnectionString, Guid.NewGuid().ToString(), "orphan", Guid.NewGuid().ToString(), "1", "1", ""));

            string profile = PolicyProfile.CreateProfile(db.ConnectionString, "P", "{}", "{}", "1", "1.0", root);
            string scope = PolicyChangeList.CreateChangeListByID(db.ConnectionString, root, "1");
            PolicyChangeList.AddEntityByChangeID(db.ConnectionString, root, "1", scope, 1, endpoint + ";" + other, "");
            PolicyChangeList.RemoveEntityByChangeID(db.ConnectionString, root, "1", scope, other, "");
            string policy = Policy.CreatePolicy(db.ConnectionString, "Scoped", scope, profile, root, 60, null, 1);
            Assert.Equal(new[] { "PC-1 A", "PC-2 R" }, PolicyChangeList.GetChangeList(db.ConnectionString, root, "1", scope, 1, 10, "", "").Rows.Cast<DataRow>().Select(r => r["DisplayName"] + " " + r["Action"]));
            Assert.Equal(new[] { "PC-1" }, Policy.GetPolicy(db.ConnectionString, policy, root).Rows[0].GetChildRows("Policy").Select(r => (string)r["DisplayName"]));

            string other2 = PolicyChangeList.CreateChangeListByID(db.ConnectionString, root, "1");
            Assert.Equal(1, PolicyChangeList.CheckEntityByChangeID(db.ConnectionString, root, "1", other2, 1, endpoint, "").Result);
            Assert.Equal(0, PolicyChangeList.CheckEntityByChangeID(db.ConnectionString, root, "1", other2, 1, endpoint, policy).Result);
            PolicyChangeList.RemoveChangeRequest(db.ConnectionString, root, scope, other);
            Assert.Equal("1", PolicyChangeList.GetChangeListTotalCount(db.ConnectionString, root, scope).Rows[0][0].ToString());
            DataTable tasks;
            Assert.Equal(0, Policy.CreatePolicyTask(db.ConnectionString, policy, out tasks));
            Assert.Equal(new[] { endpoint }, tasks.Rows.Cast<DataRow>().Select(r => ((string)r["TargetGuid"]).ToUpper()));
        }

        [Fact]
        public void SortingStateAndCommandTrackingFollowTheirCalls()
        {
            string rule = Guid.NewGuid().ToString();
            PolicySorting.TriggerSorting(db.ConnectionString, "1", 1, rule);
            PolicySorting.SetSortingState(db.ConnectionString, "1");
            DataRow state = PolicySorting.GetSortingState(db.ConnectionString, "1").Rows[0];
            Assert.Equal(new object[] { "1", "1", rule }, new object[] { state["RunningState"].ToString(), state["TriggerFlag"].ToString(), state["LastUpdateRuleID"].ToString().Trim() });
            PolicySorting.ResetSortingState(db.ConnectionString, "1");
            Assert.Equal("0 0", string.Join(" ", PolicySorting.GetSortingState(db.ConnectionString, "").Rows.Cast<DataRow>().Select(r => r["RunningState"] + " " + r["TriggerFlag"])));

            string cmd = Guid.NewGuid().ToString(), item = Guid.NewGuid().ToString(), target = Guid.NewGuid().ToString();
            PolicyCommandTracking.UpdateCommandTracking(db.ConnectionString, target, "1", new ProductServerResult { errCode = "500", message = "disk full" }, cmd, item);
            PolicyCommandTracking.UpdateCommandTracking(db.ConnectionString, target, "1", new ProductServerResult { errCode = "0", message = "ignored" }, cmd, item);
            Assert.Equal(new[] { "1 0 No Message" }, Database.Rows(db.ConnectionString, "SELECT IsSuccess, ErrCode, ErrMsg FROM tb_sCloudPolicyCommandTracking"));
        }
    }
}

namespace CALLEDOR.Tests
{
    /// <summary>PolicyMigrator.exe from its command line, in a folder of its own, on the install copy and the shared database.</summary>
    public class PolicyMigratorTests
    {
        readonly string exe = System.IO.Path.Combine(Database.RepoRoot, "021_PolicyMigrator", "bin", "Debug", "net48", "PolicyMigrator.exe");
        readonly string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calledor-tests", "migrator-" + Guid.NewGuid().ToString("N"));

        public PolicyMigratorTests()
        {
            Assert.NotNull(Database.Shared);
            Assert.NotNull(Install.Folder); // registry (home, database), DataSource.xml, the widget framework's files
            System.IO.Directory.CreateDirectory(folder);
        }

        string Run(string args) { return ToolRunner.RunProcess(exe, args, folder); }

        [Fact]
        public void ExportedPoliciesImportBackRenamed()
        {
            string connection = Database.Shared.ConnectionString, root = Policy.GetRootUserGUID(connection), tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            Database.Rows(connection, "DELETE FROM tb_sCloudPolicy; DELETE FROM tb_sCloudPolicyProfile");
            foreach (string name in new[] { "A" + tag, "B" + tag })
                Policy.CreatePolicy(connection, name, null, PolicyProfile.CreateProfile(connection, name, "{\"n\":\"" + name + "\"}", "{}", "2", "1.0", root), root, 60, null, 1);

            Assert.Contains("The policies exported successfully.", Run("--export --settype=2"));
            string exported = System.IO.Path.Combine(folder, "Policies_2");
            Assert.Equal(2, System.IO.Directory.GetFiles(exported, "*.json").Length);
            Assert.Contains("renamed to A" + tag + "_COPY", Run("--import=" + exported));
            Run("--import=" + exported + " --tag");
            Assert.Equal(new[] { "A" + tag + " {\"n\":\"A" + tag + "\"}", "A" + tag + "_COPY {\"n\":\"A" + tag + "\"}", "A" + tag + "_COPY_COPY {\"n\":\"A" + tag + "\"}",
                "B" + tag + " {\"n\":\"B" + tag + "\"}", "B" + tag + "_COPY {\"n\":\"B" + tag + "\"}" },
                Database.Rows(connection, "SELECT p.DisplayName, f.Settings FROM tb_sCloudPolicy p JOIN tb_sCloudPolicyProfile f ON f.ProfileID = p.ProfileID ORDER BY p.DisplayName"));

            // A dynamic policy with its sorting rule: refused while its type's sorting runs, imported when none ever ran.
            string dynamic = System.IO.Path.Combine(folder, "dynamic");
            System.IO.Directory.CreateDirectory(dynamic);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dynamic, "1.json"), "{\"displayName\":\"D" + tag + "\",\"policyType\":\"2\",\"lockFlag\":\"3\",\"rule\":\"{\\\"os\\\":[{\\\"v\\\":\\\"Linux\\\"}]}\"}");
            PolicySorting.SetSortingState(connection, "2");
            Assert.Contains("An policy related error occurred.", Run("--import=" + dynamic));
            Database.Rows(connection, "DELETE FROM tb_sCloudPolicySortingState");
            Run("--import=" + dynamic);
            Assert.Equal(new[] { "D" + tag + " 3 {\"os\":[{\"v\":\"Linux\"}]}" }, Database.Rows(connection,
                "SELECT p.DisplayName, p.LockFlag, r.RuleForUI FROM tb_sCloudPolicy p JOIN tb_sCloudPolicySortingRule r ON r.PolicyID = p.PolicyID WHERE p.DisplayName = 'D" + tag + "'"));
        }

        [Fact]
        public void HelpAndBadArgumentsAnswerWithTheToolsMessages()
        {
            Assert.Contains("15.4 > Data Loss Prevention", Run("--h"));
            Assert.Contains("The specified command is not valid.", Run(""));
            Assert.Contains("The specified command is not valid.", Run("--export --unknown"));
            Assert.Contains("The ID does not match any supported products.", Run("--settype=99"));
            Assert.Contains("does not exist", Run("--import=" + System.IO.Path.Combine(folder, "nowhere")));
        }
    }
}
