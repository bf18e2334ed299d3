using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Checks;

namespace ElvaRen.Core.Storage;

/// <summary>
/// SQLite-backed result store.
///
/// One local file, bounded by an explicit age-based trim operation followed
/// by a conditional VACUUM:
///  * Free pages left by deletions are reused by later writes; the trailing
///    VACUUM reclaims them once they make up more than half of the file.
///  * Trim is age-based (not count-based) and never deletes the newest row of
///    any check, so a check's last result is always retained.
///  * Timestamps are stored as ISO-8601 ("O") TEXT: text comparison of the
///    "O" form equals chronological comparison for UTC values.
///
/// Each operation uses its own short-lived connection.
/// </summary>
public sealed class SqliteResultStore : IResultStore
{
    private readonly string _fullPath;

    private readonly string _connectionString;

    private readonly ILogger<SqliteResultStore> _logger;

    private const string TimestampFormat = "O";

    /// <summary>
    /// Rows deleted per statement during a trim, pausing briefly between
    /// statements so a dashboard read is never blocked behind one huge DELETE.
    /// </summary>
    public const int TrimBatch = 5000;

    public SqliteResultStore(string storagePath, ILogger<SqliteResultStore> logger)
    {
        _logger = logger;
        // Relative paths resolve against the application directory, not the current working
        // directory.
        var fullPath = Path.IsPathRooted(storagePath)
            ? storagePath
            : Path.Combine(AppContext.BaseDirectory, storagePath);
        _fullPath = fullPath;

        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            // SQLite creates the file in ReadWriteCreate mode but not its parent folders.
            // GetDirectoryName gives null or empty for a root or a bare file name.
            Directory.CreateDirectory(directory);
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();

        _logger.LogInformation("Result store at {Path}", fullPath);
    }

    /// <summary>
    /// Must run before any other operation. IF NOT EXISTS lets it run again on every start without
    /// harm. The (check_name, timestamp_utc) index serves GetHistoryAsync's filter and sort.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS check_results (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                check_name    TEXT    NOT NULL,
                check_type    TEXT    NOT NULL,
                status        INTEGER NOT NULL,
                summary       TEXT,
                details_json  TEXT,
                duration_ms   REAL    NOT NULL,
                timestamp_utc TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_check_results_name_ts
                ON check_results (check_name, timestamp_utc);
            """;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task SaveAsync(CheckResult result, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO check_results
                (check_name, check_type, status, summary, details_json, duration_ms, timestamp_utc)
            VALUES
                ($name, $type, $status, $summary, $details, $duration, $timestamp);
            """;
        command.Parameters.AddWithValue("$name", result.CheckName);
        command.Parameters.AddWithValue("$type", result.CheckType);
        // Stored as the enum's number, so the numeric values of CheckStatus must stay stable for
        // older rows to read back correctly.
        command.Parameters.AddWithValue("$status", (int)result.Status);
        // Nullable columns get DBNull, which stores SQL NULL; ReadResultsAsync maps it back to
        // null.
        command.Parameters.AddWithValue("$summary", (object?)result.Summary ?? DBNull.Value);
        command.Parameters.AddWithValue("$details", (object?)result.DetailsJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$duration", result.DurationMs);
        command.Parameters.AddWithValue("$timestamp", result.TimestampUtc.ToString(TimestampFormat));

        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CheckResult>> GetLatestAsync(CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT r.check_name, r.check_type, r.status, r.summary, r.details_json, r.duration_ms, r.timestamp_utc
            FROM check_results r
            JOIN (
                SELECT check_name, MAX(id) AS max_id
                FROM check_results
                GROUP BY check_name
            ) latest ON r.id = latest.max_id
            ORDER BY r.check_name;
            """;
        return await ReadResultsAsync(command, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CheckResult>> GetHistoryAsync(
        string checkName,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT check_name, check_type, status, summary, details_json, duration_ms, timestamp_utc
            FROM check_results
            WHERE check_name = $name
              AND timestamp_utc >= $from
              AND timestamp_utc <= $to
            ORDER BY timestamp_utc;
            """;
        command.Parameters.AddWithValue("$name", checkName);
        command.Parameters.AddWithValue("$from", fromUtc.ToString(TimestampFormat));
        command.Parameters.AddWithValue("$to", toUtc.ToString(TimestampFormat));
        return await ReadResultsAsync(command, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Age-based trim loop: deletes rows older than the cutoff in batches,
    /// always retaining each check's newest row, until the whole cutoff set is
    /// consumed. Returns before/after file sizes and, when enough space was
    /// freed, runs VACUUM to shrink the file.
    /// </summary>
    public async Task<HistoryTrim> TrimAsync(DateTimeOffset olderThanUtc, CancellationToken ct)
    {
        // Taken before any statement runs, so the result reports the size before both the deletes
        // and the VACUUM.
        var beforeBytes = FileSize();
        // Converting to UTC first gives the cutoff the same "+00:00" form as stored values, which
        // the text comparison in the DELETE relies on.
        var cutoff = olderThanUtc.ToUniversalTime().ToString(TimestampFormat);

        // The newest row of EVERY check is never a deletion candidate. These
        // ids are captured once at the start; rows recorded while the trim
        // runs are left alone because the statement only considers ids up to
        // the captured maximum below the cutoff.
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        var protectedIds = new List<long>();
        {
            await using var command = connection.CreateCommand();
            // MAX(id) per check is the same rule GetLatestAsync uses, so the row protected here is
            // the one that query returns. It goes by insertion order, not by timestamp.
            command.CommandText = "SELECT MAX(id) FROM check_results GROUP BY check_name;";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                protectedIds.Add(reader.GetInt64(0));
            }
        }

        long last;
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT MAX(id) FROM check_results WHERE timestamp_utc < $cutoff;";
            command.Parameters.AddWithValue("$cutoff", cutoff);
            var scalar = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (scalar is null or DBNull)
            {
                // Nothing older than the cutoff.
                return new HistoryTrim(0, beforeBytes, beforeBytes, false);
            }

            last = Convert.ToInt64(scalar);
        }

        long deleted = 0;
        // SQLite cannot bind a list to one parameter, so the ids are joined into the SQL text. The
        // list holds only integers read from the table. This store never inserts an explicit id,
        // so the "-1" placeholder matches no row; it keeps "NOT IN ()" from being invalid syntax.
        var protectedList = protectedIds.Count > 0 ? string.Join(",", protectedIds) : "-1";
        while (true)
        {
            await using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"""
                    DELETE FROM check_results WHERE id IN (
                        SELECT id FROM check_results
                        WHERE id <= $last AND timestamp_utc < $cutoff AND id NOT IN ({protectedList})
                        ORDER BY id LIMIT {TrimBatch});
                    """;
                command.Parameters.AddWithValue("$last", last);
                command.Parameters.AddWithValue("$cutoff", cutoff);
                var affected = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                deleted += affected;
                // A short batch means nothing is left. When the candidates are an exact multiple
                // of the batch size, one extra DELETE returns 0. Example: 12,000 rows take 5000,
                // 5000, 2000; 10,000 rows take 5000, 5000, 0.
                if (affected < TrimBatch)
                {
                    break;
                }
            }

            // The pause only follows a full batch; the last batch ends the loop without waiting.
            await Task.Delay(50, ct).ConfigureAwait(false);
        }

        var vacuumed = false;
        // VACUUM fails while a statement is still active on the connection, which is why the
        // earlier readers sit in their own blocks and are disposed before this point. Example: 600
        // free pages out of 1,000 gives 0.6, so it runs; 500 out of 1,000 does not.
        if (deleted > 0 && await FreeFractionAsync(connection, ct).ConfigureAwait(false) > 0.5)
        {
            // VACUUM rewrites the whole database. Run it only when enough
            // space was freed to be worth it, with a longer command timeout.
            await using var command = connection.CreateCommand();
            command.CommandText = "VACUUM;";
            // In seconds. A VACUUM rewrites the whole file and can outlast the default timeout.
            command.CommandTimeout = 600;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            vacuumed = true;
        }

        return new HistoryTrim(deleted, beforeBytes, FileSize(), vacuumed);
    }

