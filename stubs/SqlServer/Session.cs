// Stand-in for SQL Server, for running the agent on a machine without it: one client connection,
// backed by one PostgreSQL session.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStub;

/// <summary>
/// Serves one TDS connection: PRELOGIN (with TLS when the client asks for encryption), LOGIN7 as
/// a PostgreSQL login of the same name, password and database, then SQL batches and
/// sp_executesql calls run in that PostgreSQL session.
/// </summary>
internal sealed partial class Session(TcpClient client, X509Certificate2 certificate, int pgPort)
{
    private const byte Tabular = 0x04, DoneToken = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const byte EncryptOn = 0x01, EncryptNotSupported = 0x02, EncryptRequired = 0x03;

    private NpgsqlConnection? _pg;
    private string _user = "";

    public void Run()
    {
        try
        {
            var network = client.GetStream();
            var channel = new TdsChannel(network);
            if (channel.Read() is not { Type: 0x12 } preLogin) return;

            // A client that asks for encryption (SqlClient's Encrypt=True) gets TLS for the whole
            // stream; one with Encrypt=False or Optional is answered without any.
            var encrypt = TdsRequest.PreLoginEncryption(preLogin.Payload) is EncryptOn or EncryptRequired;
            channel.Write(Tabular, TdsRequest.PreLoginResponse(encrypt ? EncryptOn : EncryptNotSupported));
            if (encrypt)
            {
                var wrapper = new PreLoginTlsStream(network);
                var tls = new SslStream(wrapper);
                // TLS 1.2: TLS 1.3 would send session tickets after the handshake, still wrapped
                // in PRELOGIN packets the client no longer expects.
                tls.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    EnabledSslProtocols = SslProtocols.Tls12,
                });
                wrapper.HandshakeDone = true;
                channel.Stream = tls;
            }

