using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Reads a log whose lines are each one JSON object and reports the entries that fall inside a
/// recent window, by the time in each line's <c>TimeField</c>. The count is evaluated against the
/// configured threshold; entries dated more than a day in the future are left out, counted and
/// mark the check Degraded. A missing file is Healthy or Degraded, as configured.
/// </summary>
/// <remarks>
/// The file is opened sharing read and write, so a log another program is still writing is read
/// rather than skipped.
/// </remarks>
public sealed class LogJsonCheck : MonitorCheckBase
{
    private readonly LogJsonCheckOptions _options;
    private readonly ILogger<LogJsonCheck> _logger;
    private readonly string[] _columns;

    public LogJsonCheck(LogJsonCheckOptions options, ILogger<LogJsonCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        // The time always comes first, then the configured fields in their order.
        _columns = [options.TimeField, .. options.Fields];
    }

    public override string Name => _options.Name;
    public override string Type => "log-json";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var path = PathTemplate.Resolve(_options.Path);
        var fileName = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            var missingStatus = _options.MissingFileIsHealthy ? CheckStatus.Healthy : CheckStatus.Degraded;
            return Report(missingStatus, $"Log file not found: {path}", new { Path = path, FileName = fileName, Exists = false });
        }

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
            if (!TryParseLine(line, out var when, out var row))
            {
                continue; // not a JSON object, or no time in it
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
            matches.Add((when, row));
        }

        var (status, summary, details) = LogDelimitedCheck.WindowResult(matches, futureEntries, _options.WindowHours, _options.MaxRows, _options.Threshold, path, fileName, _columns);
        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        return Report(status, summary, details);
    }

    /// <summary>
    /// Reads one line as a JSON object. False when it isn't one or its time field is missing or
    /// not a date; otherwise the time, and the row with the time first in local time.
    /// </summary>
    private bool TryParseLine(string line, out DateTimeOffset when, out string[] row)
    {
        row = [];
        using var document = ParseTimed(line, _options.TimeField, out when);
        if (document is null)
        {
            return false;
        }

        var root = document.RootElement;
        row = new string[_columns.Length];
        row[0] = when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // A field missing from the line is an empty cell; a non-string value keeps its JSON text.
        for (var i = 1; i < row.Length; i++)
        {
            row[i] = !root.TryGetProperty(_columns[i], out var value) ? ""
                : value.ValueKind == JsonValueKind.String ? value.GetString()!
                : value.ValueKind == JsonValueKind.Null ? ""
                : value.GetRawText();
        }
        return true;
    }

    /// <summary>
    /// One log line as a JSON object with its time, or null when it isn't one or its time field is
    /// missing or not a date. The caller disposes the document. Shared with the log-metrics check.
    /// </summary>
    internal static JsonDocument? ParseTimed(string line, string timeField, out DateTimeOffset when)
    {
        when = default;
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            return null;
        }

        var root = document.RootElement;
        // A time with no offset is read as this machine's local time.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(timeField, out var time)
            && time.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(time.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out when))
        {
            return document;
        }

        document.Dispose();
        return null;
    }
}
