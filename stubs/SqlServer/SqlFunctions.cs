// Stand-in for SQL Server: the T-SQL built-in functions that SQLite lacks, as SQLite functions.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class SqlFunctions
    {
        static bool registered;

        public static void Register()
        {
            lock (typeof(SqlFunctions))
            {
                if (registered) return;
                foreach (Type t in typeof(SqlFunctions).GetNestedTypes())
                    if (typeof(SqliteFunction).IsAssignableFrom(t)) SqliteFunction.RegisterFunction(t);
                registered = true;
            }
        }

        static DateTime Date(object v)
        {
            if (v is double || v is long) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
            return Values.ParseDate(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static string Text(DateTime d) { return d.ToString(Values.DateFormat, CultureInfo.InvariantCulture); }

        static bool Null(object[] args)
        {
            foreach (object a in args) if (a == null || a is DBNull) return true;
            return false;
        }

        /// <summary>T-SQL LIKE: %, _ and the classes [..] and [^..]; case-insensitive as the database's collation.</summary>
        [SqliteFunction(Name = "like", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Like : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                string pattern = Convert.ToString(args[0], CultureInfo.InvariantCulture), regex = "";
                for (int i = 0; i < pattern.Length; i++)
                {
                    int close = pattern[i] == '[' ? pattern.IndexOf(']', i + 2) : -1;
                    if (pattern[i] == '%') regex += ".*";
                    else if (pattern[i] == '_') regex += ".";
                    else if (close > 0)
                    {
                        string set = pattern.Substring(i + 1, close - i - 1);
                        regex += set[0] == '^' ? "[^" + Regex.Escape(set.Substring(1)) + "]" : "[" + Regex.Escape(set) + "]";
                        i = close;
                    }
                    else regex += Regex.Escape(pattern[i].ToString());
                }
                // Case is always ignored, and no ESCAPE character is read because only two
                // arguments are registered. SQL Server instead follows the collation and accepts
                // LIKE ... ESCAPE.
                return Regex.IsMatch(Convert.ToString(args[1], CultureInfo.InvariantCulture), "^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline) ? 1 : 0;
            }
        }

        /// <summary>
        /// Returns the date as text in Values.DateFormat, whereas SQL Server's GETDATE returns a
        /// datetime value.
        /// </summary>
        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class GetDate : SqliteFunction { public override object Invoke(object[] args) { return Text(DateTime.Now); } }

        [SqliteFunction(Name = "getutcdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class GetUtcDate : SqliteFunction { public override object Invoke(object[] args) { return Text(DateTime.UtcNow); } }

        [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class NewId : SqliteFunction { public override object Invoke(object[] args) { return Guid.NewGuid().ToString().ToUpperInvariant(); } }

        [SqliteFunction(Name = "dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                DateTime d = Date(args[2]);
                double n = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                switch (Part(args[0]))
                {
                    case "year": return Text(d.AddYears((int)n));
                    case "month": return Text(d.AddMonths((int)n));
                    case "week": return Text(d.AddDays(7 * (int)n));
                    case "hour": return Text(d.AddHours((int)n));
                    case "minute": return Text(d.AddMinutes((int)n));
                    case "second": return Text(d.AddSeconds((int)n));
                    case "millisecond": return Text(d.AddMilliseconds((int)n));
                    // Parts that Part turns into day also land here, quarter among them, so they
                    // add days. SQL Server adds three months per quarter.
                    default: return Text(d.AddDays((int)n));
                }
            }
        }

        [SqliteFunction(Name = "datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                DateTime a = Date(args[1]), b = Date(args[2]);
                switch (Part(args[0]))
                {
                    case "year": return (long)(b.Year - a.Year);
                    case "month": return (long)((b.Year - a.Year) * 12 + b.Month - a.Month);
                    case "week": return (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
                    case "hour": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                    case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                    case "second": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                    case "millisecond": return (long)(b - a).TotalMilliseconds;
                    default: return (long)(b.Date - a.Date).TotalDays;
                }
            }

            static long Trunc(DateTime d, long unit) { return d.Ticks - d.Ticks % unit; }
        }

        [SqliteFunction(Name = "datepart", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class DatePart : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                DateTime d = Date(args[1]);
                switch (Part(args[0]))
                {
                    case "year": return (long)d.Year;
                    case "month": return (long)d.Month;
                    // Sunday is always 1, as under SQL Server's us_english default, and SET
                    // DATEFIRST has no effect.
                    case "weekday": return (long)d.DayOfWeek + 1;
                    case "hour": return (long)d.Hour;
                    case "minute": return (long)d.Minute;
                    case "second": return (long)d.Second;
                    case "dayofyear": return (long)d.DayOfYear;
                    // Week, millisecond and quarter fall here and give the day of the month. SQL
                    // Server gives the week number, milliseconds or quarter.
                    default: return (long)d.Day;
                }
            }
        }

        [SqliteFunction(Name = "year", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class Year : SqliteFunction { public override object Invoke(object[] args) { return Null(args) ? null : (object)(long)Date(args[0]).Year; } }

        [SqliteFunction(Name = "month", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class Month : SqliteFunction { public override object Invoke(object[] args) { return Null(args) ? null : (object)(long)Date(args[0]).Month; } }

        [SqliteFunction(Name = "day", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class Day : SqliteFunction { public override object Invoke(object[] args) { return Null(args) ? null : (object)(long)Date(args[0]).Day; } }

        static string Part(object p)
        {
            switch (Convert.ToString(p).Trim().ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return "year";
                case "mm": case "m": case "month": return "month";
                case "wk": case "ww": case "week": return "week";
                case "dw": case "weekday": return "weekday";
                case "dy": case "y": case "dayofyear": return "dayofyear";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                case "ms": case "millisecond": return "millisecond";
                // An unknown date part becomes day, where SQL Server raises an error. Quarter (qq,
                // q) has no case, so it also becomes day.
                default: return "day";
            }
        }

        [SqliteFunction(Name = "charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
        public class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                string find = Convert.ToString(args[0]), s = Convert.ToString(args[1]);
                int start = args.Length > 2 ? Math.Max(0, Convert.ToInt32(args[2]) - 1) : 0;
                // An empty search string gives start + 1 here, where SQL Server's CHARINDEX gives
                // 0. Case is ignored whatever the collation.
                return (long)(start > s.Length ? 0 : s.IndexOf(find, start, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        [SqliteFunction(Name = "left", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Left : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                string s = Convert.ToString(args[0]);
                return s.Substring(0, Math.Min(s.Length, Convert.ToInt32(args[1])));
            }
        }

        [SqliteFunction(Name = "right", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Right : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                string s = Convert.ToString(args[0]);
                int n = Math.Min(s.Length, Convert.ToInt32(args[1]));
                return s.Substring(s.Length - n);
            }
        }

        [SqliteFunction(Name = "replicate", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Replicate : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (Null(args)) return null;
                // A negative count throws from Enumerable.Repeat, where SQL Server's REPLICATE
                // gives NULL.
                return string.Concat(System.Linq.Enumerable.Repeat(Convert.ToString(args[0]), Convert.ToInt32(args[1])));
            }
        }

        /// <summary>DATABASEPROPERTYEX(name, 'Collation'): the stand-in compares text case-insensitively, as this collation.</summary>
        [SqliteFunction(Name = "databasepropertyex", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class DatabasePropertyEx : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // The database name is ignored: any name gives the same collation, and every other
                // property gives null.
                return string.Equals(Convert.ToString(args[1]), "Collation", StringComparison.OrdinalIgnoreCase) ? "SQL_Latin1_General_CP1_CI_AS" : null;
            }
        }

        /// <summary>1 when a value of a date column reads as a date; the others fail the column's CHECK (error 241).</summary>
        [SqliteFunction(Name = "__isdate", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class IsDate : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                try { if (!Null(args)) Date(args[0]); return 1L; }
                catch (FormatException) { return 0L; }
            }
        }

        /// <summary>CAST(v AS type) and CONVERT(type, v[, style]) with T-SQL's results.</summary>
        [SqliteFunction(Name = "__convert", Arguments = -1, FuncType = FunctionType.Scalar)]
        public class ConvertTo : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                object v = args[1];
                if (v == null || v is DBNull) return null;
                string type = Convert.ToString(args[0]).Trim().ToLowerInvariant();
                Match m = Regex.Match(type, @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?$");
                string name = m.Groups[1].Value;
                int size = m.Groups[2].Success && m.Groups[2].Value != "max" ? int.Parse(m.Groups[2].Value) : -1;
                switch (name)
                {
                    case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname":
                    {
                        string s = v as string;
                        int style = args.Length > 2 && !(args[2] is DBNull) ? Convert.ToInt32(args[2]) : -1;
                        if (style >= 0 && s != null && Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d")) s = DateStyle(Date(s), style);
                        else if (s == null) s = v is double ? ((double)v).ToString(CultureInfo.InvariantCulture) : Values.ToText(v);
                        if (size < 0 && !m.Groups[2].Success) size = 30;
                        return size > 0 && s.Length > size ? s.Substring(0, size) : s;
                    }
                    case "int": case "bigint": case "smallint": case "tinyint":
                        if (v is string) return long.Parse(((string)v).Trim(), CultureInfo.InvariantCulture);
                        return Convert.ToInt64(Math.Truncate(Convert.ToDouble(v)));
                    case "bit":
                        return (v is string ? Values.ToWire(WireType.Bit, v) : (object)(Convert.ToDouble(v) != 0)).Equals(true) ? 1L : 0L;
                    case "float": case "real": case "decimal": case "numeric": case "money":
                        // Decimal, numeric and money come back as double, so their fixed scale and
                        // exactness are lost, unlike in SQL Server.
                        return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    case "datetime": case "smalldatetime": case "datetime2":
                        return Text(Date(v));
                    case "date":
                        return Text(Date(v).Date);
                    case "uniqueidentifier":
                        return new Guid(Convert.ToString(v).Trim()).ToString().ToUpperInvariant();
                    default:
                        return v;
                }
            }

            static string DateStyle(DateTime d, int style)
            {
                switch (style)
                {
                    case 101: return d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    case 103: return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    case 108: return d.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    case 111: return d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                    case 112: return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    case 23: return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    case 120: case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                    // Styles without a case give the stub's default text rather than SQL Server's
                    // format for that style.
                    default: return Text(d);
                }
            }
        }
    }
}
