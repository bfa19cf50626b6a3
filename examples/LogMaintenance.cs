using System;
using System.IO;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's log maintenance page asks 013's LogMaintainenceCfgWrapper of the console's
    /// App_Data/LogMaintainence.xml (the install folder of install.sh): is a table one of the maintained logs, and
    /// the visible log item of a type. Arguments: a table and a type; then an unlisted table and an unknown type.
    /// </summary>
    static class LogMaintenance
    {
        public static void Run(string[] args)
        {
            string table = args.Length > 1 ? args[1] : "tb_VirusLog";
            int type = args.Length > 2 ? int.Parse(args[2]) : 1;
            LogMaintainenceCfgWrapper settings = new LogMaintainenceCfgWrapper(
                Path.Combine(CommonRegistry.GetCalledorInstallPath(), "WebUI", "WebApp", "App_Data", "LogMaintainence.xml"));
            foreach (string name in new[] { table, "tb_Account" })
                Console.WriteLine("{0} is a maintained log table: {1}", name, settings.IsValidTable(name));
            foreach (int number in new[] { type, 99 })
            {
                LogItem item;
                settings.GetLogItemByType(number, out item);
                Console.WriteLine("log type {0}: {1}", number, item == null ? "none" : item.m_name + " (" + item.m_tables + ")");
            }
        }
    }
}
