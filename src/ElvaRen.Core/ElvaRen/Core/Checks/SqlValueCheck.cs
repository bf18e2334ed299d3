/*
 * Builds one scalar SQL statement from the options and runs it on a fresh connection for each
 * check. The statement is either the configured query as written or an aggregate SELECT over a
 * quoted table and column. A null, DBNull or non-numeric result is reported as Degraded with the
 * raw value in the data. A numeric result is scored by the configured threshold, whose status and
 * reason make up the report.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Runs a single-value SQL query (COUNT/MAX/MIN/AVG/SUM over a table, or a custom query)
/// and evaluates the scalar result against a threshold.
/// </summary>
public sealed class SqlValueCheck : MonitorCheckBase
{
    private readonly SqlValueCheckOptions _options;
    private readonly ILogger<SqlValueCheck> _logger;
    private readonly string _sql;
    private readonly string _label;

    public SqlValueCheck(SqlValueCheckOptions options, ILogger<SqlValueCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        // The query and its label are built once, here, and every run reuses them.
        _sql = BuildSql(options, out _label);
    }

    public override string Name => _options.Name;
    public override string Type => "sql-value";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(_options.ConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = _sql;
        command.CommandTimeout = _options.TimeoutSeconds;

        var raw = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // An empty table under MAX, MIN, AVG or SUM returns NULL, which lands here rather than in
        // the threshold.
        if (raw is null or DBNull)
        {
            return Report(CheckStatus.Degraded, _label + " returned no value.", new { query = _sql, value = (string?)null });
        }

        // A value TryToDouble can't convert is reported, not thrown, and its text goes into the
        // data.
        if (!SqlSupport.TryToDouble(raw, out var number))
        {
            return Report(CheckStatus.Degraded, $"{_label} returned a non-numeric value '{raw}'.", new { query = _sql, value = raw.ToString() });
        }

        var result = _options.Threshold.Evaluate(number);
        var summary = $"{_label} = {number:0.##} — {result.Reason}.";
        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        return Report(result.Status, summary, new { query = _sql, value = number });
    }

    /// <summary>Builds the scalar query from the options, along with a display label for its result.</summary>
    private static string BuildSql(SqlValueCheckOptions options, out string label)
    {
        // A custom Query takes precedence, and Table, Column, Aggregate and WhereClause are then
        // ignored.
        if (!string.IsNullOrWhiteSpace(options.Query))
        {
            label = "Query value";
            return options.Query;
        }

        // WhereClause is appended unchanged after WHERE. An empty or whitespace clause leaves the
        // query without one.
        var where = string.IsNullOrWhiteSpace(options.WhereClause) ? string.Empty : " WHERE " + options.WhereClause;
        var tableRef = SqlSupport.QuoteQualifiedName(options.Table);

        if (options.Aggregate == ValueAggregate.Count)
        {
            label = "COUNT(*) of " + options.Table;
            return $"SELECT COUNT(*) FROM {tableRef}{where};";
        }

        // The upper-cased enum name is the SQL function, so Max on Orders.Total gives SELECT
        // MAX(quoted Total) FROM quoted Orders, labelled "MAX(Orders.Total)".
        var fn = options.Aggregate.ToString().ToUpperInvariant();
        var col = SqlSupport.QuoteIdentifier(options.Column);
        label = $"{fn}({options.Table}.{options.Column})";
        return $"SELECT {fn}({col}) FROM {tableRef}{where};";
    }
}
