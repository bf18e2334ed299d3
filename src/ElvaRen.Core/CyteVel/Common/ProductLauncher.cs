using System.Diagnostics;

namespace CyteVel.Common;

/// <summary>
/// Opens a product by its registered target. <c>UseShellExecute</c> handles
/// URLs and executables alike, so callers never have to decide which one
/// they were given.
/// </summary>
public static class ProductLauncher
{
	/// <returns>The failure message, or null on success.</returns>
	public static string? Open(string target)
	{
		try
		{
			// Disposing releases only the process handle; the launched program keeps running.
			// Start may return null when the shell hands the target to an existing process.
			using var started = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
			return null;
		}
		catch (Exception ex)
		{
			// Any failure, including a missing file or no associated program, comes back as text.
			return ex.Message;
		}
	}
}
