// Stand-in for SQL Server: the TDS 7.4 wire format (packets, tokens, data types) as Mono's SqlClient uses it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>What a column holds on the wire.</summary>
    public enum WireType { Int, Bit, Float, Decimal, DateTime, Guid, NVarChar, VarBinary }

    public class Column
    {
        public string Name;
        public WireType Type = WireType.NVarChar;
        public int Size = -1;              // Int/Float: bytes; NVarChar: chars; VarBinary: bytes; -1 = max
        public byte Precision = 38, Scale;
        public bool Identity, IsKey, IsExpression = true;
        public string BaseTable, BaseColumn;

        /// <summary>The wire form of a declared T-SQL type such as "nvarchar(50)" or "decimal(18,2)".</summary>
        public static Column FromSqlType(string name, string sqlType)
        {
            Column c = new Column { Name = name };
            if (string.IsNullOrEmpty(sqlType)) return null;
            string t = sqlType.Trim().ToLowerInvariant();
            int[] args = new int[0];
            int paren = t.IndexOf('(');
            if (paren >= 0)
            {
                string inner = t.Substring(paren + 1).TrimEnd(')', ' ');
                args = Array.ConvertAll(inner.Split(','), a => { int v; return int.TryParse(a.Trim(), out v) ? v : -1; });
                t = t.Substring(0, paren).Trim();
            }
            if (t.EndsWith(" primary key autoincrement")) t = t.Substring(0, t.IndexOf(' '));
            switch (t)
            {
                case "int": case "integer": c.Type = WireType.Int; c.Size = 4; break;
                case "bigint": c.Type = WireType.Int; c.Size = 8; break;
                case "smallint": c.Type = WireType.Int; c.Size = 2; break;
                case "tinyint": c.Type = WireType.Int; c.Size = 1; break;
                case "bit": c.Type = WireType.Bit; c.Size = 1; break;
                case "float": case "double": c.Type = WireType.Float; c.Size = 8; break;
                case "real": c.Type = WireType.Float; c.Size = 4; break;
                // Money and smallmoney columns become Decimal and so go out as decimal TYPE_INFO
                // (0x6A), whereas SQL Server returns them with its money types.
                case "decimal": case "numeric": case "money": case "smallmoney":
                    c.Type = WireType.Decimal;
                    c.Precision = (byte)(args.Length > 0 && args[0] > 0 ? args[0] : 18);
                    c.Scale = (byte)(args.Length > 1 && args[1] >= 0 ? args[1] : (t.EndsWith("money") ? 4 : 0));
                    break;
                // Date, smalldatetime and datetime2 columns all become the 8-byte datetime type
                // here, so their values come back with datetime type and precision, unlike SQL
                // Server, which sends each of these with its own type.
                case "datetime": case "smalldatetime": case "date": case "datetime2": c.Type = WireType.DateTime; c.Size = 8; break;
                case "uniqueidentifier": c.Type = WireType.Guid; c.Size = 16; break;
                // Char and varchar columns are sent as nvarchar (UTF-16 with the fixed collation),
                // whereas SQL Server returns non-Unicode types for them.
                case "char": case "varchar": case "nchar": case "nvarchar": case "sysname":
                    c.Type = WireType.NVarChar;
                    c.Size = t == "sysname" ? 128 : args.Length > 0 && args[0] > 0 && args[0] <= 4000 ? args[0] : (args.Length == 0 ? 1 : -1);
                    break;
                // Text, ntext and xml columns go out as nvarchar(max), where SQL Server sends them
                // with their own type codes.
                case "text": case "ntext": case "xml": c.Type = WireType.NVarChar; c.Size = -1; break;
                case "binary": case "varbinary":
                    c.Type = WireType.VarBinary;
                    c.Size = args.Length > 0 && args[0] > 0 && args[0] <= 8000 ? args[0] : (args.Length == 0 ? 1 : -1);
                    break;
                // Timestamp and rowversion columns go out as varbinary(max) rather than the 8-byte
                // binary that SQL Server returns for them.
                case "image": case "timestamp": case "rowversion": c.Type = WireType.VarBinary; c.Size = -1; break;
                default: return null;
            }
            return c;
        }

        /// <summary>The wire form of a column without a declared type, from its values.</summary>
        static bool IsDateText(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s, Values.DateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);
        }

        public static Column FromValues(string name, IEnumerable<object> values)
        {
            Column c = new Column { Name = name, Type = WireType.Int, Size = 4 };
            bool any = false;
            foreach (object v in values)
            {
                if (v == null || v is DBNull) continue;
                WireType t; int size;
                if (v is long || v is int || v is short || v is byte)
                {
                    long l = Convert.ToInt64(v);
                    t = WireType.Int; size = l >= int.MinValue && l <= int.MaxValue ? 4 : 8;
                }
                else if (v is bool) { t = WireType.Bit; size = 1; }
                else if (v is double || v is float) { t = WireType.Float; size = 8; }
                else if (v is decimal) { t = WireType.Decimal; size = 17; }
                else if (v is DateTime) { t = WireType.DateTime; size = 8; }
                else if (v is Guid) { t = WireType.Guid; size = 16; }
                else if (v is string && ((string)v).Length == Values.DateFormat.Length && IsDateText((string)v)) { t = WireType.DateTime; size = 8; } // CAST(.. AS datetime)
                else if (v is byte[]) { t = WireType.VarBinary; size = -1; }
                else { t = WireType.NVarChar; size = -1; }
                if (!any || t == WireType.NVarChar || (t == c.Type && size > c.Size) || (c.Type == WireType.Int && t == WireType.Float))
                {
                    if (!any || c.Type != WireType.NVarChar) { c.Type = t; c.Size = size; }
                }
                any = true;
            }
            if (c.Type == WireType.Decimal) { c.Precision = 38; c.Scale = 10; }
            return c;
        }
    }

    /// <summary>Packet framing: a message is one or more packets of the same type, the last with status EOM.</summary>
    public class TdsStream
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, BulkLoad = 0x07,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        readonly Stream stream;
        public int PacketSize = 4096;

        public TdsStream(Stream stream) { this.stream = stream; }

        /// <summary>The status of the last message's first packet (0x08: reset the connection).</summary>
        public byte Status;

        public byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                if (message.Length == 0) Status = header[1];
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public void WriteMessage(byte type, byte[] data)
        {
            int max = PacketSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n >= data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = type; packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
                // The SPID bytes (4 and 5) stay zero in every packet, while SQL Server puts the
                // session's SPID in the headers of its replies.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            stream.Flush();
        }
    }

    /// <summary>Reads the little-endian fields of a client message.</summary>
    public class TdsReader
    {
        public readonly byte[] Data;
        public int Pos;
        /// <summary>
        /// Varchar, char and text values are always decoded as ISO-8859-1, and the collation bytes
        /// that come with them are skipped, whereas SQL Server decodes them with the code page of
        /// their collation.
        /// </summary>
        static readonly Encoding Ansi = Encoding.GetEncoding(28591);

        public TdsReader(byte[] data, int pos = 0) { Data = data; Pos = pos; }
        public bool AtEnd { get { return Pos >= Data.Length; } }
        public byte Byte() { return Data[Pos++]; }
        public ushort UShort() { ushort v = BitConverter.ToUInt16(Data, Pos); Pos += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(Data, Pos); Pos += 4; return v; }
        public long Long() { long v = BitConverter.ToInt64(Data, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { byte[] b = new byte[n]; Buffer.BlockCopy(Data, Pos, b, 0, n); Pos += n; return b; }
        public string Unicode(int chars) { string s = Encoding.Unicode.GetString(Data, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() { return Unicode(Byte()); }
        public string UsVarChar() { return Unicode(UShort()); }

        /// <summary>Skips ALL_HEADERS (TDS 7.2+) at the start of a batch, RPC or transaction request.</summary>
        public void SkipAllHeaders()
        {
            int total = BitConverter.ToInt32(Data, Pos);
            Pos += total;
        }

        /// <summary>Reads TYPE_INFO and a value; gives the value and the declared T-SQL type.</summary>
        public object TypedValue(out string sqlType)
        {
            TypeInfo t = ReadTypeInfo();
            sqlType = t.SqlType;
            return ReadValue(t);
        }

        public class TypeInfo
        {
            public byte Type, Precision, Scale;
            public int MaxLen;
            public string SqlType;
        }

        public TypeInfo ReadTypeInfo()
        {
            TypeInfo t = new TypeInfo { Type = Byte() };
            switch (t.Type)
            {
                case 0x1F: t.SqlType = "int"; break;
                case 0x30: t.SqlType = "tinyint"; break;
                case 0x32: t.SqlType = "bit"; break;
                case 0x34: t.SqlType = "smallint"; break;
                case 0x38: t.SqlType = "int"; break;
                case 0x7F: t.SqlType = "bigint"; break;
                case 0x3E: t.SqlType = "float"; break;
                case 0x3B: t.SqlType = "real"; break;
                case 0x3D: t.SqlType = "datetime"; break;
                case 0x26: t.MaxLen = Byte(); t.SqlType = t.MaxLen == 1 ? "tinyint" : t.MaxLen == 2 ? "smallint" : t.MaxLen == 8 ? "bigint" : "int"; break;
                case 0x68: t.MaxLen = Byte(); t.SqlType = "bit"; break;
                case 0x6D: t.MaxLen = Byte(); t.SqlType = "float"; break;
                case 0x6F: t.MaxLen = Byte(); t.SqlType = "datetime"; break;
                case 0x6E: t.MaxLen = Byte(); t.SqlType = "money"; break;
                case 0x24: t.MaxLen = Byte(); t.SqlType = "uniqueidentifier"; break;
                case 0x6A: case 0x6C:
                    t.MaxLen = Byte(); t.Precision = Byte(); t.Scale = Byte();
                    t.SqlType = "decimal(" + t.Precision + "," + t.Scale + ")";
                    break;
                case 0x28: t.SqlType = "date"; break;
                case 0x29: case 0x2A: case 0x2B: t.Scale = Byte(); t.SqlType = t.Type == 0x29 ? "time" : "datetime2"; break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    t.MaxLen = UShort();
                    Pos += 5; // collation
                    bool unicode = t.Type == 0xE7 || t.Type == 0xEF;
                    t.SqlType = (unicode ? "nvarchar" : "varchar") + "(" + (t.MaxLen == 0xFFFF ? "max" : (unicode ? t.MaxLen / 2 : t.MaxLen).ToString()) + ")";
                    break;
                }
                case 0xA5: case 0xAD:
                    t.MaxLen = UShort();
                    t.SqlType = "varbinary(" + (t.MaxLen == 0xFFFF ? "max" : t.MaxLen.ToString()) + ")";
                    break;
                case 0x22: case 0x23: case 0x63:
                    t.MaxLen = Int();
                    if (t.Type != 0x22) Pos += 5;
                    t.SqlType = t.Type == 0x22 ? "image" : t.Type == 0x23 ? "text" : "ntext";
                    break;
                case 0xF1:
                    if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); }
                    t.SqlType = "xml";
                    break;
                default:
                    // Types outside this switch, such as sql_variant or table-valued parameters,
                    // raise NotSupportedException here, while SQL Server accepts them.
                    throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2") + " is not supported by the stand-in");
            }
            return t;
        }

        public object ReadValue(TypeInfo t)
        {
            switch (t.Type)
            {
                case 0x1F: return null;
                case 0x30: return (long)Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (long)BitConverter.ToInt16(Bytes(2), 0);
                case 0x38: return (long)Int();
                case 0x7F: return Long();
                case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
                case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);
                case 0x3D: return DateTimeValue(Bytes(8));
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                {
                    int len = Byte();
                    if (len == 0) return null;
                    byte[] b = Bytes(len);
                    switch (t.Type)
                    {
                        case 0x26: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                        case 0x68: return b[0] != 0;
                        case 0x6D: return len == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        case 0x6F: return len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)) : DateTimeValue(b);
                        case 0x6E: return len == 4 ? BitConverter.ToInt32(b, 0) / 10000m : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                        default: return new Guid(b);
                    }
                }
                case 0x6A: case 0x6C:
                {
                    int len = Byte();
                    if (len == 0) return null;
                    bool positive = Byte() == 1;
                    byte[] m = new byte[16];
                    Buffer.BlockCopy(Data, Pos, m, 0, len - 1); Pos += len - 1;
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, t.Scale);
                }
                case 0x28:
                {
                    int len = Byte();
                    if (len == 0) return null;
                    byte[] b = Bytes(3);
                    return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
                }
                case 0x29: case 0x2A: case 0x2B:
                {
                    int len = Byte();
                    if (len == 0) return null;
                    byte[] b = Bytes(len);
                    int timeLen = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
                    long ticks = 0;
                    for (int i = timeLen - 1; i >= 0; i--) ticks = (ticks << 8) | b[i];
                    for (int i = t.Scale; i < 7; i++) ticks *= 10;
                    if (t.Type == 0x29) return new TimeSpan(ticks);
                    int days = b[timeLen] | (b[timeLen + 1] << 8) | (b[timeLen + 2] << 16);
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
                }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    byte[] b = t.MaxLen == 0xFFFF ? Plp() : ShortLenBytes();
                    bool unicode = t.Type == 0xE7 || t.Type == 0xEF;
                    return b == null ? null : unicode ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
                }
                case 0xA5: case 0xAD:
                    return t.MaxLen == 0xFFFF ? Plp() : ShortLenBytes();
                case 0x22: case 0x23: case 0x63:
                {
                    int len = Int();
                    if (len == -1) return null;
                    byte[] b = Bytes(len);
                    return t.Type == 0x22 ? (object)b : t.Type == 0x23 ? Ansi.GetString(b) : Encoding.Unicode.GetString(b);
                }
                default: // xml
                {
                    byte[] b = Plp();
                    return b == null ? null : Encoding.Unicode.GetString(b);
                }
            }
        }

        byte[] ShortLenBytes()
        {
            int len = UShort();
            return len == 0xFFFF ? null : Bytes(len);
        }

        byte[] Plp()
        {
            ulong total = (ulong)Long();
            if (total == 0xFFFFFFFFFFFFFFFF) return null;
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0) break;
                ms.Write(Data, Pos, chunk); Pos += chunk;
            }
            return ms.ToArray();
        }

        static DateTime DateTimeValue(byte[] b)
        {
            int days = BitConverter.ToInt32(b, 0);
            uint ticks = BitConverter.ToUInt32(b, 4);
            return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
        }
    }

    /// <summary>Writes the tokens of a reply.</summary>
    public class TokenWriter
    {
        /// <summary>
        /// Every nvarchar column and return value is sent with this one collation, whereas SQL
        /// Server sends the collation of each column or expression.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() { return ms.ToArray(); }
        public int Length { get { return (int)ms.Length; } }
        public void Byte(int b) { ms.WriteByte((byte)b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { s = s ?? ""; Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s = s ?? ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>A token whose body starts with a 2-byte length.</summary>
        public void Sized(byte token, Action<TokenWriter> body)
        {
            TokenWriter inner = new TokenWriter();
            body(inner);
            Byte(token); UShort(inner.Length); Bytes(inner.ToArray());
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
        }

        public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue)
        {
            Sized(0xE3, w => { w.Byte(type); w.Byte(newValue.Length); w.Bytes(newValue); w.Byte(oldValue.Length); w.Bytes(oldValue); });
        }

        public void LoginAck()
        {
            Sized(0xAD, w =>
            {
                w.Byte(1);
                // The TDS version and the program version in this acknowledgement are fixed bytes,
                // whereas SQL Server reports the negotiated TDS version and its own build.
                w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.BVarChar("Microsoft SQL Server");
                w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            });
        }

        public void Message(byte token, int number, byte severity, string message, string proc)
        {
            Sized(token, w =>
            {
                // The state is always 1 here, and below the server name is a fixed string and the
                // line number is always 1, whereas SQL Server sends the error's real state, its
                // own instance name and the line where the error was raised.
                w.Int(number); w.Byte(1); w.Byte(severity);
                w.UsVarChar(message); w.BVarChar("CALLEDOR"); w.BVarChar(proc ?? ""); w.Int(1);
            });
        }

        public void Done(byte token, int status, int curCmd, long rowCount)
        {
            Byte(token); UShort(status); UShort(curCmd); Long(rowCount);
        }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        public void ReturnValue(int ordinal, string name, Column column, object value)
        {
            Byte(0xAC); UShort(ordinal); BVarChar(name); Byte(0x01); Int(0); UShort(0x0001);
            TypeInfo(column);
            Value(column, value);
        }

        public void ColMetadata(IList<Column> columns, bool browse)
        {
            Byte(0x81); UShort(columns.Count);
            foreach (Column c in columns)
            {
                Int(0);
                // Every column is flagged nullable whatever its declaration, and every
                // non-identity column gets the same fixed updatable bits, while SQL Server sets
                // these flags from each column's definition.
                UShort(0x0001 | (c.Identity ? 0x0010 : 0x0008));
                TypeInfo(c);
                BVarChar(c.Name != null && c.Name.Length > 128 ? "" : c.Name); // an unnamed expression (SQLite names it by its text)
            }
            if (!browse) return;
            List<string> tables = new List<string>();
            foreach (Column c in columns)
                if (c.BaseTable != null && !tables.Exists(t => string.Equals(t, c.BaseTable, StringComparison.OrdinalIgnoreCase))) tables.Add(c.BaseTable);
            Sized(0xA4, w => { foreach (string t in tables) { w.Byte(1); w.UsVarChar(t); } });
            Sized(0xA5, w =>
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    Column c = columns[i];
                    int table = c.BaseTable == null ? 0 : tables.FindIndex(t => string.Equals(t, c.BaseTable, StringComparison.OrdinalIgnoreCase)) + 1;
                    bool different = c.BaseColumn != null && c.BaseColumn != c.Name;
                    w.Byte(i + 1); w.Byte(table);
                    w.Byte((c.IsExpression || table == 0 ? 0x04 : 0) | (c.IsKey ? 0x08 : 0) | (different ? 0x20 : 0));
                    if (different) w.BVarChar(c.BaseColumn);
                }
            });
        }

        public void TypeInfo(Column c)
        {
            switch (c.Type)
            {
                case WireType.Int: Byte(0x26); Byte(c.Size); break;
                case WireType.Bit: Byte(0x68); Byte(1); break;
                case WireType.Float: Byte(0x6D); Byte(c.Size); break;
                case WireType.Decimal: Byte(0x6A); Byte(17); Byte(c.Precision); Byte(c.Scale); break;
                case WireType.DateTime: Byte(0x6F); Byte(8); break;
                case WireType.Guid: Byte(0x24); Byte(16); break;
                case WireType.NVarChar: Byte(0xE7); UShort(c.Size < 0 ? 0xFFFF : c.Size * 2); Bytes(Collation); break;
                case WireType.VarBinary: Byte(0xA5); UShort(c.Size < 0 ? 0xFFFF : c.Size); break;
            }
        }

        public void Row(IList<Column> columns, object[] row)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Count; i++) Value(columns[i], row[i]);
        }

        public void Value(Column c, object v)
        {
            if (v is DBNull) v = null;
            if (v != null) v = Values.ToWire(c.Type, v);
            switch (c.Type)
            {
                case WireType.Int:
                    if (v == null) { Byte(0); break; }
                    Byte(c.Size);
                    long l = (long)v;
                    for (int i = 0; i < c.Size; i++) Byte((int)(l >> (8 * i)));
                    break;
                case WireType.Bit:
                    if (v == null) Byte(0); else { Byte(1); Byte((bool)v ? 1 : 0); }
                    break;
                case WireType.Float:
                    if (v == null) Byte(0);
                    else if (c.Size == 4) { Byte(4); Bytes(BitConverter.GetBytes((float)(double)v)); }
                    else { Byte(8); Bytes(BitConverter.GetBytes((double)v)); }
                    break;
                case WireType.Decimal:
                {
                    if (v == null) { Byte(0); break; }
                    decimal d = Math.Round((decimal)v, c.Scale);
                    decimal mantissa = Math.Abs(d);
                    for (int i = 0; i < c.Scale; i++) mantissa *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(mantissa));
                    Byte(17); Byte(d < 0 ? 0 : 1); Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
                    break;
                }
                case WireType.DateTime:
                {
                    if (v == null) { Byte(0); break; }
                    DateTime dt = (DateTime)v;
                    Byte(8);
                    Int((int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays);
                    Int((int)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                }
                case WireType.Guid:
                    if (v == null) Byte(0); else { Byte(16); Bytes(((Guid)v).ToByteArray()); }
                    break;
                case WireType.NVarChar:
                case WireType.VarBinary:
                {
                    byte[] b = v == null ? null : c.Type == WireType.NVarChar ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
                    if (c.Size >= 0)
                    {
                        if (b == null) UShort(0xFFFF); else { UShort(b.Length); Bytes(b); }
                    }
                    else if (b == null) Long(-1);
                    else
                    {
                        Long(b.Length);
                        if (b.Length > 0) { Int(b.Length); Bytes(b); }
                        Int(0);
                    }
                    break;
                }
            }
        }
    }
}
