using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>Assesses the services an SSM log records — healthy, recovering, or down awaiting intervention — so the operator need read no log.</summary>
/// <remarks>
/// SSM writes what each service did, not what it is. Each service is judged from its newest decisive event,
/// read newest first; heartbeats and informational lines are passed over. The monitor's own service is left out.
/// </remarks>
public sealed class ServiceEventsCheck : MonitorCheckBase
{
    private readonly ServiceEventsCheckOptions _options;
    private readonly ILogger<ServiceEventsCheck> _logger;

    public ServiceEventsCheck(ServiceEventsCheckOptions options, ILogger<ServiceEventsCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger  = logger;
    }

    public override string Name => _options.Name;

    public override string Type => "service-events";

    protected override async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var path     = PathTemplate.Resolve(_options.Path);
        var fileName = Path.GetFileName(path);
        var archive  = !_options.ReadArchive
            ? null
            : string.IsNullOrWhiteSpace(_options.ArchivePath)
                ? ResolveArchivePath(path)
                : PathTemplate.Resolve(_options.ArchivePath);

        if (!File.Exists(path) && (archive is null || !File.Exists(archive)))
        {
            // Reached only when neither the live log nor the archive exists. A single surviving
            // file is still read.
            var missingStatus = _options.MissingFileIsHealthy ? CheckStatus.Healthy : CheckStatus.Degraded;
            return Report(missingStatus, $"Log file not found: {path}", new
            {
                path,
                fileName,
                exists = false
            });
        }

        var events = new List<Event>();

        // The log rolls to <stem>.1.<ext>; the archive is read first, then the live log.
        if (archive is not null && File.Exists(archive))
            await ReadEventsAsync(archive, events, ct).ConfigureAwait(false);

        if (File.Exists(path))
            await ReadEventsAsync(path, events, ct).ConfigureAwait(false);

        var now = DateTime.Now;

        // A future-dated event is a bad clock or a corrupted stamp, not news. Events dated more than a day ahead
        // are dropped and counted for the summary.
        var futureDated = events.RemoveAll(e => e.When > now.AddDays(1));

        // Taken after future-dated events are removed, so a bad stamp cannot make a quiet log look
        // fresh.
        var newest = events.Count > 0 ? events.Max(e => e.When) : (DateTime?)null;
        // The window is never under one hour; a WindowHours of 0 or less becomes 1.
        var window = TimeSpan.FromHours(Math.Max(1, _options.WindowHours));
        var cutoff = now - window;

        var states = new List<ServiceState>();
        foreach (var group in events.GroupBy(e => e.Service, StringComparer.OrdinalIgnoreCase))
        {
            // The monitor's own service is dropped before the window test, so it never counts
            // toward the status.
            if (string.Equals(group.Key, _options.MonitorServiceName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Read order is reversed first and OrderByDescending is stable, so events stamped in
            // the same second stand newest first too: live log before archive, later line before
            // earlier.
            var newestFirst = group.Reverse().OrderByDescending(e => e.When).ToList();
            // Every group holds at least one event, so newestFirst[0] exists. A service whose
            // latest event falls before the window is left out entirely, not reported as healthy.
            if (newestFirst[0].When < cutoff)
                continue;

            states.Add(Classify(group.Key, newestFirst, now));
        }

        var status = CheckStatus.Healthy;
        // Relies on CheckStatus values rising with severity; the worst service sets the overall
        // status.
        foreach (var state in states)
            if (state.Status > status) status = state.Status;

        // Heartbeats show the services are active; if the newest event is nevertheless older than StaleLogHours,
        // the log itself is no longer telling the story.
        var serviceChatter = events.Any(e => e.Kind == EventKind.Heartbeat);
        var logStale = false;
        // A StaleLogHours of 0 or less disables the check. Without any heartbeat a quiet log is
        // never flagged, since inactivity may be genuine.
        if (_options.StaleLogHours > 0 && serviceChatter && newest.HasValue && (now - newest.Value).TotalHours > _options.StaleLogHours)
        {
            logStale = true;
            if (status < CheckStatus.Degraded) status = CheckStatus.Degraded;
        }

        var summary = BuildSummary(states, status, logStale, newest, now);

        // Appended after the summary is built, so the note follows whichever finding leads, and at
        // least Degraded is reported.
        if (futureDated > 0)
        {
            summary += $" {futureDated} event(s) dated more than a day in the future (a bad date) left out.";
            if (status < CheckStatus.Degraded) status = CheckStatus.Degraded;
        }

        _logger.LogDebug("{Check}: {Summary}", Name, summary);

        var rows = states
            .OrderByDescending(state => state.Status)
            .ThenBy(state => state.Service, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, _options.MaxRows))
            .Select(state => new[]
            {
                state.Service,
                state.StateLabel,
                state.Since.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                HumanizeAge(now - state.Since),
                state.Message
            })
            .ToList();

        return Report(
            status,
            summary,
            new
            {
                path,
                fileName,
                serviceCount = states.Count,
                columns = new[] { "Service", "State", "Since", "Age", "Last message" },
                rows,
                silent = logStale,
                heartbeatSeen = serviceChatter,
                futureEvents = futureDated,
                lastEvent = newest?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            });
    }

