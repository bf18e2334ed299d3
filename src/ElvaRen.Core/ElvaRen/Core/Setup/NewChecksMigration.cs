using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CyteVel.Common;

namespace ElvaRen.Core.Setup;

/// <summary>
/// Builds config.json for a 1.x venue from this version's checks, keeping what belongs to the
/// venue: its API key, address, SQL connection, CashRallato folder and NIC labels.
/// </summary>
public static partial class NewChecksMigration
{
    /// <summary>A path's folder up to and including its CashRallato part, e.g. D:\CashRallato of D:\CashRallato\Logs\a.log.</summary>
    [GeneratedRegex(@"^(?<folder>.*?\\CashRallato)(?:\\|$)", RegexOptions.IgnoreCase)]
    private static partial Regex CashRallatoFolder();

    /// <param name="legacyText">1.x's appsettings.json; comments, trailing commas and settings this version dropped are all fine.</param>
    /// <param name="newChecks">This version's config.example.json.</param>
    /// <returns>The new config.json's text, and a note per thing kept or missing.</returns>
    public static (string merged, IEnumerable<ImportStep> notes) Build(string legacyText, string newChecks)
    {
        var legacy = JsonConfigEdit.Load(legacyText);
        var root = JsonConfigEdit.Load(newChecks);
        var notes = new List<ImportStep>();

        foreach (var name in new[] { "ApiKey", "Urls" })
        {
            if (legacy[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
            {
                root[name] = text;
                notes.Add(ImportStep.Ok($"{name} kept from 1.x"));
            }
            else
                notes.Add(ImportStep.Warning($"The 1.x settings have no {name}; this version's default stands"));
        }

        // The first 1.x connection string serves every SQL check of this version.
        string? connectionString = null;
        string? folder = null;
        JsonConfigEdit.ReplaceStrings(legacy["Monitor"], (name, value) =>
        {
            if (name == "ConnectionString")
                connectionString ??= value;
            else if (folder is null && CashRallatoFolder().Match(value) is { Success: true } match)
                folder = match.Groups["folder"].Value;
            return null;
        });

        if (connectionString is not null)
        {
            var count = JsonConfigEdit.ReplaceStrings(root["Monitor"], (name, _) => name == "ConnectionString" ? connectionString : null);
            notes.Add(ImportStep.Ok($"SQL connection kept from 1.x ({count} SQL check group(s) use it)"));
        }
        else
            notes.Add(ImportStep.Warning("The 1.x settings have no SQL connection; the SQL checks will report they aren't set up"));

        if (folder is not null)
        {
            var count = CashRallatoLocator.Retarget(root, folder);
            notes.Add(ImportStep.Ok($"CashRallato folder kept from 1.x: {folder} ({count} path(s) pointed there)"));
        }
        else
            notes.Add(ImportStep.Warning($"The 1.x settings name no CashRallato folder; the paths stay under {CashRallatoLocator.TemplateFolder}"));

        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var check in legacy["Monitor"]?["IpChecks"] as JsonArray ?? [])
            foreach (var (nic, label) in check?["Labels"] as JsonObject ?? [])
                if (label is JsonValue value && value.TryGetValue<string>(out var text))
                    labels[nic] = text;

        var ipChecks = (root["Monitor"]?["IpChecks"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (labels.Count > 0 && ipChecks.Count > 0)
        {
            foreach (var check in ipChecks)
                check["Labels"] = new JsonObject(labels.Select(l => KeyValuePair.Create(l.Key, (JsonNode?)l.Value)));
            notes.Add(ImportStep.Ok($"NIC labels kept from 1.x: {string.Join(", ", labels.Select(l => $"{l.Key} = {l.Value}"))}"));
        }
        else
            notes.Add(ImportStep.Warning("The 1.x settings have no NIC labels; adapters show by their Windows names"));

        return (JsonConfigEdit.Save(root), notes);
    }
}
