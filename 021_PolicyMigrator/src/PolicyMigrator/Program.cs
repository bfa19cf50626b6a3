/*
 * Entry point that wires the tool together and maps failures to console messages. It builds the
 * SQL Server collector from the generated connection string, the configuration manager for
 * config.ini and the SQLite product collector. It then hands these and the option parser to
 * Executor. Every exception ends with a console line and a log entry, and the specific catch
 * clauses are tried before the final catch-all.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using Mono.Data.Sqlite;

namespace PolicyMigrator
{
    public class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                // GetConnectionString returns an empty string on failure instead of throwing. A
                // bad registry value or DataSource.xml therefore surfaces only once a database
                // connection is opened.
                DataCollector dbCollector = new DataCollector(new ConnStringGenerator().GetConnectionString());
                // config.ini is resolved against the current working directory, not the
                // executable's folder, so running from another directory uses a different file.
                string configFile = Path.Combine(Directory.GetCurrentDirectory(), "config.ini");
                Migrator migrator = new Migrator(dbCollector);
                ConfigManager cfgMgr = new ConfigManager(configFile);
                SQLiteDataCollector dmlDataCollector = new SQLiteDataCollector(new WidgetConfigManager());
                CmdLineParser parser = new CmdLineParser(args, new String[]{"help", "h","export",
                                                                             "import=", "settype=", "tag"});

                var exec = new Executor(migrator, cfgMgr, dmlDataCollector, parser);
                exec.Execute(args);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
                Logger.Instance.Error(e.ToString());
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
                Logger.Instance.Error(e.ToString());
            }
            catch (PolicyRelatedException e)
            {
                Console.WriteLine("An policy related error occurred. Check the debug logs for more information.");
                Logger.Instance.Error(e.ToString());
            }
            catch (SqlException e)
            {
                Console.WriteLine("An SQL Server error occurred. Check the debug logs for more information.");
                Logger.Instance.Error(e.ToString());
            }
            catch (SqliteException e)
            {
                Console.WriteLine("An SQLite Server error occurred. Check the debug logs for more information.");
                Logger.Instance.Error(e.ToString());
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.ToString());
                Console.WriteLine("A .NET exception error occured. Check the debug logs for more information.");
            }
        }
    }
}
