using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Samples overall disk busy percentage plus read and write throughput. The threshold is evaluated
/// against the busy percentage only — throughput is for context.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DiskCheck : MonitorCheckBase
{
    /// <summary>
    /// Binary megabytes: 5,242,880 bytes per second shows as 5.0 MB/s.
    /// </summary>
    private const double BytesPerMb = 1024.0 * 1024.0;

    private readonly MetricThreshold _threshold;
    private readonly bool _hasThreshold;
    private readonly PerformanceCounter? _busy;
    private readonly PerformanceCounter? _read;
    private readonly PerformanceCounter? _write;

    public DiskCheck(SystemMetricOptions options, int intervalSeconds, ILogger<DiskCheck> logger)
        : base(TimeSpan.FromSeconds(intervalSeconds))
    {
        _threshold = options.Threshold;
        _hasThreshold = _threshold.Warn.HasValue || _threshold.Fail.HasValue;
        try
        {
            _busy = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");
            _read = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
            _write = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
        }
        catch (Exception ex)
        {
            // Any one missing leaves a null, so each run reports Unknown instead of failing.
            logger.LogWarning(ex, "The disk performance counters are unavailable; the disk check will report Unknown.");
        }
    }

    public override string Name => "disk";
    public override string Type => "disk";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        // All three counters must be available to report a disk reading at all.
        if (_busy is null || _read is null || _write is null)
        {
            return Report(CheckStatus.Unknown, "Disk performance counters are unavailable on this machine.");
        }

        // Each sample is read by the position of its counter here, so this argument order must
        // stay busy, read, write.
        var samples = await PerfSampler.SampleAsync(ct, _busy, _read, _write).ConfigureAwait(false);

        // Only the busy percentage is clamped. Throughput shows one decimal in the summary and is
        // rounded to two in the details.
        var busy = Math.Round(Math.Clamp(samples[0], 0f, 100f), 1);
        var readMb = samples[1] / BytesPerMb;
        var writeMb = samples[2] / BytesPerMb;

        // Throughput never affects the status.
        var threshold = _threshold.Evaluate(busy);
        var throughput = $"{readMb:0.0}/{writeMb:0.0} MB/s R/W";
        var summary = _hasThreshold
            ? $"Disk {busy:0.#}% busy, {throughput} — {threshold.Reason}."
            : $"Disk {busy:0.#}% busy, {throughput}.";

        return Report(threshold.Status, summary, new
        {
            Metric = "disk",
            PercentBusy = busy,
            ReadMBps = Math.Round(readMb, 2),
            WriteMBps = Math.Round(writeMb, 2)
        });
    }
}
