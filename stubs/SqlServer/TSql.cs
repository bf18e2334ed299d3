// Stand-in for SQL Server, for running the agent on a machine without it: the T-SQL it is sent,
// rewritten for PostgreSQL.
using System.Text.RegularExpressions;

namespace SqlServerStub;

/// <summary>
/// Rewrites the T-SQL the project sends into PostgreSQL. Only the forms the project uses are
/// handled: the login and user statements of its setup, [bracketed] names, N'…' literals,
/// TOP, and the unit argument of DATEADD / DATEDIFF. The rest of T-SQL it needs
/// (SYSDATETIME(), DATEADD, DATEDIFF, the datetime and datetime2 types, the sys views) is
/// answered by what stubs/SqlServer/setup.sql creates in each database.
/// </summary>
internal static partial class TSql
{
    private const string Name = @"(\[(?:[^\]]|\]\])+\]|\w+)";
    private const string Literal = @"N?'((?:[^']|'')*)'";

    public static string Translate(string sql)
    {
        sql = Principals(sql);

        // Literals, quoted names and comments are set aside while the rest is rewritten, so the
        // rewrites never reach inside them. A [bracketed] name becomes a quoted lower-case one:
        // SQL Server's names ignore case, and PostgreSQL folds unquoted ones to lower case.
        var kept = new List<string>();
        var code = Pieces().Replace(sql, m =>
        {
            var piece = m.Value;
            if (piece.StartsWith("--") || piece.StartsWith("/*")) return " ";
            kept.Add(piece[0] switch
            {
                '[' => Quote(Unbracket(piece).ToLowerInvariant()),
                'N' or 'n' => piece[1..],
                _ => piece,
            });
            return $"\u0001{kept.Count - 1}\u0001";
        });

        // DATEADD(DAY, …) → DATEADD('DAY', …): setup.sql's dbo.dateadd / dbo.datediff take the unit as text.
        code = DateUnit().Replace(code, "$1('$2',");
        code = Top(code);
        return Placeholder().Replace(code, m => kept[int.Parse(m.Groups[1].Value)]);
    }

    /// <summary>
    /// CREATE LOGIN / ALTER LOGIN become PostgreSQL roles that can log in, keeping the name's case;
    /// CREATE USER and ALTER ROLE … ADD MEMBER call setup.sql's sys.sp_grantdbaccess and
    /// sys.sp_addrolemember, which grant the role its access to the current database.
    /// </summary>
    private static string Principals(string sql)
    {
        sql = CreateLogin().Replace(sql, m => $"CREATE ROLE {Quote(Unbracket(m.Groups[1].Value))} LOGIN PASSWORD '{m.Groups[2].Value}'");
        sql = AlterLogin().Replace(sql, m => $"ALTER ROLE {Quote(Unbracket(m.Groups[1].Value))} PASSWORD '{m.Groups[2].Value}'");
        sql = CreateUser().Replace(sql, m =>
        {
            var user = Unbracket(m.Groups[1].Value);
            var login = m.Groups[2].Success ? Unbracket(m.Groups[2].Value) : user;
            return $"CALL sys.sp_grantdbaccess({Text(login)}, {Text(user)})";
        });
        return AddMember().Replace(sql, m => $"CALL sys.sp_addrolemember({Text(Unbracket(m.Groups[1].Value))}, {Text(Unbracket(m.Groups[2].Value))})");
    }

    /// <summary>
    /// TOP (n) and TOP n become LIMIT n at the end of the same query or subquery: the first ')'
    /// or ';' outside parentheses after it. Taken from the last to the first, so a subquery's
    /// LIMIT is in place before its outer query's end is looked for.
    /// </summary>
    private static string Top(string code)
    {
        var matches = TopRows().Matches(code);
        for (var i = matches.Count - 1; i >= 0; i--)
        {
            var m = matches[i];
            var end = m.Index + m.Length;
            for (var depth = 0; end < code.Length; end++)
            {
                var c = code[end];
                if (c == '(') depth++;
                else if (c == ')' && depth-- == 0) break;
                else if (c == ';' && depth == 0) break;
            }
            var rows = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            code = code[..m.Index] + code[(m.Index + m.Length)..end] + $" LIMIT {rows} " + code[end..];
        }
        return code;
    }

    private static string Unbracket(string name) =>
        name.StartsWith('[') ? name[1..^1].Replace("]]", "]") : name;

    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static string Text(string value) => "'" + value.Replace("'", "''") + "'";

    [GeneratedRegex(@"(?:\bN)?'(?:[^']|'')*'|""(?:[^""]|"""")*""|\[(?:[^\]]|\]\])*\]|--[^\r\n]*|/\*[\s\S]*?\*/")]
    private static partial Regex Pieces();

    [GeneratedRegex("\u0001(\\d+)\u0001")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"\b(DATEADD|DATEDIFF)\s*\(\s*([A-Za-z]+)\s*,", RegexOptions.IgnoreCase)]
    private static partial Regex DateUnit();

    [GeneratedRegex(@"\bTOP\s*\(\s*(\d+)\s*\)|\bTOP\s+(\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TopRows();

    [GeneratedRegex(@"\bCREATE\s+LOGIN\s+" + Name + @"\s+WITH\s+PASSWORD\s*=\s*" + Literal + "[^;]*", RegexOptions.IgnoreCase)]
    private static partial Regex CreateLogin();

    [GeneratedRegex(@"\bALTER\s+LOGIN\s+" + Name + @"\s+WITH\s+PASSWORD\s*=\s*" + Literal + "[^;]*", RegexOptions.IgnoreCase)]
    private static partial Regex AlterLogin();

    [GeneratedRegex(@"\bCREATE\s+USER\s+" + Name + @"(?:\s+(?:FOR|FROM)\s+LOGIN\s+" + Name + ")?", RegexOptions.IgnoreCase)]
    private static partial Regex CreateUser();

    [GeneratedRegex(@"\bALTER\s+ROLE\s+" + Name + @"\s+ADD\s+MEMBER\s+" + Name, RegexOptions.IgnoreCase)]
    private static partial Regex AddMember();
}
