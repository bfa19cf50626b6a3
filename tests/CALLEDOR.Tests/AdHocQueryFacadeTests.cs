/*
 * Exercises the AdHocQuery facade on the shared database, where rows written by other tests may
 * lie. To stay apart from them, each instance draws a tag, stores it as the virus name of its log
 * rows and filters on it in Job, and uses it in the names of its saved query and selection key.
 * Job builds one Log document over VirusLog, run as Admin, with results kept in memory; Entities
 * reads its entity column back. The facts cover scope and date subscriptions in two pools, a saved
 * query from creation through sharing to deletion, and the query that a drill-down builds from a
 * summary row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>002's facade with its pools and subscriptions, saved queries and their lists, drill-down (on db_CMConnectionString).</summary>
    public class AdHocQueryFacadeTests
    {
        const string Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";
        static readonly string AppData = Path.Combine(Database.RepoRoot, "server", "WebUI", "WebApp", "App_Data");
        /// <summary>
        /// The engine and the table providers take this raw string. The subscription, saved-query
        /// and drill-down calls take connStr instead, which reads the string named
        /// db_CMConnectionString.
        /// </summary>
        readonly string connection = Database.Shared.ConnectionString;
        readonly WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
        /// <summary>
        /// Eight upper-case hex digits, for example 3F2A9C1B.
        /// </summary>
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

        static Criterion NewCriterion(string field, string fieldType, string op, params string[] values)
        {
            Criterion c = new Criterion { Guid = Guid.NewGuid().ToString(), FieldId = field, FieldType = fieldType, OperatorID = op, MatchCondition = "AND", CriterionType = "Custom" };
            c.SetValue(values);
            return c;
        }

        /// <summary>
        /// MEMORY keeps each result in the reader rather than in a file, which Entities relies on.
        /// </summary>
        QueryJobWrapper Job()
        {
            QueryJobWrapper job = AdHocQuery.CreateJob("job");
            job.SetDBProfile(connection, "System.Data.SqlClient");
            job.ResultSerializerType = ResultSerializeType.MEMORY;
            QueryDocWrapper doc = job.AddQueryDoc("Logs");
            doc.ViewID = "VirusLog";
            doc.ViewType = ViewType.Log;
            doc.UserGuid = Admin;
            doc.AddCriterion(NewCriterion("VirusLog_VirusName", "Text", "OP_STR_EQUAL", tag));
            return job;
        }

        static AdHocQueryConfigurationWrapper Config()
        {
            AdHocQueryConfigurationWrapper config = new AdHocQueryConfigurationWrapper();
            config.SetConfiguration("UI_Metadata_File_Path", Path.Combine(AppData, "UIMeta.xml"));
            config.SetConfiguration("XML_Schema_File_Path", Path.Combine(AppData, "AdHocQueryXSD.xsd"));
            config.SetConfiguration("Log4Net_Config_File_Path", AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.SetConfiguration("Connection_String_Reader", new WebConnectionStrings("db_CMConnectionString"));
            return config;
        }

        static string[] Entities(QueryResultReader reader)
        {
            // Fails with the engine's reason first. The entity column is trimmed and then sorted,
            // because row order is not asserted.
            Assert.True(reader.Succeed, reader.FailReason);
            return reader.GetResultByName("Logs").GetResultTable().Rows.Cast<DataRow>().Select(r => ((string)r["VirusLog_EntityGuid"]).Trim()).OrderBy(g => g).ToArray();
        }

        [Fact]
        public void SubscriptionsNarrowTheRowsToTheSelectedNodesAndTheDates()
        {
            ACLProvider acl = new ACLProvider(ACLProvider.ACLProviderType.SQL);
            acl.Initial(connection);
            // A folder with one agent inside it, and a second agent beside the folder under Root.
            string branch = Guid.NewGuid().ToString().ToUpper(), inBranch = Guid.NewGuid().ToString().ToUpper(), underRoot = Guid.NewGuid().ToString().ToUpper();
            acl.InsertTreeNode(branch, TreeEntityType.Folder, "Branch", Root, "folder.png");
            acl.InsertTreeNode(inBranch, TreeEntityType.Agent, "PC-1", branch, "agent.png");
            acl.InsertTreeNode(underRoot, TreeEntityType.Agent, "PC-2", Root, "agent.png");
            // Three logs, all carrying the tag: inBranch one day and ten days ago, and underRoot
            // one day ago.
            using (SqlConnection c = new SqlConnection(connection))
            using (SqlCommand command = new SqlCommand("INSERT INTO tb_VirusLog VALUES (@a, @recent, @tag, 'VLF_CleanSuccess'), (@a, @old, @tag, 'VLF_CleanSuccess'), (@b, @recent, @tag, 'VLF_CleanSuccess')", c))
            {
                command.Parameters.AddWithValue("@a", inBranch);
                command.Parameters.AddWithValue("@b", underRoot);
                command.Parameters.AddWithValue("@recent", DateTime.Now.AddDays(-1));
                command.Parameters.AddWithValue("@old", DateTime.Now.AddDays(-10));
                command.Parameters.AddWithValue("@tag", tag);
                c.Open();
                command.ExecuteNonQuery();
            }
            // Stores the folder as the selection for the key that the subscriptions below name.
            SelectedTreeNodeTable.Insert(branch, "report-" + tag, connStr);

            AdHocQuery query = new AdHocQuery(Config(), PoolType.AdHocQueryUI);
            // With no subscription, Admin sees all three rows.
            Assert.Equal(new[] { inBranch, inBranch, underRoot }.OrderBy(g => g), Entities(query.ExecuteJob(Job(), PoolType.AdHocQueryUI)));
            query.EnableScopeSubscription("report-" + tag);
            Assert.Equal(new[] { inBranch, inBranch }, Entities(query.ExecuteJob(Job(), PoolType.AdHocQueryUI)));
            // The date window of the last three days drops inBranch's ten-day-old row, leaving
            // one. The subscriptions add up on the same instance.
            query.EnableDateSubscription(DateTime.Now.AddDays(-3).ToString("MM/dd/yyyy HH:mm:ss"), DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
            Assert.Equal(new[] { inBranch }, Entities(query.ExecuteJob(Job(), PoolType.AdHocQueryUI)));
            // With the job already done, CancelJob returns false.
            Assert.False(query.CancelJob());

            // The READER pool applies the same scope subscription.
            AdHocQuery report = new AdHocQuery(Config(), PoolType.READER);
            report.EnableScopeSubscription("report-" + tag);
            Assert.Equal(new[] { inBranch, inBranch }, Entities(report.ExecuteJob(Job(), PoolType.READER)));

            // The selection spans the whole tree: no ACL.
            SelectedTreeNodeTable.UpdateByRefKey(Root + ", " + branch, "report-" + tag, connStr);
            // The list comes back with the space after the comma gone.
            Assert.Equal(Root + "," + branch, SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey("report-" + tag, connStr));
            // With Root in the selection, all three rows return.
            Assert.Equal(3, Entities(report.ExecuteJob(Job(), PoolType.READER)).Length);
            SelectedTreeNodeTable.DeleteByReferenceKey("report-" + tag, connStr);
            // After deletion the list reads as an empty string, not null.
            Assert.Equal("", SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey("report-" + tag, connStr));
        }

        /// <summary>
        /// Every Object element of the document the provider renders.
        /// </summary>
        static XmlNodeList Objects(TableDataProvider provider) { return provider.GetDocument(10, 1, "", true, new string[0]).SelectNodes("//Object"); }

        [Fact]
        public void SavedQueryLivesOnlyByItsOwnersHand()
        {
            QueryDocWrapper doc = (QueryDocWrapper)Job().GetAllQueryDocWrapper()[0];
            doc.Name = "Query " + tag;
            // The returned id identifies the saved query in every later call.
            string id = AdHocQuery.CreateSavedQueryDoc(doc, ResourceACLType.AdHocQueryCustomProfile, connStr);
            Assert.Equal("Query " + tag, AdHocQuery.GetQueryNameByID(id, connStr));
            // Finds the one listed Object whose XML holds the id; SingleOrDefault would throw if
            // two did.
            Func<XmlNodeList, XmlNode> mine = list => list.Cast<XmlNode>().SingleOrDefault(o => o.InnerXml.Contains(id));
            Assert.NotNull(mine(Objects(new CustomProfileTableProvider(connection, Admin, "q"))));
            Assert.Null(mine(Objects(new ShareProfileTableProvider(connection, Admin, "q"))));

            doc.Guid = id;
            doc.Name = "Renamed " + tag;
            doc.AddCriterion(NewCriterion("VirusLog_Action", "Text", "OP_STR_EQUAL", "VLF_CleanSuccess"));
            string owner = doc.UserGuid;
            // An update under another user's guid is refused, and the stored name stays.
            doc.UserGuid = Guid.NewGuid().ToString();
            Assert.False(AdHocQuery.UpdateSavedQueryDoc(doc, connStr));
            Assert.Equal("Query " + tag, AdHocQuery.GetQueryNameByID(id, connStr));
            doc.UserGuid = owner;
            Assert.True(AdHocQuery.UpdateSavedQueryDoc(doc, connStr));
            // Sharing is refused for an unknown account and granted for Admin.
            Assert.False(AdHocQuery.ShareSavedQueryByGuid(Guid.NewGuid().ToString(), id, ResourceACLType.AdHocQueryCustomProfile, connStr));
            Assert.True(AdHocQuery.ShareSavedQueryByGuid(Admin, id, ResourceACLType.AdHocQueryCustomProfile, connStr));
            XmlNode shared = mine(Objects(new ShareProfileTableProvider(connection, Admin, "q")));
            // The shared entry shows the new name and root.
            Assert.Equal(new[] { "Renamed " + tag, "root" }, shared.SelectNodes(".//Detail/@Value").Cast<XmlNode>().Select(a => a.Value));
            // Once the query is shared, the owner's own entry carries the in-use image.
            Assert.NotNull(mine(Objects(new CustomProfileTableProvider(connection, Admin, "q"))).SelectSingleNode(".//Detail[@Img='../images/in_use_16.gif']"));

            // Loads the stored document as it was saved. NewInstace false marks it as existing,
            // and its criteria keep their order.
            QueryDocWrapper loaded = AdHocQuery.LoadUntranslatedSavedQueryDoc(Admin, id, connStr);
            Assert.False(loaded.NewInstace);
            Assert.Equal(new[] { "Renamed " + tag, "VirusLog", "Log" }, new[] { loaded.Name, loaded.ViewID, loaded.ViewType.ToString() });
            Assert.Equal(new[] { tag, "VLF_CleanSuccess" }, loaded.WhereClause.CriterionCollection.Cast<Criterion>().Select(c => c.GetValues().Single()));

            Assert.True(AdHocQuery.UnShareSavedQueryByGuid(Admin, id, ResourceACLType.AdHocQueryCustomProfile, connStr));
            Assert.Null(mine(Objects(new ShareProfileTableProvider(connection, Admin, "q"))));
            // Deletion under the wrong ACL type is refused. Under the type the query was created
            // with it succeeds, after which loading yields null and the list has no entry.
            Assert.False(AdHocQuery.DeleteSavedQueryDoc(Admin, id, ResourceACLType.ReportCustomProfile, connStr));
            Assert.True(AdHocQuery.DeleteSavedQueryDoc(Admin, id, ResourceACLType.AdHocQueryCustomProfile, connStr));
            Assert.Null(AdHocQuery.LoadUntranslatedSavedQueryDoc(Admin, id, connStr));
            Assert.Null(mine(Objects(new CustomProfileTableProvider(connection, Admin, "q"))));
        }

        [Fact]
        public void DrillDownQueriesTheRowsValueWithTheCasesCriteriaAndTheRootMatch()
        {
            JumpInfoParameters jump = new JumpInfoParameters();
            jump.SetConfiguration("Source_View_Id", "VirusSummary");
            jump.SetConfiguration("Source_Field_Id", "VirusSummary_VirusName");
            jump.SetConfiguration("Destination_View_Id", "VirusLog");
            // The apostrophe in the row value has to reach the criterion unchanged.
            jump.SetConfiguration("Source_Data_Row", new Dictionary<string, object> { { "VirusSummary_VirusName", "EICAR's" } });
            jump.SetConfiguration("UI_Metadata_File", UIMetaQuery.LoadXml(Path.Combine(AppData, "UIMeta.xml")));
            // The last UI query supplies the user of the new document.
            jump.SetConfiguration("Last_UI_Query", new QueryDocWrapper { ViewID = "VirusSummary", UserGuid = Admin });
            jump.SetConfiguration("Interface_Connection_String", connStr);
            QueryDocWrapper doc = new JumpQueryGenerator(jump).GetJumpQueryDoc();

            Assert.Equal(new[] { "VirusLog", "Log", Admin }, new[] { doc.ViewID, doc.ViewType.ToString(), doc.UserGuid });
            // Three criteria are expected: the row value matched exactly, an Action that contains
            // Success, and an EntityGuid one-of whose FieldType is EntityGuid.
            Assert.Equal(new[] { "VirusLog_VirusName OP_STR_EQUAL EICAR's", "VirusLog_Action OP_STR_CONTAIN Success", "VirusLog_EntityGuid OP_ONE_OF 00000000-0000-0000-0000-000000000005 EntityGuid" },
                doc.WhereClause.CriterionCollection.Cast<Criterion>().Select(c => c.FieldId + " " + c.OperatorID + " " + string.Join(",", c.GetValues()) + (c.FieldType == "EntityGuid" ? " EntityGuid" : "")));
        }
    }
}
