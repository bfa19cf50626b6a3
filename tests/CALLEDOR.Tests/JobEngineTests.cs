/*
 * Tests the job engine on the shared database with job files written to temp files. The
 * .NET-method steps named in those files resolve to JobSteps in this assembly, and JobSteps
 * records each call in static fields that the tests poll with WaitFor. A second class round-trips
 * a string through EncryptDecrypt.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using AlmeZo.CALLEDOR.JobEngine;
using AlmeZo.CALLEDOR.Utilities.DB;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>The .NET-method steps that the test jobs name.</summary>
    public class JobSteps
    {
        /// <summary>
        /// Static and never reset, so tests compare it with a value read before starting rather
        /// than with zero. Interlocked keeps the increment whole when the engine calls Count from
        /// its own threads.
        /// </summary>
        public static int Runs;
        /// <summary>
        /// Holds the argument of the last Remember call.
        /// </summary>
        public static string Given;

        /// <summary>
        /// Returning true reports the step as a success.
        /// </summary>
        public bool Count() { Interlocked.Increment(ref Runs); return true; }

        public bool Remember(string what) { Given = what; return true; }
    }

    public class JobEngineTests
    {
        readonly TmConnectionPool pool = new TmConnectionPool(Database.Shared.ConnectionString);

        static bool WaitFor(Func<bool> done)
        {
            // Checks the condition up to 100 times, 100 ms apart (about ten seconds).
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            // A last check, so a condition that turns true during the final sleep still counts.
            return done();
        }

        [Fact]
        public void JobsFromScheduleJobSettingRunBothStepTypes()
        {
            // The procedure is created through EXEC because SQL Server requires CREATE PROCEDURE
            // to be the first statement of its batch.
            using (IAutoConn conn = pool.GetConnection())
                new SqlCommand("CREATE TABLE tb_JobTest (Ran datetime); EXEC('CREATE PROCEDURE sp_JobTest AS INSERT INTO tb_JobTest VALUES (GETDATE())')", conn.SqlConn).ExecuteNonQuery();
            // Step one names a method as assembly::type.method, and step two names the stored
            // procedure created above.
            string file = ToolRunner.TempFile("ScheduleJobSetting.xml", @"<ScheduleJobSetting>
  <Job name=""count then purge"" start=""1"">
    <JobStep id=""1"" name=""count"" type=""1"" on_success_action=""1"" on_fail_action=""3"">CALLEDOR.Tests::JobSteps.Count</JobStep>
    <JobStep id=""2"" name=""purge"" type=""2"" on_success_action=""2"" on_fail_action=""3"" timeout=""10"">dbo.sp_JobTest</JobStep>
    <Schedule interval=""1""/>
  </Job>
</ScheduleJobSetting>");
            // The assembly passed here is where the engine looks up the types named by method
            // steps.
            using (CALLEDORJobEngine engine = new CALLEDORJobEngine(file, pool, typeof(JobSteps).Assembly, null))
            {
                int before = JobSteps.Runs;
                engine.Start();
                // Each run of the job increments Runs, so any rise after Start shows the method
                // step ran. The procedure step then proves itself by inserting rows.
                Assert.True(WaitFor(() => JobSteps.Runs > before));
                using (IAutoConn conn = pool.GetConnection())
                    Assert.True(WaitFor(() => (int)new SqlCommand("SELECT COUNT(*) FROM tb_JobTest", conn.SqlConn).ExecuteScalar() > 0));
            }
        }

        [Fact]
        public void JobAddedWithRepeatAtRunsAtItsTime()
        {
            string file = ToolRunner.TempFile("ScheduleJobSetting.xml", "<ScheduleJobSetting/>");
            using (CALLEDORJobEngine engine = new CALLEDORJobEngine(file, pool, typeof(JobSteps).Assembly, null))
            {
                // For example, if it is 9:05:03 now, "H:m:s" without padding gives "9:5:5".
                string at = DateTime.Now.AddSeconds(2).ToString("H:m:s");
                // "BIF" is the argument passed to Remember, so Given turns to "BIF" only once the
                // job has run at its time.
                engine.JobInfo.RepeatAt(at, 1, "remember", "CALLEDOR.Tests::JobSteps.Remember", "BIF").ScheduleRun();
                Assert.True(WaitFor(() => JobSteps.Given == "BIF"));
            }
        }

        [Fact]
        public void UnknownStepMethodFailsTheLoad()
        {
            string file = ToolRunner.TempFile("ScheduleJobSetting.xml", @"<ScheduleJobSetting><Job name=""x"" start=""1"">
    <JobStep id=""1"" name=""x"" type=""1"" on_success_action=""2"" on_fail_action=""3"">CALLEDOR.Tests::JobSteps.Nowhere</JobStep>
    <Schedule interval=""1""/></Job></ScheduleJobSetting>");
            // The step names a method that JobSteps lacks, and the constructor itself is expected
            // to throw, so the failure happens at load time rather than at run time.
            Assert.ThrowsAny<Exception>(() => new CALLEDORJobEngine(file, pool, typeof(JobSteps).Assembly, null));
        }
    }

    public class EncryptDecryptTests
    {
        [Fact]
        public void RoundTrips()
        {
            EncryptDecrypt crypto = new EncryptDecrypt();
            string secret = crypto.NewEncryptStr("p@ss wörd");
            Assert.NotEqual("p@ss wörd", secret);
            // A fresh instance decrypts the text, so the round trip needs no state kept in the
            // first instance.
            Assert.Equal("p@ss wörd", new EncryptDecrypt().NewDecryptStr(secret));
        }
    }
}
