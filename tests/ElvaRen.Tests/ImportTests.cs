/*
 * Builds a 1.x install inside the agent's data folder, runs --import-1x into a separate data
 * subfolder, and reads back the files the import wrote. Without --new-checks, the old settings
 * text is carried over with only the SQL password protected. With --new-checks, the settings are
 * rewritten into this version's check sections. The last test pins the refusals: an existing
 * config.json is left alone, a missing source folder fails, and --new-checks alone is a usage
 * error.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>--import-1x, with and without --new-checks, from a 1.x install made for the test.</summary>
public sealed class ImportTests
{
    /// <summary>A 1.x install: appsettings.json (comments and a trailing comma), its history and IP state.</summary>
    private static string Legacy(Agent agent, string extraMonitor = "")
    {
        // The 1.x folder sits under DataFolder so that Agent's Dispose removes it; the import
        // target is the data subfolder beside it.
        var folder = Path.Combine(agent.DataFolder, "1x");
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        // In this $$ string the three opening braces are a literal brace followed by the
        // interpolation, so extra text lands first inside Monitor and must bring its own trailing
        // comma.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), $$"""
            {
              // 1.x settings
              "Urls": "http://0.0.0.0:5088",
              "ApiKey": "venue-key",
              "Monitor": {{{extraMonitor}}
                "LogFileChecks": [ { "Name": "errors", "Path": "D:\\CashRallato\\Logs\\CashRallato.log", "SearchString": "ERROR" } ],
                "SqlChecks": [ { "Name": "db", "ConnectionString": "Server=venue-sql;Database=CashRallato;User ID=reader;Password=venue-secret" } ],
                "IpChecks": [ { "Name": "network-ips", "Labels": { "Ethernet 2": "WAN" } } ],
              }
            }
            """);
        File.WriteAllText(Path.Combine(folder, "data", "healthmonitor.db"), "1.x history");
        File.WriteAllText(Path.Combine(folder, "data", "ipstate-network-ips.json"), "{}");
        return folder;
    }

    private static string Data(Agent agent) => Path.Combine(agent.DataFolder, "data");

    [Fact]
    public void Import_CopiesSettingsHistoryAndIpState_AndEncryptsThePassword()
    {
        using var agent = new Agent();
        var legacy = Legacy(agent);

        var (exit, output, error) = agent.Run("--import-1x", legacy, "--data-folder", Data(agent));

        Assert.True(exit == 0, output + error);
        Assert.Contains("[OK] Network IP history: 1 file(s)", output);
        Assert.Contains("[OK] The 1.x settings load in 2.0; the SQL password is now encrypted", output);
        // healthmonitor.db arrives unchanged as history.db, and the IP state file ends up in the
        // checks subfolder.
        Assert.Equal("1.x history", File.ReadAllText(Path.Combine(Data(agent), "history.db")));
        Assert.True(File.Exists(Path.Combine(Data(agent), "checks", "ipstate-network-ips.json")));
        var config = File.ReadAllText(Path.Combine(Data(agent), "config.json"));
        Assert.DoesNotContain("venue-secret", config);
        Assert.Contains("Password=dpapi:", config);
        Assert.Contains("// 1.x settings", config);
    }

    [Fact]
    public void ImportWithNewChecks_KeepsTheVenuesSettings_InThisVersionsChecks()
    {
        using var agent = new Agent();
        // An extra Monitor setting, inserted through extraMonitor, must not stop the new settings
        // from loading.
        var legacy = Legacy(agent, "\n    \"AlertEmail\": \"ops@example.invalid\",");

        var (exit, output, error) = agent.Run("--import-1x", legacy, "--new-checks", "--data-folder", Data(agent));

        Assert.True(exit == 0, output + error);
        Assert.Contains("[OK] The new settings load; the SQL password is now encrypted", output);
        Assert.Contains("[OK] NIC labels kept from 1.x: Ethernet 2 = WAN", output);
        // Comments are skipped when parsing, since the written config may carry them.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(Data(agent), "config.json")), documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        Assert.Equal("venue-key", (string?)config["ApiKey"]);
        Assert.Equal("http://0.0.0.0:5088", (string?)config["Urls"]);
        // The 1.x SqlChecks entry becomes the first SqlFreshnessGroups group; it keeps its server,
        // and its password is protected.
        var group = config["Monitor"]!["SqlFreshnessGroups"]![0]!;
        Assert.StartsWith("Server=venue-sql;", (string?)group["ConnectionString"]);
        Assert.Contains("Password=dpapi:", (string?)group["ConnectionString"]);
        Assert.StartsWith(@"D:\CashRallato\Logs\", (string?)config["Monitor"]!["LogFileChecks"]![0]!["Path"]);
        Assert.Equal("WAN", (string?)config["Monitor"]!["IpChecks"]![0]!["Labels"]!["Ethernet 2"]);
        // config.1x.json keeps the old settings beside the new ones, also with the password
        // protected.
        var kept = File.ReadAllText(Path.Combine(Data(agent), "config.1x.json"));
        Assert.DoesNotContain("venue-secret", kept);
        Assert.Contains("dpapi:", kept);
    }

    [Fact]
    public void Import_NeverOverwritesConfig_RefusesAMissingFolder_AndNewChecksNeedsImport()
    {
        using var agent = new Agent();
        var legacy = Legacy(agent);
        Directory.CreateDirectory(Data(agent));
        File.WriteAllText(Path.Combine(Data(agent), "config.json"), """{ "Monitor": { } }""");

        var (exit, output, _) = agent.Run("--import-1x", legacy, "--new-checks", "--data-folder", Data(agent));
        Assert.Equal(0, exit);
        Assert.Contains("WARNING config.json already exists", output);
        // The existing file is unchanged to the byte, even though the exit code is 0.
        Assert.Equal("""{ "Monitor": { } }""", File.ReadAllText(Path.Combine(Data(agent), "config.json")));

        var (missing, _, error) = agent.Run("--import-1x", legacy + "-gone", "--data-folder", Data(agent));
        Assert.Equal(1, missing);
        Assert.Contains("does not exist", error);
        // --new-checks without --import-1x exits 2, the same code as an unknown option.
        Assert.Equal(2, agent.Run("--new-checks", "--data-folder", Data(agent)).Exit);
    }
}
