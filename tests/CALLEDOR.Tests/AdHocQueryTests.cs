/*
 * Runs the ad-hoc query engine, JobManager, and its job model against UIMeta.xml, the schema and a
 * fresh database that the constructor seeds. For one entity it writes five virus logs (EICAR one
 * and two days ago, WORM three and forty days ago, TROJ one day ago) and three DLP incidents an
 * hour apart. Job turns these into a grouped VirusLog count and a VirusSummary function call, and
 * the facts trace their expected rows. Each instance has its own database and temp folder, so one
 * fact's output files never meet another's. The facts move from the model (ticket XML, value
 * codec, generated SQL) to execution (direct, preview, files, XLS) and then to translation and
 * product categories.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using NPOI.HSSF.UserModel;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>The ad-hoc query engine (003) and its model (004) on UIMeta.xml, AdHocQueryXSD.xsd and a fresh database.</summary>
    public class AdHocQueryTests : IDisposable
    {
        static readonly string AppData = Path.Combine(Database.RepoRoot, "server", "WebUI", "WebApp", "App_Data");
        static readonly string UIMeta = Path.Combine(AppData, "UIMeta.xml"), Xsd = Path.Combine(AppData, "AdHocQueryXSD.xsd");
        readonly Database db = new Database();
        /// <summary>
        /// A new folder under the temp directory for each instance, holding every result file and
        /// the ticket XML.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every seeded row belongs to this entity. The SQL test also uses it as the user guid.
        /// </summary>
        readonly string entity = Guid.NewGuid().ToString().ToUpper();

        public AdHocQueryTests()
        {
            Directory.CreateDirectory(folder);
            DateTime now = DateTime.Now;
            // Each tuple is a virus name, a number of days ago and an action. The log at forty
            // days lies outside Job's thirty-day window.
            foreach (var log in new[] { Tuple.Create("EICAR", 1, "VLF_CleanSuccess"), Tuple.Create("EICAR", 2, "VLF_MoveSuccess"), Tuple.Create("WORM", 3, "VLF_DeleteSuccess"),
                                        Tuple.Create("WORM", 40, "VLF_DeleteSuccess"), Tuple.Create("TROJ", 1, "VLF_DeleteSuccess") })
                Exec("INSERT INTO tb_VirusLog VALUES (@p0, @p1, @p2, @p3)", entity, now.AddDays(-log.Item2), log.Item1, log.Item3);
            // Incident i is i hours old and has channel i+1: channels 1 and 2 carry HIPAA, channel
            // 3 carries PCI-DSS, and the users run from user0 to user2.
            for (int i = 0; i < 3; i++)
                Exec("INSERT INTO tb_DLPIncident (EntityGuid, ReceivedTime, Channel, Template, UserName) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    entity, now.AddHours(-i), i + 1, i == 2 ? "PCI-DSS" : "HIPAA", "user" + i);
        }

        public void Dispose() { db.Dispose(); }

        void Exec(string sql, params object[] values)
        {
            using (SqlConnection c = new SqlConnection(db.ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, c))
            {
                // Binds the values by position as @p0, @p1 and so on, matching the names in the
                // SQL.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                c.Open();
                command.ExecuteNonQuery();
            }
        }

        static Criterion NewCriterion(string field, string fieldType, string op, params string[] values)
        {
            Criterion c = new Criterion { Guid = Guid.NewGuid().ToString(), FieldId = field, FieldType = fieldType, OperatorID = op, MatchCondition = "AND", CriterionType = "Custom" };
            c.SetValue(values);
            return c;
        }

        /// <summary>
        /// Every fact uses the zero defaults except the preview ones, which pass 1 and 1.
        /// </summary>
        static JobManager Engine(int maxRecords = 0, int preview = 0)
        {
            return new JobManager(UIMeta, Xsd, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, maxRecords, preview);
        }

        /// <summary>Detections per virus of EICAR and WORM in the last 30 days; and the summary function of all actions.</summary>
        QueryJobWrapper Job(ResultSerializeType type)
        {
            QueryJobWrapper job = new QueryJobWrapper("job");
            job.SetDBProfile(db.ConnectionString, "System.Data.SqlClient");
            job.ResultSerializerType = type;
            // One path per job. The XML fact shows the engine inserting the document name into it,
            // which gives result_Detections.xml.
            job.ResultSerializerFilePath = Path.Combine(folder, "result." + (type == ResultSerializeType.Csv ? "csv" : "xml"));
            QueryDocWrapper detections = job.AddQueryDoc("Detections");
            detections.ViewID = "VirusLog";
            detections.ViewType = ViewType.AtomView;
            detections.AddSelectField("VirusLog_VirusName");
            // Counts LogTime under the alias Detections, which becomes the column name in the
            // results.
            detections.AddSelectField("VirusLog_LogTime", "FT_COUNT", "Detections");
            detections.AddCriterion(NewCriterion("VirusLog_VirusName", "Text", "OP_ONE_OF", "EICAR", "WORM"));
            // Thirty days back: WORM's forty-day log falls out, so EICAR counts 2 and WORM counts
            // 1.
            detections.AddCriterion(NewCriterion("VirusLog_LogTime", "Datetime", "OP_STR_BETWEEN", DateTime.Now.AddDays(-30).ToString("MM/dd/yyyy HH:mm:ss"), DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));
            detections.AddGroupByItem("VirusLog_VirusName");
            detections.OrderByClause = "VirusLog_VirusName ASC";
            QueryDocWrapper summary = job.AddQueryDoc("Summary");
            summary.ViewID = "VirusSummary";
            summary.ViewType = ViewType.FunctionView;
            // The two placeholders are relative dates. The action filter gets no value, and the
            // round-trip fact reads it back with DefaultValue true, unlike the other two
            // parameters.
            summary.AddParameter("VirusSummary_From", "%30_DAYS_AGO%");
            summary.AddParameter("VirusSummary_To", "%NOW%");
            summary.AddParameter("VirusSummary_ActionFilter");
            // Over thirty days the summary rows come out EICAR 2, TROJ 1, WORM 1, largest count
            // first.
            summary.OrderByClause = "VirusSummary_Count DESC";
            return job;
        }

        static string Rows(QueryResult result)
        {
            // Joins cells with commas and rows with semicolons, for example EICAR,2; WORM,1.
            return string.Join("; ", result.GetResultTable().Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }

        [Fact]
        public void TicketRoundTripsThroughItsXmlFile()
        {
            QueryJobWrapper job = Job(ResultSerializeType.XlsTemplate);
            job.XlsExportInfoRange = "Incidents";
            job.XlsExportInfoTemplatePath = "template.xls";
            QueryDocWrapper braced = job.AddQueryDoc("Braced");
            // A brace with an OR match around one Action criterion, so the ticket carries a nested
            // group.
            braced.BraceList.Add(new CriteriaBrace { Match = CriteriaMatchCondition.OR });
            braced.BraceList[0].CriteriaList.Add(NewCriterion("VirusLog_Action", "Text", "OP_STR_EQUAL", "VLF_MoveSuccess"));
            string file = Path.Combine(folder, "job.xml");
            // SerializeTo reports success as a bool.
            Assert.True(job.SerializeTo(file));

            QueryJobWrapper loaded = QueryJobWrapper.DeserializeFrom(file);
            Assert.Equal(ResultSerializeType.XlsTemplate, loaded.ResultSerializerType);
            Assert.Equal(new[] { "Incidents", "template.xls" }, new[] { loaded.XlsExportInfoRange, loaded.XlsExportInfoTemplatePath });
            QueryDocWrapper[] docs = loaded.GetAllQueryDocWrapper().Cast<QueryDocWrapper>().ToArray();
            // Document order survives the file, and so do the one-of values, the group, the order
            // and the alias.
            Assert.Equal(new[] { "Detections", "Summary", "Braced" }, docs.Select(d => d.Name));
            Assert.Equal(new[] { "EICAR", "WORM" }, docs[0].WhereClause[0].GetValues());
            Assert.Equal(new[] { "VirusLog_VirusName", "VirusLog_VirusName ASC", "Detections" }, new[] { docs[0].GroupByClause, docs[0].OrderByClause, docs[0].SelectClause[1].AliasName });
            Assert.Equal(ViewType.FunctionView, docs[1].ViewType);
            Assert.Equal(new[] { false, false, true }, docs[1].ParameterClause.ParameterCollection.Cast<Parameter>().Select(p => p.DefaultValue));
            Assert.Equal(CriteriaMatchCondition.OR, docs[2].BraceList[0].Match);
            Assert.Equal("VirusLog_Action", docs[2].BraceList[0].CriteriaList[0].FieldId);
        }

        [Fact]
        public void CodecKeepsEmptyAndNullValuesInTheirPlaces()
        {
            // The comma inside a value survives, null comes back as an empty string, and each
            // value keeps its position.
            Assert.Equal(new[] { "a,b", "", "", "c" }, QueryCriteriaValueCodec.Decode(QueryCriteriaValueCodec.Encode(new[] { "a,b", null, "", "c" })));
            // A new criterion with nothing set returns an empty array.
            Assert.Empty(new Criterion().GetValues());
        }

        [Fact]
        public void SqlHoldsEveryValueAsAParameterAndCountsWithoutOrder()
        {
            QueryDocWrapper doc = (QueryDocWrapper)Job(ResultSerializeType.DirectQuery).GetAllQueryDocWrapper()[0];
            doc.UserGuid = entity;
            doc.ReferenceKey = "key";
            // An EntityGuid collection criterion becomes a call of fn_ACL_GetAccessibleNodes with
            // the reference key and the user guid. Its own value appears in none of the
            // parameters.
            doc.AddCriterion(NewCriterion("VirusLog_EntityGuid", "Collection", "OP_ONE_OF", "ignored"));
            // Contains wraps the value in % and brackets the LIKE wildcards inside it: 50%_off
            // becomes %50[%][_]off%.
            doc.AddCriterion(NewCriterion("VirusLog_VirusName", "Text", "OP_STR_CONTAIN", "50%_off"));
            QueryCommand command = new TSQLQueryCommandCreator(UIMeta, Xsd).GetQueryCommand(doc, db.ConnectionString);

            // Every value becomes a numbered parameter in the order the criteria were added: the
            // two one-of names, the two dates, the key and user, then the LIKE pattern.
            Assert.Equal("SELECT [VirusName] AS [VirusLog_VirusName], COUNT([LogTime]) AS [Detections] FROM [tb_VirusLog] [VirusLog] WHERE   [VirusName] IN (@QueryParam0,@QueryParam1)"
                + " AND [LogTime] BETWEEN @QueryParam2 AND @QueryParam3 AND [EntityGuid] IN (Select Guid From fn_ACL_GetAccessibleNodes(@QueryParam4, @QueryParam5))"
                + " AND [VirusName] LIKE @QueryParam6 Group By [VirusName] Order By [VirusName] ASC", command.CommandText);
            Assert.Equal(new object[] { "EICAR", "WORM", "key", entity, "%50[%][_]off%" }, new[] { 0, 1, 4, 5, 6 }.Select(i => command.Params[i].ParamValue));
            // Dates go in as ISO-style text without a fraction, typed DbType.DateTime.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d$", (string)command.Params[2].ParamValue);
            Assert.Equal(DbType.DateTime, command.Params[2].ParamType);
            // With a group, the count query counts the distinct group values instead of the rows.
            Assert.StartsWith("SELECT COUNT(DISTINCT [VirusName]) FROM [tb_VirusLog] [VirusLog] WHERE", command.SelectCountCmdText.Single());

            // Without a group or select fields, the count text carries no Order By.
            doc.GroupByClause = "";
            doc.SelectClause.Clear();
            Assert.DoesNotContain("Order By", new TSQLQueryCommandCreator(UIMeta, Xsd).GetQueryCommand(doc, db.ConnectionString).SelectCountCmdText.Single());
        }

        [Fact]
        public void DirectQueryReturnsTheRowsAndPreviewsWhenThereAreTooMany()
        {
            QueryResultReader reader = Engine().Execute(Job(ResultSerializeType.DirectQuery));
            Assert.True(reader.Succeed, reader.FailReason);
            Assert.Equal("EICAR,2; WORM,1", Rows(reader.GetResultByName("Detections")));
            Assert.Equal("EICAR,2; TROJ,1; WORM,1", Rows(reader.GetResultByName("Summary")));
            // With no limits set, the result is full.
            Assert.True(reader.GetResultByName("Detections").IsFullResult);

            QueryJobWrapper job = Job(ResultSerializeType.DirectQuery);
            ((QueryDocWrapper)job.GetAllQueryDocWrapper()[0]).SelectDistinct = true;
            // With limits of one, the expected size still counts both groups, but only the first
            // row, EICAR,2, is kept and the result is marked partial.
            reader = Engine(1, 1).Execute(job);
            QueryResult preview = reader.GetResultByName("Detections");
            Assert.True(reader.Succeed, reader.FailReason);
            Assert.Equal(new[] { 2, 1 }, new[] { preview.ExpectedSize, preview.ActualSize });
            Assert.False(preview.IsFullResult);
            Assert.Equal("EICAR,2", Rows(preview));

            // Without a group, a DISTINCT query counts its distinct rows: EICAR and WORM, not the three logs.
            job = Job(ResultSerializeType.DirectQuery);
            QueryDocWrapper names = (QueryDocWrapper)job.GetAllQueryDocWrapper()[0];
            names.SelectDistinct = true;
            names.GroupByClause = "";
            names.SelectClause.Clear();
            names.AddSelectField("VirusLog_VirusName");
            Assert.Equal(2, Engine(1, 1).Execute(job).GetResultByName("Detections").ExpectedSize);
        }

        [Fact]
        public void XmlAndCsvResultsGoToOneFilePerDocument()
        {
            QueryResultReader reader = Engine().Execute(Job(ResultSerializeType.Xml));
            Assert.True(reader.Succeed, reader.FailReason);
            // result.xml becomes result_Detections.xml: the document name is joined on with an
            // underscore.
            Assert.Equal(Path.Combine(folder, "result_Detections.xml"), reader.GetResultByName("Detections").FilePath);
            // Each row is an ITEM of FIELD elements named by field id or alias, all inside one
            // VIEW named by the view id.
            Assert.Equal("<QueryResults><VIEW DisplayName=\"VirusLog\"><ITEM><FIELD DisplayName=\"VirusLog_VirusName\">EICAR</FIELD><FIELD DisplayName=\"Detections\">2</FIELD></ITEM>"
                + "<ITEM><FIELD DisplayName=\"VirusLog_VirusName\">WORM</FIELD><FIELD DisplayName=\"Detections\">1</FIELD></ITEM></VIEW></QueryResults>",
                File.ReadAllText(reader.GetResultByName("Detections").FilePath));

            reader = Engine().Execute(Job(ResultSerializeType.Csv));
            // Tab-separated, with a leading row number counted from 1. Text cells are quoted and
            // counts are not. Blank lines are skipped before comparing.
            Assert.Equal(new[] { "#\tVirusLog_VirusName\tDetections", "1\t\"EICAR\"\t2", "2\t\"WORM\"\t1" },
                File.ReadAllLines(reader.GetResultByName("Detections").FilePath).Where(l => l != ""));
            // The summary document gets a file of its own.
            Assert.True(File.Exists(reader.GetResultByName("Summary").FilePath));
        }

        [Fact]
        public void DlpIncidentsFillTheXlsTemplateWithTranslatedValues()
        {
            // The template holds an Incidents sheet, which XlsExportInfoRange names, and a
            // DataSource sheet with one header cell.
            string template = Path.Combine(folder, "template.xls");
            HSSFWorkbook book = new HSSFWorkbook();
            book.CreateSheet("Incidents").CreateRow(0).CreateCell(0).SetCellValue("Incidents");
            book.CreateSheet("DataSource").CreateRow(0).CreateCell(0).SetCellValue("ID");
            using (FileStream stream = File.Create(template)) book.Write(stream);
            QueryJobWrapper job = new QueryJobWrapper("xls");
            job.SetDBProfile(db.ConnectionString, "System.Data.SqlClient");
            job.ResultSerializerType = ResultSerializeType.XlsTemplate;
            job.ResultSerializerFilePath = Path.Combine(folder, "dlp.xls");
            job.XlsExportInfoRange = "Incidents";
            job.XlsExportInfoTemplatePath = template;
            // The translator turns channel codes into names: 1 into Email and 2 into USB storage.
            job.ITranslator = new UITranslator(UIMeta, Path.Combine(AppData, "StringTable.xml"), Path.Combine(AppData, "IDMapping.xml"), "en_US");
            QueryDocWrapper dlp = job.AddQueryDoc("DLP");
            // No select fields or criteria are added to this document.
            dlp.ViewID = "SummaryToExportDLP";
            dlp.ViewType = ViewType.AtomView;

            QueryResultReader reader = Engine().Execute(job);
            Assert.True(reader.Succeed, reader.FailReason);
            using (FileStream stream = File.OpenRead(reader.GetResultByName("DLP").FilePath))
            {
                HSSFWorkbook xls = new HSSFWorkbook(stream);
                // Row 1 holds user0's incident, the newest one, on channel 1 with HIPAA.
                Assert.Equal(new[] { "1", "user0", "Email", "HIPAA" }, xls.GetSheet("Incidents").GetRow(1).Cells.Take(4).Select(c => c.ToString()));
                Assert.Equal("USB storage", xls.GetSheet("Incidents").GetRow(2).GetCell(2).ToString());
                // The three data rows after the header give LastRowNum 3. The formula in row index
                // 1 points at $E2, the same sheet row.
                Assert.Equal(3, xls.GetSheet("DataSource").LastRowNum);
                Assert.Equal("MID($E2,1,10)", xls.GetSheet("DataSource").GetRow(1).GetCell(5).CellFormula);
            }
        }

        [Fact]
        public void AFailingDocumentFailsTheJobWithItsName()
        {
            QueryJobWrapper job = Job(ResultSerializeType.DirectQuery);
            // A third document that names a view UIMeta.xml does not define.
            QueryDocWrapper unknown = job.AddQueryDoc("Unknown view");
            unknown.ViewID = "NoSuchView";
            unknown.ViewType = ViewType.AtomView;
            QueryResultReader reader = Engine().Execute(job);
            Assert.False(reader.Succeed);
            Assert.Equal("Unknown view", reader.FailDocumentName);
            // No result is reported at all, not even for the two documents before the failing one.
            Assert.Equal(0, reader.QueryResultNumber);

            job = Job(ResultSerializeType.NoSupport);
            // The NoSupport serializer type is reported as unsupported.
            Assert.StartsWith("Unsupported", Engine().Execute(job).FailReason);
        }

        [Fact]
        public void TranslatorAndViewTreeShowDisplayNamesAndTheViewsOfTheProducts()
        {
            UITranslator translator = new UITranslator(UIMeta, Path.Combine(AppData, "StringTable.xml"), Path.Combine(AppData, "IDMapping.xml"), "en_US");
            // Known codes are translated; an unknown code or free text comes back unchanged.
            Assert.Equal("USB storage", translator.GetValueDisplayNameByValue("SummarytoExportDLP_Channel", "2"));
            Assert.Equal("9", translator.GetValueDisplayNameByValue("SummarytoExportDLP_Channel", "9"));
            Assert.Equal("it's", translator.GetValueDisplayNameByValue("SummarytoExportDLP_Channel", "it's"));
            Assert.Equal("HTTP", translator.GetValueDisplayNameById("VS_DLPChannel_HTTP"));
            Assert.Equal("Template", translator.GetFieldDisplayNameById("SummarytoExportDLP_TemplateName"));
            // Account is a field the translator leaves alone.
            Assert.False(translator.IsTranslatableField("SummarytoExportDLP_Account"));

            // The view tree for AdHocQuery and the list { 2 } marks the DLP view visible and
            // VirusLog not, and lists VirusLog's fields in a fixed order.
            var tree = new UIMetaQueryEx(UIMetaQuery.LoadXml(UIMeta), translator).GetTranslatedSystemViewTreeByName("AdHocQuery", new[] { 2 });
            Assert.Equal("True", tree.SelectSingleNode("//View[@ViewID='SummaryToExportDLP']/@Visible").Value);
            Assert.Equal("False", tree.SelectSingleNode("//View[@ViewID='VirusLog']/@Visible").Value);
            Assert.Equal("Data protection", tree.SelectSingleNode("//Category[@CategoryID='AdHocCategory_DataProtection']/@DisplayName").Value);
            Assert.Equal(new[] { "VirusLog_LogTime", "VirusLog_VirusName", "VirusLog_Action" },
                tree.SelectNodes("//View[@ViewID='VirusLog']/Field/@FieldID").Cast<System.Xml.XmlNode>().Select(n => n.Value));
        }

        [Fact]
        public void ProductCategoriesAreThoseOfTheProductsUnderTheNodes()
        {
            // Two product nodes are written straight into the shared tree with ProductType 1 and
            // 2, using index pairs 900001-900002 and 900003-900004.
            string osce = Guid.NewGuid().ToString().ToUpper(), dsm = Guid.NewGuid().ToString().ToUpper();
            using (SqlConnection c = new SqlConnection(Database.Shared.ConnectionString))
            using (SqlCommand command = new SqlCommand("INSERT INTO tb_TreeNode (Guid, Type, DisplayName, LeftIndex, RightIndex, ProductType) VALUES (@osce, 2, 'OSCE', 900001, 900002, 1), (@dsm, 2, 'DSM', 900003, 900004, 2)", c))
            {
                command.Parameters.AddWithValue("@osce", osce);
                command.Parameters.AddWithValue("@dsm", dsm);
                c.Open();
                command.ExecuteNonQuery();
            }
            int[] categories;
            Assert.True(new ProductNodeGuidTempTable().GetProductCategory(new[] { osce, dsm }, entity, new WebConnectionStrings("db_CMConnectionString"), out categories));
            // Each node's product type comes back as a category. They are sorted before comparing,
            // so their order does not matter.
            Assert.Equal(new[] { 1, 2 }, categories.OrderBy(c => c));
        }
    }
}
