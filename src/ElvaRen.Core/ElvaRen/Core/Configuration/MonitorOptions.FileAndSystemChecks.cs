/*
 * Settings classes that the strict config binding fills for Windows-service, search-string log and
 * log-metrics checks. Each one takes a name and a polling interval from the shared abstract base,
 * and both log checks start with a greater-than threshold.
 */
using CyteVel.Common;

namespace ElvaRen.Core.Configuration;

public abstract class CheckOptionsBase
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Sixty seconds applies whenever the config leaves the interval out.
    /// </summary>
    public int IntervalSeconds { get; set; } = 60;
}

public sealed class WindowsServiceCheckOptions : CheckOptionsBase
{
    /// <summary>The Windows service's name.</summary>
    public string ServiceName { get; set; } = "";

    public int GraceSeconds { get; set; } = 30;
}

public sealed class LogFileCheckOptions : CheckOptionsBase
{
    public string Path { get; set; } = "";

    public string SearchString { get; set; } = "";

    public bool IgnoreCase { get; set; } = true;

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}

public sealed class LogMetricsCheckOptions : CheckOptionsBase
{
    public string Path { get; set; } = "";

    public int WindowMinutes { get; set; } = 60;

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };

    /// <summary>Field name in the metrics that counts alerts.</summary>
    public string AlertField { get; set; }
}
