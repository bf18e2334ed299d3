using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Checks how old a table's timestamp column is. It reports the age of the
/// newest, the oldest or the average timestamp and rates it against
/// <see cref="SqlFreshnessCheckOptions.Threshold"/>. Rows dated too far in the
/// future or too far in the past are left out, reported, and turn an otherwise
/// Healthy result Degraded.
/// </summary>
public sealed class SqlFreshnessCheck : MonitorCheckBase
{
    /// <summary>
    /// The clock-skew window used when future timestamps are flagged: a
    /// timestamp at most this many seconds in the future still counts as "now".
    /// </summary>
    private const int FutureSkewToleranceSeconds = 60;

    /// <summary>
    /// Timestamps more than this many seconds (one day) in the future are
    /// counted as bad far-future dates.
    /// </summary>
    public const int BadFutureSeconds = 86400;

    private readonly SqlFreshnessCheckOptions _options;
    private readonly ILogger<SqlFreshnessCheck> _logger;
    private readonly string _sql;
    private readonly string _badDatesSql;
    private readonly string _aggregateLabel;
    private readonly string _subject;

    /// <inheritdoc />
    public override string Type => "sql-freshness";

    /// <summary>Creates the check.</summary>
    public SqlFreshnessCheck(SqlFreshnessCheckOptions options, ILogger<SqlFreshnessCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        _sql = BuildSql(options);
        _badDatesSql = BuildBadDatesSql(options);
        _aggregateLabel = options.Aggregate.ToString();
        _subject = options.Aggregate switch
        {
            TimestampAggregate.Oldest => "Oldest row",
            TimestampAggregate.Newest => "Newest row",
            TimestampAggregate.Average =>
                options.TopRows > 0 ? $"Average of the newest {options.TopRows} rows" : "Average",
            _ => "Row",
        };
    }

    /// <inheritdoc />
    public override string Name => _options.Name;

    /// <inheritdoc />
    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(_options.ConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        // The probe runs first, and its reader is disposed before ScalarAsync starts. A
        // SqlConnection without MARS cannot run a second command while a reader is still open on
        // it.
        var bad = await ReadBadDatesAsync(connection, ct).ConfigureAwait(false);
        var value = await ScalarAsync(connection, _sql, ct).ConfigureAwait(false);
        // The leading space lets the fragment be appended straight after the summary sentence. The
        // fragment is empty when nothing was left out.
        var badNote = bad.LeftOut > 0 ? " " + bad.Describe() : "";

        // Every matching row may be out of bounds, so no valid row is left
        // whose age could be measured.
        if ((value is null || value is DBNull) && bad.LeftOut > 0)
        {
            // This runs before the plain empty case, so a table whose only matching rows have bad
            // dates is Degraded even when EmptyResultIsHealthy is false.
            return Report(CheckStatus.Degraded,
                $"Every matching row in {_options.Table} ({bad.LeftOut}) has a bad date, so its age can't be measured. {bad.Describe()}",
                Details(rows: 0, bad: bad));
        }

        // MIN, MAX or AVG over no rows yields DBNull, and null is handled the same way.
        if (value is null || value is DBNull)
        {
            var emptyStatus = _options.EmptyResultIsHealthy ? CheckStatus.Healthy : CheckStatus.Unhealthy;
            return Report(emptyStatus, $"No rows matched in {_options.Table}.",
                Details(rows: 0, bad: bad));
        }

        // The average arrives as seconds since AverageEpoch; the other
        // aggregates arrive as a date/time value.
        var timestamp = value is double epochSeconds
            ? ToDateTimeOffset(AverageEpoch.AddSeconds(epochSeconds), _options.TimestampIsUtc)
            : ToDateTimeOffset(value, _options.TimestampIsUtc);
        // The age is negative when the timestamp lies ahead of the host clock. For the average, a
        // value of 108000 maps to AverageEpoch plus 1 day 6 hours, which is 2020-01-02 06:00.
        var age = DateTimeOffset.UtcNow - timestamp;

        // The main query already drops rows past the server's now plus this tolerance. So this
        // fires when the host's clock or zone disagrees with the server's, e.g. a local timestamp
        // read as UTC. Ages down to -60 s fall through as normal.
        if (_options.FlagFutureTimestamps && age < TimeSpan.FromSeconds(-FutureSkewToleranceSeconds))
        {
            // The age is negated so the message states a positive distance into the future.
            var dateSkew = ToUnit(age.Negate(), _options.AgeUnit);
            var skewSummary = $"{_subject} in {_options.Table} is {dateSkew:0.##} {_options.AgeUnit} in the FUTURE — " +
                "check TimestampIsUtc and the host/server timezone.";
            _logger.LogWarning("{Check}: {Summary}", Name, skewSummary);
            return Report(CheckStatus.Degraded, skewSummary,
                Details(rows: null,
                        timestamp: timestamp,
                        age: ToUnit(age, _options.AgeUnit),
                        timestampInFuture: true,
                        bad: bad));
        }

        // A future age — the small skew this check allows, or any future
        // timestamp when nothing is flagged — counts as freshly recorded.
        var ageInUnit = age < TimeSpan.Zero
            ? 0d
            : ToUnit(age, _options.AgeUnit);
        var evaluation = _options.Threshold.Evaluate(ageInUnit);
        var summary = $"{_subject} in {_options.Table} is {ageInUnit:0.##} {_options.AgeUnit} old — {evaluation.Reason}.{badNote}";
        // Bad dates in the data are a warning even when the measured age
        // itself is unremarkable.
        var status = bad.LeftOut > 0 && evaluation.Status == CheckStatus.Healthy
            ? CheckStatus.Degraded
            : evaluation.Status;
        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        return Report(status, summary,
            Details(rows: null, timestamp: timestamp, age: ageInUnit, bad: bad));
    }

