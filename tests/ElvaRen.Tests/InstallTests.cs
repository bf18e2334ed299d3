/*
 * Runs the installer's command-line steps against the machine-wide product registry folder.
 * ProductRegistry is the shared collection fixture, so these tests and ConfigureTests never run at
 * the same time. The fixture notes whether the registry folder existed before the collection
 * started, and at the end it deletes the folder only if it didn't. The tests cover register and
 * unregister output and files, the informational options and their exit codes, the root
 * requirement, and a plain run with no option.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>
/// The tests that write the machine's one product registry entry run one at a time, so none reads
/// another's. A PRIROBEX folder the registry made during them is removed when they end.
/// </summary>
[CollectionDefinition("product registry")]
public sealed class ProductRegistry : ICollectionFixture<ProductRegistry>, IDisposable
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIROBEX");
    /// <summary>
    /// Evaluated when xUnit creates the fixture, before any test in the collection runs.
    /// </summary>
    private readonly bool _made = !Directory.Exists(Folder);

    public void Dispose()
    {
        if (_made && Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}

/// <summary>The install steps as the installer runs them: --register, --unregister and the plain options.</summary>
[Collection("product registry")]
public sealed class InstallTests
{
    private static readonly string Entry = Path.Combine(ProductRegistry.Folder, "products", "ElvaRen.json");

    [Fact]
    public void Register_SecuresSeedsAndRegisters_AndKeepsEverythingTheSecondTime()
    {
        using var agent = new Agent();
        // The folder is deleted first so that --register has to create it; it ends up readable,
        // writable and searchable by its owner only.
        Directory.Delete(agent.DataFolder);

        var (exit, output, _) = agent.Run("--register", "--data-folder", agent.DataFolder);

        Assert.Equal(0, exit);
        Assert.Contains("config.json created from config.example.json", output);
        Assert.Contains("[OK] config.json loads cleanly", output);
        // With no Event Log or Start menu here, --register only warns about them and still exits
        // 0.
        Assert.Contains("WARNING Could not create the Event Log source", output);
        Assert.Contains("WARNING Could not create the Start menu shortcut", output);
        Assert.Contains("[OK] Product registry entry " + Entry, output);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(agent.DataFolder));
        var entry = JsonNode.Parse(File.ReadAllText(Entry))!;
        Assert.Equal("2.2.0", (string?)entry["version"]);
        // The registry entry points at the agent's state.json in the data folder.
        Assert.Equal(Path.Combine(agent.DataFolder, "state.json"), (string?)entry["statusFile"]);

        // A hand edit appended to config.json must still end the file after a second --register.
        File.AppendAllText(agent.ConfigPath, "\n// edited by hand\n");
        (exit, output, _) = agent.Run("--register", "--data-folder", agent.DataFolder);
        Assert.Equal(0, exit);
        Assert.Contains("config.json already exists and was kept as it is", output);
        Assert.EndsWith("// edited by hand\n", File.ReadAllText(agent.ConfigPath));
    }

    [Fact]
    public void Register_WithASeed_ImportsIt()
    {
        using var agent = new Agent();
        var seed = Path.Combine(agent.DataFolder, "site.json");
        File.WriteAllText(seed, """{ "Urls": "http://localhost:5123", "Monitor": { } }""");
        var data = Path.Combine(agent.DataFolder, "data");

        var (exit, output, _) = agent.Run("--register", "--data-folder", data, "--seed", seed);

        Assert.Equal(0, exit);
        Assert.Contains("config.json imported from " + seed, output);
        // The entry's health URL is the seed's Urls with /health added.
        Assert.Contains("http://localhost:5123/health", File.ReadAllText(Entry));
    }

    [Fact]
    public void Unregister_RemovesTheEntry_AndSaysSoWhenThereIsNothingLeft()
    {
        using var agent = new Agent();
        Assert.Equal(0, agent.Run("--register", "--data-folder", agent.DataFolder).Exit);

        var (exit, output, _) = agent.Run("--unregister", "--data-folder", agent.DataFolder);
        Assert.Equal(0, exit);
        Assert.Contains("[OK] Product registry entry removed", output);
        Assert.Contains("[OK] There was no Start menu shortcut to remove", output);
        Assert.False(File.Exists(Entry));

        (exit, output, _) = agent.Run("--unregister", "--data-folder", agent.DataFolder);
        // A second --unregister, with nothing left to remove, still exits 0.
        Assert.Equal(0, exit);
        Assert.Contains("[OK] There was no product registry entry to remove", output);
    }

    [Fact]
    public void ProductInfo_Help_AndUnknownOptions()
    {
        using var agent = new Agent();

        var (exit, output, _) = agent.Run("--product-info", "--data-folder", agent.DataFolder);
        Assert.Equal(0, exit);
        // --product-info prints JSON on stdout, carrying the product id and the data folder it was
        // given.
        var info = JsonNode.Parse(output)!;
        Assert.Equal("ElvaRen", (string?)info["productId"]);
        Assert.Equal(agent.DataFolder, (string?)info["dataFolder"]);

        (exit, output, _) = agent.Run("--help");
        Assert.Equal(0, exit);
        Assert.Contains("--import-1x <folder>", output);

        var (code, _, error) = agent.Run("--frobnicate");
        Assert.Equal(2, code);
        Assert.Contains("Unknown option: --frobnicate", error);
        // Two steps on one command line are refused with the usage exit code 2.
        Assert.Equal(2, agent.Run("--register", "--unregister").Exit);
    }

    [Theory]
    [InlineData("--register")]
    [InlineData("--unregister")]
    [InlineData("--configure")]
    [InlineData("--unpair")]
    public void WithoutRoot_InstallStepsNeedAdministratorRights(string step)
    {
        using var agent = new Agent();
        // Runs as uid and gid 65534 with no groups, so each step must refuse with exit 1.
        var (exit, _, error) = agent.RunUnprivileged(step, "--data-folder", agent.DataFolder);

        Assert.Equal(1, exit);
        Assert.Contains("This needs administrator rights", error);
    }

    [Fact]
    public void NoOption_ListsTheDataFolder()
    {
        using var agent = new Agent();
        File.WriteAllText(agent.ConfigPath, "{}");
        // stubs/bin sits five folders above the test output and goes first on PATH, so commands
        // the step runs are looked up there before the system's.
        var bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));

        var (exit, output, _) = agent.RunWith(new Dictionary<string, string?> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") },
            "--data-folder", agent.DataFolder);

        Assert.Equal(0, exit);
        Assert.Contains("config.json", output);
    }
}
