/*
 * Runs one report instance through the report classes in the order the engine needs, each step
 * using an ID from the one before. It seeds virus log rows on a random day and a recipient group,
 * saves a template of four units over one saved ad-hoc query, subscribes a one-time CSV report for
 * that day and finds its instance by subscription ID. CSV and XML reports are then written and the
 * instance is marked complete from the CSV file, the units are read back through
 * ReportContentFactory, and the report is mailed and forwarded. Mail settings are changed by
 * rewriting the shared settings file, and the original text is written back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the report engine does for one report instance with 022 (the engine is not in the repo): the units' data
    /// collected by ad-hoc queries, the CSV and XML reports written, unit results read back, the report mailed and forwarded.
    /// </summary>
    static class ReportEngine
    {
        /// <summary>
        /// Root is the target of the log rows and the report; Admin is the creator of the saved
        /// query and the units and the user the report creators run as.
        /// </summary>
        const string Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";

        /// <summary>
        /// Fields depend on the type: static text gets only a message, a grid gets two data fields,
        /// and every other type gets a category field and a log-time data field, plus a series
        /// field for a dynamic table.
        /// </summary>
        static ContentUnit Unit(ContentType type, string title, string view, int priority)
        {
            // ViewID is fixed to the virus log, while CustomViewID points at the saved query that
            // supplies the rows.
            ContentUnit unit = new ContentUnit { MyType = type, Title = title, ViewID = "VirusLog", CustomViewID = view, CreatorGuid = Admin, Priority = priority };
            if (type == ContentType.StaticText)
            {
                unit.Message = "Cleaned files need no action.";
                return unit;
            }
            if (type == ContentType.GridTable)
            {
                unit.AddDataFields(new[] { "VirusLog_VirusName", "VirusLog_Action" });
                return unit;
            }
            unit.AddCategoryField("VirusLog_VirusName");
            if (type == ContentType.DynamicTable)
                unit.AddSeriesField("VirusLog_Action");
            unit.AddDataField("VirusLog_LogTime", 0);
            return unit;
        }

        public static void Run()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
            // The tag is six upper-case hex digits and keeps this run's names, files and rows
            // apart from earlier ones; appData is built by plain concatenation onto the install
            // path.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper(), appData = ReportUtility.GetInstallPath() + "WebUI/WebApp/App_Data/";
            // Next(3000) adds 0 to 2999 days to the fixed start, so the report's one-day range
            // usually catches only this run's rows.
            DateTime day = new DateTime(2001, 1, 1).AddDays(new Random().Next(3000)); // a day of this run's own
            foreach (var log in new[] { Tuple.Create("EICAR_" + tag, "VLF_CleanSuccess", 1), Tuple.Create("EICAR_" + tag, "VLF_CleanSuccess", 2),
                                        Tuple.Create("EICAR_" + tag, "VLF_MoveSuccess", 3), Tuple.Create("WORM_" + tag, "VLF_DeleteSuccess", 4) })
                Sql.Exec(connection, "INSERT INTO tb_VirusLog VALUES (@p0, @p1, @p2, @p3)", Root, day.AddHours(log.Item3), log.Item1, log.Item2);
            // The rows store the group with a "(G)" prefix, while RecipientGroup and SetMailList
            // below pass the name without it.
            Sql.Exec(connection, "INSERT INTO tb_GroupAndUserRelation VALUES ('(G)Reporters " + tag + "', 'alice')");
            Sql.Exec(connection, "INSERT INTO tb_NtfUserGROUP VALUES ('(G)Reporters " + tag + "', 'audit@example.org;boss@example.org')");
            Console.WriteLine("virus logs on {0:yyyy-MM-dd}: EICAR_{1} x3 (2 cleaned, 1 quarantined), WORM_{1} x1", day, tag);

            // A template of a bar chart, a pivot table and a grid, each on a saved ad-hoc query of the virus logs.
            string view = AdHocQuery.CreateSavedQueryDoc(new QueryDocWrapper { Name = "Viruses " + tag, ViewID = "VirusLog", ViewType = ViewType.Log, UserGuid = Admin },
                ResourceACLType.AdHocQueryCustomProfile, connStr);
            Template template = new Template { Title = "Engine " + tag, Description = "three units" };
            TemplateLayout_Row row = new TemplateLayout_Row();
            foreach (var unit in new[] { Tuple.Create(ContentType.BarChart, "Viruses"), Tuple.Create(ContentType.DynamicTable, "Viruses by action"), Tuple.Create(ContentType.GridTable, "Detections"), Tuple.Create(ContentType.StaticText, "Note") })
            {
                // UnitCount + 1 numbers the units 1 to 4, and each layout item uses the same
                // number to place its unit.
                int priority = template.UnitCount + 1;
                template.AddUnit(Unit(unit.Item1, unit.Item2, view, priority));
                TemplateLayout_Column column = new TemplateLayout_Column();
                // Four columns 33 wide sit side by side in a single row.
                column.AddItem(new TemplateLayout_Item { Priority = priority, Width = 33, Height = 30 });
                row.AddColumn(column);
            }
            TemplateLayout_Table table = new TemplateLayout_Table();
            table.AddRow(row);
            template.Layout.AddTable(table);
            TemplateWrapper templates = new TemplateWrapper(connStr);
            templates.SaveNewTemplate(ref template, "root");
            System.Xml.XmlDocument list = new System.Xml.XmlDocument();
            templates.GenCustomTemplateList(ref list);
            // The template is found again by name in the generated list; the tag makes the name
            // unique, and a missing match makes SelectSingleNode return null.
            string templateId = list.SelectSingleNode("//Template[@name='Engine " + tag + "']/@ID").Value;

            // A one-time report of that day, mailed to a group and a user: its instance.
            ReportProfile profile = new ReportProfile
            {
                Name = "Engine " + tag, Description = "engine", Version = TemplateVersion.CM50, MyType = ReportType.Onetime, Target = Root, Templates = templateId,
                Format = (int)OutputFormat.CSV, FrequencyOption = (int)OnetimePeriodType.Custom, From = day, To = day.AddDays(1), Issuer = "root",
                EnableAttachment = true, RecipientGroup = "Reporters " + tag, RecipientUser = "root", MailSubject = "Report " + tag, MailBody = "The report."
            };
            new CustomProfileWrapper(connStr).InsertSubscription(profile);
            string instanceId;
            using (SqlConnection c = new SqlConnection(connection))
            {
                c.Open();
                // profile.ID is read after the insert; ExecuteScalar returns the first column of
                // the first row, or null when no instance exists.
                instanceId = (string)new SqlCommand("SELECT RPT_InstanceID FROM tb_ReportInstance WHERE RPT_SubscriptionID = '" + profile.ID + "'", c).ExecuteScalar();
            }
            ReportInstance instance = new InstanceWrapper(connStr).QueryInstance(instanceId);
            Console.WriteLine("instance {0} of {1:yyyy-MM-dd} - {2:yyyy-MM-dd}", instanceId, instance.DateFrom, instance.DateTo);

            // The engine writes the report in the instance's format (CSV), here also as XML; the CSV completes the instance.
            foreach (OutputFormat format in new[] { OutputFormat.CSV, OutputFormat.XML })
            {
                // The format is set on the instance before each creator is built, so the XML pass
                // sees XML.
                instance.Format = format;
                TextReportCreator creator = format == OutputFormat.CSV ? (TextReportCreator)new CSVReportCreator(instance, Admin, connStr) : new XMLReportCreator(instance, Admin, connStr);
                creator.SetQueryConfigurationInfo(appData + "UIMeta.xml", appData + "AdHocQueryXSD.xsd", ReportUtility.GetLoggerLocation(), "en_US");
                // CreateReport is reached through the concrete type, so each creator's own method
                // runs.
                bool created = format == OutputFormat.CSV ? ((CSVReportCreator)creator).CreateReport() : ((XMLReportCreator)creator).CreateReport();
                // Single throws unless exactly one file matches the name and extension, which
                // holds as long as the tag is unique.
                string file = Directory.GetFiles(ReportUtility.GetReportExportDirectory(), "Engine " + tag + "*." + format.ToString().ToLower()).Single();
                Console.WriteLine("{0} report: {1}, {2}:\n{3}", format, created, file, File.ReadAllText(file).Trim());
                if (format == OutputFormat.CSV)
                    new InstanceWrapper(connStr).UpdateInstanceStatus(instanceId, InstanceStatus.Complete, (int)new FileInfo(file).Length, Path.GetFileName(file));
            }

            // The units read back from the results the collector stored, and the chart's style.
            ReportContentFactory factory = new ReportContentFactory(connStr, templateId, ReportUtility.GetReportExportDirectory() + instanceId + "/");
            // Units are addressed by their priority as a string, "1" up to TotalUnitCount.
            for (int p = 1; p <= factory.TotalUnitCount; p++)
            {
                ContentData data = factory.GetContentData(p.ToString());
                // A chart prints each series as labels = values, a table prints each first
                // category with column=value pairs looked up by "category$column", a grid prints
                // its table count and first table's rows, and text prints its message.
                string shown = data is ChartData ? string.Join(", ", ((ChartData)data).SeriesNames.Select(n => n + ": " + string.Join("/", ((ChartData)data).CategoryLabel) + " = " + string.Join("/", ((ChartData)data).GetValue(n))))
                    : data is TableData ? string.Join(", ", ((TableData)data).FirstCategoryNameList.Select(c => c + " " + string.Join("/", ((TableData)data).TableColunmNames.Select(n => n + "=" + ((TableData)data).GetValue(c + "$" + n)))))
                    : data is GridData ? ((GridData)data).TableCount + " table(s), " + ((GridData)data).GetTableAt(0).Rows.Count + " rows"
                    : data is TextData ? ((TextData)data).Message : "";
                Console.WriteLine("unit {0} ({1}, {2}): {3}", p, data.Type, data.GetType().Name, shown);
            }
            // Unit "1" is the bar chart, the first unit added.
            StyleSheet style = new StyleSheet(factory.UnitAt("1").StyleDoc);
            Console.WriteLine("chart style: {0}x{1}, title font {2}, legend font {3}", style.Width, style.Height, style.TitleInfos.Font, style.LegendInfo.Font);

            // Mailed to the group (alice and its extra addresses) and root, the file attached, then zipped, then with no SMTP server.
            string spCommon = Constants.SPCommonFilePath, settings = File.ReadAllText(spCommon);
            try
            {
                foreach (string zip in new[] { "0", "1" })
                {
                    // The first pass writes the text unchanged, and the second sets the zip flag
                    // to 1; if the file lacks that exact text, both passes send with the original
                    // setting.
                    File.WriteAllText(spCommon, settings.Replace("m_iZipReportAttachment\" Value=\"0", "m_iZipReportAttachment\" Value=\"" + zip));
                    // The instance is read again for each deliverer instead of reusing the object
                    // above.
                    ReportDeliverer deliverer = new ReportDeliverer(new InstanceWrapper(connStr).QueryInstance(instanceId));
                    Console.WriteLine("mail sent (zip {0}): {1}", zip, deliverer.SendMail());
                }
                // Forwarded as the console's forward page does: the instances, the sender, the chosen group and user, the text.
                ReportDeliverer forward = new ReportDeliverer(new List<string> { instanceId }, "root", true, "", "");
                forward.SetMailList("Reporters " + tag, "root");
                forward.SetMailContent("Forwarded " + tag, "Have a look.");
                Console.WriteLine("forwarded: {0}, to {1}", forward.SendMail(), string.Join(", ", forward.Recipients));
                // The forward text carries %newline% and %tab% placeholders, replaced here for a
                // one-line print.
                Console.WriteLine("forward text: {0}", forward.GetForwardConent().Replace("%newline%", " | ").Replace("%tab%", " "));
                ReportDeliverer nobody = new ReportDeliverer(new List<string> { instanceId }, "root", false, "", "");
                // Both lists are set empty, so SendMail has no recipient, and FailReason is
                // printed with its result.
                nobody.SetMailList("", "");
                Console.WriteLine("forwarded to an empty address list: {0}, {1}", nobody.SendMail(), nobody.FailReason);
                // Starts again from the original text, so the zip flag is back as it was and only
                // the server value is blanked.
                File.WriteAllText(spCommon, settings.Replace("Value=\"127.0.0.1\"", "Value=\"\""));
                ReportDeliverer noSmtp = new ReportDeliverer(new InstanceWrapper(connStr).QueryInstance(instanceId));
                Console.WriteLine("mail with no SMTP server: {0}, {1}", noSmtp.SendMail(), noSmtp.FailReason);
            }
            finally
            {
                // Runs even when a send throws, so the settings file is never left rewritten.
                File.WriteAllText(spCommon, settings);
            }
        }
    }
}
