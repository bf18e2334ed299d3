/*
 * Checks the config rules without starting an agent. AgentConfig.Parse must reject unknown keys
 * and ill-typed values and name them in its error. The file stores reload only on change and keep
 * the last good config. The setup helpers merge an old config into a template and update stored
 * queries once. Tests that touch the disk share a temp folder deleted in Dispose.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using CyteVel.Common;
using ElvaRen.Core.Configuration;
using ElvaRen.Core.Setup;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>The rules the jobs rest on: strict binding, the config file's reloads, and the setup's edits.</summary>
public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("elvaren-rules-").FullName;

    /// <summary>
    /// Each case pairs bad JSON with the key the error must name: a misspelled property, an unknown
    /// threshold field, text where a number belongs, and a Code beside AllowFrom.
    /// </summary>
    [Theory]
    [InlineData("""{ "Monitor": { "LogFileChecks": [ { "Name": "a", "SerchString": "x" } ] } }""", "SerchString")]
    [InlineData("""{ "Monitor": { "SystemMetrics": { "Cpu": { "Threshold": { "Warm": 5 } } } } }""", "Warm")]
    [InlineData("""{ "Monitor": { "HistoryDays": "many" } }""", "HistoryDays")]
    [InlineData("""{ "Pairing": { "AllowFrom": [ "10.0.0.1" ], "Code": "1" } }""", "Code")]
    public void Parse_RefusesUnknownKeysAndBadValues_NamingThem(string json, string key)
    {
        var error = Assert.Throws<FormatException>(() => AgentConfig.Parse(json));
        Assert.Contains(key, error.Message);
    }

    [Fact]
    public void Parse_TakesAnyAdapterNameAsALabel()
    {
        // Labels is a free map, so an adapter name containing a space is taken as a key instead of
        // being refused like an unknown property.
        var config = AgentConfig.Parse("""{ "Monitor": { "IpChecks": [ { "Name": "n", "Labels": { "Ethernet 2": "WAN" } } ] } }""");
        Assert.Equal("WAN", config.Monitor.IpChecks[0].Labels["Ethernet 2"]);
    }

    [Fact]
    public void Store_ReloadsOnlyOnChange_AndKeepsTheLastGoodConfig()
    {
        var path = Path.Combine(_folder, "config.json");
        File.WriteAllText(path, """{ "ApiKey": "one" }""");
        var store = new ConfigFileStore<AgentConfig>(path, AgentConfig.Parse, (_, _, _) => null, "the SQL password", NullLogger.Instance);

        // The first Refresh loads the file. A second one with no change still returns true but
        // leaves Generation at 1.
        Assert.True(store.Refresh());
        Assert.True(store.Refresh());
        Assert.Equal(1, store.Generation);

        // An unknown key makes Refresh return false and fill Error, while Current and Generation
        // keep the last good load.
        File.WriteAllText(path, """{ "Monitor": { "Nope": 1 } }""");
        Assert.False(store.Refresh());
        Assert.Contains("Nope", store.Error);
        Assert.Equal("one", store.Current!.ApiKey);
        Assert.Equal(1, store.Generation);

        File.WriteAllText(path, """{ "ApiKey": "two" }""");
        // A valid edit clears Error and raises Generation to 2.
        Assert.True(store.Refresh());
        Assert.Null(store.Error);
        Assert.Equal(("two", 2), (store.Current!.ApiKey, store.Generation));
    }

    [Fact]
    public void Store_LoadsAsWritten_WhenASecretCannotBeProtected()
    {
        var path = Path.Combine(_folder, "config.json");
        File.WriteAllText(path, """{ "Monitor": { "SqlChecks": [ { "Name": "s", "ConnectionString": "Password=a;Pwd=b" } ] } }""");
        var protector = new SecretProtector("ElvaRen");
        var store = new AgentConfigStore(new ElvaRen.Core.AgentPaths(_folder), protector, NullLogger<AgentConfigStore>.Instance);

        // When the password cannot be encrypted, Refresh still succeeds, sets SecretWarning and
        // leaves the connection string as written.
        Assert.True(store.Refresh());
        Assert.StartsWith("Could not encrypt the SQL password", store.SecretWarning);
        Assert.Contains("Password=a;Pwd=b", File.ReadAllText(path));
    }

    [Fact]
    public void NewChecks_WarnForWhatThe1xSettingsLack_AndKeepTheTemplate()
    {
        var template = """{ "Monitor": { "IpChecks": [ { "Name": "n" } ], "SqlChecks": [ { "Name": "s", "ConnectionString": "Password=REPLACE_WITH_X" } ] } }""";

        // The old settings have a block comment, an obsolete key and trailing commas, so Build
        // must accept this relaxed JSON.
        var (merged, notes) = NewChecksMigration.Build("{ /* empty */ \"Monitor\": { \"Obsolete\": true, }, }", template);

        Assert.All(notes, n => Assert.Equal(ImportStepKind.Warning, n.Kind));
        Assert.Equal(5, notes.Count());
        // Both texts are reparsed, so only content is compared, not whitespace. The merged result
        // equals the template, so nothing from the old settings is carried over.
        Assert.Equal(JsonNode.Parse(template)!.ToJsonString(), JsonNode.Parse(merged)!.ToJsonString());
    }

    [Fact]
    public void QueryUpdates_SetThisVersionsQueryOnce()
    {
        var root = JsonConfigEdit.Load("""
            { "Monitor": { "SqlFreshnessGroups": [ { "TableChecks": [
                { "Name": "egms-missing-machineid", "Query": "SELECT old" },
                { "Name": "other", "Query": "SELECT mine" } ] } ] } }
            """);

        // Apply edits the tree in place and returns the names of the checks it changed. Only
        // egms-missing-machineid gets the new query, and the other check keeps its own.
        Assert.Equal(["egms-missing-machineid"], CheckQueryUpdates.Apply(root));
        Assert.Equal(CheckQueryUpdates.EgmsMissingMachineId, (string?)root["Monitor"]!["SqlFreshnessGroups"]![0]!["TableChecks"]![0]!["Query"]);
        Assert.Equal("SELECT mine", (string?)root["Monitor"]!["SqlFreshnessGroups"]![0]!["TableChecks"]![1]!["Query"]);
        // A second Apply finds the query already set and changes nothing.
        Assert.Empty(CheckQueryUpdates.Apply(root));
    }

    /// <summary>
    /// Deletes the folder recursively, with everything the test wrote in it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);
}