    private ServiceState Classify(string service, IReadOnlyList<Event> newestFirst, DateTime now)
    {
        // The first decisive kind met wins. StopCause, StillStopped, Info and Heartbeat fall
        // through to older events.
        for (var index = 0; index < newestFirst.Count; index++)
        {
            var e = newestFirst[index];

            switch (e.Kind)
            {
                case EventKind.Recovered:
                case EventKind.Restarted:
                case EventKind.StartedExternally:
                case EventKind.Started:
                    return new ServiceState(service, CheckStatus.Healthy, "Running", e.When, e.Message);

                case EventKind.RestartFailed:
                case EventKind.AwaitingIntervention:
                    // The outage is dated from the start of the failed cycle, not from the failure itself.
                    return new ServiceState(service, CheckStatus.Unhealthy, "Down — awaiting intervention", OutageStart(newestFirst, index), e.Message);

                case EventKind.StoppedByUser:
                    {
                        var heldFor   = now - e.When;
                        // A UserStopEscalateHours of 0 or less turns escalation off; a user stop
                        // then stays Healthy however long it lasts.
                        var escalated = _options.UserStopEscalateHours > 0 && heldFor.TotalHours > _options.UserStopEscalateHours;
                        var label     = escalated ? $"Stopped by user — {HumanizeAge(heldFor)}" : "Stopped by user";
                        return new ServiceState(service, escalated ? CheckStatus.Degraded : CheckStatus.Healthy, label, e.When, e.Message);
                    }

                case EventKind.Crashed:
                case EventKind.RestartScheduled:
                    {
                        // Recovery in progress is not yet a finding; held too long, it is escalated.
                        var pending = now - e.When;
                        // Uses >=, so a MidHandlingStaleMinutes of 0 marks every recovery as
                        // stalled at once.
                        var stalled = pending.TotalMinutes >= _options.MidHandlingStaleMinutes;
                        var label   = stalled ? "Recovery stalled" : "Recovering";
                        return new ServiceState(service, stalled ? CheckStatus.Degraded : CheckStatus.Healthy, label, e.When, e.Message);
                    }
            }
        }

        // No decisive event: a StillStopped line means the service is down with no state change logged.
        for (var index = newestFirst.Count - 1; index >= 0; index--)
        {
            // Scanning from the end of the newest-first list returns the oldest StillStopped, so
            // Since dates the outage from its first sighting, not its latest repeat.
            if (newestFirst[index].Kind == EventKind.StillStopped)
                return new ServiceState(service, CheckStatus.Degraded, "Down — no state change seen", newestFirst[index].When, newestFirst[index].Message);
        }

        // Heartbeats and Info only — no outage and no recovery in the window.
        return new ServiceState(service, CheckStatus.Healthy, "No recent state change", newestFirst[0].When, newestFirst[0].Message);
    }

    /// <summary>
    /// When the current outage began — the earliest event of the failed cycle, back to the last time the service was running.
    /// </summary>
    private static DateTime OutageStart(IReadOnlyList<Event> newestFirst, int decidedAt)
    {
        // Example: Crashed 10:00, RestartScheduled 10:01, RestartFailed 10:05 gives 10:00. A
        // StopCause at 09:59 is passed over, and a Started at 09:50 ends the walk.
        var started = newestFirst[decidedAt].When;

        for (var index = decidedAt + 1; index < newestFirst.Count; index++)
        {
            var before = newestFirst[index];

            // The service was running here, so the outage began after it.
            if (before.Kind is EventKind.Restarted or EventKind.Recovered or EventKind.StartedExternally or EventKind.Started)
                break;

            // Causes, informational lines and heartbeats do not move the start of the outage.
            if (before.Kind is not (EventKind.StopCause or EventKind.Info or EventKind.Heartbeat))
                started = before.When;
        }

        return started;
    }

