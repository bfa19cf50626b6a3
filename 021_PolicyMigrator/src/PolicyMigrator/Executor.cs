/*
 * Dispatches one run of the command-line tool. Execute first loads the supported products from the
 * widget database, because help output, --settype validation, export name lookup and import all
 * use that list. It then reads the parsed options and rejects any combination other than a single
 * option, --import with --tag, or --settype with --export. The branches are tested in a fixed
 * order, so help wins over everything, and --settype with --export writes the product ID to the
 * configuration file before exporting with it. Other errors are thrown to the caller; the only
 * error reported here is a bad option combination.
 */
using System.Text;
using System;
using System.Collections.Generic;

namespace PolicyMigrator
{
    public class Executor
    {
        private Migrator m_migrator;
        private ConfigManager m_configMgr;
        private SQLiteDataCollector m_dataCollector;
        private CmdLineParser m_parser;
        /// <summary>
        /// Filled at the start of every Execute. The helper methods below read it and assume it is
        /// set.
        /// </summary>
        private SQLiteDataCollector.Prodcut[] m_products;

        public Executor(Migrator migrator, ConfigManager configMgr,
                        SQLiteDataCollector sqliteDataCollector, CmdLineParser parser)
        {
            m_migrator = migrator;
            m_configMgr = configMgr;
            m_dataCollector = sqliteDataCollector;
            m_parser = parser;
        }

        public void Execute(string[] args)
        {
            m_products = m_dataCollector.GetAllProducts();
            Dictionary<string, string> commands = m_parser.GetOpts();

            if (!IsArgumentCombinationOk(commands))
            {
                Console.WriteLine("The specified command is not valid. Type \"--h\" to see a full list of supported commands.");
                return;
            }

            if (commands.ContainsKey("--help")
                    || commands.ContainsKey("--h"))
            {
                PrintHelpMessage();
                return;
            }
            else if (commands.ContainsKey("--settype")
                         && commands.ContainsKey("--export"))
            {
                // The product ID must be written before export because ExportPolicies reads it
                // back from the configuration file. An unknown ID throws here, and nothing is
                // exported.
                SetProductType(commands["--settype"]);

                bool result = ExportPolicies();

                if (result) { Console.WriteLine("The policies exported successfully."); }
            }
            else if (commands.ContainsKey("--export"))
            {
                bool result = ExportPolicies();

                if (result) { Console.WriteLine("The policies exported successfully."); }
            }
            else if (commands.ContainsKey("--import"))
            {
                bool tag = commands.ContainsKey("--tag");
                // The tag flag and the product list are passed to the migrator. The success line
                // prints whenever ImportPolicies returns without throwing.
                m_migrator.ImportPolicies(commands["--import"], tag, m_products);

                Console.WriteLine("The policies imported successfully.");
            }
            else if (commands.ContainsKey("--settype"))
            {
                SetProductType(commands["--settype"]);
                Console.WriteLine("The product ID was written into the configuration file successfully.");
            }
         }

        /* To check if the command line is correct */
        private bool IsArgumentCombinationOk(Dictionary<string, string> opts)
        {
            // Any single option is accepted, including --tag on its own, which then matches no
            // branch in Execute and produces no output. Two options are accepted only as the two
            // pairs below, and three or more never.
            if (opts.Count == 1)
            {
                return true;
            }
            else if (opts.Count == 2 && opts.ContainsKey("--import")
                        && opts.ContainsKey("--tag"))
            {
                return true;
            }
            else if (opts.Count == 2 && opts.ContainsKey("--settype")
                        && opts.ContainsKey("--export"))
            {
                return true;
            }

            return false;
        }

        private void PrintHelpMessage()
        {
            StringBuilder help = new StringBuilder();
            help.AppendLine("\nAll command line options are listed here.");
            help.AppendLine("  --help, --h:");
            help.AppendLine("      Displays messages about the options for the tool.");
            help.AppendLine("\n  --import=\"folder path\":");
            help.AppendLine("      Imports policies to the specified folder.");
            help.AppendLine("      \"--tag\" can be used in this command.");
            help.AppendLine("      If \"tag\" is used with the \"import\" command,");
            help.AppendLine("      only one policy can be imported.");
            help.AppendLine("      If \"tag\" is not used with the \"import\" command,");
            help.AppendLine("      multiple policies can be imported.");
            help.AppendLine("      Example:");
            help.AppendLine("          --import=\"C:\\test\\abc\"");
            help.AppendLine("          --import=\"C:\\policy\\ATM\" --tag");
            help.AppendLine("\n  --tag:");
            help.AppendLine("      To import a policy with a tag, this command line option should");
            help.AppendLine("      be used with --import.");
            help.AppendLine("      Example:");
            help.AppendLine("          --import=\"C:\\My Policy\\OA\" --tag");
            help.AppendLine("\n  --export:");
            help.AppendLine("      Export all policies of specified product.");
            help.AppendLine("      The product is specified in the configuration file.");
            help.AppendLine("      Example:");
            help.AppendLine("          --export");
            help.AppendLine("          --export --settype=15.4");
            help.AppendLine("\n  --settype=");
            help.AppendLine("      Specify a product using the ID number for the product:");

            // Each product prints as a tab, its type, " > " and its translated name, e.g. "15.4 >
            // " followed by the name. A type with no translation prints with an empty name.
            foreach (var product in m_products)
            {
                help.AppendLine(string.Format("\t{0} > {1}", product.type, product.name));
            }

            help.AppendLine("      The product ID is written into the configuration file.");
            help.AppendLine("      If the configuration file does not exist,");
            help.AppendLine("      it is generated after executing this command.");
            help.AppendLine("      Example:");
            help.AppendLine("          --settype=15.4");
            help.AppendLine("          --export --settype=15.4");

            Console.WriteLine(help.ToString());
        }

        private bool ExportPolicies()
        {
            // The configured type must be one of the loaded products; otherwise GetProductName
            // throws before the migrator is called.
            string productType = m_configMgr.GetProductTypeFromConfig();
            string productName = GetProductName(productType);

            return m_migrator.ExportPolicies(productType, productName);
        }

        /* Write the product ID into config file */
        private void SetProductType(string productType)
        {
            // Unknown IDs are rejected before the configuration file is touched.
            if (DoesProductTypeExist(productType))
            {
                m_configMgr.SetProductTypeToConfig(productType);
            }
            else
            {

                throw new ArgumentException("The ID does not match any supported products. Type \"--h\" to see a full list of IDs for all supported products.");
            }
        }

        private string GetProductName(string productType)
        {
            foreach (var item in m_products)
            {
                // String equality here is exact and ordinal, so "15.4" and "15.40" are different
                // products. The first match wins.
                if (item.type == productType)
                {
                    return item.name;
                }
            }

            throw new ArgumentException("Unable to export policies. The ID does not match any supported products. Type \"--h\" to see a full list of IDs for all supported products.");
        }

        private bool DoesProductTypeExist(string productType)
        {
            foreach (var item in m_products)
            {
                if (item.type == productType)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
