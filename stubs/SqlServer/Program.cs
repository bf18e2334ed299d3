// Stand-in for SQL Server, for running the agent on a machine without it: it listens for TDS, the
// protocol Microsoft.Data.SqlClient speaks, and hands every session's work to PostgreSQL.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStub;

/// <summary>
/// Listens on 127.0.0.1 (SQLSTUB_PORT, default 1433) and serves each connection in its own
/// <see cref="Session"/>, backed by PostgreSQL on 127.0.0.1 (SQLSTUB_PG_PORT, default 5432).
/// </summary>
internal static class Program
{
    private static void Main()
    {
        var port = int.Parse(Environment.GetEnvironmentVariable("SQLSTUB_PORT") ?? "1433");
        var pgPort = int.Parse(Environment.GetEnvironmentVariable("SQLSTUB_PG_PORT") ?? "5432");
        var certificate = SelfSignedCertificate();

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, PostgreSQL on 127.0.0.1:{pgPort}.");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            // One thread per connection: a session blocks on its client and on PostgreSQL in turn.
            new Thread(() => new Session(client, certificate, pgPort).Run()) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// The certificate TLS is served with, made afresh at each start. Clients reach it only with
    /// TrustServerCertificate=True, as they would a SQL Server with its own self-signed one.
    /// </summary>
    private static X509Certificate2 SelfSignedCertificate()
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
