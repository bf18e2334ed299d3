namespace ElvaRen.Core;

/// <summary>
/// The agent's files, one per job: config for what to watch and who to
/// report to, state for what it last saw (read by the UI), history for the
/// trends, plus the logs, the per-check state and the pairing.
/// </summary>
public sealed class AgentPaths
{
	/// <summary>
	/// A relative folder is resolved once, against the current directory at construction.
	/// </summary>
	public AgentPaths(string dataFolder) =>
		DataFolder = Path.GetFullPath(dataFolder);

	/// <summary>
	/// A new instance on every access.
	/// </summary>
	public static AgentPaths Default => new(AgentProduct.DefaultDataFolder);

	public string DataFolder { get; }
	/// <summary>
	/// Every file lives under DataFolder, the folder the installer locks to SYSTEM and
	/// Administrators.
	/// </summary>
	public string ConfigPath => Path.Combine(DataFolder, "config.json");
	public string StatePath => Path.Combine(DataFolder, "state.json");
	public string HistoryDbPath => Path.Combine(DataFolder, "history.db");
	public string LogFolder => Path.Combine(DataFolder, "logs");

	/// <summary>Per-check state files.</summary>
	public string CheckStateFolder => Path.Combine(DataFolder, "checks");

	public string PairingPath => Path.Combine(DataFolder, "pairing.json");
}
