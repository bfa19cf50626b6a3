using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the report wizard pages and the report engine do with 024 and 023: templates with a chart unit and a
    /// table unit, a CM 5.0 subscription's life, an old (3.0) schedule, report instances, the cascading checks and
    /// the report list pages.
    /// </summary>
    static class Reports
    {
        const string Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";

        static string Objects(TableDataProvider provider, string sorting, bool asc)
        {
            XmlDocument page = provider.GetDocument(10, 1, sorting, asc, new string[0]);
            return page.SelectSingleNode("//TotalRecords").InnerText + " rows: " + string.Join(" | ", page.SelectNodes("//Object").Cast<XmlNode>()
                .Select(o => string.Join(", ", o.SelectNodes(".//@Value").Cast<XmlNode>().Select(a => a.Value).Where(v => v != ""))));
        }

        static ContentUnit Unit(ContentType type, string title, string customViewId, int priority)
        {
            ContentUnit unit = new ContentUnit { MyType = type, Title = title, ViewID = "VirusLog", CustomViewID = customViewId, CreatorGuid = Admin, Priority = priority };
            unit.AddCategoryField("VirusLog_VirusName");
            unit.AddDataField("VirusLog_LogTime", 0);
            return unit;
        }

        public static void Run()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            Console.WriteLine("install folder {0}; templates in {1}; reports in {2}; log4net from {3}", ReportUtility.GetInstallPath(),
                ReportUtility.GetCustomTemplateDirectory(), ReportUtility.GetReportExportDirectory(), ReportUtility.GetLoggerLocation());

            // Templates: each unit reads a saved ad-hoc query of its creator.
            QueryDocWrapper view = new QueryDocWrapper { Name = "Viruses " + tag, ViewID = "VirusLog", ViewType = ViewType.Log, UserGuid = Admin };
            string savedView = AdHocQuery.CreateSavedQueryDoc(view, ResourceACLType.AdHocQueryCustomProfile, connStr);
            TemplateWrapper templates = new TemplateWrapper(connStr);
            Template template = new Template { Title = "Virus report " + tag, Description = "chart and table" };
            template.AddUnit(Unit(ContentType.BarChart, "Viruses", savedView, 1));
            template.AddUnit(Unit(ContentType.GridTable, "Virus table", savedView, 2));
            // The layout places the units: one table, one row, a column each.
            TemplateLayout_Row row = new TemplateLayout_Row();
            foreach (int priority in new[] { 1, 2 })
            {
                TemplateLayout_Column column = new TemplateLayout_Column();
                column.AddItem(new TemplateLayout_Item { Priority = priority, Width = 50, Height = 30 });
                row.AddColumn(column);
            }
            TemplateLayout_Table table = new TemplateLayout_Table();
            table.AddRow(row);
            template.Layout.AddTable(table);
            Console.WriteLine("template saved: {0}", templates.SaveNewTemplate(ref template, "root"));
            XmlDocument list = new XmlDocument();
            templates.GenCustomTemplateList(ref list);
            string templateId = list.SelectSingleNode("//Template[@name='Virus report " + tag + "']/@ID").Value;
            Template read = templates.GetTemplate(templateId);
            Console.WriteLine("  read back: {0} ({1}), units {2}, creator {3}", read.Title, read.Description,
                string.Join(", ", read.ElementList.Select(u => u.MyType + " " + u.Title + " on " + u.ViewID)), read.Creator);
            read.Title = "Virus report " + tag + " v2";
            read.ElementList[1].Title = "Virus list";
            Console.WriteLine("  updated: {0}", templates.UpdateTemplate(ref read, templateId, Admin));
            read = templates.GetTemplate(templateId);
            Console.WriteLine("  read back: {0}, units {1}", read.Title, string.Join(", ", read.ElementList.Select(u => u.MyType + " " + u.Title)));
            string copyName;
            Console.WriteLine("  copied: {0} as {1}", templates.CopyTemplate(Admin, "root", templateId, connStr, out copyName), copyName);
            templates.GenCustomTemplateList(ref list);
            string copyId = list.SelectSingleNode("//Template[@name='" + copyName + "']/@ID").Value;
            string exported = templates.ExportReportTemplate(Admin, new[] { templateId, copyId }, connStr);
            Console.WriteLine("  exported two: {0} ({1} templates in it)", exported, new XmlDocument { InnerXml = File.ReadAllText(exported) }.SelectNodes("//Template").Count);
            string deletedName;
            templates.DeleteTemplate(Admin, copyId, connStr, out deletedName);
            using (FileStream file = File.OpenRead(exported))
                Console.WriteLine("  copy deleted ({0}); import of the exported file: {1}", deletedName, templates.ImportTemplate(Admin, "root", file));
            templates.GenCustomTemplateList(ref list);
            Console.WriteLine("  templates now: {0}", string.Join(", ", list.SelectNodes("//Template/@name").Cast<XmlNode>().Select(n => n.Value).Where(n => n.Contains(tag))));

            // A CM 5.0 weekly subscription of the template, on the root's tree node.
            CustomProfileWrapper profiles = new CustomProfileWrapper(connStr);
            ReportProfile profile = new ReportProfile
            {
                Name = "Weekly " + tag, Description = "every Monday", Version = TemplateVersion.CM50, MyType = ReportType.Schedule,
                Target = Root, Templates = templateId, Format = (int)OutputFormat.PDF, Frequency = (int)ScheduleType.Weekly, FrequencyEveryX = 1,
                FrequencyOption = (int)DayOfWeek.Monday, NextSubmitTime = DateTime.Today.AddHours(6), Issuer = "root", EnableAttachment = true,
                MailSubject = "Weekly report", MailBody = "attached"
            };
            Console.WriteLine("subscription inserted: {0}, {1}", profiles.InsertSubscription(profile), profile.ID);
            ReportProfile stored = profiles.GetReportSubscription(profile.ID, TemplateVersion.CM50, ReportType.Schedule);
            Console.WriteLine("  stored: {0}, weekly {1}, next run {2:yyyy-MM-dd HH:mm} ({3}), range {4:yyyy-MM-dd} - {5:yyyy-MM-dd}, nodes {6}, templates {7}",
                stored.Name, stored.Frequency == (int)ScheduleType.Weekly, stored.NextSubmitTime, stored.NextSubmitTime.DayOfWeek, stored.From, stored.To,
                SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(profile.ID, connStr), templates.GetCustomTemplateBySubscription(profile.ID));
            profile.Name = "Monthly " + tag;
            profile.Frequency = (int)ScheduleType.Monthly;
            profile.FrequencyOption = (int)MonthlyType.MidDay;
            Console.WriteLine("  updated: {0}", profiles.UpdateSubscription(profile));
            stored = profiles.GetReportSubscription(profile.ID, TemplateVersion.CM50, ReportType.Schedule);
            Console.WriteLine("  now: {0}, next run {1:yyyy-MM-dd HH:mm}", stored.Name, stored.NextSubmitTime);
            Console.WriteLine("  disabled: {0}", profiles.SwitchStatus(profile, ProfileStatus.Disable));
            string copy;
            Console.WriteLine("  copied: {0} as {1}", profiles.CopyScheduleSubscription(profile.ID, TemplateVersion.CM50, "root", out copy), copy);

            // An old (CM 3.0) schedule: inserted weekly, read, made daily with another template list, copied, switched off, deleted.
            OldProfileWrapper oldProfiles = new OldProfileWrapper(connStr);
            ReportProfile old = new ReportProfile
            {
                Name = "Old weekly " + tag, Description = "3.0", Version = TemplateVersion.CM30, MyType = ReportType.Schedule, Target = Root,
                Format = (int)OldOutputFormat.PDF, Frequency = (int)ScheduleType.Weekly, FrequencyEveryX = 1, FrequencyOption = (int)DayOfWeek.Monday,
                NextSubmitTime = DateTime.Today.AddHours(3), Issuer = "root"
            };
            old.SetTemplateItems("RPT_VIRUS_SUMMARY,RPT_TOP_INFECTED");
            Console.WriteLine("old schedule inserted: {0}, templates {1}", oldProfiles.InsertSubscription(old), old.TemplateNameList.Replace("\n", ", "));
            ReportProfile oldStored = oldProfiles.GetReportSubscription(old.ID, TemplateVersion.CM30, ReportType.Schedule);
            Console.WriteLine("  read: {0}, {1}, templates {2}", oldStored.Name, (ScheduleType)oldStored.Frequency, oldStored.TemplateNameList.Replace("\n", ", "));
            old.Frequency = (int)ScheduleType.Daily;
            old.SetTemplateItems("RPT_TOP_INFECTED");
            Console.WriteLine("  made daily: {0}", oldProfiles.UpdateSubscription(old));
            oldStored = oldProfiles.GetReportSubscription(old.ID, TemplateVersion.CM30, ReportType.Schedule);
            Console.WriteLine("  read: {0}, {1}, templates {2}", oldStored.Name, (ScheduleType)oldStored.Frequency, oldStored.TemplateNameList.Replace("\n", ", "));
            string oldCopy;
            Console.WriteLine("  copied: {0} as {1}", oldProfiles.CopyScheduleSubscription(old.ID, TemplateVersion.CM30, "root", out oldCopy), oldCopy);
            Console.WriteLine("  switched off: {0}", oldProfiles.SwitchStatus(old, ProfileStatus.Disable));
            Console.WriteLine("  deleted: {0} ({1})", oldProfiles.DeleteSubscription(old.ID, TemplateVersion.CM30, out oldCopy), oldCopy);

            // A run of the subscription: an instance and its task, which the engine completes.
            InstanceWrapper instances = new InstanceWrapper(connStr);
            instances.InsertScheduleInstance(profile, DateTime.Today.AddDays(-7));
            string instanceId;
            using (System.Data.SqlClient.SqlConnection c = new System.Data.SqlClient.SqlConnection(connection))
            {
                c.Open();
                instanceId = (string)new System.Data.SqlClient.SqlCommand("SELECT RPT_InstanceID FROM tb_ReportInstance WHERE RPT_SubscriptionID = '" + profile.ID + "'", c).ExecuteScalar();
                Console.WriteLine("schedule instance {0}; tasks queued for it: {1}", instanceId,
                    new System.Data.SqlClient.SqlCommand("SELECT COUNT(*) FROM TB_ReportTaskQueue WHERE RPT_ID = '" + instanceId + "'", c).ExecuteScalar());
            }
            Console.WriteLine("  tree nodes selected for it: {0} ({1})", ReportUtility.InsertSelectedTreeNode(instanceId, Root), SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(instanceId, connStr));
            ReportUtility.ClearSelectedTreeNode(instanceId);
            Console.WriteLine("  after ClearSelectedTreeNode: '{0}'", SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(instanceId, connStr));
            string output = Path.Combine(ReportUtility.GetReportExportDirectory(), instanceId + ".pdf");
            File.WriteAllText(output, "%PDF-1.4 report");
            Console.WriteLine("  completed: {0}", instances.UpdateInstanceStatus(instanceId, InstanceStatus.Complete, 15, output));
            ReportInstance instance = instances.QueryInstance(instanceId);
            Console.WriteLine("  queried: {0} of {1}, {2}, {3:yyyy-MM-dd} - {4:yyyy-MM-dd}, issuer {5}", instance.Name, instance.ReportID, instance.Format, instance.DateFrom, instance.DateTo, instance.Issuer);

            // A one-time CM 5.0 report of the last week: its instance is submitted at once.
            ReportProfile onetime = new ReportProfile
            {
                Name = "Last week " + tag, Description = "once", Version = TemplateVersion.CM50, MyType = ReportType.Onetime, Target = Root,
                Templates = templateId, Format = (int)OutputFormat.CSV, FrequencyOption = (int)OnetimePeriodType.AWeek, Issuer = "root"
            };
            Console.WriteLine("one-time report inserted: {0}, range {1:yyyy-MM-dd HH:mm} - {2:yyyy-MM-dd HH:mm}", profiles.InsertSubscription(onetime), onetime.From, onetime.To);
            Console.WriteLine("one-time reports: {0}", Objects(new OnetimeTableProvider(connection, Admin), "1", true));

            // The list pages (023), each first page of 10, sorted by name.
            Console.WriteLine("schedules: {0}", Objects(new ScheduleTableProvider(connection, Admin), "1", true));
            Console.WriteLine("history of the subscription: {0}", Objects(new HistoryTableProvider(connection, Admin) { ID = profile.ID, Version = "5.0" }, "", false));
            Console.WriteLine("my reports: {0}", Objects(new MyReportTableProvider(connection, Admin), "", false));
            Console.WriteLine("templates: {0}", Objects(new TemplateTableProvider(connection, Admin), "1", true));
            Console.WriteLine("units of the template: {0}", Objects(new ContentTableProvider(connStr, Admin, templateId), "", true));

            string reportName;
            Console.WriteLine("instance deleted: {0} ({1}), its file still there: {2}", instances.DeleteReportInstance(instanceId, TemplateVersion.CM50, out reportName), reportName, File.Exists(output));

            // Cascading: this server is no child of a parent (the command processor stand-in's setting).
            CasReportUtility cas = new CasReportUtility(connStr);
            cas.InsertDeleteQueue(instanceId, (int)ReportType.Schedule);
            Console.WriteLine("cascading child: {0}", cas.IsCascading());
            cas.NotifyCasServerToUploadDelList();

            // CM 2.5 reports off; then the subscriptions go.
            ReportVersionAccessControl.InitReportAccess(connStr, "false");
            Console.WriteLine("CM 2.5 reports disabled: {0}", ReportVersionAccessControl.IsDisableCM25Report);
            string deleted;
            Console.WriteLine("subscription deleted: {0} ({1})", profiles.DeleteSubscription(profile.ID, TemplateVersion.CM50, out deleted), deleted);
            Console.WriteLine("schedules left: {0}", Objects(new ScheduleTableProvider(connection, Admin), "1", true));
        }
    }
}
