using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CALLEDOR.Tests
{
    /// <summary>The SQL Server stand-in on a free port of 127.0.0.1, with a fresh database built from db/.</summary>
    public sealed class Database : IDisposable
    {
        readonly TcpListener listener;
        public readonly string ConnectionString;

        public Database()
        {
            string file = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N") + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            listener = SqlServerStandIn.Program.Start(0, file, Path.Combine(RepoRoot, "db"));
            ConnectionString = "Data Source=127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port
                + ";Initial Catalog=CALLEDOR;User ID=sa;Password=calledor;Pooling=false";
        }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "CALLEDOR.sln"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
