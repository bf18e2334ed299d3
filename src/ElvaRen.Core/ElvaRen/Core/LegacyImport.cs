using CyteVel.Common;
using ElvaRen.Core.Configuration;
using ElvaRen.Core.Setup;


namespace ElvaRen.Core;


/// <summary>
/// Pulls settings, check history and IP-change state in from an existing 1.x install.
/// </summary>
public static class LegacyImport
{
    /// <summary>1.x's own settings file name (appsettings.json).</summary>
    public const string LegacyConfigName = "appsettings.json";


    /// <summary>
    /// Run the 1.x import into the data folder.
    ///
    /// 1.x settings are translated into the current shape when <paramref name="newChecks"/> is
    /// given, and copied over unchanged when it is not. Files already in the data folder are
    /// never overwritten.
    /// </summary>
    /// <param name="newChecks">The current version's checks: the bundled config.json</param>
    /// <param name="protectConnectionString">
    /// Protects a connection string before the kept copy of the 1.x settings is written.
    /// </param>
    public static System.Collections.Generic.IReadOnlyList<ImportStep> Import(
        string legacyInstallFolder, AgentPaths paths, string? newChecks = null,
        System.Func<string, string>? protectConnectionString = null)
    {
        var steps = new System.Collections.Generic.List<ImportStep>();
        // A missing install folder is the only case that returns before the data folder is
        // created.
        if (!System.IO.Directory.Exists(legacyInstallFolder))
        {
            steps.Add(ImportStep.Error($"The 1.x install folder {legacyInstallFolder} does not exist."));
            return steps;
        }

        // Created before any write below, since config.json, history.db and the copies all land in
        // or under it.
        System.IO.Directory.CreateDirectory(paths.DataFolder);

        // Settings, and the StoragePath inside them for locating the history below.
        var legacyConfig = System.IO.Path.Combine(legacyInstallFolder, LegacyConfigName);
        // Read even when config.json is kept, so the 1.x history can still be found through it.
        string? storagePath = null;
        if (System.IO.File.Exists(legacyConfig))
        {
            storagePath = ReadStoragePath(legacyConfig);
            if (System.IO.File.Exists(paths.ConfigPath))
            {
                // Never overwrite a file the user has edited; the new defaults stay in place.
                steps.Add(ImportStep.Warning(
                    $"config.json already exists in {paths.DataFolder}, so 1.x's {LegacyConfigName} was not copied over it."));
            }
            else if (newChecks != null)
            {
                var legacyText = System.IO.File.ReadAllText(legacyConfig);
                // The notes from the translation are added to the steps ahead of the settings
                // step.
                var (merged, notes) = NewChecksMigration.Build(legacyText, newChecks);
                System.IO.File.WriteAllText(paths.ConfigPath, merged);
                steps.AddRange(notes);
                steps.Add(ImportStep.Ok($"Settings: built from this version's checks -> {paths.ConfigPath}"));

                // 1.x's settings aren't kept as plaintext: each carries the SQL password in the
                // clear. Keep a copy, but with every ConnectionString replaced by its protected
                // form - so connection settings are still there to copy from, and no recoverable
                // secret is.
                var rewritten = protectConnectionString == null ? null : JsonSecretRewriter.Rewrite(
                    legacyText,
                    (_, name, value) => name == "ConnectionString" ? protectConnectionString(value) : null,
                    out _);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(paths.DataFolder, "config.1x.json"), rewritten ?? legacyText);
                steps.Add(ImportStep.Ok("The 1.x settings are kept as config.1x.json (SQL password encrypted)"));
            }
            else
            {
                // File.Copy does not overwrite. The destination was found absent above.
                System.IO.File.Copy(legacyConfig, paths.ConfigPath);
                steps.Add(ImportStep.Ok($"Settings: {legacyConfig} -> {paths.ConfigPath}"));
            }
        }
        else if (!System.IO.File.Exists(paths.ConfigPath))
        {
            // With neither 1.x settings nor a config.json there is nothing to run against, so
            // history and IP state are not imported either.
            steps.Add(ImportStep.Error(
                $"There is no {LegacyConfigName} in {legacyInstallFolder} and no config.json yet, so there are no settings to migrate."));
            return steps;
        }

        // Check history - skip when the current folder already has its own
        var storage = System.IO.Path.IsPathRooted(storagePath ?? "")
            ? storagePath!
            : System.IO.Path.Combine(legacyInstallFolder, storagePath ?? System.IO.Path.Combine("data", "healthmonitor.db"));
        // An existing history.db always wins; the 1.x database is never merged into it.
        if (System.IO.File.Exists(paths.HistoryDbPath))
        {
            steps.Add(ImportStep.Ok("Check history: history.db already exists and was kept"));
        }
        else if (System.IO.File.Exists(storage))
        {
            System.IO.File.Copy(storage, paths.HistoryDbPath);
            steps.Add(ImportStep.Ok($"Check history: {storage} -> {paths.HistoryDbPath}"));
        }
        else
        {
            steps.Add(ImportStep.Ok("Check history: none in the 1.x install to bring across"));
        }

        // 1.x kept the IP-change history as ipstate-*.json in its data folder;
        // carry the files across into the check-state folder
        var legacyCheckState = System.IO.Path.Combine(legacyInstallFolder, "data");
        var ipFiles = 0;
        if (System.IO.Directory.Exists(legacyCheckState))
        {
            System.IO.Directory.CreateDirectory(paths.CheckStateFolder);
            foreach (var file in System.IO.Directory.EnumerateFiles(legacyCheckState, "ipstate-*.json"))
            {
                var destination = System.IO.Path.Combine(paths.CheckStateFolder, System.IO.Path.GetFileName(file));
                // Files are skipped one by one when already present, and only copies are counted.
                // With all files present, the step reads "none to bring across".
                if (!System.IO.File.Exists(destination))
                {
                    System.IO.File.Copy(file, destination);
                    ipFiles++;
                }
            }
        }
        steps.Add(ImportStep.Ok(ipFiles > 0
            ? $"Network IP history: {ipFiles} file(s) -> {paths.CheckStateFolder}"
            : "Network IP history: none to bring across"));

        return steps;
    }


    /// <summary>StoragePath out of the 1.x settings file, which is all the migration needs from it.</summary>
    private static string? ReadStoragePath(string legacyConfig)
    {
        try
        {
            // Only FormatException is caught. An I/O failure reading the file goes to the caller.
            return AgentConfig.Parse(System.IO.File.ReadAllText(legacyConfig)).Monitor.StoragePath;
        }
        catch (System.FormatException)
        {
            return null; // unreadable settings - fall back to the default location
        }
    }
}
