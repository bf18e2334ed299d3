using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CyteVel.Common;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Reports each watched network adapter's current IP, and which IP it showed before and when it
/// last changed.
///
/// <para>The row shows how long the address has been in place, and a change within the configured
/// number of days marks the check Degraded.</para>
///
/// <para>Every adapter that is up gets a row; tunnels and loopback are skipped. A file in the data
/// folder remembers each adapter's last address across agent restarts — without it, an address
/// that had been stable for a year would read as new every time the agent came back up.</para>
/// </summary>
public sealed class IpAddressCheck : MonitorCheckBase
{
    private readonly IpCheckOptions _options;
    private readonly ILogger<IpAddressCheck> _logger;
    private readonly string _stateFile;

    /// <summary>The state file for a check — one per configured check, named after it, so two
    /// checks watching different adapters do not keep one shared memory between them.</summary>
    public static string StateFileName(string checkName)
    {
        // Configuration is writable, so a check name can contain anything — including path
        // separators, which would point the write out of the data folder.
        var safe = string.Concat((string.IsNullOrEmpty(checkName) ? "network-ips" : checkName)
            .Split(Path.GetInvalidFileNameChars()));
        // Invalid file-name characters are dropped: "net\wan" becomes "ipstate-netwan.json", and
        // an empty name becomes "ipstate-network-ips.json". Two names that differ only in such
        // characters share one file.
        return "ipstate-" + safe + ".json";
    }

    /// <param name="options">Which check this is, from configuration.</param>
    /// <param name="stateFolder">The agent data folder the change-time memory is kept in.</param>
    /// <param name="logger">Receives the change log and any trouble with the memory file.</param>
    public IpAddressCheck(IpCheckOptions options, string stateFolder, ILogger<IpAddressCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
        _stateFile = Path.Combine(stateFolder, StateFileName(options.Name));
    }

    public override string Name => _options.Name;
    public override string Type => "network-ip";

    protected override Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        // One timestamp for the whole run, so every change recorded in it gets the same time.
        var now = DateTimeOffset.UtcNow;
        // An unreadable or missing file gives an empty state, so every adapter reads as a first
        // sighting and none alerts.
        var state = LoadState();
        var rows = new List<string[]>();
        var changes = new List<string>();

        // Ordered by label so rows keep the same order from run to run.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                     .OrderBy(Label, StringComparer.OrdinalIgnoreCase))
        {
            var ip = CurrentIp(nic);
            // An adapter with only skipped addresses gets no row, and its stored entry is left as
            // loaded and written back.
            if (ip.Length == 0)
            {
                continue; // no usable unicast address
            }

            var label = Label(nic);
            if (!Matches(nic, label))
            {
                continue; // an adapter the config did not ask for
            }

            // State is keyed by the adapter's id, which survives the adapter being renamed.
            state.TryGetValue(nic.Id, out var previous);
            string previousIp;
            DateTimeOffset changedAt;
            if (previous is null)
            {
                // First sighting — no "last change" to report yet, and nothing to alert about.
                previousIp = "none";
                changedAt = now;
            }
            else if (!string.Equals(previous.Ip, ip, StringComparison.OrdinalIgnoreCase))
            {
                previousIp = previous.Ip;
                changedAt = now;
            }
            else
            {
                // Unchanged: the earlier previous IP and change time carry over, so the age keeps
                // growing across runs and restarts.
                previousIp = previous.PreviousIp;
                changedAt = previous.ChangedAtUtc;
            }
            state[nic.Id] = new NicState { Label = label, Ip = ip, PreviousIp = previousIp, ChangedAtUtc = changedAt };

            var since = now - changedAt;
            // "none" marks a first sighting, which never alerts. AlertWithinDays of 0 or less
            // turns alerting off. With 3, a change 2.5 days ago is Degraded and one 3.5 days ago
            // is not.
            var recentlyChanged = previousIp != "none"
                && _options.AlertWithinDays > 0
                && since.TotalDays <= _options.AlertWithinDays;
            if (recentlyChanged)
            {
                changes.Add($"{label} now {ip} (was {previousIp})");
            }

            rows.Add([label, ip, Ago(since), previousIp]);
        }

