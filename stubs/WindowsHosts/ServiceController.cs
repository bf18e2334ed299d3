// Stands in for the Windows service control manager (System.ServiceProcess.ServiceController) on
// Linux. A service is the machine's process of that name: Running while one runs, Stopped while
// none does but a systemd unit or init.d script of that name is installed, and missing otherwise,
// which fails as Windows does (InvalidOperationException over Win32Exception 1060).
using System.ComponentModel;

namespace System.ServiceProcess;

/// <summary>Windows' values, so a status reads the same on both.</summary>
public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public sealed class ServiceController(string name) : IDisposable
{
    // Win32 error 1060: the specified service does not exist as an installed service.
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>Read afresh on each access.</summary>
    public ServiceControllerStatus Status =>
        IsRunning() ? ServiceControllerStatus.Running
        : IsInstalled() ? ServiceControllerStatus.Stopped
        : throw new InvalidOperationException($"Service '{name}' was not found on computer '.'.",
            new Win32Exception(ErrorServiceDoesNotExist));

    public void Dispose() { }

    private bool IsInstalled() =>
        File.Exists($"/etc/systemd/system/{name}.service")
        || File.Exists($"/lib/systemd/system/{name}.service")
        || File.Exists($"/etc/init.d/{name}");

    // Names are compared exactly (they may hold spaces). cmdline's first argument comes first,
    // since comm is cut to 15 characters; comm covers processes that rewrote their arguments.
    private bool IsRunning()
    {
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out _)) continue;
            try
            {
                var cmdline = File.ReadAllText(Path.Combine(dir, "cmdline"));
                if (Path.GetFileName(cmdline.Split('\0')[0]) == name) return true;
                if (File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n') == name) return true;
            }
            catch (IOException)
            {
                // The process ended while being read.
            }
        }
        return false;
    }
}
