// Stand-in for SQL Server: value conversions between the wire, T-SQL variables and SQLite.
using System;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    public static class Values
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly string[] DateFormats = { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd" };

        public static DateTime ParseDate(string s)
        {
            DateTime d;
            if (DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>A value as SQLite stores it: dates as sortable text, GUIDs as upper-case text, bits as 0/1.</summary>
        public static object ToSqlite(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (v is Guid) return ((Guid)v).ToString().ToUpperInvariant();
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is decimal) return (double)(decimal)v;
            if (v is float) return (double)(float)v;
            if (v is TimeSpan) return v.ToString();
            if (v is byte || v is short || v is int) return Convert.ToInt64(v);
            return v;
        }

        /// <summary>A value in the .NET form that the wire type writes.</summary>
        public static object ToWire(WireType type, object v)
        {
            switch (type)
            {
                case WireType.Int:
                    if (v is string) return long.Parse(((string)v).Trim(), CultureInfo.InvariantCulture);
                    if (v is bool) return (bool)v ? 1L : 0L;
                    if (v is double || v is float || v is decimal) return Convert.ToInt64(Math.Truncate(Convert.ToDecimal(v)));
                    return Convert.ToInt64(v);
                case WireType.Bit:
                    // A string other than "1" or "true" (ignoring case) gives false here, unlike
                    // SQL Server, which turns "false" into 0 and any other nonzero numeric string
                    // such as "2" into 1, and raises conversion error 245 for non-numeric text.
                    if (v is string) { string s = ((string)v).Trim(); return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }
                    return Convert.ToInt64(v) != 0;
                case WireType.Float: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case WireType.Decimal: return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case WireType.DateTime: return v is DateTime ? v : ParseDate(Convert.ToString(v, CultureInfo.InvariantCulture));
                case WireType.Guid:
                    if (v is Guid) return v;
                    if (v is byte[]) return new Guid((byte[])v);
                    return new Guid(((string)v).Trim());
                case WireType.NVarChar: return ToText(v);
                default:
                    if (v is byte[]) return v;
                    return Encoding.UTF8.GetBytes(ToText(v));
            }
        }

        public static string ToText(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (v is Guid) return ((Guid)v).ToString().ToUpperInvariant();
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is byte[]) return Encoding.UTF8.GetString((byte[])v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A value assigned to a variable or parameter of a declared T-SQL type.</summary>
        public static object Coerce(string sqlType, object v)
        {
            if (v == null || v is DBNull || sqlType == null) return v is DBNull ? null : v;
            Column c = Column.FromSqlType("", sqlType);
            if (c == null) return v;
            try
            {
                object w = ToWire(c.Type, v);
                if (c.Type == WireType.NVarChar && c.Size > 0 && ((string)w).Length > c.Size) w = ((string)w).Substring(0, c.Size);
                return w;
            }
            catch (FormatException)
            {
                // Only format failures become error 245 here, and the text leaves out the source
                // type that SQL Server names (for example "the varchar value").
                throw new SqlError(245, 16, "Conversion failed when converting the value '" + ToText(v) + "' to data type " + sqlType + ".");
            }
        }
    }
}
