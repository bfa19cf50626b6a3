/*
 * Runs two built console tools as separate processes and checks what they leave behind. spstool is
 * pointed at two local addresses, only one of which answers, and must store and then update that
 * server's components in tb_SPSInformation. PHPHelper finds a php.ini through a registry key
 * written to a temporary folder and must write date.timezone into its Date section, or leave it
 * alone for an unmatched zone or bad arguments.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using SpsServerStandIn;
using Xunit;

namespace CALLEDOR.Tests
{
    public class SpsToolTests
    {
        [Fact]
        public void StoresComponentsOfReachableServersThenUpdatesThem()
        {
            Assert.NotNull(Database.Shared);
            // A fresh folder under the temp path gives each run its own copy of the tool and its
            // configuration.
            string tool = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tool);
            foreach (string file in Directory.GetFiles(Path.Combine(Database.RepoRoot, "026_spstoolPS61", "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(tool, Path.GetFileName(file)));
            // Only up gets a server, so down stays unanswered and the tool must log that it failed
            // to reach it.
            int up = Database.FreePort(), down = Database.FreePort();
            string config = Path.Combine(tool, "spstool.exe.config");
            // Replaces the configured single address with both addresses separated by a semicolon.
            File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"http://127.0.0.1:18300\"",
                "value=\"http://127.0.0.1:" + up + ";http://127.0.0.1:" + down + "\""));
            // Each line is component, version and update time separated by pipes.
            string components = ToolRunner.TempFile("components.txt", "Pattern|15.0.1001|2026-12-10 08:00:00\nEngine|9.8|2026-12-09 07:30:00\n");

            using (new SpsServer(up, components))
            {
                string log = ToolRunner.RunProcess(Path.Combine(tool, "spstool.exe"), "", tool);
                Assert.Contains("Failed to talk to (http://127.0.0.1:" + down + ")", log);
                // The second run reports only a newer Pattern, and Engine is left out.
                File.WriteAllText(components, "Pattern|15.0.1002|2026-12-11 08:00:00\n");
                ToolRunner.RunProcess(Path.Combine(tool, "spstool.exe"), "", tool);
            }

            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
                // Ordered by ID, Pattern stays first and now holds the newer version and time.
                // Engine keeps its old row and there is no third row, so Pattern was updated in
                // place and the component missing from the second answer was kept.
                SqlCommand select = new SqlCommand("SELECT component, version, lastupdatetime FROM tb_SPSInformation WHERE host = @host ORDER BY ID", conn);
                select.Parameters.AddWithValue("@host", "http://127.0.0.1:" + up);
                using (SqlDataReader r = select.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal("Pattern", r.GetString(0));
                    Assert.Equal("15.0.1002", r.GetString(1));
                    Assert.Equal(new DateTime(2026, 12, 11, 8, 0, 0), r.GetDateTime(2));
                    Assert.True(r.Read());
                    Assert.Equal("9.8", r.GetString(1));
                    Assert.False(r.Read());
                }
            }
        }
    }

    public class PHPHelperTests
    {
        readonly string exe = Path.Combine(Database.RepoRoot, "019_PHPHelper", "bin", "Debug", "net48", "PHPHelper.exe");
        readonly string server = Path.Combine(Database.RepoRoot, "server");
        /// <summary>
        /// A unique temp folder stands in for the PHP install directory that the tool finds through
        /// the registry.
        /// </summary>
        readonly string php = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));

        public PHPHelperTests()
        {
            Assert.NotNull(Install.Folder); // Mono's registry of the tests
            Directory.CreateDirectory(php);
            // The ini starts with date.timezone commented out in the Date section, so any written
            // value comes from the tool.
            File.WriteAllText(Path.Combine(php, "php.ini"), "[PHP]\nengine = On\n\n[Date]\n;date.timezone =\n\n[Session]\nsession.save_handler = files\n");
            // InstallDir ends with a separator, and the tool reads it to locate php.ini.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PHP"))
                key.SetValue("InstallDir", php + Path.DirectorySeparatorChar);
        }

        string TimeZoneInIni() { return File.ReadAllText(Path.Combine(php, "php.ini")); }

        [Fact]
        public void WritesTheMachinesTimeZone()
        {
            // With TZ set to UTC, the tool must map the machine zone to Etc/UTC through
            // windowsZones.xml in the server folder.
            string output = ToolRunner.RunProcess(exe, "-settz -s windowsZones.xml", server, "TZ", "UTC");
            Assert.Contains("Write date.timezone=Etc/UTC in section Date successfully!", output);
            // The new setting goes directly under the Date header, above the commented line, which
            // stays in place.
            Assert.Contains("[Date]\ndate.timezone=Etc/UTC\n;date.timezone =\n\n[Session]", TimeZoneInIni());
        }

        [Fact]
        public void FindsTheZoneThroughTheTimeZonesKeyThatInstallSeeds()
        {
            // Runs timezones.sh with bash from the server folder to seed the time zone key. It
            // must finish within 60 seconds with exit code 0.
            using (System.Diagnostics.Process seed = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash", "timezones.sh") { WorkingDirectory = server, UseShellExecute = false }))
                Assert.True(seed.WaitForExit(60000) && seed.ExitCode == 0);
            string output = ToolRunner.RunProcess(exe, "-settz -s windowsZones.xml", server, "TZ", "Asia/Tokyo");
            Assert.Contains("Olson time zone = Asia/Tokyo", output);
            Assert.Contains("date.timezone=Asia/Tokyo", TimeZoneInIni());
            // Pacific/Chatham resolves to an empty Olson name, so the tool reports nothing for it.
            Assert.Contains("Olson time zone = \n", ToolRunner.RunProcess(exe, "-settz -s windowsZones.xml", server, "TZ", "Pacific/Chatham"));
            Assert.Contains("date.timezone=Asia/Tokyo", TimeZoneInIni()); // a zone that matches nothing leaves the setting
        }

        [Fact]
        public void WrongArgumentsPrintTheUsage()
        {
            // -x in place of -s makes the tool print its usage text, and the ini is left without
            // any date.timezone line.
            Assert.StartsWith("Set PHP timezone in php.ini", ToolRunner.RunProcess(exe, "-settz -x windowsZones.xml", server));
            Assert.DoesNotContain("date.timezone=", TimeZoneInIni());
        }
    }
}
