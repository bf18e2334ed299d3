// Stand-in for SQL Server, for running the agent on a machine without it: TDS framing, the
// client's messages and the server's tokens.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStub;

/// <summary>
/// Reads and writes TDS messages: packets of an 8-byte header and a payload, a message ending
/// with the packet whose status has the EOM bit.
/// </summary>
internal sealed class TdsChannel(Stream stream)
{
    /// <summary>The network stream, or the SslStream over it once TLS is on.</summary>
    public Stream Stream { get; set; } = stream;

    /// <summary>The largest packet sent: 4096 until login agrees on the client's size.</summary>
    public int PacketSize { get; set; } = 4096;

    /// <summary>Reads one message: its packet type and payload, or null when the client has gone.</summary>
    public (byte Type, byte[] Payload)? Read()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (Stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
            var chunk = new byte[((header[2] << 8) | header[3]) - 8];
            if (Stream.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false) < chunk.Length) return null;
            body.Write(chunk);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
        }
    }

    /// <summary>Writes one message, split into packets of at most <see cref="PacketSize"/>.</summary>
    public void Write(byte type, byte[] payload)
    {
        var offset = 0;
        byte packetId = 1;
        do
        {
            var size = Math.Min(PacketSize - 8, payload.Length - offset);
            var last = offset + size == payload.Length;
            var packet = new byte[size + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            payload.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            Stream.Write(packet);
            offset += size;
        } while (offset < payload.Length);
        Stream.Flush();
    }
}

/// <summary>What LOGIN7 asks for.</summary>
internal sealed record Login7(string User, string Password, string Database, int PacketSize);

/// <summary>Reads the client's messages: PRELOGIN, LOGIN7, SQL batch and RPC.</summary>
internal static class TdsRequest
{
    /// <summary>The ENCRYPTION option of the client's PRELOGIN (0 off, 1 on, 2 not supported, 3 required).</summary>
    public static byte PreLoginEncryption(byte[] p)
    {
        for (var i = 0; p[i] != 0xFF; i += 5)
            if (p[i] == 0x01) return p[BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i + 1))];
        return 0x02;
    }

    /// <summary>The server's PRELOGIN answer: version, encryption, no instance, no MARS.</summary>
    public static byte[] PreLoginResponse(byte encryption)
    {
        // Five options of five bytes each and the terminator, then their data.
        byte[][] data = [[16, 0, 0x0F, 0xA0, 0, 0], [encryption], [0], [0, 0, 0, 0], [0]];
        var response = new List<byte>();
        var offset = data.Length * 5 + 1;
        for (var i = 0; i < data.Length; i++)
        {
            response.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length]);
            offset += data[i].Length;
        }
        response.Add(0xFF);
        foreach (var d in data) response.AddRange(d);
        return [.. response];
    }

    /// <summary>Reads LOGIN7's user, password, database and packet size.</summary>
    public static Login7 ParseLogin7(byte[] p)
    {
        string Field(int at) => Encoding.Unicode.GetString(p,
            BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2)) * 2);

        // The password's bytes are each XORed with 0xA5 after their nibbles were swapped.
        var password = Encoding.Unicode.GetBytes(Field(44));
        for (var i = 0; i < password.Length; i++)
        {
            var b = password[i] ^ 0xA5;
            password[i] = (byte)((b << 4) | (b >> 4));
        }
        var packetSize = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
        return new Login7(Field(40), Encoding.Unicode.GetString(password), Field(68), packetSize > 0 ? packetSize : 4096);
    }

    /// <summary>The text of a SQL batch, after its ALL_HEADERS.</summary>
    public static string BatchText(byte[] p)
    {
        var headers = BinaryPrimitives.ReadInt32LittleEndian(p);
        return Encoding.Unicode.GetString(p, headers, p.Length - headers);
    }

    /// <summary>
    /// Reads an RPC: only sp_executesql is served (what SqlClient sends for a command with
    /// parameters), giving its statement and the parameters after the declaration list.
    /// </summary>
    public static (string Sql, List<(string Name, object Value)> Parameters) ParseRpc(byte[] p)
    {
        var r = new BinaryReader(new MemoryStream(p), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        var nameLength = r.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? r.ReadUInt16().ToString() : new string(r.ReadChars(nameLength));
        if (procedure is not ("10" or "sp_executesql"))
            throw new NotSupportedException($"Procedure {procedure} is not served by the SQL Server stand-in.");
        r.ReadUInt16();

        var values = new List<(string Name, object Value)>();
        while (r.BaseStream.Position < p.Length)
        {
            var name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            values.Add((name, ReadValue(r)));
        }
        return ((string)values[0].Value, values.Skip(2).ToList());
    }

    /// <summary>A parameter's TYPE_INFO and value: the integer, bit, float and character types.</summary>
    private static object ReadValue(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D:
                r.ReadByte();
                var length = r.ReadByte();
                if (length == 0) return DBNull.Value;
                var bytes = r.ReadBytes(length);
                return (type, length) switch
                {
                    (0x68, _) => bytes[0] != 0,
                    (0x6D, 4) => BitConverter.ToSingle(bytes),
                    (0x6D, _) => BitConverter.ToDouble(bytes),
                    (_, 1) => (int)bytes[0],
                    (_, 2) => (int)BitConverter.ToInt16(bytes),
                    (_, 4) => BitConverter.ToInt32(bytes),
                    _ => BitConverter.ToInt64(bytes),
                };
            case 0xE7 or 0xEF or 0xA7 or 0xAF:
                var maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                var encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (maxLength != 0xFFFF)
                {
                    var size = r.ReadUInt16();
                    return size == 0xFFFF ? DBNull.Value : encoding.GetString(r.ReadBytes(size));
                }
                // PLP: a total length (all ones for NULL), then chunks up to a zero-length one.
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                var text = new MemoryStream();
                for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32()) text.Write(r.ReadBytes(chunk));
                return encoding.GetString(text.ToArray());
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not served by the SQL Server stand-in.");
        }
    }
}