            if (channel.Read() is not { Type: 0x10 } login || !Login(channel, TdsRequest.ParseLogin7(login.Payload))) return;
            while (channel.Read() is { } message)
            {
                switch (message.Type)
                {
                    case 0x01:
                        Execute(channel, () => (TdsRequest.BatchText(message.Payload), []), rpc: false);
                        break;
                    case 0x03:
                        Execute(channel, () => TdsRequest.ParseRpc(message.Payload), rpc: true);
                        break;
                    case 0x06:
                        // Attention: the command has already finished, so only the acknowledgement is due.
                        var ack = new TokenWriter();
                        ack.Done(DoneToken, DoneAttention, 0, 0);
                        channel.Write(Tabular, ack.ToArray());
                        break;
                    default:
                        var refusal = new TokenWriter();
                        refusal.Error(50000, 16, $"TDS message type 0x{message.Type:X2} is not served by the SQL Server stand-in.");
                        refusal.Done(DoneToken, DoneError, 0, 0);
                        channel.Write(Tabular, refusal.ToArray());
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or SocketException)
        {
            // The client went away or gave up on TLS; the session ends with it.
        }
        catch (Exception e)
        {
            // A message the stand-in can't read ends this session, not the others.
            Console.Error.WriteLine(e);
        }
        finally
        {
            _pg?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>
    /// Logs in to PostgreSQL as the client's login; no database, or master, is PostgreSQL's
    /// postgres database. A failure goes back as SQL Server's login error and ends the session.
    /// </summary>
    private bool Login(TdsChannel channel, Login7 login)
    {
        _user = login.User;
        var database = login.Database is "" ? "master" : login.Database;
        var connection = new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1",
            Port = pgPort,
            Username = login.User,
            Password = login.Password,
            Database = database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : database,
            SearchPath = "dbo, public",
            Pooling = false,
            SslMode = SslMode.Disable,
        };

        var tokens = new TokenWriter();
        try
        {
            _pg = new NpgsqlConnection(connection.ConnectionString);
            _pg.Open();
        }
        catch (Exception e) when (e is NpgsqlException or ArgumentException)
        {
            var (number, severity, message) = MapError(e, database);
            tokens.Error(number, severity, message);
            tokens.Done(DoneToken, DoneError, 0, 0);
            channel.Write(Tabular, tokens.ToArray());
            return false;
        }

        tokens.EnvChange(1, database, "master");
        tokens.CollationChange();
        tokens.LoginAck();
        tokens.EnvChange(4, login.PacketSize.ToString(), channel.PacketSize.ToString());
        tokens.Done(DoneToken, 0, 0, 0);
        channel.Write(Tabular, tokens.ToArray());
        channel.PacketSize = login.PacketSize;
        return true;
    }

    /// <summary>
    /// Runs a batch, or sp_executesql's statement with its parameters, and sends its result sets,
    /// row count or error. The response is built whole first, so an error part-way replaces it.
    /// </summary>
    private void Execute(TdsChannel channel, Func<(string Sql, List<(string Name, object Value)> Parameters)> request, bool rpc)
    {
        var tokens = new TokenWriter();
        var inner = rpc ? DoneInProc : DoneToken;
        var final = rpc ? DoneProc : DoneToken;
        try
        {
            var (sql, parameters) = request();
            using var command = new NpgsqlCommand(TSql.Translate(sql), _pg);
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name.TrimStart('@'), value);

            using var reader = command.ExecuteReader();
            var resultSets = 0;
            do
            {
                if (reader.FieldCount == 0) continue;
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader.GetFieldType(i))).ToArray();
                tokens.ColumnMetadata(names, types);
                var rows = 0;
                var values = new object?[types.Length];
                while (reader.Read())
                {
                    for (var i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    tokens.Row(types, values);
                    rows++;
                }
                tokens.Done(inner, DoneMore | DoneCount, 0xC1, rows);
                resultSets++;
            } while (reader.NextResult());

            if (rpc) tokens.ReturnStatus(0);
            // A statement without result sets reports the rows it changed, as SQL Server does.
            var affected = resultSets == 0 ? reader.RecordsAffected : -1;
            tokens.Done(final, affected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(affected, 0));
        }
        catch (Exception e)
        {
            tokens = new TokenWriter();
            var (number, severity, message) = MapError(e, _pg?.Database ?? "");
            tokens.Error(number, severity, message);
            if (rpc) tokens.ReturnStatus(0);
            tokens.Done(final, DoneError, 0, 0);
        }
        channel.Write(Tabular, tokens.ToArray());
    }

    /// <summary>The TDS type a PostgreSQL column goes back as; numeric goes as float, the rest as text.</summary>
    private static SqlType TypeOf(Type type) =>
        type == typeof(int) || type == typeof(short) || type == typeof(byte) ? SqlType.Int
        : type == typeof(long) ? SqlType.BigInt
        : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? SqlType.Float
        : type == typeof(bool) ? SqlType.Bit
        : type == typeof(DateTime) || type == typeof(DateOnly) ? SqlType.DateTime2
        : SqlType.NVarChar;

    /// <summary>
    /// The SQL Server error number, class and message for a failure, from PostgreSQL's SQLSTATE:
    /// those the project reads get SQL Server's number and wording, the rest 50000.
    /// </summary>
    private (int Number, byte Severity, string Message) MapError(Exception e, string database) =>
        (e as PostgresException)?.SqlState switch
        {
            "28P01" or "28000" => (18456, 14, $"Login failed for user '{_user}'."),
            // Npgsql refuses an empty password itself, before PostgreSQL answers; SQL Server refuses it as any wrong one.
            null when e.Message.StartsWith("No password has been provided", StringComparison.Ordinal)
                => (18456, 14, $"Login failed for user '{_user}'."),
            "3D000" => (4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed."),
            "42501" => (229, 14, ((PostgresException)e).MessageText),
            "42P01" => (208, 16, MissingRelation().Replace(((PostgresException)e).MessageText, "Invalid object name '$1'.")),
            _ => (50000, 16, (e as PostgresException)?.MessageText ?? e.Message),
        };

    [GeneratedRegex("""^relation "(.*)" does not exist$""")]
    private static partial Regex MissingRelation();
}
