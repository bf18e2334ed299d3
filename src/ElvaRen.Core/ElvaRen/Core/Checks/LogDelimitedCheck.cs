using System.Globalization;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Reads a delimited (CSV) log file and reports the rows that fall inside a recent window — the
/// file's own timestamps, so this works on a log from any machine. The count is evaluated against
/// the configured threshold; entries dated more than a day in the future are left out, counted and
/// mark the check Degraded. A missing file is Healthy or Degraded, as configured.
/// </summary>
/// <remarks>
/// The file is opened sharing read and write, so a log another program is still writing is read
/// rather than skipped.
/// </remarks>
public sealed class LogDelimitedCheck : MonitorCheckBase
{
    private static readonly string[] DefaultColumns = ["Time", "Service", "Message"];

    private readonly LogDelimitedCheckOptions _options;
    private readonly ILogger<LogDelimitedCheck> _logger;
    private readonly string[] _columns;

    public LogDelimitedCheck(LogDelimitedCheckOptions options, ILogger<LogDelimitedCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        // No configured columns means the default three.
        _columns = options.Columns is { Length: > 0 } ? options.Columns : DefaultColumns;
    }

    public override string Name => _options.Name;
    public override string Type => "log-delimited";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var path = PathTemplate.Resolve(_options.Path);
        var fileName = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            // How a missing file counts is configurable per check.
            var missingStatus = _options.MissingFileIsHealthy ? CheckStatus.Healthy : CheckStatus.Degraded;
            return Report(missingStatus, $"Log file not found: {path}", new { Path = path, FileName = fileName, Exists = false });
        }

        var columnCount = _columns.Length;
        // The window is at least one hour, so a WindowHours of 0 or -5 reads the last hour.
        var cutoff = DateTimeOffset.UtcNow.AddHours(-Math.Max(1, _options.WindowHours));
        // An event dated past this point is a bad date, not a recent event.
        var futureCutoff = DateTimeOffset.UtcNow.AddDays(1);
        var futureEntries = 0;
        var matches = new List<(DateTimeOffset When, string[] Row)>();

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            // A capped number of columns, so a message containing the delimiter stays in one cell.
            var fields = line.Split(_options.Delimiter, columnCount);
            // A line with too few fields is dropped, not padded.
            if (fields.Length < columnCount)
            {
                continue; // not the delimited shape this check assumes
            }
            // The time must be in the first column.
            if (!TryParseTime(fields[0], out var when))
            {
                continue; // a header, or a line with no time at all
            }
            if (when < cutoff)
            {
                continue; // before the window
            }
            if (when > futureCutoff)
            {
                futureEntries++;
                continue; // a date in the future is a bad date, not a recent event
            }
            // The first column's time, rewritten in local time so rows read alike.
            var row = new string[columnCount];
            // Only the first column is rewritten. The rest are trimmed and kept as they are.
            row[0] = when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            for (var i = 1; i < columnCount; i++)
            {
                row[i] = fields[i].Trim();
            }
            matches.Add((when, row));
        }

        var (status, summary, details) = WindowResult(matches, futureEntries, _options.WindowHours, _options.MaxRows, _options.Threshold, path, fileName, _columns);
        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        return Report(status, summary, details);
    }

    /// <summary>
    /// The result for the entries found in the window: the count against the threshold, the newest
    /// rows first, and future-dated entries said and marked. Shared with the log-json check, which
    /// finds its entries in JSON lines.
    /// </summary>
    internal static (CheckStatus Status, string Summary, object Details) WindowResult(
        List<(DateTimeOffset When, string[] Row)> matches, int futureEntries, int windowHours, int maxRows,
        MetricThreshold metricThreshold, string path, string fileName, string[] columns)
    {
        // The window read, as at the cutoff: at least one hour.
        windowHours = Math.Max(1, windowHours);
        // Sorted only after the whole file is read, because file order is not taken to be time
        // order.
        matches.Sort((a, b) => b.When.CompareTo(a.When)); // newest first
        var hitCount = matches.Count;
        // Truncated compares against the raw MaxRows, while Take shows at least one row, so a
        // MaxRows of 0 still shows the newest row.
        var truncated = hitCount > maxRows;
        var rows = matches.Take(Math.Max(1, maxRows)).Select(m => m.Row).ToList();

        // The threshold sees every hit in the window, not just the rows shown.
        var threshold = metricThreshold.Evaluate(hitCount);
        var summary = metricThreshold.Warn.HasValue || metricThreshold.Fail.HasValue
            ? $"{hitCount} event(s) in the last {windowHours}h — {threshold.Reason}."
            : $"{hitCount} event(s) in the last {windowHours}h.";
        var status = threshold.Status;

        if (futureEntries > 0)
        {
            // Said plainly, with the count, rather than silently left out.
            summary += $" {futureEntries} event(s) dated more than a day in the future (a bad date) left out.";
            // Future dates lift only Healthy to Degraded and never lower a worse status.
            if (status == CheckStatus.Healthy)
            {
                status = CheckStatus.Degraded;
            }
        }

        return (status, summary, new
        {
            Path = path,
            FileName = fileName,
            WindowHours = windowHours,
            Count = hitCount,
            FutureEntries = futureEntries,
            Truncated = truncated,
            Columns = columns,
            Rows = rows
        });
    }

    private bool TryParseTime(string field, out DateTimeOffset when)
    {
        when = default;
        // The format must match exactly under the invariant culture. A line in any other format is
        // skipped like a header.
        if (!DateTime.TryParseExact(field.Trim(), _options.TimeFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return false;
        }
        // When TimeIsUtc is false, times are read as this machine's local time, so a file written
        // in another time zone shifts by the difference.
        var kind = _options.TimeIsUtc ? DateTimeKind.Utc : DateTimeKind.Local;
        when = new DateTimeOffset(DateTime.SpecifyKind(parsed, kind));
        return true;
    }
}
