namespace ElvaRen.Core.Setup;

/// <summary>A SQL Server instance holding the CashRallato database.</summary>
public sealed record SqlTarget(string Server, string Database);

/// <summary>Credentials that can create the read-only login. Null on a PC where Windows auth is a sysadmin.</summary>
public sealed record SqlAdmin(string User, string Password);

/// <summary>
/// The connection string for the read-only login, plus a line describing it for the setup report.
/// </summary>
public sealed record SqlAccess(string ConnectionString, string Description);
