namespace PRIROBEX.Common;

/// <summary>Kinds of registered product: service, desktop app or tool.</summary>
public static class PrirobexProductKind
{
    /// <summary>
    /// Values are lowercase and hyphenated, in the same style as the check Type strings.
    /// </summary>
    public const string Service = "service";
    public const string DesktopApp = "desktop-app";
    public const string Tool = "tool";
}
