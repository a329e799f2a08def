// Part of the SQL Server stand-in's engine: the T-SQL functions the translated SQL calls,
// registered as SQLite functions on each connection.
using System.Globalization;

namespace SqlServerStandIn
{
    static class Functions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Register(Runner run)
        {
            var c = run.Conn;
            object F(Func<object> f)
            {
                try
                {
                    return f();
                }
                catch (SqlError e)
                {
                    run.Pending ??= e;
                    throw;
                }
            }
            object N(object v) => Values.Norm(v);

            c.CreateFunction("tsql_add", (object a, object b) => F(() => Values.Add(a, b)));
            c.CreateFunction("tsql_get", (string name) => F(() => run.Variable(name).Value));
            c.CreateFunction("tsql_set", (string name, object v) => F(() =>
            {
                var x = run.Variable(name);
                x.Value = Values.Coerce(v, x.Type);
                return null;
            }));
            c.CreateFunction("getdate", () => Values.Date(DateTime.Now));
            c.CreateFunction("sysdatetime", () => Values.Date(DateTime.Now));
            c.CreateFunction("getutcdate", () => Values.Date(DateTime.UtcNow));
            c.CreateFunction("dateadd", (string part, object n, object d) => F(() =>
                N(d) == null || N(n) == null ? null : Values.Date(DateAdd(Part(part), Convert.ToDouble(Values.Coerce(n, "float")), Date(d)))));
            c.CreateFunction("datediff", (string part, object a, object b) => F(() =>
                N(a) == null || N(b) == null ? null : DateDiff(Part(part), Date(a), Date(b))));
            c.CreateFunction("datepart", (string part, object d) => F(() => N(d) == null ? null : DatePart(Part(part), Date(d))));
            c.CreateFunction("year", (object d) => F(() => N(d) == null ? null : (object)(long)Date(d).Year));
            c.CreateFunction("month", (object d) => F(() => N(d) == null ? null : (object)(long)Date(d).Month));
            c.CreateFunction("day", (object d) => F(() => N(d) == null ? null : (object)(long)Date(d).Day));
            c.CreateFunction("tsql_date", (object d) => F(() => Values.Coerce(d, "date")));
            c.CreateFunction("tsql_datetime", (object d) => F(() => Values.Coerce(d, "datetime")));
            c.CreateFunction("tsql_int", (object v) => F(() => Values.Coerce(v, "bigint")));
            c.CreateFunction("tsql_float", (object v) => F(() => Values.Coerce(v, "float")));
            c.CreateFunction("tsql_bit", (object v) => F(() => Values.Coerce(v, "bit")));
            c.CreateFunction("tsql_str", (object v, object style, object len) => F(() => Str(N(v), N(style), N(len))));
            c.CreateFunction("tsql_isnull", (object a, object b) => N(a) ?? N(b));
            c.CreateFunction("tsql_len", (object s) => N(s) == null ? null : (object)(long)Values.Str(N(s)).TrimEnd(' ').Length);
            c.CreateFunction("charindex", (object[] a) => F(() =>
            {
                var (find, s) = (Values.Str(N(a[0])), Values.Str(N(a[1])));
                if (find == null || s == null)
                    return null;
                var start = a.Length > 2 && N(a[2]) != null ? Math.Max(1, Convert.ToInt32(N(a[2]))) : 1;
                return start > s.Length ? 0L : (object)(long)(s.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }));
            c.CreateFunction("tsql_left", (object s, object n) => N(s) == null || N(n) == null ? null
                : (object)new string(Values.Str(N(s)).Take(Math.Max(0, Convert.ToInt32(N(n)))).ToArray()));
            c.CreateFunction("tsql_right", (object s, object n) => N(s) == null || N(n) == null ? null
                : (object)new string(Values.Str(N(s)).TakeLast(Math.Max(0, Convert.ToInt32(N(n)))).ToArray()));
            c.CreateFunction("tsql_ceiling", (object v) => N(v) is double d ? Math.Ceiling(d) : N(v));
            c.CreateFunction("tsql_floor", (object v) => N(v) is double d ? Math.Floor(d) : N(v));
            c.CreateFunction("tsql_round", (object[] a) =>
            {
                var (v, digits) = (N(a[0]), Convert.ToInt32(N(a[1]) ?? 0L));
                var scale = Math.Pow(10, digits);
                return v switch
                {
                    null => null,
                    long l when digits >= 0 => l,
                    long l => (object)(long)(Math.Round(l * scale, MidpointRounding.AwayFromZero) / scale),
                    _ => Math.Round(Convert.ToDouble(v) * scale, MidpointRounding.AwayFromZero) / scale,
                };
            });
            c.CreateFunction("db_name", (object[] a) => a.Length == 0 || N(a[0]) == null ? run.Database : run.Engine.NameOf(Convert.ToInt64(N(a[0]))));
            c.CreateFunction("db_id", (object[] a) => (object)run.Engine.IdOf(a.Length == 0 ? run.Database : Values.Str(N(a[0]))));
            c.CreateFunction("object_id", (object[] a) => F(() => run.ObjectId(Values.Str(N(a[0])), a.Length > 1 ? Values.Str(N(a[1])) : null)));
            c.CreateFunction("hashbytes", (string alg, object v) => N(v) == null ? null : Hash(alg, N(v)));
            c.CreateFunction("error_message", () => run.Caught?.Messages[^1].Text);
            c.CreateFunction("error_number", () => (object)run.Caught?.Messages[^1].Number);
            c.CreateFunction("error_severity", () => (object)run.Caught?.Messages[^1].Class);
            c.CreateFunction("error_state", () => (object)run.Caught?.Messages[^1].State);
            c.CreateFunction("xact_state", () => 0L);
            c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        }

