/*
 * Samples total processor time through one performance counter and reports it as a percentage
 * graded by the configured threshold. The counter is created once in the constructor, and if
 * creation throws it stays null, so every run reports Unknown. Otherwise each run samples it
 * through PerfSampler, then clamps, rounds and grades the reading.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Samples total CPU utilisation and reports it as a percentage, evaluated against the configured
/// threshold.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CpuCheck : MonitorCheckBase
{
    private readonly MetricThreshold _threshold;
    private readonly bool _hasThreshold;
    private readonly PerformanceCounter? _counter;

    public CpuCheck(SystemMetricOptions options, int intervalSeconds, ILogger<CpuCheck> logger)
        : base(TimeSpan.FromSeconds(intervalSeconds))
    {
        _threshold = options.Threshold;
        // Records whether a Warn or Fail level is set, so the summary names the threshold's reason
        // only then.
        _hasThreshold = _threshold.Warn.HasValue || _threshold.Fail.HasValue;
        try
        {
            _counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        }
        catch (Exception ex)
        {
            // Left null, so each run reports Unknown instead of failing.
            logger.LogWarning(ex, "The CPU performance counter is unavailable; the cpu check will report Unknown.");
        }
    }

    public override string Name => "cpu";
    public override string Type => "cpu";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        if (_counter is null)
        {
            return Report(CheckStatus.Unknown, "CPU performance counter is unavailable on this machine.");
        }

        var samples = await PerfSampler.SampleAsync(ct, _counter).ConfigureAwait(false);
        // Keeps the reading within 0 to 100 and one decimal place: 100.37 becomes 100, and 42.46
        // becomes 42.5.
        var cpu = Math.Round(Math.Clamp(samples[0], 0f, 100f), 1);

        var threshold = _threshold.Evaluate(cpu);
        // The "0.#" format drops a trailing zero, so 42.0 shows as "CPU 42%".
        var summary = _hasThreshold ? $"CPU {cpu:0.#}% — {threshold.Reason}." : $"CPU {cpu:0.#}%.";

        return Report(threshold.Status, summary, new
        {
            Metric = "cpu",
            Percent = cpu
        });
    }
}
