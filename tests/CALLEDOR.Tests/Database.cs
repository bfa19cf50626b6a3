using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>The SQL Server stand-in on a free port of 127.0.0.1, with a fresh database built from db/.</summary>
    public sealed class Database : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can stop the server.
        /// </summary>
        readonly TcpListener listener;
        public readonly string ConnectionString;

        public Database() : this(null) { }

        /// <summary>On the port of the given connection string, or on a free one.</summary>
        Database(SqlConnectionStringBuilder configured)
        {
            string file = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N") + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A configured Data Source must be "host,port", or Split(',')[1] throws. Port 0 lets
            // the system choose a free port.
            int port = configured == null ? 0 : int.Parse(configured.DataSource.Split(',')[1]);
            listener = SqlServerStandIn.Program.Start(port, file, Path.Combine(RepoRoot, "db"));
            // A configured connection string is used as it stands, so the server has to listen on
            // exactly that port.
            ConnectionString = configured != null ? configured.ConnectionString : "Data Source=127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port
                + ";Initial Catalog=CALLEDOR;User ID=sa;Password=calledor;Pooling=false";
        }

        /// <summary>
        /// Built at most once per test run. Install.Folder is read before the database starts, as
        /// the comment below requires.
        /// </summary>
        static readonly Lazy<Database> shared = new Lazy<Database>(() =>
        {
            string configured = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            Assert.NotNull(Install.Folder); // before anything reads the configuration through System.Web
            return new Database(new SqlConnectionStringBuilder(configured));
        });

        /// <summary>One database for the classes that read db_CMConnectionString from the configuration.</summary>
        public static Database Shared { get { return shared.Value; } }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "CALLEDOR.sln"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>The rows a query gives, each as its values (invariant culture) joined by spaces.</summary>
        public static List<string> Rows(string connection, string query)
        {
            List<string> rows = new List<string>();
            using (SqlConnection conn = new SqlConnection(connection))
            {
                conn.Open();
                using (SqlDataReader reader = new SqlCommand(query, conn).ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
            }
            return rows;
        }

        /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port. The listener is stopped at once, so the
            // port is left closed.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public void Dispose() { listener.Stop(); }
    }
}
