using CyteVel.Common;

namespace PRIROBEX.Common;

/// <summary>One installed product in the PRIROBEX-wide product index.</summary>
public sealed class PrirobexRegistryEntry
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ShortCode { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>One of <see cref="PrirobexProductKind"/>'s values.</summary>
    public string Kind { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallFolder { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string? ServiceName { get; set; }
    public string? DataFolder { get; set; }
    public string? StatusFile { get; set; }
    public string? HealthUrl { get; set; }
    public bool ExpectRunning { get; set; }
    public string? StartMenuShortcut { get; set; }

    /// <summary>When the product last started.</summary>
    public DateTimeOffset? LastRun { get; set; }
}

/// <summary>
/// The PRIROBEX-wide product index: one JSON file per product under
/// <c>ProgramData\PRIROBEX\products</c>, which the launcher and the other products read.
/// </summary>
public static class PrirobexRegistry
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIROBEX", "products");

    /// <summary>Writes the entry and returns the file it went to.</summary>
    public static string Register(PrirobexRegistryEntry entry)
    {
        var path = PathOf(entry.ProductId);
        JsonFile.Write(path, entry);
        return path;
    }

    /// <summary>Deletes the product's entry; false when there was none.</summary>
    public static bool Unregister(string productId)
    {
        var path = PathOf(productId);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// Sets LastRun in an existing entry to now. Never throws: a product that isn't registered, or
    /// an index it can't write, must still start.
    /// </summary>
    public static void TryTouchLastRun(string productId)
    {
        try
        {
            var path = PathOf(productId);
            if (JsonFile.Read<PrirobexRegistryEntry>(path) is not { } entry) return;
            entry.LastRun = DateTimeOffset.Now;
            JsonFile.Write(path, entry);
        }
        catch (Exception)
        {
        }
    }

    private static string PathOf(string productId) => Path.Combine(Folder, productId + ".json");
}
