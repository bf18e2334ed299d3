namespace ElvaRen.Core;


/// <summary>
/// Everything a check needs from its host beyond its own configuration: where check state
/// lives and how to decrypt the SQL connection strings.
/// </summary>
public sealed record CheckContext(string CheckStateFolder, System.Func<string, string> RevealConnectionString);
