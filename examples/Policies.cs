/*
 * Runs the policy wrapper calls in sequence against the database named by the
 * db_CMConnectionString entry, each step using IDs returned by an earlier one. The root user's
 * GUID is the owner passed to most calls, the two new profile IDs become the policies' profiles,
 * and the change list ID becomes the second policy's scope. A freshly generated endpoint GUID is
 * registered first and then placed in that change list, so every run works on an endpoint of its
 * own. Only the profile deletion goes through Try; any other exception ends the run.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's policy pages and the policy server do through 020: an endpoint registered under the root, two
    /// profiles and two policies of OfficeScan (the second one's scope a change list holding the endpoint), the policies in
    /// their order, one read with its scope, renamed; a dynamic policy's sorting triggered, run and reset; a command item
    /// tracked; a profile's settings changed; the DLP templates in use; profiles refused while in use; a policy deleted.
    /// </summary>
    static class Policies
    {
        public static void Run()
        {
            // ConnectionStrings returns null for a missing entry, so a config without
            // db_CMConnectionString stops here with a NullReferenceException.
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            // The root GUID is read first because nearly every later call passes it as the acting
            // user; the endpoint is a new upper-case GUID per run.
            string root = Policy.GetRootUserGUID(connection), endpoint = Guid.NewGuid().ToString().ToUpper();
            Console.WriteLine("root user {0}; register endpoint: {1}", root, Entity.Register(connection, endpoint, "OSCE-EXAMPLE", "00000000-0000-0000-0000-000000000001", "1", "11.0", "10.1.2.3"));
            foreach (DataRow info in Policy.GetConnectionInfo(connection, endpoint).Rows)
                Console.WriteLine("  connection info: {0} product {1} {2} at {3}", info["DisplayName"], info["ProductType"], info["ProductVersion"], info["IPAddress"]);

            // Settings travel as JSON strings. This profile names DLP template 7, and the later
            // update gives the other profile template 9, so the in-use query at the end asks about
            // 7, 9 and an 8 that neither profile names.
            string office = PolicyProfile.CreateProfile(connection, "Office", "{\"scan\":\"real-time\",\"dlp\":[\"7\"]}", "{\"scan\":1}", "1", "1.0", root);
            string servers = PolicyProfile.CreateProfile(connection, "Servers", "{\"scan\":\"scheduled\"}", "{\"scan\":1}", "1", "1.0", root);
            // The same "1" also goes to the listing, sorting, information and count calls below,
            // tying them all to one set of policies.
            string scope = PolicyChangeList.CreateChangeListByID(connection, root, "1");
            PolicyChangeList.AddEntityByChangeID(connection, root, "1", scope, 1, endpoint, "");
            // Asked before any policy exists; the later repeat differs only in its last argument.
            Console.WriteLine("endpoint already in another policy's scope: {0}", PolicyChangeList.CheckEntityByChangeID(connection, root, "1", scope, 1, endpoint, "").Result);
            string first = Policy.CreatePolicy(connection, "Office endpoints", null, office, root, 60, null, 1);
            string second = Policy.CreatePolicy(connection, "Servers", scope, servers, root, 30, "{\"note\":\"servers\"}", 3);
            foreach (DataRow p in Policy.GetPolicyList(connection, root, "1").Rows)
                Console.WriteLine("policy {0}. {1} (profile {2}, {3} targets, lock {4})", p["Priority"], p["DisplayName"], p["ProfileName"], p["TargetCount"], p["LockFlag"]);
            // The scope is read through the DataSet's first relation, so the returned table must
            // belong to a DataSet that holds that relation.
            DataTable second2 = Policy.GetPolicy(connection, second, root);
            Console.WriteLine("{0}: settings {1}, scope {2}", second2.Rows[0]["DisplayName"], second2.Rows[0]["Settings"],
                string.Join(", ", second2.Rows[0].GetChildRows(second2.DataSet.Relations[0]).Select(r => r["DisplayName"] + " " + r["EntityValue"])));
            // Same check as before, now passing the first policy's ID as the last argument instead
            // of "".
            Console.WriteLine("another policy with the endpoint: {0}", PolicyChangeList.CheckEntityByChangeID(connection, root, "1", scope, 1, endpoint, first).Result);
            // Unlike CreatePolicy, the name comes last here; the scope and settings are passed as
            // "" while the profile and the other values stay as created.
            Policy.UpdatePolicy(connection, first, "", office, 60, "", 1, root, "Office endpoints (all)");
            Console.WriteLine("renamed: {0}", Policy.GetPolicy(connection, first, root).Rows[0]["DisplayName"]);

            PolicySorting.TriggerSorting(connection, "1", 1, Guid.NewGuid().ToString());
            // Setting the running state after the trigger lets the first print show both flags at
            // once, and the reset then clears them.
            PolicySorting.SetSortingState(connection, "1");
            Print("sorting triggered and running", PolicySorting.GetSortingState(connection, "1"));
            PolicySorting.ResetSortingState(connection, "1");
            Print("sorting reset", PolicySorting.GetSortingState(connection, "1"));

            // The error code and message stored here are what the scalar query below reads back,
            // keyed by the endpoint as TargetServer.
            PolicyCommandTracking.UpdateCommandTracking(connection, endpoint, "1", new ProductServerResult { errCode = "500", message = "disk full" }, Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            Console.WriteLine("command tracked: {0}", Sql.Scalar(connection, "SELECT ErrCode, ErrMsg FROM tb_sCloudPolicyCommandTracking WHERE TargetServer = @p0", endpoint));
            PolicyProfile.UpdateProfile(connection, servers, "{\"scan\":\"manual\",\"dlp\":[\"9\"]}", "{\"scan\":0}", root, "1.1");
            string inUse;
            PolicyProfile.FilterInUseDLPTemplateIDs(connection, "7,8,9", out inUse);
            Console.WriteLine("DLP templates 7, 8, 9 in use: {0}; template 8 in use: {1}", inUse, PolicyProfile.IsDLPTemplateInUse(connection, "8"));
            Console.WriteLine("policy information: {0}", Policy.GetPolicyInformation(connection, "1"));

            // Both profile IDs go in one ';'-joined string while the policies still use them, so a
            // refusal comes back as the exception's ErrorCode.
            Console.WriteLine("delete profiles in use: {0}", Try(() => PolicyProfile.DeleteProfile(connection, office + ";" + servers, root)));
            string temporary = Policy.CreatePolicy(connection, "Temporary", null, PolicyProfile.CreateProfile(connection, "Temporary", "{}", "{}", "1", "1.0", root), root, 60, null, 1);
            Policy.DeletePolicy(connection, temporary, root);
            // Counted after the temporary policy is deleted, so the total should match the count
            // from before it was created.
            Console.WriteLine("a temporary policy created and deleted: {0} policies of OfficeScan stay (for PolicyMigrator)", Policy.GetPolicyListTotalCount(connection, root, "1").Rows[0][0]);
        }

        /// <summary>
        /// Turns the action's int result into text, or a PolicyDatabaseWrapperException into
        /// "refused (code)"; any other exception type passes through.
        /// </summary>
        static string Try(Func<int> action)
        {
            try { return action().ToString(); }
            catch (PolicyDatabaseWrapperException e) { return "refused (" + e.ErrorCode + ")"; }
        }

        /// <summary>
        /// Prints one line per state row, so an empty table prints nothing under the title.
        /// </summary>
        static void Print(string title, DataTable table)
        {
            foreach (DataRow row in table.Rows)
                Console.WriteLine("{0}: type {1}, running {2}, trigger {3}", title, row["PolicyType"], row["RunningState"], row["TriggerFlag"]);
        }
    }
}
