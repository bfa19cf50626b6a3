using System;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's widget server settings page does through 029's ServerSettingController: two servers of two
    /// types stored; then the page saves again: the first with another port and its password unchanged (the page's
    /// placeholder), the servers it did not send removed (RemoveUnchangedRows), so the second type has none left.
    /// GetConfigHandler.ashx?Type=N then answers them. Arguments: the two types, the host, the port.
    /// </summary>
    static class ServerSettings
    {
        static void Print(short type)
        {
            ServerSettingController settings = new ServerSettingController();
            settings.RetrieveDataFromDatabase();
            ServerSetting[] servers;
            settings.GetServerSettings(type, out servers);
            Console.WriteLine("  type {0}: {1} server(s)", type, servers.Length);
            foreach (ServerSetting s in servers)
                Console.WriteLine("    {0} {1}:{2} {3} password {4} {5}", s.ID, s.Host, s.Port, s.Username, s.Password, s.Others);
        }

        public static void Run(string[] args)
        {
            short first = args.Length > 1 ? short.Parse(args[1]) : (short)1, second = args.Length > 2 ? short.Parse(args[2]) : (short)2;
            string host = args.Length > 3 ? args[3] : "127.0.0.1";
            int port = args.Length > 4 ? int.Parse(args[4]) : 8443;

            ServerSettingController page = new ServerSettingController();
            page.RetrieveDataFromDatabase();
            page.SetServerSettings(new[] {
                new ServerSetting { Type = first, Host = host, Port = port, Username = "admin", Password = "secret-1", Others = "{\"ssl\":true}" },
                new ServerSetting { Type = second, Host = host, Port = port + 1, Username = "viewer", Password = "secret-2", Others = "" } });
            page.CommitToDatabase();
            Console.WriteLine("stored:");
            Print(first);
            Print(second);

            page = new ServerSettingController();
            page.RetrieveDataFromDatabase();
            ServerSetting[] servers;
            page.GetServerSettings(first, out servers);
            ServerSetting kept = servers[servers.Length - 1];
            kept.Port = port + 100;
            kept.Password = "\x01\x01\x01\x01\x01\x01"; // the page's placeholder: the password is not changed
            page.SetServerSettings(new[] { kept });
            page.RemoveUnchangedRows(first);
            page.RemoveUnchangedRows(second);
            page.CommitToDatabase();
            Console.WriteLine("saved again (port {0}, the other servers removed):", kept.Port);
            Print(first);
            Print(second);
        }
    }
}
