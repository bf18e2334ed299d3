namespace ElvaRen.Core.Configuration;

public sealed class IpCheckOptions : CheckOptionsBase
{
    /// <summary>Optional interface-name filter.</summary>
    public string[] IncludeInterfaces { get; set; }

    /// <summary>Map adapter name → friendly label, e.g. <c>{"Ethernet 2": "WAN", "Wi-Fi": "WiFi"}</c>.</summary>
    public Dictionary<string, string> Labels { get; set; } = new();

    /// <summary>Include IPv6 addresses.</summary>
    public bool IncludeIPv6 { get; set; }

    /// <summary>
    /// Defaults to one day.
    /// </summary>
    public int AlertWithinDays { get; set; } = 1;
}

public sealed class VersionCheckOptions : CheckOptionsBase
{
    public List<VersionTarget> Targets { get; set; } = [];
}

public sealed class VersionTarget
{
    /// <summary>Display label shown instead of the raw filename.</summary>
    public string Label { get; set; } = "";

    /// <summary>Full path to the file, e.g. <c>C:\Program Files\WinProduct\example.exe</c>.</summary>
    public string Path { get; set; }

    /// <summary>A folder whose files (optionally <see cref="Pattern"/>-filtered) are checked instead of one <see cref="Path"/>.</summary>
    public string Directory { get; set; }

    public bool Recursive { get; set; }

    /// <summary>
    /// The default pattern applies only when Directory is used.
    /// </summary>
    public string Pattern { get; set; } = "*.exe";
}
