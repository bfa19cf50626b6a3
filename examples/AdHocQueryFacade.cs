/*
 * Makes a branch folder holding one agent, plus one agent directly under the fixed root GUID. It
 * writes virus logs tagged with this run for both and records the branch as the selected node of a
 * report key. Every query run builds a fresh job through Job, so what changes between runs are the
 * subscriptions enabled on the AdHocQuery instance. The UI instance runs with none, then the
 * report's scope, then also a three-day window; a READER instance uses the scope without dates. A
 * saved query is then created, updated, shared, loaded, listed and deleted, and a drill-down
 * document is generated from a summary row.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the ad-hoc query pages and 022's report collector do through 002's facade: a query of the virus logs
    /// narrowed by a scope subscription (the tree nodes selected for a report) and a date subscription, in the UI
    /// pool and the report pool; a saved query's life (create, update, share, load, the two lists, delete); a
    /// drill-down document.
    /// </summary>
    static class AdHocQueryFacade
    {
        const string AppData = "server/WebUI/WebApp/App_Data/", Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";

        static QueryJobWrapper Job(string connection, string tag)
        {
            // The job comes from the facade's CreateJob, keeps results in memory and queries the
            // VirusLog view as a Log type under the Admin account.
            QueryJobWrapper job = AdHocQuery.CreateJob("facade-" + tag);
            job.SetDBProfile(connection, "System.Data.SqlClient");
            job.ResultSerializerType = ResultSerializeType.MEMORY;
            QueryDocWrapper doc = job.AddQueryDoc("Virus logs");
            doc.ViewID = "VirusLog";
            doc.ViewType = ViewType.Log;
            doc.UserGuid = Admin;
            // Containing the tag restricts results to the three logs this run inserts.
            doc.AddCriterion(Criterion("VirusLog_VirusName", "Text", "OP_STR_CONTAIN", tag));
            doc.OrderByClause = "VirusLog_LogTime DESC";
            return job;
        }

        static Criterion Criterion(string field, string fieldType, string op, params string[] values)
        {
            Criterion c = new Criterion { Guid = Guid.NewGuid().ToString(), FieldId = field, FieldType = fieldType, OperatorID = op, MatchCondition = "AND", CriterionType = "Custom" };
            c.SetValue(values);
            return c;
        }

        static string Rows(QueryResultReader reader)
        {
            // A null reader or a failed run prints as a single note; otherwise each row shows the
            // virus name and the first eight characters of its entity GUID.
            if (reader == null) return "(no reader)";
            if (!reader.Succeed) return "failed: " + reader.FailReason;
            DataTable table = reader.GetResultByName("Virus logs").GetResultTable();
            return table.Rows.Count + " rows: " + string.Join("; ", table.Rows.Cast<DataRow>().Select(r => r["VirusLog_VirusName"] + " " + ((string)r["VirusLog_EntityGuid"]).Substring(0, 8)));
        }

        public static void Run()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();

            // A branch folder with one agent, and one agent under the root; the report selects the branch.
            ACLProvider acl = new ACLProvider(ACLProvider.ACLProviderType.SQL);
            acl.Initial(connection);
            string branch = Guid.NewGuid().ToString().ToUpper(), inBranch = Guid.NewGuid().ToString().ToUpper(), underRoot = Guid.NewGuid().ToString().ToUpper();
            // Each parent is inserted before its child, the branch before the agent placed in it.
            acl.InsertTreeNode(branch, TreeEntityType.Folder, "Branch " + tag, Root, "folder.png");
            acl.InsertTreeNode(inBranch, TreeEntityType.Agent, "PC-BRANCH", branch, "agent.png");
            acl.InsertTreeNode(underRoot, TreeEntityType.Agent, "PC-HQ", Root, "agent.png");
            // The branch agent gets logs 1 and 10 days old and the root agent one log 1 day old,
            // so the scope should keep the two branch logs and the three-day window only the newer
            // one.
            foreach (var log in new[] { Tuple.Create(inBranch, 1), Tuple.Create(inBranch, 10), Tuple.Create(underRoot, 1) })
                Sql.Exec(connection, "INSERT INTO tb_VirusLog VALUES (@p0, @p1, @p2, 'VLF_CleanSuccess')", log.Item1, DateTime.Now.AddDays(-log.Item2), "EICAR_" + tag);
            string report = "report-" + tag;
            // The report key links the branch selection to the scope subscriptions enabled below.
            SelectedTreeNodeTable.Insert(branch, report, connStr);
            Console.WriteLine("agents PC-BRANCH {0} (logs 1 and 10 days old) in the branch, PC-HQ {1} (1 day) under the root; report {2} selects {3}",
                inBranch.Substring(0, 8), underRoot.Substring(0, 8), report, SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(report, connStr));

            AdHocQueryConfigurationWrapper config = new AdHocQueryConfigurationWrapper();
            config.SetConfiguration("UI_Metadata_File_Path", AppData + "UIMeta.xml");
            config.SetConfiguration("XML_Schema_File_Path", AppData + "AdHocQueryXSD.xsd");
            config.SetConfiguration("Log4Net_Config_File_Path", AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.SetConfiguration("Connection_String_Reader", connStr);
            AdHocQuery ui = new AdHocQuery(config, PoolType.AdHocQueryUI);
            Console.WriteLine("UI pool, no subscription: {0}", Rows(ui.ExecuteJob(Job(connection, tag), PoolType.AdHocQueryUI)));
            // Subscriptions are set on the AdHocQuery instance, not on the job, so they hold for
            // every later ExecuteJob call on it.
            ui.EnableScopeSubscription(report);
            Console.WriteLine("  scope of the report: {0}", Rows(ui.ExecuteJob(Job(connection, tag), PoolType.AdHocQueryUI)));
            // The scope enabled before stays in force, so this run narrows by both branch and
            // date.
            ui.EnableDateSubscription(DateTime.Now.AddDays(-3).ToString("MM/dd/yyyy HH:mm:ss"), DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
            Console.WriteLine("  and the last 3 days: {0}", Rows(ui.ExecuteJob(Job(connection, tag), PoolType.AdHocQueryUI)));
            // CancelJob is called with no job running and its return value is printed.
            Console.WriteLine("  cancel with nothing running: {0}", ui.CancelJob());

            AdHocQuery reader = new AdHocQuery(config, PoolType.READER);
            reader.EnableScopeSubscription(report);
            // The date subscription is turned off explicitly on the new instance before its only
            // run.
            reader.DisableDateSubscription();
            Console.WriteLine("report pool (as 022), scope of the report: {0}", Rows(reader.ExecuteJob(Job(connection, tag), PoolType.READER)));

            // A saved query of the administrator's.
            QueryDocWrapper saved = (QueryDocWrapper)Job(connection, tag).GetAllQueryDocWrapper()[0];
            saved.Name = "EICAR " + tag;
            string id = AdHocQuery.CreateSavedQueryDoc(saved, ResourceACLType.AdHocQueryCustomProfile, connStr);
            Console.WriteLine("saved query {0}: {1}", id, AdHocQuery.GetQueryNameByID(id, connStr));
            // The new ID is set as the document's GUID before the update, so the update targets
            // the stored query.
            saved.Guid = id;
            saved.Name = "EICAR in the branch " + tag;
            saved.AddCriterion(Criterion("VirusLog_Action", "Text", "OP_STR_EQUAL", "VLF_CleanSuccess"));
            // The share is tried by a random account and by the owner, with both results printed
            // side by side.
            Console.WriteLine("  updated: {0}, shared by another account: {1}, by its owner: {2}", AdHocQuery.UpdateSavedQueryDoc(saved, connStr),
                AdHocQuery.ShareSavedQueryByGuid(Guid.NewGuid().ToString(), id, ResourceACLType.AdHocQueryCustomProfile, connStr),
                AdHocQuery.ShareSavedQueryByGuid(Admin, id, ResourceACLType.AdHocQueryCustomProfile, connStr));
            QueryDocWrapper loaded = AdHocQuery.LoadUntranslatedSavedQueryDoc(Admin, id, connStr);
            Console.WriteLine("  loaded: {0} on {1} ({2}), new {3}, criteria {4}", loaded.Name, loaded.ViewID, loaded.ViewType, loaded.NewInstace,
                string.Join(" | ", loaded.WhereClause.CriterionCollection.Cast<Criterion>().Select(c => c.FieldId + " " + c.OperatorID + " " + string.Join(",", c.GetValues()))));
            // Both lists are read for Admin with 10, 1, an empty string, true and an empty array,
            // and only the first Object node of each is printed.
            Console.WriteLine("  my queries: {0}", new CustomProfileTableProvider(connection, Admin, "queries").GetDocument(10, 1, "", true, new string[0]).SelectSingleNode("//Object").OuterXml);
            Console.WriteLine("  shared queries: {0}", new ShareProfileTableProvider(connection, Admin, "queries").GetDocument(10, 1, "", true, new string[0]).SelectSingleNode("//Object").OuterXml);
            // After deletion, the second load prints "nothing" when it returns null.
            Console.WriteLine("  deleted by its owner: {0}, then loads: {1}", AdHocQuery.DeleteSavedQueryDoc(Admin, id, ResourceACLType.AdHocQueryCustomProfile, connStr),
                AdHocQuery.LoadUntranslatedSavedQueryDoc(Admin, id, connStr) == null ? "nothing" : "something");

            // Drill-down from a row of the virus summary to the virus logs.
            QueryDocWrapper summary = new QueryDocWrapper { Name = "Summary", ViewID = "VirusSummary", UserGuid = Admin };
            JumpInfoParameters jump = new JumpInfoParameters();
            jump.SetConfiguration("Source_View_Id", "VirusSummary");
            jump.SetConfiguration("Source_Field_Id", "VirusSummary_VirusName");
            jump.SetConfiguration("Destination_View_Id", "VirusLog");
            // The source row holds the clicked virus name and its count, keyed by the summary
            // view's field IDs.
            jump.SetConfiguration("Source_Data_Row", new Dictionary<string, object> { { "VirusSummary_VirusName", "EICAR_" + tag }, { "VirusSummary_Count", 3 } });
            jump.SetConfiguration("UI_Metadata_File", UIMetaQuery.LoadXml(AppData + "UIMeta.xml"));
            jump.SetConfiguration("Last_UI_Query", summary);
            jump.SetConfiguration("Interface_Connection_String", connStr);
            QueryDocWrapper drill = new JumpQueryGenerator(jump).GetJumpQueryDoc();
            // Each criterion prints with its match condition, values, field type and criterion
            // type.
            Console.WriteLine("drill-down document: {0} on {1} ({2}): {3}", drill.Name, drill.ViewID, drill.ViewType,
                string.Join(" | ", drill.WhereClause.CriterionCollection.Cast<Criterion>().Select(c => c.MatchCondition + " " + c.FieldId + " " + c.OperatorID + " " + string.Join(",", c.GetValues()) + " (" + c.FieldType + ", " + c.CriterionType + ")")));

            // The report's selection is deleted first, then the branch node and the agent added
            // under the root.
            SelectedTreeNodeTable.DeleteByReferenceKey(report, connStr);
            acl.RemoveTreeNode(branch);
            acl.RemoveTreeNode(underRoot);
        }
    }
}
