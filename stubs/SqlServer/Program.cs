// Stand-in for SQL Server (which cannot run here): listens on 127.0.0.1, speaks TDS 7.4 to
// System.Data.SqlClient and keeps the data in one SQLite file. A new file is built from db/*.sql.
//   mono SqlServerStandIn.exe <port> <database file> <schema folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: SqlServerStandIn.exe <port> <database file> <schema folder>");
                return 1;
            }
            TcpListener listener = Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Listens on 127.0.0.1 (port 0: a free one), building the database first when the file is new.</summary>
        public static TcpListener Start(int port, string file, string schemaFolder)
        {
            file = Path.GetFullPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (!File.Exists(file)) LoadSchema(file, schemaFolder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    new Thread(() => new TdsSession(client, file).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Builds a new database from the schema folder's *.sql files, in name order.</summary>
        public static void LoadSchema(string file, string folder)
        {
            using (SqlEngine engine = new SqlEngine(file))
                foreach (string sql in Directory.GetFiles(folder, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                {
                    try { engine.ExecuteBatch(File.ReadAllText(sql)); }
                    catch (SqlError e) { throw new InvalidDataException(Path.GetFileName(sql) + ": " + e.Message, e); }
                }
        }
    }

    /// <summary>One client connection.</summary>
    public class TdsSession
    {
        readonly TcpClient client;
        readonly TdsStream tds;
        readonly string file;
        SqlEngine engine;
        long transaction;

        public TdsSession(TcpClient client, string file)
        {
            this.client = client;
            this.file = file;
            tds = new TdsStream(client.GetStream());
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = tds.ReadMessage(out type)) != null)
                {
                    if ((tds.Status & 0x18) != 0 && engine != null) engine.Reset();
                    switch (type)
                    {
                        case TdsStream.PreLogin: tds.WriteMessage(TdsStream.Reply, PreLoginReply()); break;
                        case TdsStream.Login7: Login(message); break;
                        case TdsStream.SqlBatch: Batch(message); break;
                        case TdsStream.Rpc: Rpc(message); break;
                        case TdsStream.TransactionManager: TransactionRequest(message); break;
                        case TdsStream.BulkLoad: BulkLoad(message); break;
                        case TdsStream.Attention:
                        {
                            TokenWriter w = new TokenWriter();
                            w.Done(0xFD, 0x20, 0, 0);
                            tds.WriteMessage(TdsStream.Reply, w.ToArray());
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException)) Console.Error.WriteLine(e);
            }
            finally
            {
                if (engine != null) engine.Dispose();
                client.Close();
            }
        }

        static byte[] PreLoginReply()
        {
            // Encryption option 2 tells the client that encryption is not supported, so a client
            // that requires encryption cannot connect. A real SQL Server can negotiate TLS here.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] ids = { 0x00, 0x01, 0x02, 0x04 }; // version, encryption (not supported), instance, MARS
            MemoryStream ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.WriteByte(ids[i]);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte(0); ms.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] o in options) ms.Write(o, 0, o.Length);
            return ms.ToArray();
        }

        void Login(byte[] message)
        {
            TdsReader r = new TdsReader(message);
            int packetSize = BitConverter.ToInt32(message, 8);
            int dbOffset = BitConverter.ToUInt16(message, 68), dbLength = BitConverter.ToUInt16(message, 70);
            string database = dbLength > 0 ? Encoding.Unicode.GetString(message, dbOffset, dbLength * 2) : "CALLEDOR";
            // The login's user name and password are never read, so every login succeeds, where
            // SQL Server checks them. Whatever database the login names, every session opens the
            // same SQLite file.
            engine = new SqlEngine(file);
            TokenWriter w = new TokenWriter();
            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, TokenWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            int size = Math.Max(512, Math.Min(packetSize, 32767));
            w.EnvChange(4, size.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
            tds.WriteMessage(TdsStream.Reply, w.ToArray());
            tds.PacketSize = size;
        }

        void Batch(byte[] message)
        {
            TdsReader r = new TdsReader(message);
            r.SkipAllHeaders();
            string sql = Encoding.Unicode.GetString(message, r.Pos, message.Length - r.Pos);
            TokenWriter w = new TokenWriter();
            engine.Out = new Output();
            try
            {
                engine.ExecuteBatch(sql);
                WriteEvents(w, false);
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Fail(w, e, 0xFD, null);
            }
            tds.WriteMessage(TdsStream.Reply, w.ToArray());
        }

        void WriteEvents(TokenWriter w, bool inProc)
        {
            byte done = (byte)(inProc ? 0xFF : 0xFD);
            foreach (object e in engine.Out.Events)
            {
                ResultSet rs = e as ResultSet;
                if (rs != null)
                {
                    w.ColMetadata(rs.Columns, rs.Browse);
                    foreach (object[] row in rs.Rows) w.Row(rs.Columns, row);
                    w.Done(done, 0x11, 0xC1, rs.Rows.Count);
                }
                else w.Done(done, 0x11, 0xC3, (long)e);
            }
            engine.Out.Events.Clear();
        }

        void Fail(TokenWriter w, Exception e, byte done, string proc)
        {
            WriteEvents(w, done == 0xFE);
            SqlError error = e as SqlError ?? new SqlError(50000, 16, e.GetType().Name + ": " + e.Message);
            if (!(e is SqlError)) Console.Error.WriteLine(e);
            w.Message(0xAA, error.Number, error.Class, error.Message, proc);
            w.Done(done, 0x02, 0, 0);
        }

        void Rpc(byte[] message)
        {
            TdsReader r = new TdsReader(message);
            r.SkipAllHeaders();
            int nameLength = r.UShort();
            // Of the well-known procedure ids, only 10 (sp_executesql) is recognised here. Others,
            // such as 11 (sp_prepare) and 12 (sp_execute), become "unknown", where SQL Server
            // would run them.
            string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "unknown") : r.Unicode(nameLength);
            r.UShort(); // option flags
            List<KeyValuePair<string, Variable>> args = new List<KeyValuePair<string, Variable>>();
            List<int> outputs = new List<int>();
            // Reading stops at the first batch separator, so only the first request of a batched
            // RPC message runs and gets a reply. SQL Server runs every request in the batch.
            while (!r.AtEnd && r.Data[r.Pos] != 0x80 && r.Data[r.Pos] != 0xFF)
            {
                string paramName = r.BVarChar();
                byte status = r.Byte();
                string type;
                object value = r.TypedValue(out type);
                if ((status & 0x01) != 0) outputs.Add(args.Count);
                args.Add(new KeyValuePair<string, Variable>(paramName == "" ? null : paramName, new Variable { Type = type, Value = value }));
            }
            TokenWriter w = new TokenWriter();
            engine.Out = new Output();
            try
            {
                int returnStatus = engine.CallProcedure(name, args);
                WriteEvents(w, true);
                w.ReturnStatus(returnStatus);
                foreach (int i in outputs)
                {
                    Variable v = args[i].Value;
                    w.ReturnValue(i, args[i].Key, Column.FromSqlType(args[i].Key, v.Type), v.Value);
                }
                w.Done(0xFE, 0, 0xE0, 0);
            }
            catch (Exception e)
            {
                Fail(w, e, 0xFE, name);
            }
            tds.WriteMessage(TdsStream.Reply, w.ToArray());
        }

        void TransactionRequest(byte[] message)
        {
            TdsReader r = new TdsReader(message);
            r.SkipAllHeaders();
            int request = r.UShort();
            TokenWriter w = new TokenWriter();
            try
            {
                byte[] descriptor = BitConverter.GetBytes(transaction);
                switch (request)
                {
                    case 5: // begin
                        engine.BeginTransaction();
                        transaction++;
                        w.EnvChangeBytes(8, BitConverter.GetBytes(transaction), new byte[0]);
                        break;
                    case 7: // commit
                        engine.CommitTransaction();
                        w.EnvChangeBytes(9, new byte[0], descriptor);
                        break;
                    case 8: // rollback
                        if (engine.TranCount > 0) engine.RollbackTransaction();
                        w.EnvChangeBytes(10, new byte[0], descriptor);
                        break;
                }
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Fail(w, e, 0xFD, null);
            }
            tds.WriteMessage(TdsStream.Reply, w.ToArray());
        }

        /// <summary>The rows of SqlBulkCopy: COLMETADATA, ROW tokens, DONE, for the table of the last INSERT BULK.</summary>
        void BulkLoad(byte[] message)
        {
            TdsReader r = new TdsReader(message);
            TokenWriter w = new TokenWriter();
            try
            {
                if (r.Byte() != 0x81) throw new SqlError(4804, 16, "The bulk load did not start with column metadata.");
                int count = r.UShort();
                List<Column> columns = new List<Column>();
                List<TdsReader.TypeInfo> types = new List<TdsReader.TypeInfo>();
                for (int i = 0; i < count; i++)
                {
                    r.Int(); r.UShort();
                    types.Add(r.ReadTypeInfo());
                    columns.Add(new Column { Name = r.BVarChar() });
                }
                List<object[]> rows = new List<object[]>();
                while (!r.AtEnd && r.Data[r.Pos] == 0xD1)
                {
                    r.Pos++;
                    rows.Add(types.Select(t => r.ReadValue(t)).ToArray());
                }
                long n = engine.BulkInsert(engine.BulkTable, columns, rows);
                w.Done(0xFD, 0x10, 0, n);
            }
            catch (Exception e)
            {
                Fail(w, e, 0xFD, null);
            }
            tds.WriteMessage(TdsStream.Reply, w.ToArray());
        }
    }
}
