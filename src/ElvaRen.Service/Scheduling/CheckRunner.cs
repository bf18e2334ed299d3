using System.Collections.Concurrent;
using ElvaRen.Core.Checks;
using ElvaRen.Core.Storage;

namespace ElvaRen.Service.Scheduling;

/// <summary>
/// Runs each configured check on its own interval, stores every result, and keeps the newest result per
/// check in memory for the API. One task per check: a slow or wedged SQL query in one check can't delay
/// the service, and the next round is scheduled after the current one finishes, so a slow check never
/// stacks runs on top of itself.
/// </summary>
public sealed class CheckRunner
{
    private readonly IResultStore _store;
    private readonly ILogger<CheckRunner> _logger;
    /// <summary>
    /// Keys are case-insensitive, as in the pruning in ReplaceAsync, so names differing only in
    /// case share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CheckResult> _latest =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volatile so Checks returns the newest list without taking the replace gate.
    /// </summary>
    private volatile IReadOnlyList<IMonitorCheck> _checks = Array.Empty<IMonitorCheck>();
    private CancellationTokenSource? _loopsCts;

    /// <summary>
    /// Held across a whole ReplaceAsync or StopAsync, so two config changes, or a change and the
    /// service's stop, can't interleave.
    /// </summary>
    private readonly SemaphoreSlim _replaceGate = new(1, 1);
    private Task _loops = Task.CompletedTask;

    public CheckRunner(IResultStore store, ILogger<CheckRunner> logger)
    {
        _store = store;
        _logger = logger;
    }

    public IReadOnlyList<IMonitorCheck> Checks => _checks;

    /// <summary>
    /// A copied list, so callers can enumerate it while the loops keep writing.
    /// </summary>
    public IReadOnlyCollection<CheckResult> Latest => _latest.Values.ToList();

    /// <summary>
    /// Replaces the running loops with a new set of checks: cancels the old ones, drops the results of
    /// checks that are gone, then starts a loop per check.
    /// </summary>
    public async Task ReplaceAsync(IReadOnlyList<IMonitorCheck> checks, CancellationToken serviceStopping)
    {
        await _replaceGate.WaitAsync(serviceStopping).ConfigureAwait(false);
        try
        {
            // Old loops are cancelled first so they don't race the new ones for the same entries.
            await StopLoopsAsync().ConfigureAwait(false);
            _checks = checks;

            var names = checks.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var stale in _latest.Keys.Where(n => !names.Contains(n)).ToList())
            {
                _latest.TryRemove(stale, out _);
            }

            // With no checks, _loopsCts stays null, so a later stop returns at once.
            if (checks.Count == 0)
            {
                _logger.LogWarning("No checks configured, so nothing is being monitored. Add checks under \"Monitor\" in config.json.");
                return;
            }

            _logger.LogInformation("Running {Count} check(s): {Names}", checks.Count, string.Join(", ", checks.Select(c => c.Name)));

            _loopsCts = CancellationTokenSource.CreateLinkedTokenSource(serviceStopping);
            var token = _loopsCts.Token;

            // Started off the pool and handed to Task.WhenAll: a synchronous exception at startup can't
            // escape this method, it lands in that task instead.
            _loops = Task.WhenAll(checks.Select(check =>
                Task.Run(() => RunLoopAsync(check, token), CancellationToken.None)));
        }
        finally
        {
            _replaceGate.Release();
        }
    }

    /// <summary>
    /// Stops whatever loops are running, for the service's own stop. Takes the replace gate, so a
    /// config reload still under way finishes first.
    /// </summary>
    public async Task StopAsync()
    {
        await _replaceGate.WaitAsync().ConfigureAwait(false);
        try { await StopLoopsAsync().ConfigureAwait(false); }
        finally { _replaceGate.Release(); }
    }

    private async Task StopLoopsAsync()
    {
        // Null when nothing was started or the loops were already stopped, so a second stop does
        // nothing.
        if (_loopsCts is null) return;

        await _loopsCts.CancelAsync().ConfigureAwait(false);
        try
        {
            // At most 30 s. A loop still running after that is left behind, and its token source
            // is disposed anyway.
            await _loops.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A check honouring its cancellation is fine.
        }
        catch (TimeoutException)
        {
            // A wedged check can be passed by without stopping the service.
        }
        catch (Exception ex)
        {
            // A loop that failed (an Interval of zero or less) has ended already, and must not
            // keep the runner from being stopped or replaced.
            _logger.LogError(ex, "A check's loop failed");
        }
        _loopsCts.Dispose();
        _loopsCts = null;
    }

    private async Task RunLoopAsync(IMonitorCheck check, CancellationToken ct)
    {
        // The first run happens at once. Missed ticks are not queued, so a run longer than the
        // interval is followed by one more straight away, never by a backlog. An Interval of zero
        // or less throws here, failing only this loop's task.
        using var timer = new PeriodicTimer(check.Interval);
        do
        {
            try
            {
                var result = await check.ExecuteAsync(ct).ConfigureAwait(false);
                // Cached before saving, so the API still shows the result if the store write
                // fails.
                _latest[check.Name] = result;
                await _store.SaveAsync(result, ct).ConfigureAwait(false);
                _logger.LogInformation("[{Status}] {Name}: {Summary} ({Duration:F0} ms)",
                    result.Status, result.CheckName, result.Summary, result.DurationMs);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Kept from killing the loop.
                _logger.LogError(ex, "Unhandled error in the loop for check {Name}", check.Name);
            }
        }
        while (await WaitAsync(timer, ct).ConfigureAwait(false));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }
}
