using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using AlmeZo.CALLEDOR.Utilities;

namespace PolicyMigrator
{
    /// <summary>The tool's logger (log4net, configured by PolicyMigrator.exe.config), as 026's.</summary>
    internal static class Logger
    {
        static readonly ILog s_log;

        static Logger()
        {
            log4net.Config.XmlConfigurator.Configure();
            s_log = LogManager.GetLogger("PolicyMigrator");
        }

        public static ILog Instance { get { return s_log; } }
    }

    public class PolicyRelatedException : Exception
    {
        public PolicyRelatedException(string message) : base(message) { }
    }

    internal static class Global
    {
        /// <summary>The CALLEDOR install folder (registry HomeDirectory), without a trailing separator.</summary>
        public static string GetCalledorHomeDirectory()
        {
            return CommonRegistry.GetCalledorInstallPath().TrimEnd('/', '\\');
        }
    }

    /// <summary>config.ini: the product whose policies --export exports, a line "ProductType=&lt;ID&gt;".</summary>
    public class ConfigManager
    {
        private const string Key = "ProductType=";
        private readonly string m_iniPath;

        public ConfigManager(string iniPath)
        {
            m_iniPath = iniPath;
        }

        public string GetProductTypeFromConfig()
        {
            foreach (string line in File.ReadAllLines(m_iniPath))
                if (line.StartsWith(Key)) return line.Substring(Key.Length).Trim();
            throw new ArgumentException("No product ID in " + m_iniPath + ". Type \"--h\" to see how to set one.");
        }

        public void SetProductTypeToConfig(string productType)
        {
            File.WriteAllText(m_iniPath, Key + productType + Environment.NewLine);
        }
    }

    /// <summary>
    /// Options "--name" (a spec "name") and "--name=value" (a spec "name="), keyed "--name"; an argument that is no
    /// known option is kept under its own text, so that the command is not valid.
    /// </summary>
    public class CmdLineParser
    {
        private readonly string[] m_args, m_specs;

        public CmdLineParser(string[] args, string[] optionSpecs)
        {
            m_args = args;
            m_specs = optionSpecs;
        }

        public Dictionary<string, string> GetOpts()
        {
            Dictionary<string, string> opts = new Dictionary<string, string>();
            foreach (string arg in m_args)
            {
                int equals = arg.IndexOf('=');
                string name = equals < 0 ? arg : arg.Substring(0, equals), value = equals < 0 ? "" : arg.Substring(equals + 1).Trim('"');
                bool known = name.StartsWith("--") && Array.IndexOf(m_specs, name.Substring(2) + (equals < 0 ? "" : "=")) >= 0;
                opts[known ? name : arg] = value;
            }
            return opts;
        }
    }
}
