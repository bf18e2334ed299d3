using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Runs a configured scalar query and evaluates its value against optional
/// warn/fail thresholds.
/// </summary>
public sealed class SqlQueryCheck : MonitorCheckBase
{
    private readonly SqlCheckOptions _options;
    private readonly ILogger<SqlQueryCheck> _logger;

    /// <inheritdoc />
    public override string Type => "sql-query";

    /// <summary>Creates the check.</summary>
    public SqlQueryCheck(SqlCheckOptions options, ILogger<SqlQueryCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public override string Name => _options.Name;

    /// <inheritdoc />
    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(_options.ConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = _options.Query;
        command.CommandTimeout = _options.TimeoutSeconds;

        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalar yields null for no rows and DBNull for a NULL first column. From here on
        // both are treated alike.
        var scalar = value is DBNull ? null : value;
        var (status, summary) = Evaluate(scalar);

        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        // The value goes out as text, so its SQL type is not kept in the details.
        return Report(status, summary, new { value = scalar?.ToString(), query = _options.Query });
    }

    /// <summary>
    /// Evaluates the scalar result against warn/fail thresholds. With no
    /// thresholds configured the query simply succeeding is Healthy; once a
    /// threshold is configured the value must be numeric to compare.
    /// </summary>
    /// <remarks>
    /// A null or non-numeric value when thresholds are configured is reported
    /// as <see cref="CheckStatus.Degraded"/>.
    /// </remarks>
    private (CheckStatus Status, string Summary) Evaluate(object? value)
    {
        // With no thresholds, any result, null included, is Healthy; the check then only proves
        // the query ran.
        if (_options.WarnIfGreaterThan is null && _options.FailIfGreaterThan is null)
            return (CheckStatus.Healthy, $"Query succeeded; value = {value ?? "(null)"}.");

        if (value is null || !TryToDouble(value, out var numeric))
            return (CheckStatus.Degraded, $"Thresholds configured but value '{value ?? "(null)"}' is not numeric.");

        // Fail is tested before warn, so a value above both is Unhealthy. Both comparisons are
        // strict, so a value equal to a threshold passes it.
        if (_options.FailIfGreaterThan is { } fail && numeric > fail)
            return (CheckStatus.Unhealthy, $"Value {numeric} exceeds fail threshold {fail}.");

        if (_options.WarnIfGreaterThan is { } warn && numeric > warn)
            return (CheckStatus.Degraded, $"Value {numeric} exceeds warn threshold {warn}.");

        return (CheckStatus.Healthy, $"Value {numeric} within thresholds.");
    }

    /// <summary>
    /// Converts a scalar query result to a <see cref="double"/>: common numeric
    /// types directly, anything else by parsing its invariant-culture text.
    /// </summary>
    private static bool TryToDouble(object value, out double result)
    {
        switch (value)
        {
            case double d:
                result = d;
                return true;
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
            case decimal m:
                // Decimals beyond about 15 significant digits lose precision here.
                result = (double)m;
                return true;
            case float f:
                result = f;
                return true;
            default:
                // Other types go through their text, e.g. a short 12 becomes "12" and then 12.
                // NumberStyles.Any also accepts separators and exponents, so "1,234.5" parses to
                // 1234.5.
                return double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }
    }
}
