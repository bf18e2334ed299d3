using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ElvaRen.Core.Configuration;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Builds/version inventory for the host: the version and last-modified time of each
/// configured executable. There's no comparison or threshold; it's a fact for display.
/// </summary>
/// <remarks>
/// Each target resolves to one or more concrete files at check time (a directory-scan
/// target yields every match in its folder), so the set of rows can change between runs
/// as files appear or disappear. A target whose location doesn't exist surfaces as a
/// "not found" row rather than an error, which also covers a mapped network share that
/// simply isn't reachable.
/// </remarks>
public sealed class VersionCheck : MonitorCheckBase
{
    private readonly VersionCheckOptions _options;
    private readonly ILogger<VersionCheck> _logger;

    public VersionCheck(VersionCheckOptions options, ILogger<VersionCheck> logger)
        : base(TimeSpan.FromSeconds(options.IntervalSeconds))
    {
        _options = options;
        _logger = logger;
    }

    public override string Name => _options.Name;
    public override string Type => "versions";

    protected override Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var rows = new List<string[]>();
        var anyMissing = false;

        foreach (var target in _options.Targets)
        {
            foreach (var (name, path) in Resolve(target))
            {
                // A null path comes from a target that resolved to nothing. A non-null path that
                // fails this test is a configured file that isn't there.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    // The cell order must match the column names built for the result data: Name,
                    // Version, Modified, Path.
                    rows.Add([name, "NOT FOUND", "", path ?? ""]);
                    anyMissing = true;
                    continue;
                }

                string version;
                try
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    // FileVersion is preferred over ProductVersion, and whitespace-only values
                    // count as empty.
                    version = FirstNonEmpty(info.FileVersion, info.ProductVersion) ?? "(no version info)";
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not read version of {Path}", path);
                    version = "(error reading version)";
                }

                // This is host local time with no offset, so values from machines in different
                // zones are not directly comparable.
                var modified = File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss");
                rows.Add([name, version, modified, path]);
            }
        }

        // Missing files are flagged so a broken install stands out in the dashboard; the
        // status is advisory either way, since this check isn't about health.
        var status = anyMissing ? CheckStatus.Degraded : CheckStatus.Healthy;
        // Only the first six rows are named. For example, nine rows list six names and then " ·
        // (+3 more)".
        var summary = rows.Count == 0
            ? "No version targets configured."
            : string.Join(" · ", rows.Take(6).Select(r => $"{r[0]} {r[1]}")) + (rows.Count > 6 ? $" · (+{rows.Count - 6} more)" : "");
        _logger.LogDebug("{Check}: {Summary}", Name, summary);
        var data = new { columns = new[] { "Name", "Version", "Modified", "Path" }, rows };
        return Task.FromResult(Report(status, summary, data));
    }

    /// <summary>
    /// Expands one configured target to its concrete files. Returns (display name, path)
    /// pairs; a target that resolves to nothing yields one entry whose path is null, which
    /// the caller renders as a missing-file row.
    /// </summary>
    private static List<(string Name, string? Path)> Resolve(VersionTarget target)
    {
        var entries = new List<(string, string?)>();

        // Directory form: every file matching the pattern in the folder, optionally
        // descending into subfolders.
        if (!string.IsNullOrWhiteSpace(target.Directory))
        {
            // Without a pattern, a directory target scans for *.exe files.
            var pattern = string.IsNullOrWhiteSpace(target.Pattern) ? "*.exe" : target.Pattern!;
            var folderExists = Directory.Exists(target.Directory);
            if (folderExists)
            {
                var option = target.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (var file in Directory.EnumerateFiles(target.Directory, pattern, option))
                    entries.Add((Path.GetFileName(file), file));

                // If nothing matched right in the folder, look one level down into its
                // subfolders, in name order. An explicit `Recursive = true` scan already
                // covers full depth.
                if (entries.Count == 0 && !target.Recursive)
                {
                    // Subfolders are sorted so the fallback lists files in a stable order from run
                    // to run. The order of files inside each folder is left as enumeration returns
                    // it.
                    foreach (var subDir in Directory.EnumerateDirectories(target.Directory).Order(StringComparer.OrdinalIgnoreCase))
                        foreach (var file in Directory.EnumerateFiles(subDir, pattern, SearchOption.TopDirectoryOnly))
                            entries.Add((Path.GetFileName(file), file));
                }
            }

            // A directory target always yields at least one row. The name tells whether the folder
            // was missing or simply had no matches.
            if (entries.Count == 0)
            {
                var label = string.IsNullOrEmpty(target.Label) ? target.Directory : target.Label;
                entries.Add((folderExists ? label + " (no " + pattern + " in it or its subfolders)" : label, null));
            }
            return entries;
        }

        // Directory takes precedence, so Path is read only when no Directory is set.
        if (!string.IsNullOrWhiteSpace(target.Path))
        {
            var displayName = string.IsNullOrEmpty(target.Label) ? Path.GetFileName(target.Path) : target.Label;
            entries.Add((displayName, target.Path));
        }
        // A target with neither Directory nor Path adds no entry and produces no row at all.
        return entries;
    }

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
