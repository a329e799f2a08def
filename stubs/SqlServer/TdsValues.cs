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
            p.IsOutput = (r.Byte() & 0x01) != 0;
            var type = r.Byte();
            switch (type)
            {
                case 0x30: (p.Type, p.Value) = (SqlType.TinyInt, r.Byte()); break;
                case 0x34: (p.Type, p.Value) = (SqlType.SmallInt, r.Int16()); break;
                case 0x38: (p.Type, p.Value) = (SqlType.Int, r.Int32()); break;
                case 0x7F: (p.Type, p.Value) = (SqlType.BigInt, r.Int64()); break;
                case 0x32: (p.Type, p.Value) = (SqlType.Bit, r.Byte() != 0); break;
                case 0x3B: (p.Type, p.Value) = (SqlType.Real, r.Single()); break;
                case 0x3E: (p.Type, p.Value) = (SqlType.Float, r.Double()); break;
                case 0x3D: (p.Type, p.Value) = (SqlType.DateTime, ReadDateTime(r, 8)); break;
                case 0x3A: (p.Type, p.Value) = (SqlType.DateTime, ReadDateTime(r, 4)); break;
                case 0x3C: (p.Type, p.Value) = (SqlType.Float, ReadMoney(r, 8)); break;
                case 0x7A: (p.Type, p.Value) = (SqlType.Float, ReadMoney(r, 4)); break;
                case 0x26: // INTN
                    p.Type = r.Byte() switch { 1 => SqlType.TinyInt, 2 => SqlType.SmallInt, 4 => SqlType.Int, _ => SqlType.BigInt };
                    p.Value = r.Byte() switch { 0 => null, 1 => r.Byte(), 2 => r.Int16(), 4 => r.Int32(), _ => (object)r.Int64() };
                    break;
                case 0x68: // BITN
                    r.Byte();
                    p.Type = SqlType.Bit;
                    p.Value = r.Byte() == 0 ? null : r.Byte() != 0;
                    break;
                case 0x6D: // FLTN
                    p.Type = r.Byte() == 4 ? SqlType.Real : SqlType.Float;
                    p.Value = r.Byte() switch { 0 => null, 4 => r.Single(), _ => (object)r.Double() };
                    break;
                case 0x6F: // DATETIMN
                    r.Byte();
                    p.Type = SqlType.DateTime;
                    var dateTimeLength = r.Byte();
                    p.Value = dateTimeLength == 0 ? null : ReadDateTime(r, dateTimeLength);
                    break;
                case 0x6E: // MONEYN
                    r.Byte();
                    p.Type = SqlType.Float;
                    var moneyLength = r.Byte();
                    p.Value = moneyLength == 0 ? null : ReadMoney(r, moneyLength);
                    break;
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    r.Byte();
                    r.Byte();
                    var scale = r.Byte();
                    p.Type = SqlType.Float;
                    var decimalLength = r.Byte();
                    p.Value = decimalLength == 0 ? null : ReadDecimal(r, decimalLength - 1, scale);
                    break;
                case 0x28: // DATEN
                    p.Type = SqlType.DateTime;
                    p.Value = r.Byte() == 0 ? null : ReadDate(r);
                    break;
                case 0x2A: // DATETIME2N
                    var timeScale = r.Byte();
                    p.Type = SqlType.DateTime;
                    var dateTime2Length = r.Byte();
                    if (dateTime2Length != 0)
                    {
                        long units = 0;
                        for (var i = 0; i < dateTime2Length - 3; i++)
                            units |= (long)r.Byte() << (8 * i);
                        var time = units * (long)Math.Pow(10, 7 - timeScale);
                        p.Value = ReadDate(r).AddTicks(time);
                    }
                    break;
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                    var maxChars = r.UInt16();
                    r.Bytes(5);
                    p.Type = SqlType.NVarChar;
                    var text = maxChars == 0xFFFF ? r.Plp() : ReadShortBytes(r);
                    if (text != null)
                        p.Value = (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(text);
                    break;
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    p.Type = SqlType.VarBinary;
                    p.Value = r.UInt16() == 0xFFFF ? r.Plp() : ReadShortBytes(r);
                    break;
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

        private static DateTime ReadDateTime(TdsReader r, int length)
        {
            if (length == 4)
                return DateTimeBase.AddDays(r.UInt16()).AddMinutes(r.UInt16());
            var days = r.Int32();
            return DateTimeBase.AddDays(days).AddMilliseconds(Math.Round(r.UInt32() / 0.3));
        }

        private static DateTime ReadDate(TdsReader r)
        {
            var days = r.Byte() | r.Byte() << 8 | r.Byte() << 16;
            return DateTime.MinValue.AddDays(days);
        }

        private static decimal ReadMoney(TdsReader r, int length)
        {
            var units = length == 4 ? r.Int32() : (long)r.Int32() << 32 | r.UInt32();
            return units / 10000m;
        }

        private static decimal ReadDecimal(TdsReader r, int length, byte scale)
        {
            var positive = r.Byte() == 1;
            var parts = new int[4];
            for (var i = 0; i < length / 4; i++)
                parts[i] = r.Int32();
            if (parts[3] != 0)
                throw new OverflowException("A decimal parameter is too large.");
            return new decimal(parts[0], parts[1], parts[2], !positive, scale);
        }

        /// <summary>Writes the TYPE_INFO of a result column.</summary>
        public static void WriteTypeInfo(TdsWriter w, SqlType type)
        {
            switch (type)
            {
                case SqlType.NVarChar:
                    w.Byte(0xE7);
                    w.UInt16(0xFFFF);
                    w.Bytes(Collation);
                    break;
                case SqlType.VarBinary:
                    w.Byte(0xA5);
                    w.UInt16(0xFFFF);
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
            SqlType.TinyInt => (0x26, 1),
            SqlType.BigInt => (0x26, 8),
            SqlType.Bit => (0x68, 1),
            SqlType.Float => (0x6D, 8),
            SqlType.Real => (0x6D, 4),
            SqlType.DateTime => (0x6F, 8),
            _ => throw new NotSupportedException($"Column type {type} is not supported."),
        };

        /// <summary>Writes a column value converted to the column's type; null or DBNull is NULL.</summary>
        public static void WriteValue(TdsWriter w, SqlType type, object value)
        {
            var c = CultureInfo.InvariantCulture;
            if (value is DBNull)
                value = null;
            if (type == SqlType.NVarChar)
            {
                w.Plp(value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, c)));
                return;
            }
            if (type == SqlType.VarBinary)
            {
                w.Plp((byte[])value);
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
                case SqlType.TinyInt: w.Byte(Convert.ToByte(value, c)); break;
                case SqlType.BigInt: w.Int64(Convert.ToInt64(value, c)); break;
                case SqlType.Bit: w.Byte(Convert.ToBoolean(value, c) ? 1 : 0); break;
                case SqlType.Float: w.Double(Convert.ToDouble(value, c)); break;
                case SqlType.Real: w.Single(Convert.ToSingle(value, c)); break;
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
