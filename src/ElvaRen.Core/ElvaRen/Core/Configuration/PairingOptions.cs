namespace ElvaRen.Core.Configuration;

/// <summary>
/// Who is allowed to use the pairing endpoint.
/// </summary>
public sealed class PairingOptions
{
    /// <summary>
    /// The name of the configuration section these pairing settings are read from.
    /// </summary>
    public const string SectionName = "Pairing";

    /// <summary>
    /// Addresses allowed to pair, as exact strings.
    /// </summary>
    public List<string> AllowFrom { get; set; } = [];
}
