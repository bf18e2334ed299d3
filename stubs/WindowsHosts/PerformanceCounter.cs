// Stands in for Windows performance counters (System.Diagnostics.PerformanceCounter) on Linux,
// read from /proc for the counters the checks name:
//   Processor / % Processor Time / _Total         busy share of /proc/stat's cpu line
//   Memory / % Committed Bytes In Use             Committed_AS / CommitLimit from /proc/meminfo
//   PhysicalDisk / % Disk Time / _Total           io_ticks per elapsed time, /proc/diskstats
//   PhysicalDisk / Disk Read|Write Bytes/sec / _Total   sectors * 512 per second, /proc/diskstats
// Rates are taken between two NextValue calls, as Windows does (the first call returns 0). Any
// other counter fails in the constructor as a missing category does on Windows.
namespace System.Diagnostics;

public sealed class PerformanceCounter : IDisposable
{
    // Cumulative (amount, base): a rate counter's value is Δamount / Δbase, an instantaneous
    // one's is amount / base.
    private readonly Func<(double Amount, double Base)> _read;
    private readonly bool _isRate;
    private (double Amount, double Base)? _last;

    /// <summary>instanceName is optional, so ("Memory", counter) also works as on Windows.</summary>
    public PerformanceCounter(string categoryName, string counterName, string instanceName = "")
    {
        (Func<(double, double)>, bool) counter = (categoryName, counterName, instanceName) switch
        {
            ("Processor", "% Processor Time", "_Total") => (Cpu, true),
            ("Memory", "% Committed Bytes In Use", "") => (Committed, false),
            // Column 12 of /proc/diskstats is io_ticks (ms busy), 5 sectors read, 9 sectors written.
            ("PhysicalDisk", "% Disk Time", "_Total") => (() => Disk(12, 100.0 / 1000), true),
            ("PhysicalDisk", "Disk Read Bytes/sec", "_Total") => (() => Disk(5, 512), true),
            ("PhysicalDisk", "Disk Write Bytes/sec", "_Total") => (() => Disk(9, 512), true),
            _ => throw new InvalidOperationException("Category does not exist."),
        };
        (_read, _isRate) = counter;
    }

    public float NextValue()
    {
        var now = _read();
        if (!_isRate) return now.Base > 0 ? (float)(now.Amount / now.Base) : 0f;
        var last = _last;
        _last = now;
        if (last is not { } before || now.Base <= before.Base) return 0f;
        return (float)((now.Amount - before.Amount) / (now.Base - before.Base));
    }

    public void Dispose() { }

    // cpu user nice system idle iowait irq softirq steal ...: idle and iowait are not busy; guest
    // time is already inside user and nice.
    private static (double, double) Cpu()
    {
        var f = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(double.Parse).ToArray();
        var total = f.Sum();
        return ((total - f[3] - f[4]) * 100, total);
    }

    private static (double, double) Committed()
    {
        var kb = File.ReadLines("/proc/meminfo").Select(l => l.Split(':'))
            .ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0]));
        return (kb["Committed_AS"] * 100, kb["CommitLimit"]);
    }

    // Sums one /proc/diskstats column over whole physical disks (those with a /sys/block/<name>/device
    // link; partitions, loop, ram, zram and device-mapper devices have none), times scale, per second.
    private static (double, double) Disk(int column, double scale)
    {
        var sum = File.ReadLines("/proc/diskstats")
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => Directory.Exists($"/sys/block/{f[2]}/device"))
            .Sum(f => double.Parse(f[column]));
        return (sum * scale, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    }
}
