namespace ElvaRen.Core.Checks;

/// <summary>
/// The outcome of running a check once.
/// </summary>
public sealed record CheckResult
{
    /// <summary>The check's configured name (e.g. the log file label).</summary>
    public required string CheckName { get; init; }

    /// <summary>The check type key (e.g. "cpu", "log-file").</summary>
    public required string CheckType { get; init; }

    /// <summary>The outcome status.</summary>
    public required CheckStatus Status { get; init; }

    /// <summary>The one-line summary.</summary>
    public string? Summary { get; init; }

    /// <summary>The detail as JSON.</summary>
    public string? DetailsJson { get; init; }

    /// <summary>How long the check took, in milliseconds.</summary>
    public double DurationMs { get; init; }

    /// <summary>When the check completed — UTC.</summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}
