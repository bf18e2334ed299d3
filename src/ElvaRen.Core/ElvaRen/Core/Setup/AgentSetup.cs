using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using CyteVel.Common;
using ElvaRen.Core.Configuration;
using ElvaRen.Core.Pairing;

namespace ElvaRen.Core.Setup;

/// <summary>
/// Options for one setup run; Port defaults to 5099, and that default is what Run compares against
/// when deciding whether to rewrite Urls.
/// </summary>
public sealed class SetupOptions
{
    public int Port { get; set; } = 5099;
    public string? MonitorAddress { get; set; }
    public string? SqlServer { get; set; }
    public string? SqlDatabase { get; set; }
    public string? SqlAdminUser { get; set; }
    public string? SqlAdminPassword { get; set; }

    /// <summary>
    /// Null when SqlAdminUser is blank or whitespace, so no admin login is passed on; otherwise the
    /// user is trimmed and a missing password becomes an empty string.
    /// </summary>
    public SqlAdmin? SqlAdmin =>
        string.IsNullOrWhiteSpace(SqlAdminUser) ? null : new SqlAdmin(SqlAdminUser!.Trim(), SqlAdminPassword ?? "");

    public bool SkipSql { get; set; }
    public bool RedoSql { get; set; }
}

/// Turns a fresh install into a working one: points config.json at this PC's CashRallato, asks the
/// SQL Server for read-only access, and reports the pairing code the Fleet Monitor will ask for.
/// All of it is what we'd otherwise do by hand on every PC.
[SupportedOSPlatform("windows")]
public static class AgentSetup
{
    /// <summary>
    /// Returns the report lines in order. A missing config.json is the only early return, and
    /// nothing is written then; otherwise config.json is written once, after every edit to root.
    /// </summary>
    public static IReadOnlyList<ImportStep> Run(AgentPaths paths, SetupOptions options, SecretProtector protector)
    {
        var steps = new List<ImportStep>();
        if (!File.Exists(paths.ConfigPath))
        {
            steps.Add(ImportStep.Error($"There is no {paths.ConfigPath} yet. Run --register first."));
            return steps;
        }

        var root = JsonConfigEdit.Load(File.ReadAllText(paths.ConfigPath));

        var cashRallatoFolder = CashRallatoLocator.Find();
        if (cashRallatoFolder is null)
        {
            steps.Add(ImportStep.Warning("CashRallato was not found on this PC (no \"CashRallato Service\" and no CashRallato folder). Its log and version checks will say so until it is."));
        }
        else
        {
            // Where the 32-bit CashRallato folder exists, the template's paths already point at it,
            // so they are left as they are.
            var retargeted = Directory.Exists(CashRallatoLocator.TemplateFolder) ? 0 : CashRallatoLocator.Retarget(root, cashRallatoFolder);
            // 2.1.0 pointed some paths at the CashRallato Service folder instead of CashRallato's own,
            // so the log check scanned a folder for files that aren't there (TO-147).
            var repaired = CashRallatoLocator.RepairServiceFolderPaths(root, cashRallatoFolder, Directory.Exists);
            // retargeted is always 0 when the 32-bit CashRallato folder exists, so that part of the
            // message only appears for installs elsewhere.
            steps.Add(ImportStep.Ok($"CashRallato found at {cashRallatoFolder}" + (retargeted > 0 ? $"; {retargeted} path(s) pointed there" : "") + (repaired > 0 ? $"; {repaired} path(s) that 2.1.0 pointed at the CashRallato Service folder corrected" : "")));
        }

        // One report line per check name Apply changed; names without their own wording get the
        // generic one.
        foreach (var change in CheckQueryUpdates.Apply(root))
        {
            steps.Add(ImportStep.Ok(change switch
            {
                "egms-missing-machineid" => "egms-missing-machineid updated: it now counts only machines that send meter data, so link controllers aren't listed",
                _ => $"{change}: query updated to this version's",
            }));
        }

        // An agent listening on the loopback adapter only can never be reached by the Fleet
        // Monitor on another PC, so an unpaired install is switched over to all addresses.
        var wantedUrl = $"http://0.0.0.0:{options.Port}";
        var currentUrl = root["Urls"]?.GetValue<string>();
        var unpaired = string.IsNullOrWhiteSpace(root["ApiKey"]?.GetValue<string>());
        if (options.Port != 5099 || (unpaired && (string.IsNullOrWhiteSpace(currentUrl) || UrlHelper.IsLoopbackOnly(currentUrl))))
        {
            root["Urls"] = wantedUrl;
            steps.Add(ImportStep.Ok($"Listening on {wantedUrl}, so the Fleet Monitor can reach this agent"));
        }

        if (!string.IsNullOrWhiteSpace(options.MonitorAddress))
        {
            // Replaces the whole Pairing object, so any other keys under it are dropped. "a, b;;c"
            // becomes ["a","b","c"]; if every entry is blank, AllowFrom is an empty array.
            root["Pairing"] = new JsonObject
            {
                ["AllowFrom"] = new JsonArray(options.MonitorAddress.Split([',', ';']).Select(a => a.Trim()).Where(a => a.Length > 0).Select(a => JsonValue.Create(a)).ToArray()),
            };
        }

        // SkipSql wins over RedoSql. Without RedoSql, SQL is only set up when NeedsSql finds a
        // ConnectionString it can't use.
        if (options.SkipSql)
        {
            steps.Add(ImportStep.Warning("SQL setup skipped (-SkipSql): the SQL checks will report they aren't set up."));
        }
        else if (!options.RedoSql && !NeedsSql(root, cs => ConnectionStringSecrets.Reveal(cs, protector)))
        {
            steps.Add(ImportStep.Ok("SQL is already set up in config.json (re-run with -RedoSql to set it up again)"));
        }
        else
        {
            steps.AddRange(ConfigureSql(root, options, protector));
        }

        // Saved before the pairing code is made, so the Url and SQL edits persist even if
        // PairingStore throws.
        JsonFile.WriteText(paths.ConfigPath, JsonConfigEdit.Save(root));

        // No key yet means the first pairing has to carry the pairing code.
        if (string.IsNullOrWhiteSpace(root["ApiKey"]?.GetValue<string>()))
        {
            // Displayed split after its third character; this needs a code of at least three
            // characters.
            var code = new PairingStore(paths).Ensure(DateTimeOffset.Now).Code;
            var allowance = root["Pairing"]?["AllowFrom"] as JsonArray;
            // A missing or empty AllowFrom reads as "nowhere but this PC".
            var allowed = allowance is { Count: > 0 } ? string.Join(", ", allowance.Select(x => x?.ToString())) : "nowhere but this PC";
            steps.Add(ImportStep.Ok($"Not paired yet. Pairing code {code[..3]} {code[3..]} " +
                                     $"(needed only when adding it from somewhere other than {allowed})"));
        }
        else
        {
            steps.Add(ImportStep.Ok("Already paired with a Fleet Monitor (has an API key)"));
        }

        var addresses = LocalAddresses();
        if (addresses.Count > 0)
            steps.Add(ImportStep.Ok("This PC's addresses: " + string.Join(", ", addresses)));

        return steps;
    }

