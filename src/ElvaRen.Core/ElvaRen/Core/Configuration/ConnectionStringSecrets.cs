using System.Data.Common;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using CyteVel.Common;

namespace ElvaRen.Core.Configuration;

/// <summary>
/// Finds and protects the Password/Pwd entry inside an ADO.NET connection string, encrypting the
/// stored value in place; <see cref="Reveal"/> makes it plain again for a SQL client.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class ConnectionStringSecrets
{
    /// <summary>The Password/Pwd entry the way it is spelled in the connection string.</summary>
    [GeneratedRegex(
        @"(?<key>(?:^|;)\s*(?:password|pwd)\s*=\s*)(?<value>""(?:[^""]|"""")*""|'(?:[^']|'')*'|[^;]*)",
        RegexOptions.IgnoreCase)]
    private static partial Regex PasswordPart();

    /// <summary>The Password/Pwd value inside a connection string, using the provider's own unquoting.</summary>
    public static string GetPassword(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // "password" is tried before "pwd". An empty value counts as no password.
        foreach (var alias in new[] { "password", "pwd" })
        {
            if (builder.TryGetValue(alias, out var value) && value is string password && password.Length > 0)
            {
                return password;
            }
        }

        return null;
    }

    /// <summary>The string with only its Password/Pwd protected; null for nothing to change.</summary>
    public static string Protect(string connectionString, SecretProtector protector)
    {
        var password = GetPassword(connectionString);
        // Returning null for an already protected or placeholder password means the file is not
        // rewritten on every load.
        if (password == null || SecretProtector.IsProtected(password) || IsPlaceholder(password))
        {
            return null;
        }

        // Splicing needs exactly one textual match. The pattern only matches at the start or after
        // a semicolon, and it reads a value as double-quoted or single-quoted (with doubled quotes
        // inside) or as plain text up to the next semicolon.
        var matches = PasswordPart().Matches(connectionString);
        if (matches.Count != 1)
        {
            throw new FormatException(
                "The connection string has more than one Password/Pwd entry; fix it by hand.");
        }

        var protectedValue = protector.Protect(password);
        var value = matches[0].Groups["value"];
        var spliced = string.Concat(
            connectionString.AsSpan(0, value.Index),
            protectedValue,
            connectionString.AsSpan(value.Index + value.Length));

        // The spliced string is parsed again, and the provider must read back exactly the
        // protected value. Otherwise the splice altered how the rest of the string parses.
        if (GetPassword(spliced) != protectedValue)
        {
            throw new FormatException(
                "Encrypting the password would have changed the connection string's meaning.");
        }

        return spliced;
    }

    /// <summary>A placeholder password that was never replaced; needs nothing protected.</summary>
    public static bool IsPlaceholder(string password)
        => password != null && password.Contains("REPLACE_WITH", StringComparison.Ordinal);

    /// <summary>The connection string ready for a SQL client: protected passwords plain again.</summary>
    public static string Reveal(string connectionString, SecretProtector protector)
    {
        // A blank string is passed through without parsing.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return connectionString;
        }

        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        foreach (var alias in new[] { "password", "pwd" })
        {
            if (builder.TryGetValue(alias, out var value)
                && value is string password
                && SecretProtector.IsProtected(password))
            {
                // Both aliases are revealed if present. The result is rebuilt by the builder, not
                // spliced, so its formatting can differ from the stored string.
                builder[alias] = protector.Reveal(password);
            }
        }

        return builder.ConnectionString;
    }
}
