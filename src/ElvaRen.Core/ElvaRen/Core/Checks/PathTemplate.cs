using System.Globalization;
using System.Text.RegularExpressions;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Expands a configured log path: <c>%NAME%</c> environment variables, and <c>{format}</c> date
/// tokens with today's local date in that .NET format, so <c>Logs\app-{yyyyMMdd}.log</c> names
/// today's file.
/// </summary>
internal static class PathTemplate
{
    private static readonly Regex DateToken = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    public static string Resolve(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        // One clock reading, so two tokens in one path can't straddle midnight.
        var today = DateTime.Now;
        return DateToken.Replace(expanded, token => today.ToString(token.Groups[1].Value, CultureInfo.InvariantCulture));
    }
}
