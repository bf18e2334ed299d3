/*
 * Builds the live list of monitor checks from the configured options, one instance per configured
 * entry, each with a logger typed to its own class. Non-SQL checks are built straight from their
 * options. The system metrics are added only when both the SystemMetrics section and that metric
 * are enabled. Every SQL connection string goes through Reveal first; if it cannot be revealed, or
 * its password is still a placeholder, a ConfigErrorCheck carrying the message takes the check's
 * place, so the problem still shows up as a check. Freshness groups share one connection string
 * across their table, value and table checks, with per-item settings overriding the group's
 * defaults.
 */
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Checks;
using ElvaRen.Core.Configuration;


namespace ElvaRen.Core;


/// <summary>
/// Turns the configured checks into the live set.
/// </summary>
public static class CheckFactory
{
    /// <summary>
    /// The method is marked Windows-only, so the platform compatibility analyzer warns about calls
    /// that are not guarded for Windows.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static System.Collections.Generic.List<IMonitorCheck> Create(
        MonitorOptions options, CheckContext context, ILoggerFactory loggerFactory)
    {
        var checks = new System.Collections.Generic.List<IMonitorCheck>();

        foreach (var check in options.WindowsServiceChecks)
            checks.Add(new WindowsServiceCheck(check, loggerFactory.CreateLogger<WindowsServiceCheck>()));

        foreach (var check in options.LogFileChecks)
            checks.Add(new LogFileCheck(check, loggerFactory.CreateLogger<LogFileCheck>()));

        foreach (var check in options.LogMetricsChecks)
            checks.Add(new LogMetricsCheck(check, loggerFactory.CreateLogger<LogMetricsCheck>()));

        foreach (var check in options.LogJsonChecks)
            checks.Add(new LogJsonCheck(check, loggerFactory.CreateLogger<LogJsonCheck>()));

        foreach (var check in options.LogDelimitedChecks)
            checks.Add(new LogDelimitedCheck(check, loggerFactory.CreateLogger<LogDelimitedCheck>()));

        foreach (var check in options.ServiceEventsChecks)
            checks.Add(new ServiceEventsCheck(check, loggerFactory.CreateLogger<ServiceEventsCheck>()));

        foreach (var check in options.IpChecks)
            checks.Add(new IpAddressCheck(check, context.CheckStateFolder, loggerFactory.CreateLogger<IpAddressCheck>()));

        foreach (var check in options.VersionChecks)
            checks.Add(new VersionCheck(check, loggerFactory.CreateLogger<VersionCheck>()));

        var system = options.SystemMetrics;
        if (system.Enabled)
        {
            // CPU, memory and disk all use the section-wide IntervalSeconds, not an interval of
            // their own.
            if (system.Cpu.Enabled) checks.Add(new CpuCheck(system.Cpu, system.IntervalSeconds, loggerFactory.CreateLogger<CpuCheck>()));
            if (system.Memory.Enabled) checks.Add(new MemoryCheck(system.Memory, system.IntervalSeconds, loggerFactory.CreateLogger<MemoryCheck>()));
            if (system.Disk.Enabled) checks.Add(new DiskCheck(system.Disk, system.IntervalSeconds, loggerFactory.CreateLogger<DiskCheck>()));
        }

        foreach (var check in options.SqlChecks)
        {
            // A failed Reveal does not stop the loop; each SQL check is judged on its own
            // connection string.
            if (Reveal(context, check.ConnectionString, out var revealed, out var error))
            {
                // This writes the revealed string back into the caller's options object, so after
                // Create returns that option holds the decrypted connection string rather than the
                // stored one.
                check.ConnectionString = revealed;
                checks.Add(new SqlQueryCheck(check, loggerFactory.CreateLogger<SqlQueryCheck>()));
            }
            else
            {
                // The error check keeps the failed check's name and interval and gets the kind
                // "sql-query", so it replaces the real check one for one.
                checks.Add(new ConfigErrorCheck(check.Name, "sql-query", error, check.IntervalSeconds));
            }
        }

        foreach (var check in options.SqlFreshnessChecks)
        {
            if (Reveal(context, check.ConnectionString, out var revealed, out var error))
            {
                check.ConnectionString = revealed;
                checks.Add(new SqlFreshnessCheck(check, loggerFactory.CreateLogger<SqlFreshnessCheck>()));
            }
            else
            {
                checks.Add(new ConfigErrorCheck(check.Name, "sql-freshness", error, check.IntervalSeconds));
            }
        }

        foreach (var check in options.SqlValueChecks)
        {
            if (Reveal(context, check.ConnectionString, out var revealed, out var error))
            {
                check.ConnectionString = revealed;
                checks.Add(new SqlValueCheck(check, loggerFactory.CreateLogger<SqlValueCheck>()));
            }
            else
            {
                checks.Add(new ConfigErrorCheck(check.Name, "sql-value", error, check.IntervalSeconds));
            }
        }

        foreach (var check in options.SqlTableChecks)
        {
            if (Reveal(context, check.ConnectionString, out var revealed, out var error))
            {
                check.ConnectionString = revealed;
                checks.Add(new SqlTableCheck(check, loggerFactory.CreateLogger<SqlTableCheck>()));
            }
            else
            {
                checks.Add(new ConfigErrorCheck(check.Name, "sql-table", error, check.IntervalSeconds));
            }
        }

        foreach (var group in options.SqlFreshnessGroups)
        {
            // Reveal runs once per group, so a single bad group connection string turns every
            // table, value and table check in that group into error checks.
            if (Reveal(context, group.ConnectionString, out var revealed, out var error))
            {
                foreach (var table in group.Tables)
                {
                    // Nullable item settings fall back to the group's value; for example, a table
                    // with AgeUnit null in a group with AgeUnit "minutes" gets "minutes".
                    // Threshold, Aggregate, WhereClause and TopRows come from the table alone,
                    // with no group fallback.
                    var check = new SqlFreshnessCheckOptions
                    {
                        Name = table.Name, ConnectionString = revealed,
                        Table = table.Table, TimestampColumn = table.TimestampColumn,
                        WhereClause = table.WhereClause, Aggregate = table.Aggregate,
                        TopRows = table.TopRows,
                        AgeUnit = table.AgeUnit ?? group.AgeUnit,
                        TimestampIsUtc = table.TimestampIsUtc ?? group.TimestampIsUtc,
                        EmptyResultIsHealthy = table.EmptyResultIsHealthy ?? group.EmptyResultIsHealthy,
                        FlagFutureTimestamps = table.FlagFutureTimestamps ?? group.FlagFutureTimestamps,
                        BadDateAfterDays = table.BadDateAfterDays ?? group.BadDateAfterDays,
                        Threshold = table.Threshold,
                        IntervalSeconds = table.IntervalSeconds ?? group.IntervalSeconds,
                        TimeoutSeconds = table.TimeoutSeconds ?? group.TimeoutSeconds,
                    };
                    checks.Add(new SqlFreshnessCheck(check, loggerFactory.CreateLogger<SqlFreshnessCheck>()));
                }
                foreach (var value in group.ValueChecks)
                {
                    // Value checks inherit only the interval and timeout from the group; every
                    // other setting comes from the item.
                    var check = new SqlValueCheckOptions
                    {
                        Name = value.Name, ConnectionString = revealed, Query = value.Query,
                        Table = value.Table, Column = value.Column, Aggregate = value.Aggregate,
                        WhereClause = value.WhereClause, Threshold = value.Threshold,
                        IntervalSeconds = value.IntervalSeconds ?? group.IntervalSeconds,
                        TimeoutSeconds = value.TimeoutSeconds ?? group.TimeoutSeconds,
                    };
                    checks.Add(new SqlValueCheck(check, loggerFactory.CreateLogger<SqlValueCheck>()));
                }
                foreach (var item in group.TableChecks)
                {
                    // Table checks likewise take only the interval and timeout from the group.
                    var check = new SqlTableCheckOptions
                    {
                        Name = item.Name, ConnectionString = revealed, Query = item.Query,
                        MaxRows = item.MaxRows, Threshold = item.Threshold,
                        Freshness = item.Freshness,
                        IntervalSeconds = item.IntervalSeconds ?? group.IntervalSeconds,
                        TimeoutSeconds = item.TimeoutSeconds ?? group.TimeoutSeconds,
                    };
                    checks.Add(new SqlTableCheck(check, loggerFactory.CreateLogger<SqlTableCheck>()));
                }
            }
            else
            {
                // On failure the same interval fallback is applied as on success, so the error
                // checks follow the schedule the real ones would have had.
                foreach (var table in group.Tables)
                    checks.Add(new ConfigErrorCheck(table.Name, "sql-freshness", error, table.IntervalSeconds ?? group.IntervalSeconds));
                foreach (var value in group.ValueChecks)
                    checks.Add(new ConfigErrorCheck(value.Name, "sql-value", error, value.IntervalSeconds ?? group.IntervalSeconds));
                foreach (var item in group.TableChecks)
                    checks.Add(new ConfigErrorCheck(item.Name, "sql-table", error, item.IntervalSeconds ?? group.IntervalSeconds));
            }
        }

        // The list holds the checks in the order of the option lists above, with error checks
        // sitting where their real checks would have been.
        return checks;
    }


    /// <summary>
    /// Turn a stored connection string into what SQL Server expects. Returns false (with a
    /// message for the error card) when that can't be done or the password is still a placeholder.
    /// </summary>
    private static bool Reveal(CheckContext context, string connectionString, out string revealed, out string error)
    {
        // The try covers both the host's reveal function and the password parsing, so any
        // exception from either becomes a false return carrying that exception's message.
        try
        {
            revealed = context.RevealConnectionString(connectionString);
            // The placeholder test is made on the revealed string, so a stored string that reveals
            // cleanly but still holds the placeholder password fails here.
            if (ConnectionStringSecrets.IsPlaceholder(ConnectionStringSecrets.GetPassword(revealed)))
            {
                error = "SQL access isn't set up on this PC yet. Run Install-Service.bat again " +
                        "as a Windows account that is a sysadmin on its SQL Server (it repairs), " +
                        "or add -SqlServer/-SqlDatabase if SQL is elsewhere.";
                return false;
            }
            // On success the error is empty; callers read it only when Reveal returns false.
            error = "";
            return true;
        }
        catch (System.Exception ex)
        {
            // On an exception, revealed is set to the stored string only because an out parameter
            // must be assigned; the callers above use it only when Reveal returns true.
            revealed = connectionString;
            error = ex.Message;
            return false;
        }
    }
}