    /// True when there is a ConnectionString with nothing to connect with. Ported from
    /// Import-ElvaRen's Test-NeedsSql: the template ships each check group with
    /// "REPLACE_WITH..", a blank one is what an old importer left behind, and an encrypted one
    /// whose secret can't be read is the same as blank on this PC.
    public static bool NeedsSql(JsonObject root, Func<string, string>? reveal = null)
    {
        // Stays false when Monitor has no ConnectionString at all. The callback always returns
        // null, so nothing is rewritten.
        var needs = false;
        JsonConfigEdit.ReplaceStrings(root["Monitor"], (name, value) =>
        {
            if (name != "ConnectionString")
                return null;
            string revealed;
            try { revealed = reveal is null ? value : reveal(value); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or ArgumentException)
            {
                needs = true;
                return null;
            }
            if (revealed.Length == 0 || revealed.Contains("REPLACE_WITH", StringComparison.Ordinal))
                needs = true;
            return null;
        });
        return needs;
    }

    /// <summary>
    /// Lookup failures of any kind become a warning. From GrantReadAccess, only SqlException is
    /// caught; anything else escapes Run before config.json is written.
    /// </summary>
    private static IEnumerable<ImportStep> ConfigureSql(JsonObject root, SetupOptions options, SecretProtector protector)
    {
        SqlTarget target;
        try
        {
            var found = SqlSetup.FindTarget(options.SqlServer, options.SqlDatabase, options.SqlAdmin, out var looked);
            if (found is null)
                return [ImportStep.Warning($"No CashRallato database found (looked on {looked}). The SQL checks will report they aren't set up. Re-run the install with -SqlServer and -SqlDatabase.")];
            target = found;
        }
        catch (Exception ex)
        {
            return [ImportStep.Warning($"Could not look for the CashRallato database: {ex.Message}{PermissionHint(ex)}")];
        }

        SqlAccess access;
        string connectionString;
        try
        {
            access = SqlSetup.GrantReadAccess(target, options.SqlAdmin);
            connectionString = access.ConnectionString;
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            // The database line is still reported, since it was found even though the grant
            // failed.
            return [
                ImportStep.Ok($"CashRallato database: {target.Database} on {target.Server}"),
                ImportStep.Warning($"Could not set up the read-only SQL login: {ex.Message}{PermissionHint(ex)} The SQL checks will report they aren't set up until it is; -SkipSql stops trying."),
            ];
        }

        // Stored protected, so a config.json copied off this PC is not a database login on its own.
        var stored = ConnectionStringSecrets.Protect(connectionString, protector) ?? connectionString;

        // Every ConnectionString under Monitor gets the same stored value. If Protect returns
        // null, the plain connection string is stored.
        var count = 0;
        JsonConfigEdit.ReplaceStrings(root["Monitor"], (name, _) =>
        {
            if (name != "ConnectionString")
                return null;
            count++;
            return stored;
        });

        return [
            ImportStep.Ok($"CashRallato database: {target.Database} on {target.Server}"),
            ImportStep.Ok(access.Description),
            count > 0 ? ImportStep.Ok($"{count} SQL check group(s) set to use it") : ImportStep.Warning("config.json has no SQL checks to point at it"),
        ];
    }

    /// <summary>
    /// Only these SQL Server error numbers add the sysadmin hint; any other exception gets an empty
    /// string.
    /// </summary>
    private static string PermissionHint(Exception ex) =>
        ex is Microsoft.Data.SqlClient.SqlException sql &&
           sql.Number is 229 or 262 or 300 or 916 or 4060 or 15151 or 15247 or 15562 or 18456
            ? " Run the install as a Windows account that is a sysadmin on that SQL Server, or give a SQL login that is one: -SqlAdminUser sa (it asks for the password)."
            : "";

    /// This PC's IPv4 addresses on the network, leaving out link-local ones, with 10.144.x
    /// addresses first so the obvious one isn't buried.
    public static IReadOnlyList<string> LocalAddresses()
    {
        // Only NetworkInformationException yields an empty list; other exceptions propagate.
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(u => u.Address.ToString())
                .Where(a => !a.StartsWith("169.254.", StringComparison.Ordinal))
                .Distinct()
                .OrderBy(a => a.StartsWith("10.144.", StringComparison.Ordinal) ? 0 : 1)
                .ToList();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return Array.Empty<string>();
        }
    }
}