    private string BuildSummary(IReadOnlyList<ServiceState> states, CheckStatus status, bool silent, DateTime? newest, DateTime now)
    {
        // Silence is the finding: the services are active but nothing has reached the log for too long.
        if (silent && newest.HasValue)
            return $"No events for {HumanizeAge(now - newest.Value)} — SSM may have stopped logging.";

        if (states.Count == 0)
            return "No monitored services with recent activity.";

        var down     = states.Where(state => state.Status == CheckStatus.Unhealthy).ToList();
        var degraded = states.Where(state => state.Status == CheckStatus.Degraded).ToList();

        if (down.Count > 0)
            return $"{Join(down.Select(state => state.Service).ToList())} down (awaiting intervention).";

        if (degraded.Count > 0)
        {
            return degraded.Count == 1
                ? $"{degraded[0].Service}: {LowerFirst(degraded[0].StateLabel)}."
                : $"{Join(degraded.Select(state => state.Service).ToList())} need attention.";
        }

        return states.Count == 1
            ? $"{states[0].Service}: running."
            : $"All {states.Count} service(s) running.";
    }

    private static string LowerFirst(string text) => string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text[1..];

    /// <summary>
    /// Three or more names shorten to the first: [A, B, C] gives "A and 2 other(s)". Two give "A
    /// and B".
    /// </summary>
    private static string Join(IReadOnlyList<string> names)
        => names.Count > 2 ? $"{names[0]} and {names.Count - 1} other(s)" : string.Join(" and ", names);

    private async Task ReadEventsAsync(string path, List<Event> into, CancellationToken ct)
    {
        // FileShare.ReadWrite — SSM keeps the file open and writes to it continuously.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);

        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            if (TryParse(line, out var evt))
                into.Add(evt);
    }

    private bool TryParse(string line, out Event evt)
    {
        evt = default;
        // 22 is the 19-character stamp plus the three-character " - " that must follow it.
        if (line is null || line.Length < 22) return false;

        // The timestamp is a fixed-width prefix, so it is sliced out rather than searched for.
        if (!DateTime.TryParseExact(line[..19], _options.TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
            return false;

        // The service is the text between the first two " - " separators, so a service name
        // containing " - " is cut short. The message itself may contain " - ".
        var split = line.IndexOf(" - ", 19, StringComparison.Ordinal);
        if (split < 0) return false;

        var from   = split + 3;
        var second = line.IndexOf(" - ", from, StringComparison.Ordinal);
        if (second < 0) return false;

        var service = line[from..second].Trim();
        var rest    = line[(second + 3)..].Trim();

        var kind    = EventKind.Info;
        var message = rest;

        // Only the leading token is ever a kind — matching anywhere would misread ordinary prose.
        var colon = rest.IndexOf(':');
        // colon > 0 makes a message that starts with ':' plain Info. The token is trimmed and
        // matched against enum names, so Info and Heartbeat lines need their own prefix too.
        if (colon > 0 && KnownKinds.TryGetValue(rest[..colon].Trim(), out var matched))
        {
            kind    = matched;
            message = rest[(colon + 1)..].Trim();
        }

        evt = new Event(when, service, kind, message);
        return true;
    }

    /// <summary>
    /// Example: logs/ssm.log resolves to logs/ssm.1.log. A path without a directory yields a bare
    /// file name.
    /// </summary>
    private static string? ResolveArchivePath(string path)
        => string.IsNullOrWhiteSpace(path) ? null : Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path) + ".1" + Path.GetExtension(path));

    private static string HumanizeAge(TimeSpan age)
    {
        // Events up to a day ahead survive the filter, so their negative ages are shown as zero.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalMinutes < 1) return $"{age.TotalSeconds:0} s";
        if (age.TotalHours < 1) return $"{age.TotalMinutes:0} min";
        // Example: 90 minutes gives "1.5 h", and 36 hours gives "1.5 d".
        if (age.TotalDays < 1) return $"{age.TotalHours:0.#} h";
        return $"{age.TotalDays:0.#} d";
    }

    // The event kinds recognised as the leading token of a log message (matched case-insensitively).
    // Any other message is Info.
    private enum EventKind
    {
        Crashed,
        RestartScheduled,
        Restarted,
        RestartFailed,
        AwaitingIntervention,
        Recovered,
        StartedExternally,
        StoppedByUser,
        StopCause,
        StillStopped,
        Started,
        Info,
        Heartbeat
    }

    private static readonly Dictionary<string, EventKind> KnownKinds
        = Enum.GetValues<EventKind>().ToDictionary(kind => kind.ToString(), kind => kind, StringComparer.OrdinalIgnoreCase);

    private readonly record struct Event(DateTime When, string Service, EventKind Kind, string Message);

    private sealed record ServiceState(string Service, CheckStatus Status, string StateLabel, DateTime Since, string Message);
}
