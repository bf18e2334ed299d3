namespace ElvaRen.Core;

/// <summary>
/// Identity of this agent. The strings are the install identity: the
/// service name, Event Log source and data folder must not change between
/// releases.
/// </summary>
public static class AgentProduct
{
	/// <summary>
	/// Part of the default data and install folder paths below, so a change moves both.
	/// </summary>
	public const string ProductId = "ElvaRen";
	public const string ProductName = "PRIROBEX ElvaRen";
	public const string ShortCode = "TFA";
	/// <summary>
	/// The installed service is found by this name. A new value leaves the old service orphaned.
	/// </summary>
	public const string ServiceName = "PRIROBEXElvaRen";
	public const string EventLogSource = "PRIROBEX ElvaRen";
	public const string Description = "Watches this site's CashRallato services, logs and database, and reports their health to the PRIROBEX CyteVel Monitor.";
	public const string ServiceExeName = "ElvaRen.Service.exe";

	/// <summary>The web UI's default binding.</summary>
	public const string DefaultUrls = "http://localhost:5099";
	public const string LogPrefix = "tfa";

	/// <summary>The service this agent replaces.</summary>
	public const string LegacyServiceName = "RallatoHealthMonitor";

	/// <summary>The service monitor this agent requires, and its minimum version.</summary>
	public const string RequiredSsmService = "PRIROBEXServiceMonitor";
	public const string RequiredSsmVersion = "1.2.0";

	/// <summary>
	/// ProgramData, shared by all accounts, so the service and the UI resolve the same folder.
	/// </summary>
	public static string DefaultDataFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIROBEX", ProductId);
	public static string DefaultInstallFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PRIROBEX", ProductId);
}
