using System.Text.Json.Nodes;

namespace ElvaRen.Core.Setup;

/// <summary>
/// This version's query for the shipped checks whose query changed since an earlier release, so a
/// config.json made from an older template is brought up to date by --configure.
/// </summary>
public static class CheckQueryUpdates
{
    /// <summary>
    /// The EGMs without a machine id, counting only those that send meter data, so link controllers
    /// (which have no machine id and send none) aren't listed. config.example.json carries the same query.
    /// </summary>
    public const string EgmsMissingMachineId =
        "SELECT e.[EgmId], e.[SerialNumber], e.[Location] FROM [dbo].[Egm] e " +
        "WHERE (e.[MachineId] IS NULL OR e.[MachineId] = '') " +
        "AND EXISTS (SELECT 1 FROM [dbo].[MeterData] m WHERE m.[EgmId] = e.[EgmId]) " +
        "ORDER BY e.[EgmId]";

    private static readonly Dictionary<string, string> Queries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["egms-missing-machineid"] = EgmsMissingMachineId,
    };

    /// <summary>Sets this version's query on every check under Monitor with one of these names whose query differs.</summary>
    /// <returns>The names of the checks changed.</returns>
    public static IReadOnlyList<string> Apply(JsonObject root)
    {
        var changed = new List<string>();
        Visit(root["Monitor"], changed);
        return changed;
    }

    private static void Visit(JsonNode? node, List<string> changed)
    {
        switch (node)
        {
            case JsonObject obj:
                if (obj["Name"] is JsonValue nameValue && nameValue.TryGetValue<string>(out var name)
                    && Queries.TryGetValue(name, out var query)
                    && !(obj["Query"] is JsonValue current && current.TryGetValue<string>(out var text) && text == query))
                {
                    obj["Query"] = query;
                    changed.Add(name);
                }
                foreach (var (_, child) in obj.ToList())
                    Visit(child, changed);
                break;
            case JsonArray array:
                foreach (var item in array)
                    Visit(item, changed);
                break;
        }
    }
}
