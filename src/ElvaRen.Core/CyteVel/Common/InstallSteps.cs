using System.Diagnostics;

namespace CyteVel.Common;

/// <summary>
/// The script-free steps of install / upgrade / uninstall: secure the data
/// folder, seed the config, register the Event Log source, the Start menu
/// shortcut and the product registry entry.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class InstallSteps
{
	/// <summary>
	/// Success lines go to stdout, errors to stderr, so a caller capturing output can tell them
	/// apart.
	/// </summary>
	public static void Ok(string message) => Console.WriteLine("[OK] " + message);

	public static void Warning(string message) => Console.WriteLine("WARNING " + message);

	public static void Error(string message) => Console.Error.WriteLine("ERROR " + message);

	/// <summary>
	/// Prints its own error and returns false; the caller decides whether to stop.
	/// </summary>
	public static bool RequireAdministrator()
	{
		if (DataFolderSecurity.IsAdministrator()) return true;
		Error("This needs administrator rights. Run it from an elevated prompt.");
		return false;
	}

	/// <summary>
	/// The data folder holds config.json with Monitor pairing passwords and
	/// dpapi: values, so every install path makes it exist and applies the same
	/// locked ACL. A failure refuses install rather than warning.
	/// </summary>
	public static bool SecureDataFolder(string folder)
	{
		try
		{
			DataFolderSecurity.Apply(folder);
			Ok("Data folder " + folder + " (SYSTEM and Administrators only)");
			return true;
		}
		catch (Exception ex)
		{
			Error("Could not create or secure the data folder " + folder + ": " + ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Keep an existing config.json, else import one found next to an older
	/// install, else start from the shipped example. Installers must never
	/// leave the service without a config to read.
	/// </summary>
	public static bool SeedConfig(string configPath, string seedPath, string examplePath)
	{
		try
		{
			// An existing config always wins over the seed and the example, so a reinstall never
			// overwrites the operator's edits.
			if (File.Exists(configPath))
			{
				Ok("config.json already exists and was kept as it is");
				return true;
			}
			// A blank seed path counts as no seed.
			if (!string.IsNullOrWhiteSpace(seedPath) && File.Exists(seedPath))
			{
				// No overwrite: configPath was just found missing, and if it appears in the
				// meantime the copy throws and the catch reports a failure.
				File.Copy(seedPath, configPath);
				Ok("config.json imported from " + seedPath);
				return true;
			}
			if (File.Exists(examplePath))
			{
				File.Copy(examplePath, configPath);
				// A warning rather than OK, because the example is not set up for this machine.
				Warning("config.json created from " + Path.GetFileName(examplePath) + ". Edit it for this machine: " + configPath);
				return true;
			}
			Error("There is no config.json, no config to import, and no " + Path.GetFileName(examplePath) + " next to the exe.");
			return false;
		}
		catch (Exception ex)
		{
			Error("Could not create config.json: " + ex.Message);
			return false;
		}
	}

	/// <summary>
	/// A failure here only warns. The install carries on without the source.
	/// </summary>
	public static void EnsureEventSource(string source)
	{
		try
		{
			// An existing source is left where it is registered, even if that is another log.
			if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, "Application");
			Ok("Event Log source \"" + source + "\"");
		}
		catch (Exception ex)
		{
			Warning("Could not create the Event Log source: " + ex.Message);
		}
	}

	/// <summary>A shortcut that cannot be created only warns; it does not fail the install.</summary>
	public static string? CreateShortcut(string productName, string exePath, string description)
	{
		try
		{
			var shortcut = PRIROBEX.Common.PrirobexStartMenu.Create(productName, exePath, description);
			Ok("Start menu shortcut " + shortcut);
			return shortcut;
		}
		catch (Exception ex)
		{
			Warning("Could not create the Start menu shortcut: " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// The PRIROBEX-wide product index: Admin's launcher and the platform Home page
	/// find every installed product from it. An agent missing from it is
	/// invisible there.
	/// </summary>
	public static void Register(PRIROBEX.Common.PrirobexRegistryEntry entry)
	{
		try
		{
			Ok("Product registry entry " + PRIROBEX.Common.PrirobexRegistry.Register(entry));
		}
		catch (Exception ex)
		{
			Warning("Could not write the product registry entry: " + ex.Message);
		}
	}

	/// <summary>
	/// Removal failures only warn. "Nothing to remove" still counts as OK, so an uninstall can be
	/// run twice.
	/// </summary>
	public static void RemoveShortcut(string productName)
	{
		try
		{
			Ok(PRIROBEX.Common.PrirobexStartMenu.Remove(productName) ? "Start menu shortcut removed" : "There was no Start menu shortcut to remove");
		}
		catch (Exception ex)
		{
			Warning("Could not remove the Start menu shortcut: " + ex.Message);
		}
	}

	public static void Unregister(string productId)
	{
		try
		{
			Ok(PRIROBEX.Common.PrirobexRegistry.Unregister(productId) ? "Product registry entry removed" : "There was no product registry entry to remove");
		}
		catch (Exception ex)
		{
			Warning("Could not remove the product registry entry: " + ex.Message);
		}
	}
}
