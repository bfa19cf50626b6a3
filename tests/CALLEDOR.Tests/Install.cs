using System;
using System.IO;
using Microsoft.Win32;

namespace CALLEDOR.Tests
{
    /// <summary>
    /// A copy of server/ installed as server/install.sh installs it: Mono's registry (here a folder of
    /// the test run) and SystemConfiguration.xml's m_strTMS_InstallPath point at it.
    /// </summary>
    public static class Install
    {
        static readonly Lazy<string> folder = new Lazy<string>(() =>
        {
            string root = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));
            string server = Path.Combine(Database.RepoRoot, "server");
            foreach (string file in new[] { "SystemConfiguration.xml", "WebUI/WebApp/App_Data/IDMapping.xml", "WebUI/WebApp/App_Data/StringTable.xml" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                File.Copy(Path.Combine(server, file), Path.Combine(root, file));
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlmeZo\TVCS"))
            {
                key.SetValue("HomeDirectory", root);
                key.SetValue("Language", "en_US");
                key.SetValue("WebAddress", "127.0.0.1");
                key.SetValue("WebSiteSecurityLevel", "1");
            }
            ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly, "-f", Path.Combine(root, "SystemConfiguration.xml"),
                "-x", "/SystemConfiguration/Parameter[@Name='m_strTMS_InstallPath']/@Value", "-v", root + Path.DirectorySeparatorChar);
            return root;
        });

        /// <summary>The install folder (HomeDirectory), seeded on first use.</summary>
        public static string Folder { get { return folder.Value; } }
    }
}
