using System.Globalization;

namespace ElvaRen.Core.Checks;

/// <summary>
/// Small SQL-building helpers shared by the SQL checks — quoting is the
/// one security-relevant piece here, since table/column names come from
/// configuration rather than parameters.
/// </summary>
internal static class SqlSupport
{
    /// <summary>
    /// Quotes a possibly qualified table name (<c>database.schema.table</c>)
    /// part by part, so a fully-qualified name in config works and each
    /// part is still escaped on its own.
    /// </summary>
    public static string QuoteQualifiedName(string name) =>
        string.Join(".", name.Split('.').Select(QuoteIdentifier));

    /// <summary>Bracket-quotes a single identifier, doubling any embedded brackets.</summary>
    public static string QuoteIdentifier(string identifier) =>
        "[" + identifier.Trim().Replace("]", "]]") + "]";

    /// <summary>
    /// Converts a scalar query result to a <see cref="double"/>: the numeric
    /// types SQL Server returns directly, anything else by parsing its
    /// invariant-culture text.
    /// </summary>
    public static bool TryToDouble(object value, out double result)
    {
        // Short and byte are matched directly here rather than going through text.
        switch (value)
        {
            case double d:
                result = d;
                return true;
            case float f:
                result = f;
                return true;
            case decimal m:
                // Decimals beyond about 15 significant digits lose precision in this cast.
                result = (double)m;
                return true;
            case long l:
                result = l;
                return true;
            case int i:
                result = i;
                return true;
            case short s:
                result = s;
                return true;
            case byte b:
                result = b;
                return true;
            default:
                // NumberStyles.Any accepts thousands separators, signs and exponents, e.g.
                // "1,234.5" gives 1234.5 and "1e3" gives 1000. Text that still fails to parse
                // returns false with result 0.
                return double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }
    }
}
