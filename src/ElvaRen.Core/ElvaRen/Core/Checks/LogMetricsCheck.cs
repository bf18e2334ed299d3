using System.Text.Json;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Reads a metrics log of JSON lines, each with a <c>time</c> field, and over the last
/// WindowMinutes sums the numeric <c>AlertField</c> — or counts the lines when no AlertField is
/// set. That value is evaluated against the configured threshold. A missing log file yields
/// Degraded.
/// </summary>
/// <remarks>
/// The file is opened sharing read and write, so a log another program is still writing is read
/// rather than skipped.
/// </remarks>
public sealed class LogMetricsCheck : MonitorCheckBase
{
    private readonly LogMetricsCheckOptions _options;
    private readonly ILogger<LogMetricsCheck> _logger;
    private readonly bool _hasThreshold;

    public LogMetricsCheck(LogMetricsCheckOptions options, ILogger<LogMetricsCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        _hasThreshold = options.Threshold.Warn.HasValue || options.Threshold.Fail.HasValue;
    }

    public override string Name => _options.Name;
    public override string Type => "log-metrics";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var path = PathTemplate.Resolve(_options.Path);
        var fileName = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            // A missing file is always Degraded, as in the log-file check.
            return Report(CheckStatus.Degraded, $"Log file not found: {path}", new { Path = path, FileName = fileName, Exists = false });
        }

        var alertField = string.IsNullOrWhiteSpace(_options.AlertField) ? null : _options.AlertField;
        // The window is at least one minute.
        var windowMinutes = Math.Max(1, _options.WindowMinutes);
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-windowMinutes);
        var lines = 0;
        double value = 0;

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
        {
            if (!TryParseLine(line, alertField, out var when, out var alerts) || when < cutoff)
            {
                continue; // not a metrics line, or before the window
            }
            lines++;
            value += alerts;
        }

        var threshold = _options.Threshold.Evaluate(value);
        var measured = alertField is null
            ? $"{lines} line(s)"
            : $"{value:0.##} {alertField} over {lines} line(s)";
        var summary = _hasThreshold
            ? $"{measured} in the last {windowMinutes} min — {threshold.Reason}."
            : $"{measured} in the last {windowMinutes} min.";

        _logger.LogDebug("{Check}: {Summary}", Name, summary);

        return Report(threshold.Status, summary, new
        {
            Path = path,
            FileName = fileName,
            WindowMinutes = windowMinutes,
            AlertField = alertField,
            Lines = lines,
            Value = value
        });
    }

    /// <summary>
    /// Reads one line as a JSON object with a <c>time</c> field. <paramref name="alerts"/> is the
    /// line's numeric alert field (0 when it has none), or 1 when no field is named, so the sum
    /// counts lines.
    /// </summary>
    private static bool TryParseLine(string line, string? alertField, out DateTimeOffset when, out double alerts)
    {
        alerts = 0;
        using var document = LogJsonCheck.ParseTimed(line, "time", out when);
        if (document is null)
        {
            return false;
        }

        if (alertField is null)
        {
            alerts = 1;
        }
        else if (document.RootElement.TryGetProperty(alertField, out var field) && field.ValueKind == JsonValueKind.Number)
        {
            alerts = field.GetDouble();
        }
        return true;
    }
}
