// Stand-in for SQL Server: the TDS encodings (MS-TDS TYPE_INFO and values) of RPC parameters read
// from the client and of result columns sent to it.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    internal static class TdsValues
    {
        /// <summary>Latin1_General_CI_AS with sort id 52 (code page 1252).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly DateTime DateTimeBase = new DateTime(1900, 1, 1);

        /// <summary>Reads one RPC parameter: name, status flags, TYPE_INFO and value.</summary>
        public static Parameter ReadParameter(TdsReader r)
        {
            var p = new Parameter { Name = r.BVarChar() };
            if (p.Name.Length == 0)
                p.Name = null;
            r.Byte();
            var type = r.Byte();
            switch (type)
            {
                case 0x26: // INTN: smallint or int, both kept as int
                    r.Byte();
                    p.Type = SqlType.Int;
                    p.Value = r.Byte() switch { 0 => null, 2 => r.Int16(), _ => (object)r.Int32() };
                    break;
                case 0x6F: // DATETIMN, as datetime
                    r.Byte();
                    p.Type = SqlType.DateTime;
                    p.Value = r.Byte() == 0 ? null : ReadDateTime(r);
                    break;
                case 0xE7: // NVARCHAR
                    var maxChars = r.UInt16();
                    r.Bytes(5);
                    p.Type = SqlType.NVarChar;
                    var text = maxChars == 0xFFFF ? r.Plp() : ReadShortBytes(r);
                    if (text != null)
                        p.Value = Encoding.Unicode.GetString(text);
                    break;
                // Only INTN, DATETIMN and NVARCHAR parameters are read here; SQL Server accepts
                // the other TDS types as well.
                default:
                    throw new NotSupportedException($"Parameter {p.Name} has the type 0x{type:X2}, which is not supported.");
            }
            return p;
        }

        private static byte[] ReadShortBytes(TdsReader r)
        {
            var length = r.UInt16();
            return length == 0xFFFF ? null : r.Bytes(length);
        }

        private static DateTime ReadDateTime(TdsReader r)
        {
            var days = r.Int32();
            return DateTimeBase.AddDays(days).AddMilliseconds(Math.Round(r.UInt32() / 0.3));
        }

        /// <summary>Writes the TYPE_INFO of a result column.</summary>
        public static void WriteTypeInfo(TdsWriter w, SqlType type)
        {
            switch (type)
            {
                case SqlType.NVarChar:
                    w.Byte(0xE7);
                    // Every string column is sent as nvarchar(max) with the fixed collation, while
                    // SQL Server sends each column's declared length and collation.
                    w.UInt16(0xFFFF);
                    w.Bytes(Collation);
                    break;
                default:
                    var (token, size) = FixedType(type);
                    w.Byte(token);
                    w.Byte(size);
                    break;
            }
        }

        private static (byte Token, byte Size) FixedType(SqlType type) => type switch
        {
            SqlType.Int => (0x26, 4),
            SqlType.SmallInt => (0x26, 2),
            SqlType.Bit => (0x68, 1),
            SqlType.Float => (0x6D, 8),
            SqlType.DateTime => (0x6F, 8),
            _ => throw new NotSupportedException($"Column type {type} is not supported."),
        };

        /// <summary>Writes a column value converted to the column's type; null is NULL.</summary>
        public static void WriteValue(TdsWriter w, SqlType type, object value)
        {
            var c = CultureInfo.InvariantCulture;
            if (type == SqlType.NVarChar)
            {
                w.Plp(value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, c)));
                return;
            }
            if (value == null)
            {
                w.Byte(0);
                return;
            }
            w.Byte(FixedType(type).Size);
            switch (type)
            {
                case SqlType.Int: w.Int32(Convert.ToInt32(value, c)); break;
                case SqlType.SmallInt: w.UInt16(Convert.ToInt16(value, c)); break;
                case SqlType.Bit: w.Byte(Convert.ToBoolean(value, c) ? 1 : 0); break;
                case SqlType.Float: w.Double(Convert.ToDouble(value, c)); break;
                case SqlType.DateTime:
                    var dateTime = Convert.ToDateTime(value, c);
                    var days = (dateTime.Date - DateTimeBase).Days;
                    var time = (long)Math.Round(dateTime.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (time == 300L * 86400)
                        (days, time) = (days + 1, 0);
                    w.Int32(days);
                    w.UInt32((uint)time);
                    break;
            }
        }
    }
}