    /// <summary>
    /// The bad-date counts and BadDateAfterDays are always present, even at zero. Rows, timestamp,
    /// age and the two extremes appear only when supplied.
    /// </summary>
    private object Details(int? rows, BadDates bad,
        DateTimeOffset? timestamp = null, double? age = null, bool timestampInFuture = false)
    {
        var d = new Dictionary<string, object?>
        {
            ["table"] = _options.Table,
            ["column"] = _options.TimestampColumn,
            ["aggregate"] = _aggregateLabel,
        };
        if (rows is { } r) d["rows"] = r;
        if (timestamp is { } ts) d["timestamp"] = ts;
        if (age is { } a)
        {
            // The age is rounded to three decimals for the payload only. The summary shows at most
            // two decimals, and the threshold is evaluated on the unrounded value.
            d["age"] = Math.Round(a, 3);
            d["ageUnit"] = _options.AgeUnit.ToString();
        }
        if (timestampInFuture) d["timestampInFuture"] = true;
        d["futureRows"] = bad.FutureLeftOut;
        d["badFutureRows"] = bad.FarFuture;
        d["badOldRows"] = bad.Old;
        d["badDateAfterDays"] = _options.BadDateAfterDays;
        // The extremes arrive as raw server values and are read with the same UTC/local rule as
        // the measured timestamp.
        if (bad.FutureLatest is { } futureLatest)
            d["futureLatest"] = ToDateTimeOffset(futureLatest, _options.TimestampIsUtc);
        if (bad.OldEarliest is { } oldEarliest)
            d["oldEarliest"] = ToDateTimeOffset(oldEarliest, _options.TimestampIsUtc);
        return d;
    }

    /// <summary>
    /// Rows left out of the main query for bad dates: those past the future
    /// cutoff (of which <see cref="FarFuture"/> are more than
    /// <see cref="BadFutureSeconds"/> ahead) and those older than
    /// <see cref="BadDateAfterDays"/>, with the most extreme value on each side.
    /// </summary>
    private sealed record BadDates(
        int FutureLeftOut,
        int FarFuture,
        int Old,
        object? FutureLatest,
        object? OldEarliest,
        int BadDateAfterDays)
    {
        /// <summary>Rows left out in total, either side of the bounds.</summary>
        public int LeftOut => FutureLeftOut + Old;

        /// <summary>Fragment naming the left-out rows and their extremes.</summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (FarFuture > 0)
                parts.Add($"{FarFuture} dated more than a day in the future{Latest()}");
            // FarFuture is a subset of FutureLeftOut, because the far-future cutoff is never
            // earlier than the future cutoff. When future timestamps are not flagged the two
            // cutoffs coincide, so nearFuture is 0.
            var nearFuture = FutureLeftOut - FarFuture;
            if (nearFuture > 0)
                parts.Add($"{nearFuture} slightly in the future (a clock running fast, or TimestampIsUtc)");
            if (Old > 0)
                parts.Add($"{Old} dated over {BadDateAfterDays} days ago{Earliest()}");
            // This is only called when LeftOut > 0, so at least one part is present.
            return "Left out as bad dates: " + string.Join("; ", parts) + ".";
        }

