using CyteVel.Common;

namespace ElvaRen.Core.Configuration;

/// <summary>
/// A log check whose lines are each a self-contained JSON object; <see cref="TimeField"/> names
/// the field carrying each line's timestamp.
/// </summary>
public sealed class LogJsonCheckOptions : CheckOptionsBase
{
    public string Path { get; set; } = "";

    /// <summary>The JSON key holding each line's timestamp.</summary>
    public string TimeField { get; set; } = "time";

    /// <summary>
    /// 72 hours is the last three days.
    /// </summary>
    public int WindowHours { get; set; } = 72;

    public string[] Fields { get; set; } = [];

    public int MaxRows { get; set; } = 100;

    /// <summary>Whether a log file not existing yet counts as healthy.</summary>
    public bool MissingFileIsHealthy { get; set; } = true;

    /// <summary>
    /// With no Warn or Fail set, this threshold never leaves healthy.
    /// </summary>
    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}

/// <summary>
/// A log check whose lines split on a literal <see cref="Delimiter"/> into fixed positional
/// columns; the time column is parsed with <see cref="TimeFormat"/>.
/// </summary>
public sealed class LogDelimitedCheckOptions : CheckOptionsBase
{
    /// <summary>
    /// The default delimiter includes the spaces on both sides, so "a - b" splits and "a-b" does
    /// not.
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>The literal separator between columns.</summary>
    public string Delimiter { get; set; } = " - ";

    /// <summary>A .NET custom date/time format string.</summary>
    public string TimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

    /// <summary>The expected column names, in order.</summary>
    public string[] Columns { get; set; } = [];

    public int WindowHours { get; set; } = 72;

    public int MaxRows { get; set; } = 100;

    /// <summary>Whether a log file not existing yet counts as healthy.</summary>
    public bool MissingFileIsHealthy { get; set; } = true;

    /// <summary>Whether the logged times are UTC.</summary>
    public bool TimeIsUtc { get; set; }

    public MetricThreshold Threshold { get; set; } = new() { Operator = ThresholdOperator.GreaterThan };
}

/// <summary>
/// A service-events log, one service snapshot per line, with an optional archive beside it.
/// </summary>
public sealed class ServiceEventsCheckOptions : CheckOptionsBase
{
    public string Path { get; set; } = "";

    /// <summary>A .NET custom date/time format string.</summary>
    public string TimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Hours are a double, so fractions such as 0.5 are allowed. The default of 168 is one week.
    /// </summary>
    public double WindowHours { get; set; } = 168d;

    public double MidHandlingStaleMinutes { get; set; } = 10d;

    public double UserStopEscalateHours { get; set; } = 4d;

    public string MonitorServiceName { get; set; } = "(monitor)";

    public int MaxRows { get; set; } = 200;

    /// <summary>Whether a log file not existing yet counts as healthy.</summary>
    public bool MissingFileIsHealthy { get; set; } = true;

    public bool ReadArchive { get; set; } = true;

    /// <summary>
    /// Null by default.
    /// </summary>
    public string ArchivePath { get; set; }

    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public double StaleLogHours { get; set; }
}
