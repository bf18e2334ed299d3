namespace ElvaRen.Core;

/// <summary>
/// What the service last saw, written by the service, read by the UI. The
/// heartbeat is the liveness signal: a stale one with the service running
/// means the monitoring loop has wedged.
/// </summary>
public sealed class AgentState
{
	/// <summary>
	/// Compare against the current time: stale while the service runs means a wedged loop.
	/// </summary>
	public DateTimeOffset? ServiceHeartbeat { get; set; }
	public string? ServiceVersion { get; set; }
	public DateTimeOffset? StartedAt { get; set; }
	public string? Urls { get; set; }

	/// <summary>A saved change that has not taken effect yet.</summary>
	public bool RestartNeeded { get; set; }
	public string? RestartReason { get; set; }

	public DateTimeOffset? ConfigLoadedAt { get; set; }
	public string? ConfigError { get; set; }

	public string? SecretWarning { get; set; }

	public string? StartupError { get; set; }

	/// <summary>
	/// Starts empty, so a file without "checks" still gives a list.
	/// </summary>
	public List<AgentCheckState> Checks { get; set; } = [];
	public int ChecksConfigured { get; set; }

	public bool Paired { get; set; }
	public string? PairingCode { get; set; }

	public double? HistoryDbMb { get; set; }
	public DateTimeOffset? HistoryTrimmedAt { get; set; }
	public string? HistoryTrimError { get; set; }
}

public sealed class AgentCheckState
{
	public string Name { get; set; } = "";
	public string Type { get; set; } = "";

	/// <summary>
	/// Free text, not an enum.
	/// </summary>
	public string Status { get; set; } = "";
	public string? Summary { get; set; }
	public DateTimeOffset? At { get; set; }
}
