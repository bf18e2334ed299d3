using System.Diagnostics;

namespace ElvaRen.Tests;

/// <summary>
/// The SQL Server stand-in that stubs/with-stubs.sh starts (on 127.0.0.1:1433, over PostgreSQL):
/// its sa login, and psql for making the databases and tables the checks read.
/// </summary>
internal static class SqlServer
{
    public static string SaPassword => Environment.GetEnvironmentVariable("SQLSTUB_SA_PASSWORD") ?? "ElvaRen-sa-1";

    public static string ConnectionString(string database, string user = "sa", string? password = null) =>
        $"Server=localhost;Database={database};User ID={user};Password={password ?? SaPassword};TrustServerCertificate=True";

    /// <summary>Drops and makes the database again, then runs the script in it.</summary>
    public static void CreateDatabase(string database, string script)
    {
        Psql("postgres", $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE);");
        Psql("postgres", $"CREATE DATABASE \"{database}\";");
        Psql(database, script);
    }

    public static void Psql(string database, string sql)
    {
        var info = new ProcessStartInfo("runuser", ["-u", "postgres", "--", "psql", "-q", "-v", "ON_ERROR_STOP=1", "-d", database, "-c", sql])
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"psql failed: {error.Result}");
    }
}
