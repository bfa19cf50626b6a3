using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PolicyMigrator
{
    /// <summary>
    /// Moves a product's policies between the database and a folder: one JSON file per policy, "&lt;n&gt;.json", holding
    /// displayName, policyType (the product ID), settings and activatedSettings; on import also lockFlag (default "1";
    /// 3 and 4 are dynamic policies), repeatCycleInMins (default "60"), context, changelistID (the scope) and rule (a
    /// dynamic policy's sorting rule, the UI's JSON). Export writes the folder Policies_&lt;product ID&gt; in the current one.
    /// </summary>
    public class Migrator
    {
        private readonly DataCollector m_dataCollector;

        public Migrator(DataCollector dataCollector)
        {
            m_dataCollector = dataCollector;
        }

        public bool ExportPolicies(string productType, string productName)
        {
            DataCollector.PolicySettings[] policies = m_dataCollector.GetPoliciesFromDatabase(productType);
            // Only null counts as nothing to export; an empty array still creates the folder and
            // returns true.
            if (policies == null)
            {
                Console.WriteLine("There is no policy of {0} to export.", productName);
                return false;
            }
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "Policies_" + productType);
            // No error if the folder exists; files with the same numbers are overwritten.
            Directory.CreateDirectory(folder);
            for (int i = 0; i < policies.Length; i++)
            {
                JObject policy = new JObject(new JProperty("displayName", policies[i].displayName), new JProperty("policyType", productType),
                    new JProperty("settings", policies[i].settings), new JProperty("activatedSettings", policies[i].activatedSettings));
                // Files are numbered from 1: the third policy is "3.json".
                File.WriteAllText(Path.Combine(folder, (i + 1) + ".json"), policy.ToString());
            }
            Logger.Instance.Debug(string.Format("{0} policies of {1} exported to {2}", policies.Length, productName, folder));
            return true;
        }

        /// <summary>The folder's policies (with tag only its first), each of a supported product.</summary>
        public void ImportPolicies(string folder, bool tag, SQLiteDataCollector.Prodcut[] products)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Unable to import policies. The folder " + folder + " does not exist.");
            List<Dictionary<string, string>> policies = new List<Dictionary<string, string>>();
            // Ordinal order puts "10.json" before "2.json"; with tag, that decides which policy is
            // imported.
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                JObject json = JObject.Parse(File.ReadAllText(file));
                // A missing property takes the given default.
                Func<string, string, string> value = (name, otherwise) => json[name] == null ? otherwise : (string)json[name];
                string type = value("policyType", "");
                // Every file is checked before anything is written, so one unsupported ID imports
                // nothing.
                if (!products.Any(p => p.type == type))
                    throw new ArgumentException("Unable to import " + Path.GetFileName(file) + ". The ID does not match any supported products. Type \"--h\" to see a full list of IDs for all supported products.");
                policies.Add(new Dictionary<string, string>
                {
                    { "displayName", value("displayName", Path.GetFileNameWithoutExtension(file)) }, { "policyType", type },
                    { "settings", value("settings", "") }, { "activatedSettings", value("activatedSettings", "") },
                    { "lockFlag", value("lockFlag", "1") }, { "repeatCycleInMins", value("repeatCycleInMins", "60") },
                    { "context", value("context", "") }, { "changelistID", value("changelistID", "") },
                    { "ruleForUI", value("rule", "") }
                });
            }
            // A folder without *.json files is an error rather than an empty import.
            if (policies.Count == 0)
                throw new ArgumentException("Unable to import policies. The folder " + folder + " holds no policy.");
            // With tag, only the first file in ordinal order is written.
            if (tag)
                m_dataCollector.SetPolicyToDatabase(policies[0]);
            else
                m_dataCollector.SetPoliciesToDatabase(policies.ToArray());
        }
    }
}
