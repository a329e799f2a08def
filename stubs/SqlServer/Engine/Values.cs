// Part of the SQL Server stand-in's engine: T-SQL values as kept in SQLite (integers, doubles,
// text, blobs; datetimes as text 'yyyy-MM-dd HH:mm:ss.fff') and result sets in SQL Server types.
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    static class Values
    {
        const string Stored = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string TypeName(DataTypeReference t) => t?.Name?.BaseIdentifier?.Value?.ToLowerInvariant() ?? "sql_variant";

        public static string TypeName(SqlType t) => t switch
        {
            SqlType.Int => "int",
            SqlType.DateTime => "datetime",
            _ => "nvarchar",
        };

        /// <summary>A CLR value as the engine keeps it: null, long, double, string or byte[].</summary>
        public static object Norm(object v) => v switch
        {
            null or DBNull => null,
            int i => (long)i,
            DateTime d => Date(d),
            _ => v,
        };

        public static object Db(object v) => Norm(v) ?? DBNull.Value;

        public static string Date(DateTime d) => d.ToString(Stored, Inv);

        public static DateTime? ParseDate(object v) =>
            v is string s && DateTime.TryParseExact(s, Stored, Inv, DateTimeStyles.None, out var d) ? d : null;

        /// <summary>A datetime value; error 241 if it isn't one.</summary>
        public static DateTime ToDate(object v) =>
            ParseDate(v) ?? throw new SqlError(241, 1, 16, "Conversion failed when converting date and/or time from character string.");

        public static string Str(object v) => v == null ? null : Convert.ToString(v, Inv);

        static object Number(object v, bool integral)
        {
            if (v is string s)
            {
                if (long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l))
                    return l;
                if (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d))
                    return integral ? (long)d : d;
                throw new SqlError(245, 1, 16, $"Conversion failed when converting the nvarchar value '{s}' to data type {(integral ? "int" : "float")}.");
            }
            return v;
        }

        /// <summary>A value converted to a declared T-SQL type (as kept in SQLite).</summary>
        public static object Coerce(object v, string type)
        {
            v = Norm(v);
            if (v == null)
                return null;
            switch (type)
            {
                case "int":
                    var n = Number(v, true);
                    // A string with a fraction such as '1.5' is truncated to 1 here, where SQL
                    // Server raises error 245. A result outside the 32-bit int range stays a long
                    // here, where SQL Server raises an overflow error.
                    return Convert.ToInt64(n is double d ? Math.Truncate(d) : n);
                case "float":
                    return Convert.ToDouble(Number(v, false));
                case "datetime":
                case "date":
                    // Only text in the exact stored form converts. SQL Server also accepts other
                    // string forms, such as a date with no time, but here those raise error 241.
                    var dt = ToDate(v);
                    return Date(type == "date" ? dt.Date : dt);
                case "varchar":
                case "nvarchar":
                case "sysname":
                    // The declared length is not applied, so a value longer than n stays whole,
                    // where SQL Server truncates it to n characters.
                    return Str(v);
            }
            // Any other declared type, such as bit or decimal, passes the value through
            // unconverted, where SQL Server converts it.
            return v;
        }

        /// <summary>T-SQL +: joins two strings, adds numbers, NULL if either is NULL.</summary>
        public static object Add(object a, object b)
        {
            a = Norm(a);
            b = Norm(b);
            if (a == null || b == null)
                return null;
            if (a is string sa && b is string sb)
                return sa + sb;
            // A datetime operand is text here and raises error 245, where SQL Server adds the
            // number to it as days.
            a = Number(a, false);
            b = Number(b, false);
            if (a is long la && b is long lb)
                return la + lb;
            return Convert.ToDouble(a) + Convert.ToDouble(b);
        }

        static SqlType? Declared(string decl) => decl?.ToLowerInvariant() switch
        {
            null or "" => null,
            _ when decl is "INTEGER" or "REAL" or "TEXT" or "BLOB" or "NULL" => null,
            "int" => SqlType.Int,
            "smallint" => SqlType.SmallInt,
            "bit" => SqlType.Bit,
            "float" => SqlType.Float,
            "datetime" => SqlType.DateTime,
            "integer" => null,
            _ => SqlType.NVarChar,
        };

        /// <summary>The type of a column without a declared type, from its values.</summary>
        static SqlType Inferred(List<object[]> rows, int i)
        {
            var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
            if (vals.Count == 0)
                return SqlType.NVarChar;
            if (vals.All(v => v is long))
                return SqlType.Int;
            if (vals.All(v => v is long || v is double))
                return SqlType.Float;
            if (vals.All(v => ParseDate(v) != null))
                return SqlType.DateTime;
            return SqlType.NVarChar;
        }

        static object ToClr(object v, SqlType t) => v == null ? null : t switch
        {
            SqlType.Int => Convert.ToInt32(Number(v, true)),
            SqlType.SmallInt => Convert.ToInt16(Number(v, true)),
            SqlType.Bit => Convert.ToDouble(Number(v, false)) != 0,
            SqlType.Float => Convert.ToDouble(Number(v, false)),
            SqlType.DateTime => ParseDate(v) ?? throw new FormatException(),
            _ => Str(v),
        };

        /// <summary>Reads a SQLite result into a result set with SQL Server column types.</summary>
        public static ResultSet Read(SqliteDataReader r, List<string> names)
        {
            var n = r.FieldCount;
            var decl = new string[n];
            var rows = new List<object[]>();
            for (var i = 0; i < n; i++)
                decl[i] = r.GetDataTypeName(i);
            while (r.Read())
            {
                var row = new object[n];
                for (var i = 0; i < n; i++)
                {
                    if (rows.Count == 0 && Declared(decl[i]) == null)
                        decl[i] = r.GetDataTypeName(i);
                    row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                }
                rows.Add(row);
            }
            var rs = new ResultSet();
            for (var i = 0; i < n; i++)
            {
                var t = Declared(decl[i]) ?? Inferred(rows, i);
                var conv = new object[rows.Count];
                try
                {
                    for (var j = 0; j < rows.Count; j++)
                        conv[j] = ToClr(rows[j][i], t);
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is SqlError)
                {
                    t = SqlType.NVarChar;
                    for (var j = 0; j < rows.Count; j++)
                        conv[j] = Str(rows[j][i]);
                }
                for (var j = 0; j < rows.Count; j++)
                    rows[j][i] = conv[j];
                rs.Columns.Add(new ColumnInfo(names != null && names.Count == n ? names[i] : r.GetName(i), t));
            }
            rs.Rows.AddRange(rows);
            return rs;
        }
    }
}
