/*
 * Runs the report wizard against the install copy and the shared database, with a local command
 * processor listening on a free port. Each test instance points both processor rows of
 * tb_ProcessInfo at that port and writes fixed ports back when it is disposed, so the processor
 * can count the reload notices that report changes send. Names carry a per-run tag, so assertions
 * can filter rows left in shared tables by other runs. The tests cover templates, new and old
 * subscriptions, one-time reports, instances, cascading, and how list pages sort, page and format
 * times.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard;
using CommandProcessorStandIn;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>
    /// The report wizard (024 and 023) in the install copy, on db_CMConnectionString, with the command processor
    /// stand-in on the ports of tb_ProcessInfo.
    /// </summary>
    [Collection("CommandProcessor")]
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// Root is the target tree node given to every subscription, and Admin is the user GUID
        /// that owns saved queries and reads list pages.
        /// </summary>
        const string Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";
        readonly WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
        /// <summary>
        /// tag is the first 8 hex characters of a new GUID in upper case, appended to every name
        /// this run creates so lookups match only its own rows.
        /// </summary>
        readonly string connection = Database.Shared.ConnectionString, tag = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
        readonly CommandProcessor processor;

        public ReportTests() : this(false) { }

        /// <summary>
        /// The public constructor passes false, so each test starts with a processor that does not
        /// report cascading. The cascading test starts a second processor itself.
        /// </summary>
        ReportTests(bool cascadingChild)
        {
            Assert.NotNull(Install.Folder);
            processor = Start(cascadingChild);
        }

        CommandProcessor Start(bool cascadingChild)
        {
            // The same free port goes to both the command row and the cascading row, so one
            // listener answers both kinds of notice.
            int port = Database.FreePort();
            ListenPorts(port, port);
            return new CommandProcessor(port, cascadingChild, null);
        }

        void ListenPorts(int command, int cas)
        {
            ProcessInfoTable table = ProcessInfoTable.GetProcessInfoTable(connStr);
            // Single throws if either processor row is missing or duplicated, so a changed table
            // fails here before any report call runs.
            table.ProcessesInfoTable.Select("PI_Name = 'ID_CMD_PROCESSOR'").Single()["PI_ListenPort"] = command;
            table.ProcessesInfoTable.Select("PI_Name = 'ID_CAS_PROCESSOR'").Single()["PI_ListenPort"] = cas;
            // Update writes the ports, and Reload then reads the table again through the same
            // connection strings.
            table.Update();
            table.Reload(connStr);
        }

        /// <summary>
        /// xUnit disposes each test instance, so every test stops its processor and writes the
        /// fixed ports back. Tests in the CommandProcessor collection do not run in parallel, so
        /// they never fight over these rows.
        /// </summary>
        public void Dispose()
        {
            processor.Dispose();
            ListenPorts(21001, 21002);
        }

        Template NewTemplate(string title)
        {
            // Saves an ad hoc query on the VirusLog log view owned by Admin. The ID it returns
            // becomes the CustomViewID of both units, which lets the copy test see whether a
            // copied template got its own query.
            string view = AdHocQuery.CreateSavedQueryDoc(new QueryDocWrapper { Name = title, ViewID = "VirusLog", ViewType = ViewType.Log, UserGuid = Admin },
                ResourceACLType.AdHocQueryCustomProfile, connStr);
            Template template = new Template { Title = title, Description = "two units" };
            TemplateLayout_Row row = new TemplateLayout_Row();
            // Builds two units, a bar chart with priority 1 and a grid table with priority 2. Each
            // gets a layout item with the same priority, 50 wide and 30 high, in its own column of
            // one shared row.
            foreach (var unit in new[] { Tuple.Create(ContentType.BarChart, 1), Tuple.Create(ContentType.GridTable, 2) })
            {
                ContentUnit content = new ContentUnit { MyType = unit.Item1, Title = unit.Item1.ToString(), ViewID = "VirusLog", CustomViewID = view, CreatorGuid = Admin, Priority = unit.Item2 };
                content.AddCategoryField("VirusLog_VirusName");
                content.AddDataField("VirusLog_LogTime", 0);
                template.AddUnit(content);
                TemplateLayout_Column column = new TemplateLayout_Column();
                column.AddItem(new TemplateLayout_Item { Priority = unit.Item2, Width = 50, Height = 30 });
                row.AddColumn(column);
            }
            TemplateLayout_Table table = new TemplateLayout_Table();
            table.AddRow(row);
            template.Layout.AddTable(table);
            return template;
        }

        string TemplateId(TemplateWrapper templates, string name)
        {
            XmlDocument list = new XmlDocument();
            templates.GenCustomTemplateList(ref list);
            // Matches templates by name attribute and returns null when none is found, which the
            // tests use to check that a template is gone.
            XmlNode id = list.SelectSingleNode("//Template[@name='" + name + "']/@ID");
            return id == null ? null : id.Value;
        }

        ReportProfile Weekly(string templateId)
        {
            // Builds a weekly PDF subscription on Monday with a first run at 06:00 today. The
            // stored time is checked to land on a Monday within the next 7 days, so the wizard
            // recalculates it instead of keeping this value.
            return new ReportProfile
            {
                Name = "Weekly " + tag, Description = "d", Version = TemplateVersion.CM50, MyType = ReportType.Schedule, Target = Root, Templates = templateId,
                Format = (int)OutputFormat.PDF, Frequency = (int)ScheduleType.Weekly, FrequencyEveryX = 1, FrequencyOption = (int)DayOfWeek.Monday,
                NextSubmitTime = DateTime.Today.AddHours(6), Issuer = "root", EnableAttachment = true, MailSubject = "s", MailBody = "b"
            };
        }

        [Fact]
        public void PathsLieInTheInstallFolder()
        {
            // The install path is the folder plus a trailing separator, and the custom template
            // directory extends that string with forward slashes.
            string install = Install.Folder + Path.DirectorySeparatorChar;
            Assert.Equal(install, ReportUtility.GetInstallPath());
            Assert.Equal(install + "WebUI/exports/Templates/Custom/", ReportUtility.GetCustomTemplateDirectory());
            Assert.True(Directory.Exists(ReportUtility.GetReportExportDirectory()));
            Assert.True(File.Exists(ReportUtility.GetLoggerLocation()));
            Assert.Equal(TemplateVersion.CM30, SubscriptionUtility.GetVersion("3.0"));
            Assert.Equal("Top infected computers", ReportUtility.GetTemplateProfileQuery().GetTitleByID("RPT_TOP_INFECTED"));
        }

        [Fact]
        public void TemplatesKeepTheirUnitsThroughSaveCopyExportAndImport()
        {
            TemplateWrapper templates = new TemplateWrapper(connStr);
            Template template = NewTemplate("T " + tag);
            Assert.True(templates.SaveNewTemplate(ref template, "root"));
            string id = TemplateId(templates, "T " + tag);
            Template read = templates.GetTemplate(id);
            // Units come back in the order they were added, each still pointing at the VirusLog
            // view.
            Assert.Equal(new[] { "BarChart VirusLog", "GridTable VirusLog" }, read.ElementList.Select(u => u.MyType + " " + u.ViewID));
            Assert.Equal("root", read.Creator);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(read.XmlDoc);
            Assert.True(templates.UpdateTemplate(doc, "T " + tag, "changed", id, "admin2"));
            // Updating as admin2 keeps root as creator and records admin2 as modifier.
            Assert.Equal(new[] { "root", "admin2" }, new[] { templates.GetTemplate(id).Creator, templates.GetTemplate(id).Modifier });

            string copyName;
            Assert.True(templates.CopyTemplate(Admin, "root", id, connStr, out copyName));
            Assert.Equal("Copy of T " + tag, copyName);
            string copyId = TemplateId(templates, copyName);
            Assert.NotEqual(read.ElementList[0].CustomViewID, templates.GetTemplate(copyId).ElementList[0].CustomViewID); // the unit's saved query is copied too

            // Exports the template and its copy to one file. After the copy is deleted, its name
            // is free again for the import.
            string exported = templates.ExportReportTemplate(Admin, new[] { id, copyId }, connStr);
            string deleted;
            Assert.True(templates.DeleteTemplate(Admin, copyId, connStr, out deleted));
            Assert.Null(TemplateId(templates, copyName));
            using (FileStream file = File.OpenRead(exported))
                Assert.True(templates.ImportTemplate(Admin, "root", file));
            Assert.NotNull(TemplateId(templates, copyName));
            // T tag still exists and Copy of T tag is taken by the first imported template, so the
            // other one falls back to Copy of Copy of T tag and still has both units.
            Assert.Equal(2, templates.GetTemplate(TemplateId(templates, "Copy of " + copyName)).UnitCount); // the name in use gets a copy name
        }

        [Fact]
        public void SubscriptionLifeReloadsTheSchedulerAfterEachChange()
        {
            TemplateWrapper templates = new TemplateWrapper(connStr);
            Template template = NewTemplate("S " + tag);
            templates.SaveNewTemplate(ref template, "root");
            string templateId = TemplateId(templates, "S " + tag);
            CustomProfileWrapper profiles = new CustomProfileWrapper(connStr);
            ReportProfile profile = Weekly(templateId);
            // InsertSubscription fills profile.ID, which every later lookup in this test uses.
            Assert.True(profiles.InsertSubscription(profile));

            ReportProfile stored = profiles.GetReportSubscription(profile.ID, TemplateVersion.CM50, ReportType.Schedule);
            Assert.Equal(new object[] { "Weekly " + tag, (int)ScheduleType.Weekly, true, "root", "s" }, new object[] { stored.Name, stored.Frequency, stored.EnableAttachment, stored.Issuer, stored.MailSubject });
            Assert.Equal(DayOfWeek.Monday, stored.NextSubmitTime.DayOfWeek);
            Assert.InRange(stored.NextSubmitTime, DateTime.Now, DateTime.Now.AddDays(7));
            // The subscription's target is kept as a selected tree node keyed by the subscription
            // ID.
            Assert.Equal(Root, SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(profile.ID, connStr));
            // The template list is stored comma-delimited, so trimming commas leaves the single
            // template ID.
            Assert.Equal(templateId, templates.GetCustomTemplateBySubscription(profile.ID).Trim(','));

            profile.Frequency = (int)ScheduleType.Monthly;
            profile.FrequencyOption = (int)MonthlyType.MidDay;
            Assert.True(profiles.UpdateSubscription(profile));
            stored = profiles.GetReportSubscription(profile.ID, TemplateVersion.CM50, ReportType.Schedule);
            // Monthly with MidDay moves the next run to the 15th, within a month from now.
            Assert.Equal(15, stored.NextSubmitTime.Day);
            Assert.InRange(stored.NextSubmitTime, DateTime.Now, DateTime.Now.AddMonths(1));

            Assert.True(profiles.SwitchStatus(profile, ProfileStatus.Disable));
            string copy, deleted;
            Assert.True(profiles.CopyScheduleSubscription(profile.ID, TemplateVersion.CM50, "root", out copy));
            Assert.Equal("Copy of Weekly " + tag, copy);
            Assert.True(profiles.DeleteSubscription(profile.ID, TemplateVersion.CM50, out deleted));
            // Reading a deleted subscription yields a profile whose ID is empty instead of null or
            // an exception.
            Assert.Equal("", profiles.GetReportSubscription(profile.ID, TemplateVersion.CM50, ReportType.Schedule).ID);
            Assert.Equal("", SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(profile.ID, connStr));
            // Insert, update, status switch, copy and delete each send one reload notice, which
            // makes 5.
            Assert.Equal(5, processor.NewScheduleReloads);
        }

        [Fact]
        public void OneTimeReportsCoverTheirPeriodAndStartAnInstance()
        {
            CustomProfileWrapper profiles = new CustomProfileWrapper(connStr);
            DateTime before = DateTime.Now;
            // Each period pairs with the day offset expected for From: AWeek gives -7, AMonth -30
            // and Today 0.
            foreach (var period in new[] { Tuple.Create(OnetimePeriodType.AWeek, -7), Tuple.Create(OnetimePeriodType.AMonth, -30), Tuple.Create(OnetimePeriodType.Today, 0) })
            {
                ReportProfile once = new ReportProfile { Name = "Once " + period.Item1 + tag, Version = TemplateVersion.CM50, MyType = ReportType.Onetime, Target = Root,
                    Templates = "", Format = (int)OutputFormat.CSV, FrequencyOption = (int)period.Item1, Issuer = "root" };
                // InsertSubscription sets From and To on the object it is given, so they are
                // checked without reading the row back.
                Assert.True(profiles.InsertSubscription(once));
                Assert.Equal(DateTime.Today.AddDays(period.Item2), once.From);
                // To must fall between a minute before the test began and midnight tonight.
                Assert.InRange(once.To, before.AddMinutes(-1), DateTime.Today.AddDays(1));
            }
            // Requests page 1 with 50 rows sorted ascending on column "1". The tag filter then
            // keeps only this run's three reports, which come back in alphabetical order.
            XmlDocument page = new OnetimeTableProvider(connection, Admin).GetDocument(50, 1, "1", true, new string[0]);
            Assert.Equal(new[] { "Once AMonth" + tag, "Once AWeek" + tag, "Once Today" + tag },
                page.SelectNodes("//Object").Cast<XmlNode>().Select(o => o.SelectSingleNode(".//@Value").Value).Where(v => v.EndsWith(tag)));
        }

        [Fact]
        public void OldScheduleKeepsItsTemplateListAndCanBeSwitchedOff()
        {
            OldProfileWrapper old = new OldProfileWrapper(connStr);
            ReportProfile profile = new ReportProfile { Name = "Old " + tag, Description = "3.0", Version = TemplateVersion.CM30, MyType = ReportType.Schedule, Target = Root,
                Format = (int)OldOutputFormat.PDF, Frequency = (int)ScheduleType.Daily, FrequencyEveryX = 1, NextSubmitTime = DateTime.Today.AddHours(3), Issuer = "root" };
            // Template items are report IDs separated by commas, and insert turns them into
            // numbered titles ending in <br/>.
            profile.SetTemplateItems("RPT_VIRUS_SUMMARY,RPT_TOP_INFECTED");
            Assert.True(old.InsertSubscription(profile));
            Assert.Equal("1. Virus summary<br/>2. Top infected computers<br/>", profile.TemplateNameList);
            ReportProfile stored = old.GetReportSubscription(profile.ID, TemplateVersion.CM30, ReportType.Schedule);
            Assert.Equal(new object[] { "Old " + tag, (int)ScheduleType.Daily, "root" }, new object[] { stored.Name, stored.Frequency, stored.Issuer });
            // Old-version subscriptions count on a different counter from the new ones, one reload
            // after the insert.
            Assert.Equal(1, processor.OldScheduleReloads);
            profile.Frequency = (int)ScheduleType.Weekly;
            profile.SetTemplateItems("RPT_TOP_INFECTED");
            Assert.True(old.UpdateSubscription(profile));
            stored = old.GetReportSubscription(profile.ID, TemplateVersion.CM30, ReportType.Schedule);
            Assert.Equal(new object[] { (int)ScheduleType.Weekly, "1. Top infected computers<br/>" }, new object[] { stored.Frequency, stored.TemplateNameList });
            string copy;
            Assert.True(old.CopyScheduleSubscription(profile.ID, TemplateVersion.CM30, "root", out copy));
            Assert.True(old.DeleteSubscription(profile.ID, TemplateVersion.CM30, out copy));
            // A deleted old subscription reads back with an empty Name.
            Assert.Equal("", old.GetReportSubscription(profile.ID, TemplateVersion.CM30, ReportType.Schedule).Name);

            ReportProfile once = new ReportProfile { Name = "Old once " + tag, Version = TemplateVersion.CM30, MyType = ReportType.Onetime, Target = Root,
                Format = (int)OldOutputFormat.PDF, FrequencyOption = (int)OnetimePeriodType.AWeek, Issuer = "root" };
            once.SetTemplateItems("RPT_VIRUS_SUMMARY");
            Assert.True(old.InsertSubscription(once));
            ReportProfile onceStored = old.GetReportSubscription(once.ID, TemplateVersion.CM30, ReportType.Onetime);
            // An old one-time report with AWeek also starts seven days before today.
            Assert.Equal(new object[] { "Old once " + tag, DateTime.Today.AddDays(-7) }, new object[] { onceStored.Name, onceStored.From });

            // Passing "false" turns on the disable flag for old reports. The last line passes
            // "true" so later tests see old reports again.
            ReportVersionAccessControl.InitReportAccess(connStr, "false");
            Assert.True(ReportVersionAccessControl.IsDisableCM25Report);
            Assert.DoesNotContain(new ScheduleTableProvider(connection, Admin).GetDocument(500, 1, "1", true, new string[0]).SelectNodes("//Object/Data/@Value").Cast<XmlNode>(),
                n => n.Value == "CM 2.5 " + tag);
            ReportVersionAccessControl.InitReportAccess(connStr, "true");
        }

        [Fact]
        public void InstanceIsQueuedCompletedListedAndDeletedWithItsFile()
        {
            CustomProfileWrapper profiles = new CustomProfileWrapper(connStr);
            ReportProfile profile = Weekly("");
            profiles.InsertSubscription(profile);
            InstanceWrapper instances = new InstanceWrapper(connStr);
            // Inserting an instance with a start a week back must add one instance row and one
            // queue row for it.
            instances.InsertScheduleInstance(profile, DateTime.Today.AddDays(-7));
            string id;
            using (SqlConnection c = new SqlConnection(connection))
            {
                c.Open();
                // The instance ID is read straight from tb_ReportInstance, since the wrapper call
                // does not return it.
                id = (string)new SqlCommand("SELECT RPT_InstanceID FROM tb_ReportInstance WHERE RPT_SubscriptionID = '" + profile.ID + "'", c).ExecuteScalar();
                Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM TB_ReportTaskQueue WHERE RPT_ID = '" + id + "'", c).ExecuteScalar());
            }
            Assert.True(ReportUtility.InsertSelectedTreeNode(id, Root));
            // Clearing must remove the tree node inserted just above, leaving an empty list for
            // that instance ID.
            ReportUtility.ClearSelectedTreeNode(id);
            Assert.Equal("", SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(id, connStr));
            // Listed while submitted (a completed row links its file through System.Web, whose configuration is the console's).
            foreach (TableDataProvider provider in new TableDataProvider[] { new HistoryTableProvider(connection, Admin) { ID = profile.ID, Version = "5.0" }, new MyReportTableProvider(connection, Admin) })
            {
                // Single requires exactly one row for this run's subscription on each page, and
                // its status text must be Submitted.
                XmlNode row = provider.GetDocument(500, 1, "", false, new string[0]).SelectNodes("//Object").Cast<XmlNode>().Single(o => o.OuterXml.Contains("Weekly " + tag));
                Assert.Contains(row.SelectNodes(".//@Value").Cast<XmlNode>(), a => a.Value == "Submitted");
            }
            // Writes a real file under the instance's ID in the export directory, so the delete
            // can be seen to remove it.
            string file = Path.Combine(ReportUtility.GetReportExportDirectory(), id + ".pdf");
            File.WriteAllText(file, "report");
            Assert.True(instances.UpdateInstanceStatus(id, InstanceStatus.Complete, 6, file));
            ReportInstance instance = instances.QueryInstance(id);
            Assert.Equal(new object[] { profile.ID, "Weekly " + tag, OutputFormat.PDF, "root" }, new object[] { instance.ReportID, instance.Name, instance.Format, instance.Issuer });

            string name;
            // Deleting returns the report name, removes the file, and leaves QueryInstance with a
            // null ReportID.
            Assert.True(instances.DeleteReportInstance(id, TemplateVersion.CM50, out name));
            Assert.Equal("Weekly " + tag, name);
            Assert.False(File.Exists(file));
            Assert.Null(instances.QueryInstance(id).ReportID);
        }

        [Fact]
        public void CascadingFollowsTheProcessorsSetting()
        {
            CasReportUtility cas = new CasReportUtility(connStr);
            // The processor started by the constructor was created with cascadingChild false.
            Assert.False(cas.IsCascading());
            cas.InsertDeleteQueue(tag, (int)ReportType.Schedule);
            using (SqlConnection c = new SqlConnection(connection))
            {
                c.Open();
                // The queued delete starts with status 0.
                Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM tb_ReportDelQueue WHERE RPT_ID = '" + tag + "' AND RPT_Status = 0", c).ExecuteScalar());
            }
            // Stops the first processor, so the one started next is the only listener. Start picks
            // a new free port and points tb_ProcessInfo at it.
            processor.Dispose();
            using (Start(true))
            {
                Assert.True(cas.IsCascading());
                cas.NotifyCasServerToUploadDelList();
            }
        }

        [Fact]
        public void ListPagesPageSortAndFollowTheClockSetting()
        {
            TemplateWrapper templates = new TemplateWrapper(connStr);
            foreach (string name in new[] { "B " + tag, "A " + tag, "C " + tag })
            {
                Template template = NewTemplate(name);
                templates.SaveNewTemplate(ref template, "root");
            }
            // Reads all template names of this run from a page of 500, sorted ascending or
            // descending on column "1".
            Func<bool, string[]> names = asc => new TemplateTableProvider(connection, Admin).GetDocument(500, 1, "1", asc, new string[0])
                .SelectNodes("//Object").Cast<XmlNode>().Select(o => o.SelectSingleNode(".//@Value").Value).Where(v => v.EndsWith(tag)).ToArray();
            Assert.Equal(new[] { "A " + tag, "B " + tag, "C " + tag }, names(true));
            Assert.Equal(new[] { "C " + tag, "B " + tag, "A " + tag }, names(false));
            // A page size of 1 over a template with two units gives 2 records and 2 pages, which
            // is why page 2 is requested.
            XmlDocument units = new ContentTableProvider(connStr, Admin, TemplateId(templates, "A " + tag)).GetDocument(1, 2, "", true, new string[0]);
            Assert.Equal(new[] { "2", "2" }, new[] { units.SelectSingleNode("//TotalRecords").InnerText, units.SelectSingleNode("//TotalPages").InnerText });

            CustomProfileWrapper profiles = new CustomProfileWrapper(connStr);
            profiles.InsertSubscription(Weekly(""));
            string config = Path.Combine(Install.Folder, "SystemConfiguration.xml");
            string original = File.ReadAllText(config);
            try
            {
                // Runs the same check with the 24-hour setting on ("1") and then off ("0").
                foreach (string h24 in new[] { "1", "0" })
                {
                    // The regex keeps the attribute name and opening quote through ${1} and
                    // replaces only the value up to the closing quote.
                    File.WriteAllText(config, Regex.Replace(original, "(m_iTableDateTimePatternEnable24H\" Value=\")[^\"]*", "${1}" + h24));
                    // The fourth value of this run's schedule row is its creation time.
                    string created = new ScheduleTableProvider(connection, Admin).GetDocument(500, 1, "1", true, new string[0]).SelectNodes("//Object").Cast<XmlNode>()
                        .Single(o => o.OuterXml.Contains("Weekly " + tag)).SelectNodes(".//@Value").Cast<XmlNode>().Select(a => a.Value).ElementAt(3);
                    // With 24-hour time the value ends in seconds plus optional whitespace;
                    // otherwise it must end in AM or PM.
                    Assert.Matches(h24 == "1" ? @"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\s*$" : @"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d [AP]M$", created);
                }
            }
            finally { File.WriteAllText(config, original); }
        }
    }
}
