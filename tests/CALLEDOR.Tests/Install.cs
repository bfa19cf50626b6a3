/*
 * Builds one throwaway install folder per test run, under the temp directory, and returns its
 * path. It copies a fixed list of files from the repository's server folder and points Mono's
 * registry at a folder inside the copy, where it writes the install keys. It then creates the
 * SQLite widget database from its script and rewrites the copied Web.Config to use the test
 * connection string. It also fills the web application's bin and sets the install path in the
 * copy's SystemConfiguration.xml. All of this runs inside a Lazy, so it happens on the first read
 * of Folder or WebApp, and every later read gets the same path.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CALLEDOR.Tests
{
    /// <summary>
    /// A copy of server/ installed as server/install.sh installs it: Mono's registry (here a folder of
    /// the test run) and SystemConfiguration.xml's m_strTMS_InstallPath point at it.
    /// </summary>
    public static class Install
    {
        /// <summary>
        /// The default Lazy runs the factory once, even when several threads read it. If the
        /// factory throws, the Lazy keeps that exception and rethrows it on every later read, so a
        /// failed seeding is not retried within the run.
        /// </summary>
        static readonly Lazy<string> folder = new Lazy<string>(() =>
        {
            // A new GUID in "N" form (32 hex digits, no dashes) gives each run an empty folder.
            // This matters because File.Copy without overwrite throws when the target already
            // exists.
            string root = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));
            string server = Path.Combine(Database.RepoRoot, "server");
            foreach (string file in new[] { "SystemConfiguration.xml", "WebUI/WebApp/App_Data/IDMapping.xml", "WebUI/WebApp/App_Data/StringTable.xml", "WebUI/WebApp/Web.Config", "WebUI/WebApp/App_GlobalResources/calledor_GlobalUIStrings.resx",
                "Resource/en_US/ReportTemplateProfile.xml", "Resource/en_US/Reports/ReportInitFile.xml", "SPCommon.xml",
                "WebUI/WebApp/App_Data/UIMeta.xml", "WebUI/WebApp/App_Data/AdHocQueryXSD.xsd", "WebUI/WebApp/App_Data/ChartColors.xml", "WebUI/WebApp/ObTreeExample.aspx", "WebUI/WebApp/AjaxExample.aspx",
                "DataSource.xml", "WebUI/WebApp/widget/repository/widgetPool/config.php", "WebUI/WebApp/widget/repository/widgetPool/wp1/widgetBase/modProduct/lang/en_US.xml",
                "WebUI/WebApp/widget/repository/db/sqlite/tmwf.sql" })
            {
                // File.Copy does not create folders, so each file's parent is created first.
                // CreateDirectory makes all missing levels and does nothing for ones that exist.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                // Because no overwrite flag is passed, a duplicate entry in the list above would
                // throw here.
                File.Copy(Path.Combine(server, file), Path.Combine(root, file));
            }
            // Set in this process before the key is written, so the key lands in the copy's
            // registry folder. Processes started later from this process, such as the log
            // processor, inherit the variable.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            // CreateSubKey opens the key, or creates it with any missing parents.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlmeZo\TVCS"))
            {
                key.SetValue("HomeDirectory", root);
                key.SetValue("Language", "en_US");
                key.SetValue("WebAddress", "127.0.0.1");
                key.SetValue("WebSiteSecurityLevel", "1");
                // The tools' database (021): the tests' SQL Server stand-in.
                key.SetValue("SQLServer", new System.Data.SqlClient.SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString).DataSource);
                // This value and the ones beside it are plain strings. SQLServer, set just above,
                // is only the DataSource part of the test connection string.
                key.SetValue("DBName", "CALLEDOR");
                key.SetValue("SQLWinAccount", "0");
            }
            // The folder that holds tmwf.sql after the copy; python3 writes tmwf.db next to it.
            string sqlite = Path.Combine(root, "WebUI", "WebApp", "widget", "repository", "db", "sqlite");
            // As install.sh makes the Widget Framework's SQLite database.
            ToolRunner.RunHostProgram("python3", "-c \"import sqlite3, sys; db = sqlite3.connect(sys.argv[1]); db.executescript(open(sys.argv[2]).read()); db.commit()\" \""
                + Path.Combine(sqlite, "tmwf.db") + "\" \"" + Path.Combine(sqlite, "tmwf.sql") + "\"");
            // The web application is the copy's WebUI/WebApp; its Web.Config points at the tests' database.
            string webApp = Path.Combine(root, "WebUI", "WebApp");
            // The copy's Web.Config, already copied above, is edited in place.
            string webConfig = Path.Combine(webApp, "Web.Config");
            string tests = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            // [^"]* stops at the first closing quote, so each connectionString="..." attribute is
            // replaced on its own, and all of them get the test connection string.
            File.WriteAllText(webConfig, Regex.Replace(File.ReadAllText(webConfig), "connectionString=\"[^\"]*\"", "connectionString=\"" + tests + "\""));
            // The bin is created here because only single files, not this folder, were copied
            // above.
            Directory.CreateDirectory(Path.Combine(webApp, "bin"));
            // Empty export folders are created, since the file list above copies none of them.
            Directory.CreateDirectory(Path.Combine(root, "WebUI", "exports", "OutputReports"));
            Directory.CreateDirectory(Path.Combine(root, "WebUI", "exports", "Templates", "Custom"));
            // Only the top level of the repository's bin is searched, and only files ending in
            // .dll are copied.
            foreach (string dll in Directory.GetFiles(Path.Combine(server, "WebUI", "WebApp", "bin"), "*.dll"))
                File.Copy(dll, Path.Combine(webApp, "bin", Path.GetFileName(dll)));
            // This test assembly is added next to the server's DLLs in the copy's bin.
            File.Copy(typeof(Install).Assembly.Location, Path.Combine(webApp, "bin", Path.GetFileName(typeof(Install).Assembly.Location)));
            // Runs the config tool's Main in this process. -x selects the Value attribute of the
            // m_strTMS_InstallPath parameter, and -v sets it to the root with a separator added,
            // so the stored path ends in one.
            ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly, "-f", Path.Combine(root, "SystemConfiguration.xml"),
                "-x", "/SystemConfiguration/Parameter[@Name='m_strTMS_InstallPath']/@Value", "-v", root + Path.DirectorySeparatorChar);
            return root;
        });

        /// <summary>The web application's folder in the install folder.</summary>
        public static string WebApp { get { return Path.Combine(Folder, "WebUI", "WebApp"); } }

        /// <summary>The install folder (HomeDirectory), seeded on first use.</summary>
        public static string Folder { get { return folder.Value; } }
    }
}
