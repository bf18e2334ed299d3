using System.Diagnostics;
using System.Text.Json;
using CyteVel.Common;

namespace ElvaRen.Core.Checks;

/// <summary>
/// The base of every check: times each run and turns a failure into an Unhealthy result, so one
/// failing check doesn't stop its loop.
/// </summary>
public abstract class MonitorCheckBase : IMonitorCheck
{
    /// <param name="interval">How often the check runs, taken as given.</param>
    protected MonitorCheckBase(TimeSpan interval)
    {
        Interval = interval;
    }

    /// <inheritdoc/>
    public abstract string Name { get; }

    /// <inheritdoc/>
    public abstract string Type { get; }

    /// <inheritdoc/>
    public TimeSpan Interval { get; }

    /// <inheritdoc/>
    public async Task<CheckResult> ExecuteAsync(CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        CheckResult result;
        try
        {
            result = await CheckAsync(ct).ConfigureAwait(false);
        }
        // Cancellation through ct is the loop stopping, so it propagates; anything else, a
        // timeout included, is this run's result.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            result = Report(CheckStatus.Unhealthy, $"Check failed: {ex.Message}");
        }

        return result with { DurationMs = stopwatch.Elapsed.TotalMilliseconds };
    }

    /// <summary>Runs the check once.</summary>
    protected abstract Task<CheckResult> CheckAsync(CancellationToken ct);

    /// <summary>
    /// A result for this check. The details go out as JSON with the agent's file options, so
    /// their property names are camelCase.
    /// </summary>
    protected CheckResult Report(CheckStatus status, string summary, object? details = null) => new()
    {
        CheckName = Name,
        CheckType = Type,
        Status = status,
        Summary = summary,
        DetailsJson = details is null ? null : JsonSerializer.Serialize(details, JsonFile.Options),
    };
}
