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
