using CyteVel.Common;

namespace ElvaRen.Core.Configuration;

/// <summary>
/// The monitor catalog: which services, files, and system counters this agent watches, and at
/// what thresholds.
/// </summary>
public sealed class MonitorOptions
{
    /// <summary>
    /// This matches the section name that AgentConfig.Parse binds.
    /// </summary>
    public const string SectionName = "Monitor";

    /// <summary>Ignored since 2.0: history is always kept in <c>&lt;data folder&gt;\history.db</c>. Retained so old configs validate.</summary>
    [Obsolete("Ignored since 2.0: history is always <data folder>\\history.db.")]
    public string StoragePath { get; set; }

    /// <summary>How many days of history are kept.</summary>
    public int HistoryDays { get; set; } = 30;

    /// <summary>
    /// Lists start empty, so a config that leaves a section out runs no checks of that kind, and
    /// the lists are never null by default.
    /// </summary>
    public List<WindowsServiceCheckOptions> WindowsServiceChecks { get; set; } = [];

    public List<LogFileCheckOptions> LogFileChecks { get; set; } = [];

    public List<LogMetricsCheckOptions> LogMetricsChecks { get; set; } = [];

    /// <summary>Application log files whose lines are one self-contained JSON object each.</summary>
    public List<LogJsonCheckOptions> LogJsonChecks { get; set; } = [];

    /// <summary>Application log files whose lines split on a literal delimiter into fixed columns.</summary>
    public List<LogDelimitedCheckOptions> LogDelimitedChecks { get; set; } = [];

    /// <summary>Service-events archives.</summary>
    public List<ServiceEventsCheckOptions> ServiceEventsChecks { get; set; } = [];

    /// <summary>IP address checks across this machine's interfaces.</summary>
    public List<IpCheckOptions> IpChecks { get; set; } = [];

    /// <summary>File version checks.</summary>
    public List<VersionCheckOptions> VersionChecks { get; set; } = [];

    public List<SqlCheckOptions> SqlChecks { get; set; } = [];

    public List<SqlFreshnessCheckOptions> SqlFreshnessChecks { get; set; } = [];

    public List<SqlValueCheckOptions> SqlValueChecks { get; set; } = [];

    public List<SqlTableCheckOptions> SqlTableChecks { get; set; } = [];

    public List<SqlFreshnessGroupOptions> SqlFreshnessGroups { get; set; } = [];

    public SystemMetricsOptions SystemMetrics { get; set; } = new();
}

/// <summary>Sampled system counters (CPU, memory, disk).</summary>
public sealed class SystemMetricsOptions
{
    /// <summary>How often counters are sampled.</summary>
    public int IntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Each metric is on by default, but nothing is collected unless the master Enabled is set.
    /// </summary>
    public SystemMetricOptions Cpu { get; set; } = new();

    public SystemMetricOptions Memory { get; set; } = new();

    public SystemMetricOptions Disk { get; set; } = new();

    /// <summary>Master switch for CPU/Memory/Disk collection. Off by default.</summary>
    public bool Enabled { get; set; }
}

/// <summary>Per-metric on/off and threshold for system counters.</summary>
public sealed class SystemMetricOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The default threshold sets neither Warn nor Fail, so it reports healthy until a level is
    /// configured.
    /// </summary>
    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}