        /// <summary>
        /// The var pattern also matches null, so a null extreme reaches the discard arm and adds
        /// nothing.
        /// </summary>
        private string Latest() => FutureLatest is var latest
            ? latest switch
            {
                DateTime dt => $" (latest {dt:yyyy-MM-dd HH:mm})",
                DateTimeOffset dto => $" (latest {dto:yyyy-MM-dd HH:mm})",
                _ => "",
            }
            : "";

        private string Earliest() => OldEarliest is var earliest
            ? earliest switch
            {
                DateTime dt => $" (earliest {dt:yyyy-MM-dd HH:mm})",
                DateTimeOffset dto => $" (earliest {dto:yyyy-MM-dd HH:mm})",
                _ => "",
            }
            : "";
    }

    private async Task<BadDates> ReadBadDatesAsync(SqlConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = _badDatesSql;
        command.CommandTimeout = _options.TimeoutSeconds;

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An aggregate-only SELECT returns one row even for an empty table. The no-row branch just
        // yields all zeros.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            return new BadDates(0, 0, 0, null, null, _options.BadDateAfterDays);

        // These positions must follow the column order in BuildBadDatesSql: future count,
        // far-future count, old count, latest future value, earliest old value.
        return new BadDates(
            Int(0), Int(1),
            Int(2),
            Value(3), Value(4),
            _options.BadDateAfterDays);

        // SUM over no matching rows is NULL, which is read here as 0.
        int Int(int i) => reader.IsDBNull(i) ? 0 : Convert.ToInt32(reader.GetValue(i));
        object? Value(int i) => reader.IsDBNull(i) ? null : reader.GetValue(i);
    }

    private async Task<object?> ScalarAsync(SqlConnection connection, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = _options.TimeoutSeconds;

        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The "current time" expression on the server: local server time by
    /// default, or UTC when <c>TimestampIsUtc</c> is set, so that "now" is on
    /// the same axis as the recorded timestamps.
    /// </summary>
    private static string Now(SqlFreshnessCheckOptions options) =>
        options.TimestampIsUtc ? "SYSUTCDATETIME()" : "SYSDATETIME()";

    /// <summary>
    /// Future cutoff: rows dated after it are left out of the main query.
    /// It lies <see cref="FutureSkewToleranceSeconds"/> ahead of now when
    /// future timestamps are flagged, <see cref="BadFutureSeconds"/> otherwise.
    /// </summary>
    private static string FutureCutoff(SqlFreshnessCheckOptions options) =>
        $"DATEADD(SECOND, {(options.FlagFutureTimestamps ? FutureSkewToleranceSeconds : BadFutureSeconds)}, {Now(options)})";

    /// <summary>
    /// Far-future cutoff: rows more than <see cref="BadFutureSeconds"/> ahead
    /// of now are counted as bad far-future dates.
    /// </summary>
    private static string BadFutureCutoff(SqlFreshnessCheckOptions options) =>
        $"DATEADD(SECOND, {BadFutureSeconds}, {Now(options)})";

    /// <summary>
    /// "Too old to be real" cutoff, <see cref="SqlFreshnessCheckOptions.BadDateAfterDays"/>
    /// days before now, or null when that bound is disabled.
    /// </summary>
    private static string? OldCutoff(SqlFreshnessCheckOptions options) =>
        options.BadDateAfterDays > 0
            ? $"DATEADD(DAY, -{options.BadDateAfterDays}, {Now(options)})"
            : null;

    /// <summary>
    /// Builds the main query over the rows within the date bounds. In average
    /// mode each timestamp is converted to seconds since <see cref="AverageEpoch"/>
    /// (whole days times 86400 plus the seconds into the day) before averaging.
    /// </summary>
    internal static string BuildSql(SqlFreshnessCheckOptions options)
    {
        var column = SqlSupport.QuoteIdentifier(options.TimestampColumn);
        var table = SqlSupport.QuoteQualifiedName(options.Table);
        var conditions = new List<string>();
        // The clause is parenthesised so an OR inside it cannot escape the AND with the date
        // bounds.
        if (!string.IsNullOrWhiteSpace(options.WhereClause))
            conditions.Add($"({options.WhereClause})");
        // The upper bound is inclusive here and exclusive (>) in the probe, so every dated row is
        // either measured or counted, never both. Rows with a NULL timestamp match neither
        // comparison and appear in neither.
        conditions.Add($"{column} <= {FutureCutoff(options)}");
        // The lower bound is complemented the same way: >= here, < in the probe. A
        // BadDateAfterDays of zero or less drops it.
        if (OldCutoff(options) is { } oldCutoff)
            conditions.Add($"{column} >= {oldCutoff}");

        var where = conditions.Count == 0
            ? string.Empty
            : " WHERE " + string.Join(" AND ", conditions);

        // TOP (N) ... ORDER BY DESC restricts the aggregate to the newest N rows.
        var subject = options.TopRows > 0
            ? $"(SELECT TOP ({options.TopRows}) {column} FROM {table}{where} ORDER BY {column} DESC) AS s"
            : table + where;

        // The '2020-01-01' literal must stay equal to AverageEpoch, which turns the average back
        // into a date. Days and seconds into the day are taken separately because DATEDIFF returns
        // int, and a plain second count overflows past about 68 years. Example: 2020-01-02 06:00
        // gives 1 × 86400 + 21600 = 108000.
        return options.Aggregate switch
        {
            TimestampAggregate.Oldest => $"SELECT MIN({column}) FROM {subject};",
            TimestampAggregate.Newest => $"SELECT MAX({column}) FROM {subject};",
            TimestampAggregate.Average => $"SELECT AVG(CAST(DATEDIFF(DAY, '2020-01-01T00:00:00', {column}) AS float) * 86400.0 " +
                   $"+ DATEDIFF(SECOND, CAST(CAST({column} AS date) AS datetime2), {column})) FROM {subject};",
            _ => $"SELECT MIN({column}) FROM {subject};",
        };
    }

    /// <summary>
    /// Builds the left-out-rows probe: one query counts the rows past the
    /// future cutoff, those past the far-future cutoff and the too-old ones,
    /// and reports each side's most extreme value so the message can name it.
    /// </summary>
    internal static string BuildBadDatesSql(SqlFreshnessCheckOptions options)
    {
        var column = SqlSupport.QuoteIdentifier(options.TimestampColumn);
        var table = SqlSupport.QuoteQualifiedName(options.Table);
        // Only the configured filter applies here, because the date bounds are what this query
        // counts.
        var filter = string.IsNullOrWhiteSpace(options.WhereClause)
            ? string.Empty
            : $" WHERE ({options.WhereClause})";

        // Mirrors the main query: the same future and old cutoffs, counted
        // and reported instead of filtered.
        var tooFuture = FutureCutoff(options);
        // With the old bound disabled, the count column becomes a literal 0 and the extreme a
        // literal NULL, which keeps five columns.
        var ancient = OldCutoff(options);

        // ReadBadDatesAsync reads the columns by position. A CASE without ELSE turns non-matching
        // rows into NULL, which MAX and MIN ignore.
        return
            "SELECT " +
            $"SUM(CASE WHEN {column} > {tooFuture} THEN 1 ELSE 0 END), " +
            $"SUM(CASE WHEN {column} > {BadFutureCutoff(options)} THEN 1 ELSE 0 END), " +
            $"{(ancient is null ? "0" : $"SUM(CASE WHEN {column} < {ancient} THEN 1 ELSE 0 END)")}, " +
            $"MAX(CASE WHEN {column} > {tooFuture} THEN {column} END), " +
            $"{(ancient is null ? "NULL" : $"MIN(CASE WHEN {column} < {ancient} THEN {column} END)")} " +
            $"FROM {table}{filter};";
    }

    // Origin of the average: it is computed in seconds since this date.
    private static readonly DateTime AverageEpoch = new(2020, 1, 1);

    /// <summary>
    /// A DateTime from the server carries no offset, so TimestampIsUtc decides whether UTC or the
    /// host's local offset is applied. Any other type, such as a numeric column, throws.
    /// </summary>
    private static DateTimeOffset ToDateTimeOffset(object value, bool isUtc) =>
        value switch
        {
            DateTimeOffset dto => dto,
            DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, isUtc ? DateTimeKind.Utc : DateTimeKind.Local)),
            _ => throw new InvalidOperationException($"Timestamp column returned a {value.GetType().Name}, not a date/time value."),
        };

    /// <summary>
    /// Unknown units fall back to minutes.
    /// </summary>
    private static double ToUnit(TimeSpan age, AgeUnit unit) => unit switch
    {
        AgeUnit.Seconds => age.TotalSeconds,
        AgeUnit.Minutes => age.TotalMinutes,
        AgeUnit.Hours => age.TotalHours,
        AgeUnit.Days => age.TotalDays,
        _ => age.TotalMinutes,
    };
}
