/*
 * Seeds six virus logs for a fresh entity and builds a ticket of two documents. One counts
 * detections per virus over a 30-day window; the other is the virus summary function. The ticket
 * is saved to a temp folder and deserialized anew before each run. Engine builds a JobManager from
 * the App_Data metadata and schema with a record limit and preview size. The ticket runs in memory
 * in full and capped at one record, then into XML and CSV files. The run then fills a DLP report
 * into an NPOI template, shows how a job with an unknown view fails, translates the DLP result,
 * and prints a view tree and the product categories of two tree nodes. Only those two nodes are
 * deleted at the end.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using NPOI.HSSF.UserModel;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the ad-hoc query pages and the report engine do with 003/004: a job ticket of two query documents,
    /// saved and loaded back, run by JobManager into memory (in full and in preview), into XML, CSV and a DLP
    /// XLS report; a failing document; a translated result; the view tree; the product categories of tree nodes.
    /// </summary>
    static class AdHocQueryEngine
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current directory.
        /// </summary>
        const string AppData = "server/WebUI/WebApp/App_Data/";

        static string Rows(DataTable table)
        {
            // Every column of every row is printed, rows joined by "; ", e.g. "EICAR_1A2B3C, 3;
            // WORM_1A2B3C, 1".
            return string.Join("; ", table.Rows.Cast<DataRow>().Select(r => string.Join(", ", r.ItemArray)));
        }

        static Criterion NewCriterion(string field, string fieldType, string op, params string[] values)
        {
            // Every criterion here is of Custom type with an AND match and a fresh GUID; the
            // values array goes to SetValue as given.
            Criterion c = new Criterion();
            c.Guid = Guid.NewGuid().ToString();
            c.FieldId = field;
            c.FieldType = fieldType;
            c.OperatorID = op;
            c.MatchCondition = "AND";
            c.CriterionType = CriterionType.Custom.ToString();
            c.SetValue(values);
            return c;
        }

        static JobManager Engine(int maxRecords, int preview)
        {
            // The configuration file of the running AppDomain is passed in the place the facade
            // example fills as Log4Net_Config_File_Path.
            return new JobManager(AppData + "UIMeta.xml", AppData + "AdHocQueryXSD.xsd", AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, maxRecords, preview);
        }

        public static void Run()
        {
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            // The six-character tag makes this run's virus names unique, so the name criteria
            // select only the logs inserted here.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper(), entity = Guid.NewGuid().ToString().ToUpper();
            DateTime now = DateTime.Now;
            // Item2 is days back from now; the WORM log 40 days old falls outside the 30-day
            // criterion, and TROJ is not one of its two names.
            foreach (var log in new[] { Tuple.Create("EICAR_" + tag, 1, "VLF_CleanSuccess"), Tuple.Create("EICAR_" + tag, 2, "VLF_CleanSuccess"),
                                        Tuple.Create("EICAR_" + tag, 3, "VLF_MoveSuccess"), Tuple.Create("WORM_" + tag, 4, "VLF_DeleteSuccess"),
                                        Tuple.Create("WORM_" + tag, 40, "VLF_DeleteSuccess"), Tuple.Create("TROJ_" + tag, 1, "VLF_DeleteSuccess") })
                Sql.Exec(connection, "INSERT INTO tb_VirusLog VALUES (@p0, @p1, @p2, @p3)", entity, now.AddDays(-log.Item2), log.Item1, log.Item3);
            Console.WriteLine("virus logs of entity {0}: EICAR_{1} x3, WORM_{1} x2 (one 40 days old), TROJ_{1} x1", entity, tag);

            // The ticket: detections per virus of two viruses in the last 30 days, and the summary function.
            QueryJobWrapper job = new QueryJobWrapper("job-" + tag);
            job.SetDBProfile(connection, "System.Data.SqlClient");
            QueryDocWrapper detections = job.AddQueryDoc("Detections");
            detections.ViewID = "VirusLog";
            detections.ViewType = ViewType.AtomView;
            detections.AddSelectField("VirusLog_VirusName");
            // FT_COUNT over LogTime, aliased Detections, together with the group-by on the name
            // gives one count per virus.
            detections.AddSelectField("VirusLog_LogTime", "FT_COUNT", "Detections");
            detections.AddCriterion(NewCriterion("VirusLog_VirusName", "Text", "OP_ONE_OF", "EICAR_" + tag, "WORM_" + tag));
            // Both bounds are formatted MM/dd/yyyy HH:mm:ss, the same format the facade example
            // passes to its date subscription.
            detections.AddCriterion(NewCriterion("VirusLog_LogTime", "Datetime", "OP_STR_BETWEEN", now.AddDays(-30).ToString("MM/dd/yyyy HH:mm:ss"), now.ToString("MM/dd/yyyy HH:mm:ss")));
            detections.AddGroupByItem("VirusLog_VirusName");
            detections.OrderByClause = "VirusLog_VirusName ASC";
            QueryDocWrapper summary = job.AddQueryDoc("Summary");
            summary.ViewID = "VirusSummary";
            summary.ViewType = ViewType.FunctionView;
            // The dates are given as the tokens %30_DAYS_AGO% and %NOW% rather than literal times,
            // and ActionFilter is added with no value.
            summary.AddParameter("VirusSummary_From", "%30_DAYS_AGO%");
            summary.AddParameter("VirusSummary_To", "%NOW%");
            summary.AddParameter("VirusSummary_ActionFilter");
            // Containing "_" plus the tag matches all three of this run's virus names.
            summary.AddCriterion(NewCriterion("VirusSummary_VirusName", "Text", "OP_STR_CONTAIN", "_" + tag));
            summary.OrderByClause = "VirusSummary_Count DESC";

            string folder = Path.Combine(Path.GetTempPath(), "adhoc-" + tag);
            Directory.CreateDirectory(folder);
            string ticket = Path.Combine(folder, "job.xml");
            // SerializeTo's result is printed, and the job is replaced by what is read back, so
            // every run uses the stored form.
            Console.WriteLine("ticket saved: {0}", job.SerializeTo(ticket));
            job = QueryJobWrapper.DeserializeFrom(ticket);
            Console.WriteLine("ticket loaded: {0} documents, job {1}, criteria of the first: {2}", job.DocumentCount, job.JobID,
                string.Join(" | ", ((QueryDocWrapper)job.GetAllQueryDocWrapper()[0]).WhereClause.CriterionCollection.Cast<Criterion>().Select(c => c.FieldId + " " + c.OperatorID + " " + string.Join(",", c.GetValues()))));

            // Each run takes the ticket as saved: preview mode leaves its TOP in the documents it ran.
            job.ResultSerializerType = ResultSerializeType.DirectQuery;
            // Engine(0, 0) passes zero for both the record limit and the preview size.
            QueryResultReader reader = Engine(0, 0).Execute(job);
            Console.WriteLine("direct query: succeed {0} {1} {2}", reader.Succeed, reader.FailDocumentName, reader.FailReason);
            foreach (string name in new[] { "Detections", "Summary" })
            {
                QueryResult result = reader.GetResultByName(name);
                Console.WriteLine("  {0}: {1} rows, full {2}: {3}", name, result.ActualSize, result.IsFullResult, Rows(result.GetResultTable()));
            }
            job = QueryJobWrapper.DeserializeFrom(ticket);
            job.ResultSerializerType = ResultSerializeType.DirectQuery;
            // A limit and preview of 1 show how ExpectedSize, ActualSize and IsFullResult differ
            // from the full run.
            reader = Engine(1, 1).Execute(job);
            QueryResult preview = reader.GetResultByName("Detections");
            Console.WriteLine("with at most 1 record: succeed {0}, expected {1}, got {2}, full {3}: {4}", reader.Succeed, preview.ExpectedSize, preview.ActualSize, preview.IsFullResult, Rows(preview.GetResultTable()));

            foreach (ResultSerializeType type in new[] { ResultSerializeType.Xml, ResultSerializeType.Csv })
            {
                job = QueryJobWrapper.DeserializeFrom(ticket);
                job.ResultSerializerType = type;
                // Each serializer type writes to its own file in the temp folder, read back whole
                // through the result's FilePath.
                job.ResultSerializerFilePath = Path.Combine(folder, type == ResultSerializeType.Xml ? "result.xml" : "result.csv");
                reader = Engine(0, 0).Execute(job);
                string file = reader.GetResultByName("Detections").FilePath;
                Console.WriteLine("{0}: succeed {1}, {2}:\n{3}", Path.GetExtension(file), reader.Succeed, file, File.ReadAllText(file).Trim());
            }

            // The DLP incident report: a template with the sheet named by the range and a DataSource sheet.
            for (int i = 0; i < 3; i++)
                Sql.Exec(connection, "INSERT INTO tb_DLPIncident (EntityGuid, ReceivedTime, Channel, Template, UserName) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    entity, now.AddHours(-i), i + 1, i == 2 ? "PCI-DSS" : "HIPAA", "user" + i + "_" + tag);
            string template = Path.Combine(folder, "template.xls");
            // The template is built before the job: a sheet named as XlsExportInfoRange below and
            // a DataSource sheet, each with a header cell in row 0.
            HSSFWorkbook book = new HSSFWorkbook();
            book.CreateSheet("Incidents").CreateRow(0).CreateCell(0).SetCellValue("Incidents");
            book.CreateSheet("DataSource").CreateRow(0).CreateCell(0).SetCellValue("ID");
            using (FileStream stream = File.Create(template)) book.Write(stream);
            QueryJobWrapper xlsJob = new QueryJobWrapper("xls-" + tag);
            xlsJob.SetDBProfile(connection, "System.Data.SqlClient");
            xlsJob.ResultSerializerType = ResultSerializeType.XlsTemplate;
            xlsJob.ResultSerializerFilePath = Path.Combine(folder, "dlp.xls");
            xlsJob.XlsExportInfoRange = "Incidents";
            xlsJob.XlsExportInfoTemplatePath = template;
            xlsJob.ITranslator = new UITranslator(AppData + "UIMeta.xml", AppData + "StringTable.xml", AppData + "IDMapping.xml", "en_US");
            QueryDocWrapper dlp = xlsJob.AddQueryDoc("DLP");
            dlp.ViewID = "SummaryToExportDLP";
            dlp.ViewType = ViewType.AtomView;
            dlp.AddCriterion(NewCriterion("SummarytoExportDLP_EntityGuid", "Text", "OP_STR_EQUAL", entity));
            reader = Engine(0, 0).Execute(xlsJob);
            using (FileStream stream = File.OpenRead(reader.GetResultByName("DLP").FilePath))
            {
                HSSFWorkbook xls = new HSSFWorkbook(stream);
                foreach (string sheet in new[] { "Incidents", "DataSource" })
                    Console.WriteLine("xls {0}: {1}", sheet, string.Join(" | ", Enumerable.Range(1, xls.GetSheet(sheet).LastRowNum)
                        .Select(r => string.Join(", ", xls.GetSheet(sheet).GetRow(r).Cells.Select(c => c.ToString())))));
            }

            QueryJobWrapper bad = new QueryJobWrapper("bad-" + tag);
            bad.SetDBProfile(connection, "System.Data.SqlClient");
            bad.ResultSerializerType = ResultSerializeType.DirectQuery;
            // The Detections document from the first ticket is reused as the first document, ahead
            // of the one with an unknown view.
            bad.AddQueryDoc(detections);
            QueryDocWrapper unknown = bad.AddQueryDoc("Unknown view");
            unknown.ViewID = "NoSuchView";
            unknown.ViewType = ViewType.AtomView;
            reader = Engine(0, 0).Execute(bad);
            // QueryResultNumber shows how many results the reader kept once a document failed.
            Console.WriteLine("job with an unknown view: succeed {0}, failed document \"{1}\", results kept {2}, reason: {3}", reader.Succeed, reader.FailDocumentName, reader.QueryResultNumber, reader.FailReason);

            UITranslator translator = new UITranslator(AppData + "UIMeta.xml", AppData + "StringTable.xml", AppData + "IDMapping.xml", "en_US");
            // The DLP job is rerun in memory so its result table can be passed through the
            // translator.
            xlsJob.ResultSerializerType = ResultSerializeType.DirectQuery;
            DataTable translated = Engine(0, 0).Execute(xlsJob).GetResultByName("DLP").GetResultTable(translator);
            Console.WriteLine("translated DLP result: columns {0}: {1}", string.Join(", ", translated.Columns.Cast<DataColumn>().Select(c => c.ColumnName)), Rows(translated));

            // The view tree is requested for product category 2 only.
            var tree = new UIMetaQueryEx(UIMetaQuery.LoadXml(AppData + "UIMeta.xml"), translator).GetTranslatedSystemViewTreeByName("AdHocQuery", new[] { 2 });
            Console.WriteLine("view tree for product category 2: {0}", tree.OuterXml);

            string osce = Guid.NewGuid().ToString().ToUpper(), dsm = Guid.NewGuid().ToString().ToUpper();
            // These nodes go straight into tb_TreeNode rather than through ACLProvider, with fixed
            // indexes, type 2 and product types 1 and 2.
            Sql.Exec(connection, "INSERT INTO tb_TreeNode (Guid, Type, DisplayName, LeftIndex, RightIndex, ProductType) VALUES (@p0, 2, 'OSCE', 900001, 900002, 1)", osce);
            Sql.Exec(connection, "INSERT INTO tb_TreeNode (Guid, Type, DisplayName, LeftIndex, RightIndex, ProductType) VALUES (@p0, 2, 'DSM', 900003, 900004, 2)", dsm);
            int[] categories;
            // The categories come back through the out array and are sorted before printing, so
            // the output order is stable.
            new ProductNodeGuidTempTable().GetProductCategory(new[] { dsm }, entity, new WebConnectionStrings("db_CMConnectionString"), out categories);
            Console.WriteLine("product categories under DSM: {0}", string.Join(", ", categories.OrderBy(c => c)));
            new ProductNodeGuidTempTable().GetProductCategory(new[] { osce, dsm }, entity, new WebConnectionStrings("db_CMConnectionString"), out categories);
            Console.WriteLine("product categories under OSCE and DSM: {0}", string.Join(", ", categories.OrderBy(c => c)));
            // Only the two tree nodes are deleted; the logs, incidents and temp folder stay.
            Sql.Exec(connection, "DELETE FROM tb_TreeNode WHERE Guid IN (@p0, @p1)", osce, dsm);
        }
    }
}
