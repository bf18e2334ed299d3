namespace ElvaRen.Core.Configuration;

/// <summary>
/// This check uses its own greater-than fields instead of a MetricThreshold. Its ConnectionString
/// is protected on save like every other ConnectionString.
/// </summary>
public sealed class SqlCheckOptions : CheckOptionsBase
{
    /// <summary>An ADO.NET connection string; its password is protected in place.</summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// The default query selects a constant, so it needs no table.
    /// </summary>
    public string Query { get; set; } = "SELECT 1";

    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Optional warn threshold: a numeric observed value greater than this warns.</summary>
    public double? WarnIfGreaterThan { get; set; }

    /// <summary>Optional fail threshold: a numeric observed value greater than this fails.</summary>
    public double? FailIfGreaterThan { get; set; }
}

/// <summary>
/// Age of the newest timestamp in one SQL Server table or view.
/// </summary>
public sealed class SqlFreshnessCheckOptions : CheckOptionsBase
{
    /// <summary>An ADO.NET connection string; its password is protected in place.</summary>
    public string ConnectionString { get; set; } = "";

    public string Table { get; set; } = "";

    public string TimestampColumn { get; set; } = "";

    public string WhereClause { get; set; }

    /// <summary>
    /// Unset, this takes the enum's default value.
    /// </summary>
    public TimestampAggregate Aggregate { get; set; }

    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public int TopRows { get; set; }

    /// <summary>
    /// The type name is fully qualified because this property is also called AgeUnit.
    /// </summary>
    public AgeUnit AgeUnit { get; set; } = ElvaRen.Core.Configuration.AgeUnit.Minutes;

    public bool TimestampIsUtc { get; set; } = true;

    public bool EmptyResultIsHealthy { get; set; } = true;

    public int TimeoutSeconds { get; set; } = 30;

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };

    public bool FlagFutureTimestamps { get; set; } = true;

    /// <summary>
    /// Defaults to 365 days.
    /// </summary>
    public int BadDateAfterDays { get; set; } = 365;
}

/// <summary>
/// Several tables checked with one connection string and one interval.
/// </summary>
public sealed class SqlFreshnessGroupOptions
{
    /// <summary>An ADO.NET connection string; one credential set for the whole group.</summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// The group's settings are the fallback for each table whose nullable override is left null.
    /// </summary>
    public AgeUnit AgeUnit { get; set; } = ElvaRen.Core.Configuration.AgeUnit.Minutes;

    public bool TimestampIsUtc { get; set; } = true;

    public bool EmptyResultIsHealthy { get; set; } = true;

    public bool FlagFutureTimestamps { get; set; } = true;

    public int BadDateAfterDays { get; set; } = 365;

    /// <summary>
    /// The group defaults to 300 seconds, not the 60 of a single check, because it does not derive
    /// from CheckOptionsBase.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;

    public int TimeoutSeconds { get; set; } = 30;

    public List<SqlFreshnessTableOptions> Tables { get; set; } = [];

    public List<SqlValueTableOptions> ValueChecks { get; set; } = [];

    public List<SqlTableItemOptions> TableChecks { get; set; } = [];
}

/// <summary>One table within a <see cref="SqlFreshnessGroupOptions"/>.</summary>
public sealed class SqlFreshnessTableOptions
{
    public string Name { get; set; } = "";

    public string Table { get; set; } = "";

    public string TimestampColumn { get; set; } = "";

    public string WhereClause { get; set; }

    public TimestampAggregate Aggregate { get; set; }

    public int TopRows { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.AgeUnit"/>; <c>null</c> inherits the group's own value.</summary>
    public AgeUnit? AgeUnit { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.TimestampIsUtc"/>; <c>null</c> inherits the group's own value.</summary>
    public bool? TimestampIsUtc { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.EmptyResultIsHealthy"/>; <c>null</c> inherits the group's own value.</summary>
    public bool? EmptyResultIsHealthy { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.FlagFutureTimestamps"/>; <c>null</c> inherits the group's own value.</summary>
    public bool? FlagFutureTimestamps { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.BadDateAfterDays"/>; <c>null</c> inherits the group's own value.</summary>
    public int? BadDateAfterDays { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.IntervalSeconds"/>; <c>null</c> inherits the group's own value.</summary>
    public int? IntervalSeconds { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.TimeoutSeconds"/>; <c>null</c> inherits the group's own value.</summary>
    public int? TimeoutSeconds { get; set; }

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}

/// <summary>A single value read from one SQL Server table.</summary>
public sealed class SqlValueCheckOptions : CheckOptionsBase
{
    /// <summary>An ADO.NET connection string; its password is protected in place.</summary>
    public string ConnectionString { get; set; } = "";

    public string Table { get; set; } = "";

    public string Column { get; set; } = "";

    public string WhereClause { get; set; }

    /// <summary>
    /// Query is null by default.
    /// </summary>
    public string Query { get; set; }

    public ValueAggregate Aggregate { get; set; }

    public int TimeoutSeconds { get; set; } = 30;

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}

/// <summary>
/// One table's single value within a <see cref="SqlFreshnessGroupOptions.ValueChecks"/> group.
/// </summary>
public sealed class SqlValueTableOptions
{
    public string Name { get; set; } = "";

    public string Table { get; set; } = "";

    public string Column { get; set; } = "";

    public string Query { get; set; }

    public ValueAggregate Aggregate { get; set; }

    public string WhereClause { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.IntervalSeconds"/>; <c>null</c> inherits the group's own value.</summary>
    public int? IntervalSeconds { get; set; }

    /// <summary>Per-table override of <see cref="SqlFreshnessGroupOptions.TimeoutSeconds"/>; <c>null</c> inherits the group's own value.</summary>
    public int? TimeoutSeconds { get; set; }

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}

/// <summary>
/// A SQL table check.
/// </summary>
public sealed class SqlTableCheckOptions : CheckOptionsBase
{
    /// <summary>
    /// Null unless configured.
    /// </summary>
    public TableFreshnessOptions Freshness { get; set; }

    /// <summary>An ADO.NET connection string; its password is protected in place.</summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// Unlike SqlCheckOptions, this query defaults to empty, not to a constant select.
    /// </summary>
    public string Query { get; set; } = "";

    public int TimeoutSeconds { get; set; } = 30;

    public int MaxRows { get; set; } = 100;

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}
