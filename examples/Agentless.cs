using System;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's product pages ask 007's AgentlessUtility (after install.sh: the install folder's
    /// WebUI/WebApp/App_Data/IDMapping.xml): is a product, by number and by name, agentless, and does it affect
    /// agentless endpoints. Arguments: product number and name; then an unknown product.
    /// </summary>
    static class Agentless
    {
        public static void Run(string[] args)
        {
            int id = args.Length > 1 ? int.Parse(args[1]) : 2;
            string name = args.Length > 2 ? args[2] : "DSM";
            Console.WriteLine("product {0}: agentless {1}, agentless endpoint product {2}", id,
                AgentlessUtility.IsAgentlessProduct(id), AgentlessUtility.IsAgentlessEndpointProduct(id));
            Console.WriteLine("product {0}: agentless {1}, agentless endpoint product {2}", name,
                AgentlessUtility.IsAgentlessProduct(name), AgentlessUtility.IsAgentlessEndpointProduct(name));
            Console.WriteLine("unknown product 999 / Nowhere: agentless {0} / {1}",
                AgentlessUtility.IsAgentlessProduct(999), AgentlessUtility.IsAgentlessProduct("Nowhere"));
        }
    }
}
