using System.Diagnostics;
using System.Runtime.Versioning;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Takes one reading from each of a set of performance counters. A rate counter's first
/// NextValue is always 0, so every counter is primed, then read again a second later.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PerfSampler
{
    /// <summary>One sample per counter, in the order the counters are given.</summary>
    public static async Task<float[]> SampleAsync(CancellationToken ct, params PerformanceCounter[] counters)
    {
        foreach (var counter in counters)
        {
            counter.NextValue();
        }

        await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        return counters.Select(counter => counter.NextValue()).ToArray();
    }
}
