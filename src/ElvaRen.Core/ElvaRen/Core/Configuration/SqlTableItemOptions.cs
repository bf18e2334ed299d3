namespace ElvaRen.Core.Configuration;

/// <summary>A SQL Server query check: a table or query to run on a schedule, with optional
/// per-item overrides and a freshness guard.</summary>
public sealed class SqlTableItemOptions
{
    /// <summary>Display name, e.g. "Tracking tables".</summary>
    public string Name { get; set; } = "";

    /// <summary>The query this item runs.</summary>
    public string Query { get; set; } = "";

    /// <summary>The most rows returned and reported.</summary>
    public int MaxRows { get; set; } = 100;

    /// <summary>When this item's query runs again, in seconds; null means the check's
    /// "IntervalSeconds".</summary>
    public int? IntervalSeconds { get; set; }

    /// <summary>When this item's query times out and is stopped, in seconds; null means the
    /// check's "TimeoutSeconds".</summary>
    public int? TimeoutSeconds { get; set; }

    /// <summary>The threshold that decides whether this item is healthy.</summary>
    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };

    /// <summary>A guard against a table whose newest date has stopped moving or is wrong.</summary>
    public TableFreshnessOptions Freshness { get; set; }
}

/// <summary>The guard on a check row's newest date: reports how old the newest entry is.</summary>
public sealed class TableFreshnessOptions
{
    /// <summary>The column holding a row's date; empty turns the guard off.</summary>
    public string TimestampColumn { get; set; } = "";

    /// <summary>Degraded from this age (minutes).</summary>
    public double WarnMinutes { get; set; }

    /// <summary>Down from this age (minutes).</summary>
    public double FailMinutes { get; set; }

    /// <summary>The stored dates are UTC rather than local server time.</summary>
    public bool TimestampIsUtc { get; set; }

    /// <summary>A date this many days ahead of now is not read as a genuine reading.</summary>
    public int BadDateAfterDays { get; set; } = 365;
}