        static byte[] Hash(string alg, object v)
        {
            var bytes = v as byte[] ?? System.Text.Encoding.Unicode.GetBytes(Values.Str(v));
            return alg.ToUpperInvariant() switch
            {
                "SHA2_256" => System.Security.Cryptography.SHA256.HashData(bytes),
                "SHA2_512" => System.Security.Cryptography.SHA512.HashData(bytes),
                "SHA1" or "SHA" => System.Security.Cryptography.SHA1.HashData(bytes),
                "MD5" => System.Security.Cryptography.MD5.HashData(bytes),
                _ => throw new SqlError(8116, 1, 16, "Argument data type is invalid for argument 1 of hashbytes function."),
            };
        }

        static DateTime Date(object v) =>
            Values.ParseDate(Values.Norm(v)) ?? throw new SqlError(241, 1, 16, "Conversion failed when converting date and/or time from character string.");

        static string Part(string p) => p switch
        {
            "yy" or "yyyy" => "year",
            "qq" or "q" => "quarter",
            "mm" or "m" => "month",
            "dy" or "y" => "dayofyear",
            "dd" or "d" => "day",
            "wk" or "ww" => "week",
            "dw" or "w" => "weekday",
            "hh" => "hour",
            "mi" or "n" => "minute",
            "ss" or "s" => "second",
            "ms" => "millisecond",
            _ => p,
        };

        static DateTime DateAdd(string part, double n, DateTime d)
        {
            var i = (int)Math.Truncate(n);
            return part switch
            {
                "year" => d.AddYears(i),
                "quarter" => d.AddMonths(3 * i),
                "month" => d.AddMonths(i),
                "day" or "dayofyear" or "weekday" => d.AddDays(i),
                "week" => d.AddDays(7 * i),
                "hour" => d.AddHours(i),
                "minute" => d.AddMinutes(i),
                "second" => d.AddSeconds(i),
                "millisecond" => d.AddMilliseconds(i),
                _ => throw new SqlError(155, 1, 15, $"'{part}' is not a recognized dateadd option."),
            };
        }

        static long Floor(DateTime d, long unit) => d.Ticks / unit;

        static long DateDiff(string part, DateTime a, DateTime b) => part switch
        {
            "year" => b.Year - a.Year,
            "quarter" => b.Year * 4 + (b.Month - 1) / 3 - (a.Year * 4 + (a.Month - 1) / 3),
            "month" => b.Year * 12 + b.Month - (a.Year * 12 + a.Month),
            "day" or "dayofyear" or "weekday" => (long)(b.Date - a.Date).TotalDays,
            "week" => (long)(b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7,
            "hour" => Floor(b, TimeSpan.TicksPerHour) - Floor(a, TimeSpan.TicksPerHour),
            "minute" => Floor(b, TimeSpan.TicksPerMinute) - Floor(a, TimeSpan.TicksPerMinute),
            "second" => Floor(b, TimeSpan.TicksPerSecond) - Floor(a, TimeSpan.TicksPerSecond),
            "millisecond" => Floor(b, TimeSpan.TicksPerMillisecond) - Floor(a, TimeSpan.TicksPerMillisecond),
            _ => throw new SqlError(155, 1, 15, $"'{part}' is not a recognized datediff option."),
        };

        static long DatePart(string part, DateTime d) => part switch
        {
            "year" => d.Year,
            "quarter" => (d.Month - 1) / 3 + 1,
            "month" => d.Month,
            "dayofyear" => d.DayOfYear,
            "day" => d.Day,
            "week" => Inv.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
            "weekday" => (int)d.DayOfWeek + 1,
            "hour" => d.Hour,
            "minute" => d.Minute,
            "second" => d.Second,
            "millisecond" => d.Millisecond,
            _ => throw new SqlError(155, 1, 15, $"'{part}' is not a recognized datepart option."),
        };

        /// <summary>CAST/CONVERT to a string type: CONVERT's datetime styles, then the length.</summary>
        static object Str(object v, object style, object len)
        {
            if (v == null)
                return null;
            string s = null;
            if (style != null && Values.ParseDate(v is string ? v : null) is DateTime d)
            {
                var format = Convert.ToInt32(style) switch
                {
                    20 or 120 => "yyyy-MM-dd HH:mm:ss",
                    21 or 121 => "yyyy-MM-dd HH:mm:ss.fff",
                    126 => "yyyy-MM-ddTHH:mm:ss.fff",
                    23 => "yyyy-MM-dd",
                    112 => "yyyyMMdd",
                    8 or 108 => "HH:mm:ss",
                    101 => "MM/dd/yyyy",
                    103 => "dd/MM/yyyy",
                    104 => "dd.MM.yyyy",
                    105 => "dd-MM-yyyy",
                    111 => "yyyy/MM/dd",
                    _ => null,
                };
                if (format != null)
                    s = d.ToString(format, Inv);
            }
            s ??= Values.Str(v);
            return len != null && s.Length > Convert.ToInt32(len) ? s[..Convert.ToInt32(len)] : s;
        }
    }
}
