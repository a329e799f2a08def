// Part of the SQL Server stand-in's engine: the T-SQL functions the translated SQL calls,
// registered as SQLite functions on each connection.

namespace SqlServerStandIn
{
    static class Functions
    {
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
            c.CreateFunction("dateadd", (string part, object n, object d) => F(() =>
                N(d) == null || N(n) == null ? null : Values.Date(DateAdd(part, Convert.ToDouble(Values.Coerce(n, "float")), Values.ToDate(d)))));
            c.CreateFunction("datediff", (string part, object a, object b) => F(() =>
                N(a) == null || N(b) == null ? null : DateDiff(part, Values.ToDate(a), Values.ToDate(b))));
            c.CreateFunction("datepart", (string part, object d) => F(() => N(d) == null ? null : DatePart(part, Values.ToDate(d))));
            c.CreateFunction("tsql_date", (object d) => F(() => Values.Coerce(d, "date")));
            c.CreateFunction("tsql_datetime", (object d) => F(() => Values.Coerce(d, "datetime")));
            c.CreateFunction("tsql_float", (object v) => F(() => Values.Coerce(v, "float")));
            c.CreateFunction("tsql_isnull", (object a, object b) => N(a) ?? N(b));
            c.CreateFunction("tsql_len", (object s) => N(s) == null ? null : (object)(long)Values.Str(N(s)).TrimEnd(' ').Length);
            c.CreateFunction("tsql_left", (object s, object n) => N(s) == null || N(n) == null ? null
                : (object)new string(Values.Str(N(s)).Take(Math.Max(0, Convert.ToInt32(N(n)))).ToArray()));
            c.CreateFunction("tsql_right", (object s, object n) => N(s) == null || N(n) == null ? null
                : (object)new string(Values.Str(N(s)).TakeLast(Math.Max(0, Convert.ToInt32(N(n)))).ToArray()));
            c.CreateFunction("db_name", () => run.Database);
            c.CreateFunction("db_id", (object[] a) => (object)run.Engine.IdOf(a.Length == 0 ? run.Database : Values.Str(N(a[0]))));
            c.CreateFunction("object_id", (object name) => F(() => run.ObjectId(Values.Str(N(name)))));
            c.CreateFunction("hashbytes", (string alg, object v) => F(() => N(v) == null ? null : Hash(alg, N(v))));
        }

        static byte[] Hash(string alg, object v)
        {
            var bytes = v as byte[] ?? System.Text.Encoding.Unicode.GetBytes(Values.Str(v));
            return alg.ToUpperInvariant() == "SHA2_256"
                ? System.Security.Cryptography.SHA256.HashData(bytes)
                : throw new SqlError(8116, 1, 16, "Argument data type is invalid for argument 1 of hashbytes function.");
        }

        static DateTime DateAdd(string part, double n, DateTime d)
        {
            var i = (int)Math.Truncate(n);
            return part switch
            {
                "month" => d.AddMonths(i),
                "day" or "weekday" => d.AddDays(i),
                "hour" => d.AddHours(i),
                "minute" => d.AddMinutes(i),
                _ => throw new SqlError(155, 1, 15, $"'{part}' is not a recognized dateadd option."),
            };
        }

        static long Floor(DateTime d, long unit) => d.Ticks / unit;

        static long DateDiff(string part, DateTime a, DateTime b) => part switch
        {
            "month" => b.Year * 12 + b.Month - (a.Year * 12 + a.Month),
            "day" or "weekday" => (long)(b.Date - a.Date).TotalDays,
            "hour" => Floor(b, TimeSpan.TicksPerHour) - Floor(a, TimeSpan.TicksPerHour),
            "minute" => Floor(b, TimeSpan.TicksPerMinute) - Floor(a, TimeSpan.TicksPerMinute),
            _ => throw new SqlError(155, 1, 15, $"'{part}' is not a recognized datediff option."),
        };

        static long DatePart(string part, DateTime d) => part switch
        {
            "month" => d.Month,
            "day" => d.Day,
            "weekday" => (int)d.DayOfWeek + 1,
            "hour" => d.Hour,
            "minute" => d.Minute,
            _ => throw new SqlError(155, 1, 15, $"'{part}' is not a recognized datepart option."),
        };
    }
}
