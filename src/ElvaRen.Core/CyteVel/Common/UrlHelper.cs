using System.Text.RegularExpressions;

namespace CyteVel.Common;

/// <summary>
/// Helpers for the web UI's listen bindings, given as a semicolon separated
/// list of URLs.
/// </summary>
public static partial class UrlHelper
{
	/// <summary>The scheme, host and port of the first binding, as a browser address.</summary>
	public static string ToLoopback(string urls)
	{
		// Only the first binding counts. Empty input gives "", which fails the match and is
		// returned as "".
		var first = urls.Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.FirstOrDefault() ?? "";
		var match = UrlStart().Match(first);
		// An address the pattern does not match is returned as given, minus trailing slashes.
		if (!match.Success) return first.TrimEnd('/');

		var host = match.Groups["host"].Value;
		if (host == "0.0.0.0" || host == "+" || host == "*" || host == "[::]") host = "localhost";
		return match.Groups["scheme"].Value.ToLowerInvariant() + "://" + host + match.Groups["port"].Value;
	}

	/// <summary>
	/// An empty list returns true, since All over no entries is true. Any unmatched entry makes it
	/// false.
	/// </summary>
	public static bool IsLoopbackOnly(string urls) =>
		urls.Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).All(u =>
		{
			var m = UrlStart().Match(u);
			if (!m.Success) return false;
			var host = m.Groups["host"].Value.ToLowerInvariant();
			return host is "localhost" or "[::1]" || host.StartsWith("127.", StringComparison.Ordinal);
		});

	/// <summary>The same bindings, ignoring order, case and trailing slashes.</summary>
	public static bool SameBinding(string a, string b) =>
		Normalise(a).SequenceEqual(Normalise(b), StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Sorting makes order irrelevant. Duplicates still count, so "a;a" differs from "a".
	/// </summary>
	private static IEnumerable<string> Normalise(string urls) =>
		urls.Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(u => u.TrimEnd('/'))
			.Order(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The host is a bracketed IPv6 address or anything up to '/' or ':'. The port keeps its colon.
	/// </summary>
	[GeneratedRegex("^(?<scheme>https?)://(?<host>\\[[^\\]]*\\]|[^/:]+)(?<port>:\\d+)?", RegexOptions.IgnoreCase)]
	private static partial Regex UrlStart();
}
