namespace ElvaRen.Core.Checks;

/// <summary>
/// A single monitor check.
/// </summary>
public interface IMonitorCheck
{
    /// <summary>Stable display name for this check instance.</summary>
    string Name { get; }

    /// <summary>Machine-friendly type discriminator, e.g. "windows-service", "sql-value", "versions".</summary>
    string Type { get; }

    /// <summary>How often <see cref="ExecuteAsync"/> should be called.</summary>
    TimeSpan Interval { get; }

    /// <summary>Runs the check once and returns its result.</summary>
    Task<CheckResult> ExecuteAsync(CancellationToken ct);
}
