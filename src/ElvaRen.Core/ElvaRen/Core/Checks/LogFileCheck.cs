using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Counts the occurrences of a search string in a text log, optionally ignoring case, and
/// evaluates the count against the configured threshold. A missing <c>SearchString</c> yields
/// Unknown; a missing log file yields Degraded.
/// </summary>
/// <remarks>
/// The file is opened sharing read and write, so a log another program is still writing is read
/// rather than skipped.
/// </remarks>
public sealed class LogFileCheck : MonitorCheckBase
{
    private readonly LogFileCheckOptions _options;
    private readonly ILogger<LogFileCheck> _logger;
    private readonly bool _hasThreshold;

    public LogFileCheck(LogFileCheckOptions options, ILogger<LogFileCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        // Without a Warn or Fail level the summary leaves out the threshold's reason.
        _hasThreshold = options.Threshold.Warn.HasValue || options.Threshold.Fail.HasValue;
    }

    public override string Name => _options.Name;
    public override string Type => "log-file";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        // This guard must come first: with an empty search, IndexOf keeps returning the same
        // index, and the counting loop would never end.
        if (string.IsNullOrEmpty(_options.SearchString))
        {
            return Report(CheckStatus.Unknown, $"No SearchString configured for '{Name}'.", new { Search = _options.SearchString });
        }

        var path = PathTemplate.Resolve(_options.Path);
        var fileName = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            // A missing file is always Degraded here, unlike the delimited check's configurable
            // choice.
            return Report(CheckStatus.Degraded, $"Log file not found: {path}", new { Path = path, FileName = fileName, Exists = false });
        }

        var count = await CountOccurrencesAsync(path, _options.SearchString, _options.IgnoreCase, ct).ConfigureAwait(false);
        var threshold = _options.Threshold.Evaluate(count);
        var summary = _hasThreshold
            ? $"Found {count} occurrence(s) of \"{_options.SearchString}\" in {fileName} — {threshold.Reason}."
            : $"Found {count} occurrence(s) of \"{_options.SearchString}\" in {fileName}.";

        _logger.LogDebug("{Check}: {Summary}", Name, summary);

        return Report(threshold.Status, summary, new
        {
            Path = path,
            FileName = fileName,
            Search = _options.SearchString,
            Matches = count
        });
    }

    private static async Task<long> CountOccurrencesAsync(string path, string search, bool ignoreCase, CancellationToken ct)
    {
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // A long, so a huge log cannot overflow the count.
        long count = 0;

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
        {
            var index = 0;
            // Matches are counted without overlap and within one line: "aa" in "aaaa" counts 2,
            // and text split across a line break never matches.
            while ((index = line.IndexOf(search, index, comparison)) >= 0)
            {
                count++;
                index += search.Length;
            }
        }

        return count;
    }
}
