using System.Security.AccessControl;
using System.Security.Principal;

namespace CyteVel.Common;

/// <summary>
/// Elevation, and the lock on the data folder: SYSTEM and Administrators only, as it holds the
/// API key and the encrypted SQL password.
/// </summary>
public static class DataFolderSecurity
{
	/// <summary>True when the process runs elevated (as root where there is no Windows).</summary>
	public static bool IsAdministrator() => Environment.IsPrivilegedProcess;

	/// <summary>
	/// Creates the folder and replaces its access rules with full control for SYSTEM and
	/// Administrators, inheritance off. Without Windows ACLs, the folder is its owner's alone.
	/// </summary>
	public static void Apply(string folder)
	{
		var directory = Directory.CreateDirectory(folder);
		if (!OperatingSystem.IsWindows())
		{
			File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			return;
		}

		var security = new DirectorySecurity();
		// Inherited rules are dropped, not copied, so nothing from the parent folder still applies.
		security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
		foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
			security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
		directory.SetAccessControl(security);
	}
}
