/*
 * Console commands behind the installer and its scripts: registering the service, printing product
 * info as JSON, importing older data, rerunning setup, unpairing and unregistering. Each command
 * prints a header line, stops with exit code 1 unless InstallSteps.RequireAdministrator passes,
 * and returns 0 on success. The commands that write settings then build an AgentConfigStore and
 * call Refresh, so a config.json that no longer loads is reported before the command ends. The
 * data folder is secured before anything is written into it, and unregistering leaves that folder
 * in place.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PRIROBEX.Common;
using CyteVel.Common;
using ElvaRen.Core;
using ElvaRen.Core.Checks;
using ElvaRen.Core.Configuration;
using ElvaRen.Core.Setup;

namespace ElvaRen.Service;

/// <summary>
/// MSI custom actions and the register.ps1 path. Console-only, like the rest of the family's installers: no dialogs.
/// </summary>
internal static class Installer
{
    /// <summary>
    /// File looked up next to the executable: Register passes it to SeedConfig, and ImportLegacy
    /// reads its checks when newChecks is set.
    /// </summary>
    public const string ExampleConfigName = "config.example.json";

    /// <summary>
    /// Only a failed admin check, data-folder step or seed step returns 1; a config.json that fails
    /// to load only produces a warning, and registration still goes ahead and returns 0.
    /// </summary>
    public static int Register(AgentPaths paths, string seedPath)
    {
        Console.WriteLine("PRIROBEX ElvaRen " + AppVersion.Running + ": registering");
        if (!InstallSteps.RequireAdministrator()) return 1;

        // Environment.ProcessPath can be null, so the service exe name in the base directory
        // stands in; this path is used for both the shortcut and the registry entry.
        var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AgentProduct.ServiceExeName);
        // The folder gets its ACLs before config.json is seeded into it.
        if (!InstallSteps.SecureDataFolder(paths.DataFolder)) return 1;
        if (!InstallSteps.SeedConfig(paths.ConfigPath, seedPath, Path.Combine(AppContext.BaseDirectory, ExampleConfigName))) return 1;

        var store = new AgentConfigStore(paths, new SecretProtector(AgentProduct.ProductId), NullLogger<AgentConfigStore>.Instance);
        // When Refresh fails, store.Current is null, and the URL below falls back to the product
        // defaults.
        if (store.Refresh())
        {
            InstallSteps.Ok("config.json loads cleanly");
            if (store.SecretWarning is not null) InstallSteps.Warning(store.SecretWarning);
        }
        else
        {
            InstallSteps.Warning("config.json does not load, so the service will not start until it is fixed: " + store.Error);
        }

        InstallSteps.EnsureEventSource(AgentProduct.EventLogSource);

        var shortcut = InstallSteps.CreateShortcut(AgentProduct.ProductName, exePath, AgentProduct.Description);
        // The health URL registered below is this base plus "/health".
        var baseUrl = UrlHelper.ToLoopback(store.Current?.EffectiveUrls ?? AgentProduct.DefaultUrls);

        InstallSteps.Register(new PrirobexRegistryEntry
        {
            ProductId = AgentProduct.ProductId,
            ProductName = AgentProduct.ProductName,
            ShortCode = AgentProduct.ShortCode,
            Description = AgentProduct.Description,
            Kind = PrirobexProductKind.Service,
            Version = AppVersion.Running,
            InstallFolder = AppVersion.InstallDirectory,
            ExePath = exePath,
            ServiceName = AgentProduct.ServiceName,
            DataFolder = paths.DataFolder,
            StatusFile = paths.StatePath,
            HealthUrl = $"{baseUrl}/health",
            ExpectRunning = true,
            StartMenuShortcut = shortcut,
        });
        return 0;
    }

    /// <summary>
    /// Prints the product-info record for the MSI custom action.
    /// </summary>
    public static int PrintProductInfo(AgentPaths paths)
    {
        // Nothing else is written to stdout in this method, so the output is just this one JSON
        // record, serialized with JsonFile.Options.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            productId = AgentProduct.ProductId,
            productName = AgentProduct.ProductName,
            shortCode = AgentProduct.ShortCode,
            serviceName = AgentProduct.ServiceName,
            serviceExeName = AgentProduct.ServiceExeName,
            description = AgentProduct.Description,
            version = AppVersion.Running,
            installFolder = AgentProduct.DefaultInstallFolder,
            dataFolder = paths.DataFolder,
            legacyServiceName = AgentProduct.LegacyServiceName,
            configure = true,
            prerequisite = new
            {
                serviceName = AgentProduct.RequiredSsmService,
                minVersion = AgentProduct.RequiredSsmVersion,
                reason = "PRIROBEX Service Monitor only logs \"Started\" from 1.2.0. With an older one, every daily scheduled restart leaves the site reading Degraded for most of the day.",
            },
        }, JsonFile.Options));
        return 0;
    }

    /// <summary>
    /// With newChecks false the 1.x checks are carried over; with true they are replaced by the
    /// checks in the example config.
    /// </summary>
    public static int ImportLegacy(AgentPaths paths, string legacyInstallFolder, bool newChecks = false)
    {
        Console.WriteLine($"PRIROBEX ElvaRen {AppVersion.Running}: importing 1.x data from {legacyInstallFolder}{(newChecks ? ", with this version's checks" : "")}");
        if (!InstallSteps.RequireAdministrator()) return 1;
        // Set up first, so config.json and results.db already carry the ACLs when something is written into them.
        if (!InstallSteps.SecureDataFolder(paths.DataFolder)) return 1;

        // Stays null unless newChecks is set, and is passed to LegacyImport.Import as it is.
        string? exampleJson = null;
        if (newChecks)
        {
            // The product's own example checks are used instead of the 1.x ones.
            var examplePath = Path.Combine(AppContext.BaseDirectory, ExampleConfigName);
            // A missing example file stops the command before LegacyImport runs, so nothing has
            // been imported yet.
            if (!File.Exists(examplePath))
            {
                InstallSteps.Error(examplePath + " is missing, so the new checks can't be set up. Nothing was changed.");
                return 1;
            }
            exampleJson = File.ReadAllText(examplePath);
        }

        // The same protector encrypts connection strings during the import and is given to the
        // store that reloads the result.
        var protector = new SecretProtector(AgentProduct.ProductId);
        var steps = LegacyImport.Import(legacyInstallFolder, paths, exampleJson,
            connectionString => ConnectionStringSecrets.Protect(connectionString, protector));
        // Every step is printed before the error check, so the full report is shown even when the
        // command fails.
        foreach (var step in steps) step.Print();
        if (steps.Any(s => s.Kind == ImportStepKind.Error)) return 1;

        var store = new AgentConfigStore(paths, protector, NullLogger<AgentConfigStore>.Instance);
        // Unlike Register, a config that does not load after the import makes the command fail.
        if (!store.Refresh())
        {
            InstallSteps.Error("The " + (newChecks ? "new" : "1.x") + " settings do not load: " + store.Error);
            return 1;
        }
        InstallSteps.Ok(newChecks
            ? "The new settings load; the SQL password is now encrypted"
            : "The 1.x settings load in 2.0; the SQL password is now encrypted");
        if (store.SecretWarning is not null) InstallSteps.Warning(store.SecretWarning);
        return 0;
    }

    /// <summary>
    /// The product's own setup, which the uninstaller offers to run again.
    /// </summary>
    public static int Configure(AgentPaths paths, SetupOptions options)
    {
        Console.WriteLine($"PRIROBEX ElvaRen {AppVersion.Running}: setting up for this PC");
        if (!InstallSteps.RequireAdministrator()) return 1;

        var protector = new SecretProtector(AgentProduct.ProductId);
        // Same pattern as the import: run the steps, print them all, fail on any Error step, then
        // check that config.json loads.
        var steps = AgentSetup.Run(paths, options, protector);

        foreach (var step in steps) step.Print();
        if (steps.Any(s => s.Kind == ImportStepKind.Error)) return 1;

        var store = new AgentConfigStore(paths, protector, NullLogger<AgentConfigStore>.Instance);
        if (!store.Refresh())
        {
            InstallSteps.Error("config.json does not load after setup: " + store.Error);
            return 1;
        }

        InstallSteps.Ok("config.json loads cleanly");
        return 0;
    }

    /// <summary>
    /// Reads a line from the console without echoing it. The SQL password is never passed on a command line.
    /// </summary>
    public static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        var value = new System.Text.StringBuilder();
        while (true)
        {
            // intercept: true keeps the key from being echoed to the console.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace removes the last character and does nothing when the buffer is empty,
                // so typing a, b, Backspace, c gives "ac".
                if (value.Length > 0) value.Length--;
                continue;
            }
            // Other control keys, such as Tab or Escape, are dropped instead of being stored in
            // the value.
            if (char.IsControl(key.KeyChar)) continue;
            value.Append(key.KeyChar);
        }
        Console.WriteLine();
        return value.ToString();
    }

    /// <summary>
    /// Undoes a pairing by hand, for a PC where the Monitor side is gone: the key is removed and a fresh
    /// pairing code opens again, so it can be added from scratch.
    /// </summary>
    public static int Unpair(AgentPaths paths)
    {
        Console.WriteLine("PRIROBEX ElvaRen: unpairing");
        if (!InstallSteps.RequireAdministrator()) return 1;

        // No config.json means there is no key to remove, so the command fails without writing a
        // pairing file.
        if (!File.Exists(paths.ConfigPath))
        {
            InstallSteps.Error("There is no " + paths.ConfigPath + ".");
            return 1;
        }

        // Reopen the pairing window before the key goes.
        var code = new ElvaRen.Core.Pairing.PairingStore(paths).Renew(DateTimeOffset.Now).Code;
        var json = File.ReadAllText(paths.ConfigPath);
        // Only the top-level ApiKey value is set to an empty string, and the edited text is
        // written back.
        JsonFile.WriteText(paths.ConfigPath, JsonConfigEdit.SetTopLevelString(json, nameof(AgentConfig.ApiKey), ""));

        InstallSteps.Ok("API key removed: the Fleet Monitor can no longer read this agent until it pairs again");
        // The code is shown as its first three characters, a space, then the rest; for example,
        // ABCDEF prints as "ABC DEF".
        InstallSteps.Ok($"Pairing code {code[..3]} {code[3..]}. In the Fleet Monitor's console, open this site and choose Pair.");
        return 0;
    }

    /// <summary>
    /// Removes the shortcut and the registry entry, and leaves the data folder and its contents
    /// untouched.
    /// </summary>
    public static int Unregister(AgentPaths paths)
    {
        Console.WriteLine("PRIROBEX ElvaRen: unregistering");
        if (!InstallSteps.RequireAdministrator()) return 1;

        InstallSteps.RemoveShortcut(AgentProduct.ProductName);
        InstallSteps.Unregister(AgentProduct.ProductId);

        Console.WriteLine();
        // The kept path is printed so the administrator can delete it by hand.
        Console.WriteLine("Kept: " + paths.DataFolder);
        Console.WriteLine("  It holds config.json (this site's API key and encrypted SQL password), the check");
        Console.WriteLine("  history and the logs. No member or patron data. Delete it by hand if no longer needed.");
        return 0;
    }
}
