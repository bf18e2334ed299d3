using Microsoft.Data.SqlClient;
using ElvaRen.Core.Checks;
using ElvaRen.Core.Pairing;

namespace ElvaRen.Core.Setup;

/// <summary>
/// Finds the CashRallato database and gives this agent its own read-only SQL login on it, so the
/// SQL checks never run as an administrator.
/// </summary>
public static class SqlSetup
{
    /// <summary>The read-only login the SQL checks connect as.</summary>
    public const string ReaderLogin = AgentProduct.ProductId + "Reader";

    /// <summary>
    /// The server holding the CashRallato database: the one given, else the local default instance,
    /// then SQLEXPRESS. Null when none holds it. A server that can't be reached is passed over, but
    /// when none could be, its error is thrown for the caller to report; so is a server's refusal.
    /// </summary>
    /// <param name="looked">The servers tried, for the "not found" message.</param>
    public static SqlTarget? FindTarget(string? server, string? database, SqlAdmin? admin, out string looked)
    {
        var servers = string.IsNullOrWhiteSpace(server) ? ["localhost", @".\SQLEXPRESS"] : new[] { server.Trim() };
        looked = string.Join(", ", servers);

        SqlException? lastError = null, refused = null;
        var reached = false;
        foreach (var candidate in servers)
        {
            try
            {
                using var connection = Open(candidate, "master", admin);
                reached = true;
                if (FindDatabase(connection, database) is { } name)
                    return new SqlTarget(candidate, name);
            }
            catch (SqlException ex)
            {
                // Below class 20 the server itself answered (a login refused, say): it was reached,
                // and its answer is what the caller needs to hear.
                if (ex.Class < 20)
                    refused ??= ex;
                lastError = ex;
            }
        }

        if (refused is not null)
            throw refused;
        if (!reached && lastError is not null)
            throw lastError;
        return null;
    }

    /// <summary>
    /// Creates the read-only login, or gives it a new password when it exists, maps it into the
    /// target database and adds it to db_datareader. SQL errors reach the caller as SqlException.
    /// </summary>
    public static SqlAccess GrantReadAccess(SqlTarget target, SqlAdmin? admin)
    {
        var login = SqlSupport.QuoteIdentifier(ReaderLogin);
        // New each time, so setting SQL up again means a new password.
        var password = PairingRules.NewApiKey();

        bool existed;
        using (var master = Open(target.Server, "master", admin))
        {
            existed = Count(master, "SELECT COUNT(*) FROM sys.server_principals WHERE name = @name;") > 0;
            // DDL takes no parameters, so the password goes in as a literal with its quotes doubled.
            Execute(master, $"{(existed ? "ALTER" : "CREATE")} LOGIN {login} WITH PASSWORD = N'{password.Replace("'", "''")}';");
        }

        using (var database = Open(target.Server, target.Database, admin))
        {
            if (Count(database, "SELECT COUNT(*) FROM sys.database_principals WHERE name = @name;") == 0)
                Execute(database, $"CREATE USER {login} FOR LOGIN {login};");
            Execute(database, $"ALTER ROLE db_datareader ADD MEMBER {login};");
        }

        var connectionString = new SqlConnectionStringBuilder
        {
            DataSource = target.Server,
            InitialCatalog = target.Database,
            UserID = ReaderLogin,
            Password = password,
            TrustServerCertificate = true,
        }.ConnectionString;
        return new SqlAccess(connectionString,
            $"Read-only SQL login {ReaderLogin} {(existed ? "given a new password" : "created")}, reading {target.Database}");
    }

    /// <summary>As the admin SQL login, or as this Windows account when there is none; the server's certificate is trusted.</summary>
    private static SqlConnection Open(string server, string database, SqlAdmin? admin)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            TrustServerCertificate = true,
        };
        if (admin is null)
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = admin.User;
            builder.Password = admin.Password;
        }

        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The database given, if the server has it; else the first user database named CashRallato…,
    /// else the only user database there is.
    /// </summary>
    private static string? FindDatabase(SqlConnection connection, string? database)
    {
        using var command = connection.CreateCommand();
        if (!string.IsNullOrWhiteSpace(database))
        {
            command.CommandText = "SELECT name FROM sys.databases WHERE name = @name;";
            command.Parameters.AddWithValue("@name", database.Trim());
            return command.ExecuteScalar() as string;
        }

        // Ids 1 to 4 are master, tempdb, model and msdb.
        command.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name;";
        var names = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                names.Add(reader.GetString(0));
        return names.FirstOrDefault(n => n.StartsWith("CashRallato", StringComparison.OrdinalIgnoreCase))
               ?? (names.Count == 1 ? names[0] : null);
    }

    private static int Count(SqlConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@name", ReaderLogin);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void Execute(SqlConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
