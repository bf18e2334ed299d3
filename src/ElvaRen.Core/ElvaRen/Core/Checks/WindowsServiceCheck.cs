using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Checks the state of a Windows service: present and running.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceCheck : MonitorCheckBase
{
    // Win32 error 1060: the specified service does not exist as an installed service.
    private const int ErrorServiceDoesNotExist = 1060;

    private readonly WindowsServiceCheckOptions _options;
    private readonly ILogger<WindowsServiceCheck> _logger;
    private readonly TimeSpan _grace;

    private DateTimeOffset? _nonRunningSince;

    // States where a service is mid-transition.
    private static readonly HashSet<ServiceControllerStatus> TransitionalStates = new()
    {
        ServiceControllerStatus.StopPending,
        ServiceControllerStatus.StartPending,
        ServiceControllerStatus.ContinuePending,
        ServiceControllerStatus.PausePending,
    };

    public WindowsServiceCheck(WindowsServiceCheckOptions options, ILogger<WindowsServiceCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        // A negative GraceSeconds is clamped to zero.
        _grace = TimeSpan.FromSeconds(Math.Max(0, options.GraceSeconds));
    }

    public override string Name => _options.Name;
    public override string Type => "windows-service";

    protected override Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var status = ReadStatus(out var installed);
        var name = _options.ServiceName;
        if (!installed)
        {
            return Task.FromResult(Report(CheckStatus.Unhealthy, $"Service {name} is not installed.",
                new { ServiceName = name, Status = "NotInstalled", NonRunningSince = _nonRunningSince }));
        }

        CheckStatus result;
        if (status == ServiceControllerStatus.Running)
        {
            _nonRunningSince = null;
            result = CheckStatus.Healthy;
        }
        else
        {
            // Dated from the first run that saw it not running, so the grace counts from there.
            _nonRunningSince ??= DateTimeOffset.UtcNow;
            var withinGrace = DateTimeOffset.UtcNow - _nonRunningSince.Value <= _grace;
            // A service mid-transition stays Degraded however long it takes to settle.
            result = withinGrace || TransitionalStates.Contains(status) ? CheckStatus.Degraded : CheckStatus.Unhealthy;
        }

        var summary = $"Service {name} is {status}.";
        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        return Task.FromResult(Report(result, summary,
            new { ServiceName = name, Status = status.ToString(), NonRunningSince = _nonRunningSince }));
    }

    /// <summary>
    /// Reads the service's current status. <paramref name="installed"/> is false, and the
    /// status is the default value, when the service does not exist.
    /// </summary>
    private ServiceControllerStatus ReadStatus(out bool installed)
    {
        try
        {
            // The controller is disposed after each read, so no service handle is held between
            // runs.
            using var controller = new ServiceController(_options.ServiceName);
            var status = controller.Status;
            installed = true;
            return status;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception win32
                                                   && win32.NativeErrorCode == ErrorServiceDoesNotExist)
        {
            // Only error 1060 is caught here. Other failures to open or query the service
            // propagate to the caller.
            installed = false;
            // The default value is 0, which matches no ServiceControllerStatus member. Check
            // installed before using the result.
            return default;
        }
    }
}
