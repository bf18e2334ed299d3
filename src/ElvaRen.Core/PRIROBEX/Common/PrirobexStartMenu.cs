namespace PRIROBEX.Common;

/// <summary>The PRIROBEX folder of the all-users Start menu, and a product's shortcut in it.</summary>
public static class PrirobexStartMenu
{
    /// <summary>Creates (or replaces) the product's shortcut through the Windows shell and returns its path.</summary>
    /// <exception cref="InvalidOperationException">The machine has no Start menu folder, or no Windows shell.</exception>
    public static string Create(string productName, string exePath, string description)
    {
        var folder = Folder() ?? throw new InvalidOperationException("This machine has no Start menu folder.");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, productName + ".lnk");

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("The Windows shell (WScript.Shell) is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        var shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = exePath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
        shortcut.Description = description;
        shortcut.Save();
        return path;
    }

    /// <summary>Deletes the product's shortcut; false when there was none.</summary>
    public static bool Remove(string productName)
    {
        // Without a Start menu folder there is nothing to remove, and the current folder is never searched.
        if (Folder() is not { } folder) return false;
        var path = Path.Combine(folder, productName + ".lnk");
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Null where the machine has no common Programs folder.</summary>
    private static string? Folder()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        return string.IsNullOrEmpty(programs) ? null : Path.Combine(programs, "PRIROBEX");
    }
}
