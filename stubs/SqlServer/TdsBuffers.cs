// Stand-in for SQL Server: reading and writing the little-endian values of the TDS wire protocol
// (MS-TDS) and cutting a message into packets.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsReader
    {
        private readonly byte[] data;

        public TdsReader(byte[] data)
        {
            this.data = data;
        }

        public int Position { get; set; }
        public bool End => Position >= data.Length;

        public byte Byte() => data[Position++];

        private ReadOnlySpan<byte> Take(int count)
        {
            var span = data.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public short Int16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public byte[] Bytes(int count) => Take(count).ToArray();
        public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
        public string BVarChar() => Unicode(Byte());

        /// <summary>A partially length-prefixed value; null for NULL.</summary>
        public byte[] Plp()
        {
            if (UInt64() == ulong.MaxValue)
                return null;
            var value = new MemoryStream();
            for (uint chunk; (chunk = UInt32()) != 0;)
                value.Write(Take((int)chunk));
            return value.ToArray();
        }

        /// <summary>Skips the ALL_HEADERS in front of a SQL batch or RPC.</summary>
        public void SkipAllHeaders()
        {
            Position += BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position, 4));
        }
    }

    internal sealed class TdsWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly byte[] scratch = new byte[8];

        public int Length => (int)buffer.Length;

        public void Byte(int value) => buffer.WriteByte((byte)value);
        public void Bytes(ReadOnlySpan<byte> value) => buffer.Write(value);

        public void UInt16(int value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)value);
            buffer.Write(scratch, 0, 2);
        }

        public void Int32(int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(scratch, value);
            buffer.Write(scratch, 0, 4);
        }

        public void UInt32(uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, value);
            buffer.Write(scratch, 0, 4);
        }

        public void Int64(long value)
        {
            BinaryPrimitives.WriteInt64LittleEndian(scratch, value);
            buffer.Write(scratch, 0, 8);
        }

        public void Double(double value) => Int64(BitConverter.DoubleToInt64Bits(value));
        public void Unicode(string value) => Bytes(Encoding.Unicode.GetBytes(value));

        public void BVarChar(string value)
        {
            value ??= string.Empty;
            // The length byte wraps for a string over 255 characters with no error, where SQL
            // Server never sends a longer B_VARCHAR.
            Byte(value.Length);
            Unicode(value);
        }

        public void UsVarChar(string value)
        {
            // The USHORT length wraps for a string over 65535 characters with no error, where SQL
            // Server never sends a longer US_VARCHAR.
            UInt16(value.Length);
            Unicode(value);
        }

        /// <summary>A partially length-prefixed value in one chunk; null for NULL.</summary>
        public void Plp(byte[] value)
        {
            if (value == null)
            {
                Int64(-1);
                return;
            }
            Int64(value.Length);
            if (value.Length > 0)
            {
                Int32(value.Length);
                Bytes(value);
            }
            Int32(0);
        }

        /// <summary>Starts a token whose USHORT length follows its type byte; EndToken fills it in.</summary>
        public int BeginToken(int token)
        {
            Byte(token);
            UInt16(0);
            return Length;
        }

        public void EndToken(int start)
        {
            var end = buffer.Position;
            buffer.Position = start - 2;
            UInt16(Length - start);
            buffer.Position = end;
        }

        /// <summary>Sends the buffer as one message of packets no larger than packetSize.</summary>
        public void Send(Stream stream, byte type, int packetSize, int spid)
        {
            var payload = buffer.GetBuffer();
            var length = Length;
            var packet = new byte[packetSize];
            var offset = 0;
            byte packetId = 1;
            do
            {
                var count = Math.Min(packetSize - 8, length - offset);
                var size = count + 8;
                packet[0] = type;
                packet[1] = (byte)(offset + count == length ? 1 : 0);
                packet[2] = (byte)(size >> 8);
                packet[3] = (byte)size;
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = packetId++;
                packet[7] = 0;
                Array.Copy(payload, offset, packet, 8, count);
                stream.Write(packet, 0, size);
                offset += count;
            }
            while (offset < length);
            stream.Flush();
            buffer.SetLength(0);
        }
    }
}
