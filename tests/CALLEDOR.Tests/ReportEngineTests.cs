using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard;
using CommandProcessorStandIn;
using SmtpServerStandIn;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>
    /// The report engine's part (022) for one instance in the install copy: virus logs of a day of the test's own,
    /// a template of a chart, a pivot table, a grid and a text, a one-time subscription of that day and its instance.
    /// </summary>
    [Collection("CommandProcessor")]
    public class ReportEngineTests : IDisposable
    {
        const string Root = "00000000-0000-0000-0000-000000000001", Admin = "C3A1E2B4-7D6F-4E8A-9B0C-1D2E3F4A5B6C";
        readonly WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");
        readonly string connection = Database.Shared.ConnectionString, tag = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
        readonly DateTime day = new DateTime(2001, 1, 1).AddDays(new Random().Next(7000));
        readonly string appData = Path.Combine(Install.WebApp, "App_Data") + "/";
        readonly string users = Path.Combine(Install.Folder, "users.txt");
        readonly CommandProcessor processor;
        string templateId, instanceId;

        void Exec(string sql, params object[] values)
        {
            using (SqlConnection c = new SqlConnection(connection))
            using (SqlCommand command = new SqlCommand(sql, c))
            {
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                c.Open();
                command.ExecuteNonQuery();
            }
        }

        public ReportEngineTests()
        {
            foreach (var log in new[] { Tuple.Create("EICAR", "VLF_CleanSuccess", 1), Tuple.Create("EICAR", "VLF_CleanSuccess", 2), Tuple.Create("EICAR", "VLF_MoveSuccess", 3),
                                        Tuple.Create("WORM", "VLF_DeleteSuccess", 4), Tuple.Create("TROJ", "VLF_DeleteSuccess", 5), Tuple.Create("TROJ", "VLF_DeleteSuccess", 25) })
                Exec("INSERT INTO tb_VirusLog VALUES (@p0, @p1, @p2, @p3)", Root, day.AddHours(log.Item3), log.Item1 + "_" + tag, log.Item2);
            File.WriteAllLines(users, new[] { "root root@example.org", "alice alice@example.org" });
            int port = Database.FreePort();
            ListenPort(port);
            processor = new CommandProcessor(port, false, users);
        }

        void ListenPort(int port)
        {
            ProcessInfoTable table = ProcessInfoTable.GetProcessInfoTable(connStr);
            table.ProcessesInfoTable.Select("PI_Name = 'ID_CMD_PROCESSOR'").Single()["PI_ListenPort"] = port;
            table.Update();
            table.Reload(connStr);
        }

        public void Dispose()
        {
            processor.Dispose();
            ListenPort(21001);
        }

        /// <summary>The template and the instance of a report of the day, a top-N property on the chart when given.</summary>
        ReportInstance Instance(Property chartTop = null)
        {
            string view = AdHocQuery.CreateSavedQueryDoc(new QueryDocWrapper { Name = tag, ViewID = "VirusLog", ViewType = ViewType.Log, UserGuid = Admin }, ResourceACLType.AdHocQueryCustomProfile, connStr);
            Template template = new Template { Title = "E " + tag + Guid.NewGuid().ToString("N").Substring(0, 4), Description = "d" };
            TemplateLayout_Row row = new TemplateLayout_Row();
            foreach (ContentType type in new[] { ContentType.BarChart, ContentType.DynamicTable, ContentType.GridTable, ContentType.StaticText })
            {
                int priority = template.UnitCount + 1;
                ContentUnit unit = new ContentUnit { MyType = type, Title = type.ToString(), ViewID = "VirusLog", CustomViewID = view, CreatorGuid = Admin, Priority = priority };
                if (type == ContentType.StaticText)
                    unit.Message = "note " + tag;
                else if (type == ContentType.GridTable)
                    unit.AddDataFields(new[] { "VirusLog_VirusName", "VirusLog_Action" });
                else
                {
                    unit.AddCategoryField("VirusLog_VirusName");
                    if (type == ContentType.DynamicTable)
                        unit.AddSeriesField("VirusLog_Action");
                    unit.AddDataField("VirusLog_LogTime", 0);
                    if (type == ContentType.BarChart && chartTop != null)
                        unit.SetProperties(chartTop);
                }
                template.AddUnit(unit);
                TemplateLayout_Column column = new TemplateLayout_Column();
                column.AddItem(new TemplateLayout_Item { Priority = priority, Width = 25, Height = 30 });
                row.AddColumn(column);
            }
            TemplateLayout_Table table = new TemplateLayout_Table();
            table.AddRow(row);
            template.Layout.AddTable(table);
            TemplateWrapper templates = new TemplateWrapper(connStr);
            templates.SaveNewTemplate(ref template, "root");
            XmlDocument list = new XmlDocument();
            templates.GenCustomTemplateList(ref list);
            templateId = list.SelectSingleNode("//Template[@name='" + template.Title + "']/@ID").Value;

            ReportProfile profile = new ReportProfile
            {
                Name = template.Title, Version = TemplateVersion.CM50, MyType = ReportType.Onetime, Target = Root, Templates = templateId, Format = (int)OutputFormat.CSV,
                FrequencyOption = (int)OnetimePeriodType.Custom, From = day, To = day.AddDays(1), Issuer = "root", EnableAttachment = true,
                RecipientGroup = "Team " + tag, RecipientUser = "root", MailSubject = "Report " + tag, MailBody = "body"
            };
            new CustomProfileWrapper(connStr).InsertSubscription(profile);
            using (SqlConnection c = new SqlConnection(connection))
            {
                c.Open();
                instanceId = (string)new SqlCommand("SELECT RPT_InstanceID FROM tb_ReportInstance WHERE RPT_SubscriptionID = '" + profile.ID + "'", c).ExecuteScalar();
            }
            return new InstanceWrapper(connStr).QueryInstance(instanceId);
        }

        string Create(ReportInstance instance, OutputFormat format)
        {
            instance.Format = format;
            TextReportCreator creator = format == OutputFormat.CSV ? (TextReportCreator)new CSVReportCreator(instance, Admin, connStr) : new XMLReportCreator(instance, Admin, connStr);
            creator.SetQueryConfigurationInfo(appData + "UIMeta.xml", appData + "AdHocQueryXSD.xsd", ReportUtility.GetLoggerLocation(), "en_US");
            Assert.True(format == OutputFormat.CSV ? ((CSVReportCreator)creator).CreateReport() : ((XMLReportCreator)creator).CreateReport());
            return Directory.GetFiles(ReportUtility.GetReportExportDirectory(), instance.Name + "_*." + format.ToString().ToLower()).Single();
        }

        [Fact]
        public void CsvAndXmlReportsHoldEachUnitsDataOfThePeriod()
        {
            ReportInstance instance = Instance();
            string[] csv = File.ReadAllLines(Create(instance, OutputFormat.CSV));
            Assert.Equal(new[] { instance.Name, "root", day.ToString("yyyy-MM-dd HH:mm") + " - " + day.AddDays(1).ToString("yyyy-MM-dd HH:mm") }, csv[1].Split('\t').Take(3));
            string[] pivotHeader = csv.First(l => l.StartsWith("#\t\tVLF_")).Split('\t'), eicar = csv.First(l => l.Split('\t')[0] != "#" && l.Split('\t').Length > 1 && l.Split('\t')[1] == "EICAR_" + tag && l.Split('\t').Length == pivotHeader.Length).Split('\t');
            Assert.Equal(new[] { "2", "1", "3" }, new[] { "VLF_CleanSuccess", "VLF_MoveSuccess", "Grand total" }.Select(c => eicar[Array.IndexOf(pivotHeader, c)]));
            Assert.Equal(5, csv.Count(l => l.Contains("_" + tag + "\tVLF_")));   // the grid: the day's five logs, not the one of the next day

            XmlDocument xml = new XmlDocument();
            xml.Load(Create(instance, OutputFormat.XML));
            Assert.Equal("3", xml.SelectSingleNode("//Content[@Priority='1']//Category[@DisplayName='EICAR_" + tag + "']").InnerText);
            Assert.Equal("2", xml.SelectSingleNode("//Content[@Priority='2']//RowGroup[@DisplayName='EICAR_" + tag + "']/Column[@DisplayName='VLF_CleanSuccess']").InnerText);
            Assert.Equal(5, xml.SelectNodes("//Content[@Priority='3']//ITEM").Count);
        }

        [Fact]
        public void UnitResultsReadBackAsDisplayDataWithTheirStyleAndColours()
        {
            ReportInstance instance = Instance();
            Create(instance, OutputFormat.XML);
            ReportContentFactory factory = new ReportContentFactory(connStr, templateId, ReportUtility.GetReportExportDirectory() + instanceId + "/");
            ChartData chart = (ChartData)factory.GetContentData("1");
            Assert.Equal(3, chart.GetValue(chart.SeriesNames[0])[Array.IndexOf(chart.CategoryLabel, "EICAR_" + tag)]);
            TableData pivot = (TableData)factory.GetContentData("2");
            Assert.Equal(2, pivot.GetValue("EICAR_" + tag + "$VLF_CleanSuccess"));
            Assert.Equal(new[] { "EICAR_" + tag, "TROJ_" + tag, "WORM_" + tag }, pivot.FirstCategoryNameList.OrderBy(n => n));
            Assert.Equal(5, ((GridData)factory.GetContentData("3")).GetTableAt(0).Rows.Count);
            Assert.Equal("note " + tag, ((TextData)factory.GetContentData("4")).Message);

            StyleSheet style = new StyleSheet(factory.UnitAt("1").StyleDoc);
            Assert.Equal(new object[] { 750, 600, "Arial" }, new object[] { style.Width, style.Height, style.TitleInfos.Font });
            ChartColorTab colours = new ChartColorTab();
            colours.Init();
            Assert.Equal("FF7F0E", colours.GetColorMapForStatus(colours.IndexForCategoryName("SummarytoExportDLP_Channel"), 2));
            Assert.False(colours.bIsHandledCategory("VirusLog_Action"));
        }

        [Fact]
        public void ChartTopNKeepsTheLargestAndGroupsTheRestAsOthers()
        {
            ReportInstance instance = Instance(new Property("Category", "DESC", 1, true, true));
            Create(instance, OutputFormat.XML);
            ChartData chart = (ChartData)new ReportContentFactory(connStr, templateId, ReportUtility.GetReportExportDirectory() + instanceId + "/").GetContentData("1");
            Assert.Equal(2, chart.CategoryLabel.Length);   // one virus, and the other two as one
            Assert.Equal("(others)", chart.CategoryLabel[1]);
            Assert.Equal(5, chart.GetValue(chart.SeriesNames[0]).Sum());
        }

        [Fact]
        public void MailGoesToTheGroupsUsersItsExtraAddressesAndTheUserWithTheReport()
        {
            ReportInstance instance = Instance();
            string csv = Create(instance, OutputFormat.CSV);
            new InstanceWrapper(connStr).UpdateInstanceStatus(instanceId, InstanceStatus.Complete, 10, Path.GetFileName(csv));
            Exec("INSERT INTO tb_GroupAndUserRelation VALUES (@p0, 'alice')", "(G)Team " + tag);
            Exec("INSERT INTO tb_NtfUserGROUP VALUES (@p0, 'audit@example.org;boss@example.org')", "(G)Team " + tag);
            Exec("INSERT INTO tb_NtfUserGROUP VALUES (@p0, NULL)", "(G)Solo " + tag); // a group with no extra addresses

            string mail = Path.Combine(Install.Folder, "mail-" + tag), spCommon = Path.Combine(Install.Folder, "SPCommon.xml");
            int smtp = Database.FreePort();
            string settings = File.ReadAllText(spCommon);
            try
            {
                using (new SmtpServer(smtp, mail))
                {
                    foreach (string zip in new[] { "0", "1" })
                    {
                        File.WriteAllText(spCommon, settings.Replace("2525", smtp.ToString()).Replace("m_iZipReportAttachment\" Value=\"0", "m_iZipReportAttachment\" Value=\"" + zip));
                        Assert.True(new ReportDeliverer(new InstanceWrapper(connStr).QueryInstance(instanceId)).SendMail());
                    }
                    ReportDeliverer forward = new ReportDeliverer(new System.Collections.Generic.List<string> { instanceId }, "root", true, "", "");
                    forward.SetMailList("Team " + tag + ",Solo " + tag, "root");
                    forward.SetMailContent("Forwarded " + tag, "");
                    Assert.True(forward.SendMail());
                    File.WriteAllText(spCommon, settings.Replace("Value=\"127.0.0.1\"", "Value=\"\""));
                    ReportDeliverer none = new ReportDeliverer(new InstanceWrapper(connStr).QueryInstance(instanceId));
                    Assert.False(none.SendMail());
                    Assert.Equal("NOSMTP", none.FailReason);
                }
                string[] sent = Directory.GetFiles(mail).OrderBy(f => f).Select(File.ReadAllText).ToArray();
                Assert.Equal(3, sent.Length);
                foreach (string message in sent)
                {
                    string to = message.Split('\n').First(l => l.StartsWith("To: "));
                    Assert.Equal(new[] { "alice@example.org", "audit@example.org", "boss@example.org", "root@example.org" },
                        to.Substring(4).Split(',').Select(a => a.Trim().Split('<').Last().TrimEnd('>', '\r')).OrderBy(a => a));
                    Assert.Contains("Subject: " + (message == sent[2] ? "Forwarded " : "Report ") + tag, message);
                }
                Assert.Contains("filename=\"" + Path.GetFileName(csv) + "\"", sent[0]);
                Assert.Contains("filename=\"" + instance.Name + ".zip\"", sent[1]);
                Assert.Contains("1 report(s) sent to you by root.", sent[2]);
                Assert.Contains("Files: " + Path.GetFileName(csv), sent[2]);
            }
            finally
            {
                File.WriteAllText(spCommon, settings);
                // A completed instance lists with a link to its file, which System.Web writes (whose configuration is the console's).
                new InstanceWrapper(connStr).DeleteReportInstance(instanceId, TemplateVersion.CM50);
            }
        }
    }
}
