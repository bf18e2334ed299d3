using System.Reflection;

namespace CyteVel.Common;

/// <summary>The running product's version and where it was started from.</summary>
public static class AppVersion
{
	/// <summary>
	/// The informational version the program carries, without the build metadata after "+",
	/// e.g. "2.2.0".
	/// </summary>
	public static string Running { get; } = Read();

	/// <summary>The folder the running program was started from.</summary>
	public static string InstallDirectory => AppContext.BaseDirectory;

	private static string Read()
	{
		var assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;
		var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? assembly.GetName().Version?.ToString(3)
			?? "0.0.0";
		var plus = version.IndexOf('+');
		return plus < 0 ? version : version[..plus];
	}
}