/// <summary>The column types results are sent in.</summary>
internal enum SqlType { Int, BigInt, Float, Bit, DateTime2, NVarChar }

/// <summary>Builds a response: a run of TDS tokens, sent as one tabular-result message.</summary>
internal sealed class TokenWriter
{
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its flags, sort id 52.
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _w;

    public TokenWriter() => _w = new BinaryWriter(_buffer, Encoding.Unicode);

    public byte[] ToArray() => _buffer.ToArray();

    /// <summary>ENVCHANGE of a text value: 1 database, 4 packet size.</summary>
    public void EnvChange(byte type, string newValue, string oldValue) =>
        Token(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });

    /// <summary>ENVCHANGE of the collation, which SqlClient writes into its character parameters.</summary>
    public void CollationChange() =>
        Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });

    /// <summary>LOGINACK for TDS 7.4 from a SQL Server 16.</summary>
    public void LoginAck() =>
        Token(0xAD, w => { w.Write((byte)1); w.Write([0x74, 0, 0, 4]); BVarChar(w, "Microsoft SQL Server"); w.Write([16, 0, 0x0F, 0xA0]); });

    /// <summary>ERROR: the number the client's SqlException carries, its class and message.</summary>
    public void Error(int number, byte severity, string message) =>
        Token(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(message.ToCharArray());
            BVarChar(w, "localhost");
            BVarChar(w, "");
            w.Write(1);
        });

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, ushort status, ushort command, long rows)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(command);
        _w.Write(rows);
    }

    /// <summary>RETURNSTATUS, ahead of an RPC's DONEPROC.</summary>
    public void ReturnStatus(int value)
    {
        _w.Write((byte)0x79);
        _w.Write(value);
    }

    /// <summary>COLMETADATA: each column nullable, text as nvarchar(max).</summary>
    public void ColumnMetadata(string[] names, SqlType[] types)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)names.Length);
        for (var i = 0; i < names.Length; i++)
        {
            _w.Write(0u);
            _w.Write((ushort)0x0001);
            switch (types[i])
            {
                case SqlType.Int: _w.Write([0x26, 4]); break;
                case SqlType.BigInt: _w.Write([0x26, 8]); break;
                case SqlType.Float: _w.Write([0x6D, 8]); break;
                case SqlType.Bit: _w.Write([0x68, 1]); break;
                case SqlType.DateTime2: _w.Write([0x2A, 7]); break;
                default: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Collation); break;
            }
            BVarChar(_w, names[i]);
        }
    }

    /// <summary>ROW: each value in its column's type, null as that type's null.</summary>
    public void Row(SqlType[] types, object?[] values)
    {
        _w.Write((byte)0xD1);
        for (var i = 0; i < types.Length; i++)
        {
            var value = values[i];
            if (value is null)
            {
                if (types[i] == SqlType.NVarChar) _w.Write(ulong.MaxValue);
                else _w.Write((byte)0);
                continue;
            }
            switch (types[i])
            {
                case SqlType.Int: _w.Write((byte)4); _w.Write(Convert.ToInt32(value)); break;
                case SqlType.BigInt: _w.Write((byte)8); _w.Write(Convert.ToInt64(value)); break;
                case SqlType.Float: _w.Write((byte)8); _w.Write(Convert.ToDouble(value)); break;
                case SqlType.Bit: _w.Write((byte)1); _w.Write(Convert.ToBoolean(value)); break;
                case SqlType.DateTime2:
                    // Time of day in 100 ns units (5 bytes), then days since 0001-01-01 (3 bytes).
                    var ticks = value is DateOnly date ? date.DayNumber * TimeSpan.TicksPerDay : ((DateTime)value).Ticks;
                    var time = ticks % TimeSpan.TicksPerDay;
                    var days = ticks / TimeSpan.TicksPerDay;
                    _w.Write((byte)8);
                    for (var b = 0; b < 5; b++) _w.Write((byte)(time >> (8 * b)));
                    for (var b = 0; b < 3; b++) _w.Write((byte)(days >> (8 * b)));
                    break;
                default:
                    // PLP: the total length, one chunk, and the zero-length terminator.
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
                    _w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        _w.Write(text.Length);
                        _w.Write(text);
                    }
                    _w.Write(0);
                    break;
            }
        }
    }

    /// <summary>A token with a two-byte length ahead of its body.</summary>
    private void Token(byte token, Action<BinaryWriter> body)
    {
        var content = new MemoryStream();
        body(new BinaryWriter(content, Encoding.Unicode));
        _w.Write(token);
        _w.Write((ushort)content.Length);
        _w.Write(content.ToArray());
    }

    private static void BVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(value.ToCharArray());
    }
}
