/*
 * Reads the machine's committed-memory percentage from a Windows performance counter, then clamps
 * it, rounds it and grades it with the configured threshold, with the run interval taken from
 * intervalSeconds. The counter is opened once in the constructor and reused by every run. When it
 * can't be opened the field stays null and every run reports Unknown without sampling.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Samples the share of committed memory in use and reports it as a percentage, evaluated against
/// the configured threshold.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryCheck : MonitorCheckBase
{
    private readonly MetricThreshold _threshold;
    private readonly bool _hasThreshold;
    private readonly PerformanceCounter? _counter;

    public MemoryCheck(SystemMetricOptions options, int intervalSeconds, ILogger<MemoryCheck> logger)
        : base(TimeSpan.FromSeconds(intervalSeconds))
    {
        _threshold = options.Threshold;
        // With neither Warn nor Fail set, the summary leaves out the threshold's reason.
        _hasThreshold = _threshold.Warn.HasValue || _threshold.Fail.HasValue;
        try
        {
            _counter = new PerformanceCounter("Memory", "% Committed Bytes In Use", "");
        }
        catch (Exception ex)
        {
            // Left null, so each run reports Unknown instead of failing.
            logger.LogWarning(ex, "The memory performance counter is unavailable; the memory check will report Unknown.");
        }
    }

    public override string Name => "memory";
    public override string Type => "memory";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        if (_counter is null)
        {
            return Report(CheckStatus.Unknown, "Memory performance counter is unavailable on this machine.");
        }

        // The one counter's reading is clamped to 0–100 and rounded to one decimal: 73.46 gives
        // 73.5, and 103.2 gives 100.
        var samples = await PerfSampler.SampleAsync(ct, _counter).ConfigureAwait(false);
        // Clamped to 0–100, as for CPU.
        var memory = Math.Round(Math.Clamp(samples[0], 0f, 100f), 1);

        var threshold = _threshold.Evaluate(memory);
        // The 0.# format drops a trailing zero, so a reading of 80.0 shows as "Memory 80% in use."
        var summary = _hasThreshold ? $"Memory {memory:0.#}% in use — {threshold.Reason}." : $"Memory {memory:0.#}% in use.";

        return Report(threshold.Status, summary, new
        {
            Metric = "memory",
            Percent = memory
        });
    }
}