    /// <summary>Fraction of the file that is free pages awaiting reuse.</summary>
    private static async Task<double> FreeFractionAsync(SqliteConnection connection, CancellationToken ct)
    {
        var pages = await PragmaLongAsync(connection, "page_count", ct).ConfigureAwait(false);
        // Guards the division below when the file has no pages.
        if (pages == 0)
        {
            return 0;
        }

        var freelist = await PragmaLongAsync(connection, "freelist_count", ct).ConfigureAwait(false);
        return (double)freelist / pages;
    }

    private static async Task<long> PragmaLongAsync(SqliteConnection connection, string name, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA " + name + ";";
        var scalar = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(scalar);
    }

    /// <summary>Size of the single database file, or 0 when it is missing.</summary>
    private long FileSize()
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so it lands in the
            // catch below.
            return new FileInfo(_fullPath).Length;
        }
        catch (IOException)
        {
            // Retention stats are diagnostic, never critical: a file vanishing
            // between runs must not fail the trim.
            return 0;
        }
    }

    /// <summary>Opens a fresh connection to the store.</summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Columns are read by position, so every SELECT passed in must list them in this order.
    /// </summary>
    private static async Task<IReadOnlyList<CheckResult>> ReadResultsAsync(
        SqliteCommand command,
        CancellationToken ct)
    {
        var results = new List<CheckResult>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new CheckResult
            {
                CheckName = reader.GetString(0),
                CheckType = reader.GetString(1),
                Status = (CheckStatus)reader.GetInt32(2),
                Summary = reader.IsDBNull(3) ? null : reader.GetString(3),
                DetailsJson = reader.IsDBNull(4) ? null : reader.GetString(4),
                DurationMs = reader.GetDouble(5),
                TimestampUtc = DateTimeOffset.Parse(reader.GetString(6)),
            });
        }

        return results;
    }
}