        // Saved on every run. A failed write is only logged, so the next run compares against the
        // old file and dates the same change afresh.
        SaveState(state);

        // An address change raises the status no higher than Degraded.
        var status = changes.Count > 0 ? CheckStatus.Degraded : CheckStatus.Healthy;
        var summary = changes.Count > 0
            ? "IP change: " + string.Join("; ", changes)
            : $"{rows.Count} NIC(s), all stable.";
        _logger.LogDebug("{Check}: {Summary}", Name, summary);

        return Task.FromResult(Report(status, summary, new
        {
            Columns = new[] { "NIC", "IP", "Last Changed", "Previous IP" },
            Rows = rows,
            NicCount = rows.Count
        }));
    }

    /// <summary>The name an adapter is shown by — the friendly name configured for it in
    /// "Labels" (by Windows name or description), otherwise its Windows name.</summary>
    private string Label(NetworkInterface nic) =>
        _options.Labels.TryGetValue(nic.Name, out var l) ? l
        : _options.Labels.TryGetValue(nic.Description, out l) ? l
        : nic.Name;

    /// <summary>Whether "IncludeInterfaces" asks for this adapter. Each entry is matched
    /// case-insensitively as a piece of text against the Windows name, the description and the
    /// label. No wildcards, no regular expressions; an empty list matches every adapter.</summary>
    private bool Matches(NetworkInterface nic, string label)
    {
        var filter = _options.IncludeInterfaces;
        // A null or empty list lets every adapter through.
        return filter is not { Length: > 0 }
            || filter.Any(f => nic.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                || nic.Description.Contains(f, StringComparison.OrdinalIgnoreCase)
                || label.Contains(f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every usable address the adapter has, comma separated. Self-assigned (APIPA)
    /// addresses and IPv6 link-local ones are left out; IPv6 is only included when configured.</summary>
    private string CurrentIp(NetworkInterface nic)
    {
        IEnumerable<string> usable = nic.GetIPProperties().UnicastAddresses
            .Select(u => u.Address)
            .Where(a => !IPAddress.IsLoopback(a))
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                        || (_options.IncludeIPv6 && a.AddressFamily == AddressFamily.InterNetworkV6))
            .Where(a => !a.IsIPv6LinkLocal && !IsApipa(a))
            .Select(a => a.ToString());
        return string.Join(", ", usable);
    }

    private static bool IsApipa(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork
        && address.ToString().StartsWith("169.254.", StringComparison.Ordinal);

    private static string Ago(TimeSpan span)
    {
        // Whole units, truncated: 1.9 days shows "1 day ago", and anything under a minute,
        // including a negative span, shows "just now".
        if (span.TotalDays >= 1)
            return $"{(int)span.TotalDays} day{((int)span.TotalDays == 1 ? "" : "s")} ago";
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours} hour{((int)span.TotalHours == 1 ? "" : "s")} ago";
        var minutes = (int)span.TotalMinutes;
        return minutes > 0 ? $"{minutes} min ago" : "just now";
    }

    private Dictionary<string, NicState> LoadState()
    {
        try
        {
            if (File.Exists(_stateFile))
            {
                // A file holding JSON null also yields an empty state.
                return JsonSerializer.Deserialize<Dictionary<string, NicState>>(File.ReadAllText(_stateFile)) ?? new();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read IP state file {File}", _stateFile);
        }
        return new();
    }

    private void SaveState(Dictionary<string, NicState> state)
    {
        try
        {
            JsonFile.WriteText(_stateFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write IP state file {File}", _stateFile);
        }
    }

    /// <summary>What an adapter last showed, and when that changed — per adapter, in the data
    /// folder, so the "changed ago" survives an agent restart.</summary>
    private sealed class NicState
    {
        public string Label { get; set; } = "";
        public string Ip { get; set; } = "";
        public string PreviousIp { get; set; } = "none";
        public DateTimeOffset ChangedAtUtc { get; set; }
    }
}
