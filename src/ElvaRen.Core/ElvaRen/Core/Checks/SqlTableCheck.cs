using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// SQL table check: reads the rows of a table and reports their count and how fresh a
/// timestamp column is.
/// </summary>
public sealed class SqlTableCheck : MonitorCheckBase
{
    private readonly SqlTableCheckOptions _options;
    private readonly ILogger<SqlTableCheck> _logger;

    public SqlTableCheck(SqlTableCheckOptions options, ILogger<SqlTableCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
    }

    public override string Name => _options.Name;
    public override string Type => "sql-table";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(_options.ConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = _options.Query;
        command.CommandTimeout = _options.TimeoutSeconds;

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        // Freshness is measured only when a timestamp column is named.
        var freshness = string.IsNullOrWhiteSpace(_options.Freshness?.TimestampColumn) ? null : _options.Freshness;
        var timeColumn = freshness is null ? -1 : reader.GetOrdinal(freshness.TimestampColumn);

        var rows = new List<string[]>();
        var truncated = false;
        var worstAge = double.NegativeInfinity;
        int overWarn = 0, overFail = 0;
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // One row past MaxRows is read only to learn that there were more.
            if (rows.Count >= _options.MaxRows)
            {
                truncated = true;
                break;
            }

            var row = new string[columns.Length];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = Stringify(reader.GetValue(i));
            }
            rows.Add(row);

            if (freshness is null || !TryAgeMinutes(reader.GetValue(timeColumn), freshness.TimestampIsUtc, out var age))
            {
                continue;
            }
            // A row dated too far ahead is a bad date, not a reading. A BadDateAfterDays of zero
            // or less turns that bound off.
            if (freshness.BadDateAfterDays > 0 && age < -freshness.BadDateAfterDays * 1440.0)
            {
                continue;
            }
            worstAge = Math.Max(worstAge, age);
            if (age > freshness.WarnMinutes) overWarn++;
            if (age > freshness.FailMinutes) overFail++;
        }

        var count = _options.Threshold.Evaluate(rows.Count);
        var (freshStatus, freshSummary) = EvaluateFreshness(freshness, worstAge, overWarn, overFail, rows.Count);
        // Relies on CheckStatus values rising with severity.
        var status = freshStatus > count.Status ? freshStatus : count.Status;
        var summary = $"{rows.Count} row(s){(truncated ? " (truncated)" : "")} — {count.Reason}.";
        if (freshSummary is not null)
        {
            summary += " " + freshSummary;
        }

        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        return Report(status, summary, new
        {
            columns,
            rows,
            rowCount = rows.Count,
            truncated,
            // Negative infinity (no row aged) can't go into JSON, so it goes out as null.
            worstAgeMinutes = double.IsNegativeInfinity(worstAge) ? (double?)null : Math.Round(worstAge, 1)
        });
    }

    /// <summary>
    /// Maps table age against the freshness thresholds: Healthy while every row is within
    /// <see cref="TableFreshnessOptions.WarnMinutes"/>, Degraded while some are overdue beyond
    /// the warn band, Stale once any exceed <see cref="TableFreshnessOptions.FailMinutes"/>.
    /// </summary>
    private static (CheckStatus Status, string? Summary) EvaluateFreshness(
        TableFreshnessOptions? f, double worstAgeMinutes, int overWarn, int overFail, int rowCount)
    {
        // A null options object means no freshness thresholds are configured. A worst age of
        // negative infinity means no row had a measured age. Both cases are Healthy with no
        // summary, so the caller's own summary stands.
        if (f == null || double.IsNegativeInfinity(worstAgeMinutes))
        {
            return (CheckStatus.Healthy, null);
        }

        // Fail is tested before warn so a row past both reports Stale. Comparisons are strict, so
        // an age exactly equal to FailMinutes is not yet Stale.
        if (worstAgeMinutes > f.FailMinutes)
        {
            return (CheckStatus.Stale,
                $"Stale data — {overFail} of {rowCount} row(s) over {f.FailMinutes:0.#} min (oldest {FormatAge(worstAgeMinutes)}).");
        }

        if (worstAgeMinutes > f.WarnMinutes)
        {
            return (CheckStatus.Degraded,
                $"{overWarn} of {rowCount} row(s) over {f.WarnMinutes:0.#} min old (oldest {FormatAge(worstAgeMinutes)}).");
        }

        return (CheckStatus.Healthy, $"{rowCount} row(s), all within {f.WarnMinutes:0.#} min.");
    }

    /// <summary>Minutes as a short human duration: "45 min" under two hours, otherwise "3.6 h".</summary>
    private static string FormatAge(double minutes)
    {
        // For example, 215 minutes gives "3.6 h" and 119.5 minutes gives "119.5 min".
        return minutes >= 120 ? $"{minutes / 60:0.#} h" : $"{minutes:0.#} min";
    }

    /// <summary>
    /// Age in minutes for a timestamp value. A <c>DateTimeOffset</c> carries its own offset;
    /// a plain <c>DateTime</c> carries no zone, so it is read as UTC when
    /// <paramref name="isUtc"/> is true and as local time otherwise.
    /// </summary>
    private static bool TryAgeMinutes(object raw, bool isUtc, out double minutes)
    {
        minutes = 0;
        DateTimeOffset value;
        switch (raw)
        {
            case DateTimeOffset dto:
                value = dto;
                break;
            case DateTime dt:
                // SpecifyKind only relabels the value and does not shift it. With Local, the
                // constructor applies this host's UTC offset, so the same stored value ages
                // differently on hosts in different zones.
                value = new DateTimeOffset(DateTime.SpecifyKind(dt, isUtc ? DateTimeKind.Utc : DateTimeKind.Local));
                break;
            default:
                return false;
        }

        // A timestamp in the future gives a negative age, which stays below any threshold.
        minutes = (DateTimeOffset.UtcNow - value).TotalMinutes;
        return true;
    }

    /// <summary>Renders a result cell for storage and display.</summary>
    private static string Stringify(object? value)
    {
        // Invariant culture keeps stored text independent of the host locale. DateTime and
        // DateTimeOffset must come before IFormattable because both implement it.
        return value switch
        {
            null or DBNull => string.Empty,
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }
}
