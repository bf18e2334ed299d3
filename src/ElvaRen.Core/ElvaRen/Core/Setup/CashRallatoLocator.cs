using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using CyteVel.Common;

namespace ElvaRen.Core.Setup;

/// <summary>Locates the CashRallato installation on the machine the agent runs on.</summary>
[SupportedOSPlatform("windows")]
public static class CashRallatoLocator
{
    /// <summary>
    /// Name of the service's key under the registry Services key.
    /// </summary>
    public const string ServiceName = "CashRallato Service";

    /// <summary>The CashRallato folder the paths in the config.json template point into.</summary>
    public const string TemplateFolder = @"C:\Program Files (x86)\CashRallato";
    public const string ServiceSubfolder = "CashRallato Service";

    /// <summary>
    /// The CashRallato folder on this machine, found at install time so it isn't hardcoded. The
    /// service's binary path comes first, then the usual folders on each fixed drive that hold
    /// a Logs folder, then any of those folders that exists, then the service's own folder.
    /// </summary>
    /// <returns>The folder, or null when CashRallato isn't installed here.</returns>
    public static string? Find()
    {
        // Only fixed drives that are ready are scanned.
        return Find(
            ReadServiceImagePath(),
            Directory.Exists,
            DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName));
    }

    /// <summary>Testable core of <see cref="Find()"/>: <paramref name="serviceImagePath"/> is the
    /// service's binary path (nullable), <paramref name="directoryExists"/> probes the filesystem
    /// and <paramref name="driveRoots"/> are the drives to fall back to scanning.</summary>
    public static string? Find(string? serviceImagePath, Func<string, bool> directoryExists, IEnumerable<string> driveRoots)
    {
        // Walk up from the service binary, at most three levels, until a folder has CashRallato's
        // Logs directory.
        var serviceFolder = FolderFromImagePath(serviceImagePath);
        var candidate = serviceFolder;
        // Checks at most three folders and never a drive root. E.g. C:\A\B\C checks C:\A\B\C, then
        // C:\A\B, then C:\A.
        for (var level = 0; level < 3 && candidate is not null && Path.GetDirectoryName(candidate) is not null; level++, candidate = Path.GetDirectoryName(candidate))
        {
            if (directoryExists(Path.Combine(candidate, "Logs")))
                return candidate;
        }

        // Then the usual CashRallato locations on each drive that hold a Logs folder.
        foreach (var driveRoot in driveRoots)
        {
            // Earlier layouts win on each drive, and earlier drives win over later ones.
            foreach (var layout in (string[])["Program Files (x86)\\CashRallato", "Program Files\\CashRallato", "CashRallato"])
            {
                var folder = Path.Combine(driveRoot, layout);
                if (directoryExists(Path.Combine(folder, "Logs")))
                    return folder;
            }
        }

        // No folder with Logs anywhere: pick a drive folder that holds CashRallato before the
        // service folder, so the monitor still has something true to watch.
        foreach (var driveRoot in driveRoots)
        {
            foreach (var layout in (string[])["Program Files (x86)\\CashRallato", "Program Files\\CashRallato", "CashRallato"])
            {
                var folder = Path.Combine(driveRoot, layout);
                if (directoryExists(folder))
                    return folder;
            }
        }

        // Last resort: the service's own folder, even without a Logs folder.
        return serviceFolder is not null && directoryExists(serviceFolder) ? serviceFolder : null;
    }

    /// <summary>
    /// Corrects the paths 2.1.0 pointed at the CashRallato Service folder inside the CashRallato folder
    /// rather than at CashRallato's own folder, so the log check kept scanning the wrong folder for
    /// files that aren't there (TO-147). A path under that folder is moved onto the real one, but
    /// only where its wrong parent doesn't exist and the correct parent does.
    /// </summary>
    public static int RepairServiceFolderPaths(JsonNode? root, string cashRallatoFolder, Func<string, bool> directoryExists)
    {
        // The trailing backslash is trimmed first, so "D:\CashRallato\" and "D:\CashRallato" give the
        // same prefix.
        var wrong = Path.Combine(cashRallatoFolder.TrimEnd('\\'), ServiceSubfolder);
        return JsonConfigEdit.ReplaceStrings(root, (_, value) =>
        {
            if (!value.StartsWith(wrong, StringComparison.OrdinalIgnoreCase))
                return null;
            var rest = value[wrong.Length..];
            if (rest.Length > 0 && rest[0] != '\\')
                return null; // a sibling folder that only shares the prefix, e.g. "CashRallato Service Backup"
            var corrected = cashRallatoFolder.TrimEnd('\\') + rest;
            // The bare service folder is always corrected, without any existence check.
            if (rest.Length == 0)
                return corrected;
            var wrongParent = Path.GetDirectoryName(value);
            var correctParent = Path.GetDirectoryName(corrected);
            // E.g. D:\CashRallato\CashRallato Service\Logs\a.log becomes D:\CashRallato\Logs\a.log only if
            // D:\CashRallato\CashRallato Service\Logs is missing and D:\CashRallato\Logs exists.
            if (wrongParent is null || correctParent is null || directoryExists(wrongParent) || !directoryExists(correctParent))
                return null;
            return corrected;
        });
    }

    /// <summary>
    /// The folder a service's ImagePath runs from, or null when there is none. A quoted path is
    /// taken as it stands; an unquoted one up to the first "<c>.exe</c>", so arguments after it
    /// are left out.
    /// </summary>
    public static string? FolderFromImagePath(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            return null;

        // Variables such as %SystemRoot% are expanded before the quote check.
        var expanded = Environment.ExpandEnvironmentVariables(imagePath.Trim());

        string program;
        if (expanded.StartsWith('"'))
        {
            var close = expanded.IndexOf('"', 1);
            // An unterminated quote yields null.
            if (close < 0)
                return null;
            program = expanded[1..close];
        }
        else
        {
            // E.g. C:\CT\svc.exe -run gives C:\CT. Without ".exe", the whole string, arguments
            // included, is taken as the program.
            var exeAt = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            program = exeAt < 0 ? expanded : expanded[..(exeAt + 4)];
        }

        return Path.GetDirectoryName(program);
    }

    /// <summary>
    /// Swaps the template-folder prefix for folder and returns the count changed. The boundary
    /// check leaves a path like "...\CashRallato2" untouched. E.g. the template folder plus \Logs,
    /// with folder "D:\CashRallato\", becomes "D:\CashRallato\Logs".
    /// </summary>
    public static int Retarget(JsonNode? root, string folder)
    {
        if (string.Equals(folder.TrimEnd('\\'), TemplateFolder, StringComparison.OrdinalIgnoreCase))
            return 0;
        return JsonConfigEdit.ReplaceStrings(root, (_, value) =>
            value.StartsWith(TemplateFolder, StringComparison.OrdinalIgnoreCase) &&
                    (value.Length == TemplateFolder.Length || value[TemplateFolder.Length] == '\\')
                ? folder.TrimEnd('\\') + value[TemplateFolder.Length..]
                : null);
    }

    private static string? ReadServiceImagePath()
    {
        // Without a Windows registry there is no key to read, which is a missing service too.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            return key?.GetValue("ImagePath") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable key is treated the same as a missing service.
            return null;
        }
    }
}
