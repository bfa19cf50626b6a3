/*
 * Dispatches on the first command-line argument to one example's entry point and returns 0 once it
 * finishes. With no argument, or one that matches no case, it prints the usage line and returns 2.
 */
using System;

namespace CALLEDOR.Examples
{
    /// <summary>Runs the example that the first argument names.</summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // An empty args array becomes "", which falls through to the usage text.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "providers": Providers.Run(); return 0;
                case "licence": Licence.Run(); return 0;
                case "acl": Acl.Run(); return 0;
                case "adhocquery": AdHocQueryEngine.Run(); return 0;
                case "adhocfacade": AdHocQueryFacade.Run(); return 0;
                case "reports": Reports.Run(); return 0;
                case "reportengine": ReportEngine.Run(); return 0;
                case "ad": ActiveDirectory.Run(); return 0;
                // Runs a second method of the same class that the "ad" case uses.
                case "adsettings": ActiveDirectory.Settings(); return 0;
                // Examples that read options get the whole args array, so their own arguments
                // start at index 1.
                case "logs": Logs.Run(args); return 0;
                case "policies": Policies.Run(); return 0;
                case "mcp": Mcp.Run(args); return 0;
                case "agentless": Agentless.Run(args); return 0;
                case "helpers": Helpers.Run(args); return 0;
                case "menus": Menus.Run(args); return 0;
                case "logmaintenance": LogMaintenance.Run(args); return 0;
                case "productprofile": ProductProfile.Run(args); return 0;
                case "serversettings": ServerSettings.Run(args); return 0;
                default:
                    Console.WriteLine("usage: Examples.exe providers | licence | acl | adhocquery | adhocfacade | reports | reportengine | ad | adsettings | logs [endpoint GUID] | policies | mcp [entity GUID] [text] [command id ...]"
                        + " | agentless [id] [name] | helpers [widget] [table] | menus [parent] [menu] | logmaintenance [table] [type]"
                        + " | productprofile [file] [Type/Category/Version] [Type/Category/Version] | serversettings [type] [type] [host] [port]");
                    return 2;
            }
        }
    }
}
