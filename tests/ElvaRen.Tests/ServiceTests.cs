/*
 * Runs the agent as a console process with a config built here and checks its outputs: /health,
 * the rows and fields in state.json, the daily log file and the rewritten config.json. Later tests
 * edit config.json while the agent runs: adding a check reloads it in place, a new port sets
 * restartNeeded, and broken JSON is reported while the last good checks stay loaded. Startup
 * failures are seen through the exit code and startupError.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>The agent run with --console: config.json in, state.json, the log and the API out.</summary>
public sealed class ServiceTests
{
    /// <summary>A config with one log-file check on a file of the test's own.</summary>
    internal static string Config(string logPath, string extraChecks = "") => $$"""
        {
          // this site's agent
          "Urls": "http://127.0.0.1:{PORT}",
          "ApiKey": "",
          "Monitor": {
            "LogFileChecks": [ { "Name": "errors", "Path": {{JsonValue.Create(logPath).ToJsonString()}}, "SearchString": "ERROR", "IntervalSeconds": 1 } ]{{extraChecks}}
          }
        }
        """;

    [Fact]
    public async Task Console_ListensWritesStateAndLogs()
    {
        using var agent = new Agent();
        var log = Path.Combine(agent.DataFolder, "app.log");
        // One line matches ERROR and one does not, so the errors check has content to scan.
        File.WriteAllText(log, "ERROR one\nfine\n");
        var url = agent.StartConsole(Config(log));

        using var http = new HttpClient();
        var health = await http.GetFromJsonAsync<JsonObject>(url + "/health");
        Assert.Equal("Healthy", (string?)health!["status"]);
        Assert.Equal("2.2.0", (string?)health["version"]);
        // ApiKey is empty, so health reports the agent as unpaired.
        Assert.False((bool)health["paired"]!);

        var row = agent.CheckState("errors");
        Assert.Equal("log-file", (string?)row["type"]);
        var state = agent.State()!;
        Assert.Equal(1, (int)state["checksConfigured"]!);
        Assert.NotNull(state["configLoadedAt"]);
        // An unpaired agent holds a six-digit pairing code in its state.
        Assert.Matches("^[0-9]{6}$", (string?)state["pairingCode"]);
        // The log file is named by today's local date in yyyyMMdd form.
        Assert.True(File.Exists(Path.Combine(agent.DataFolder, "logs", $"tfa-{DateTime.Now:yyyyMMdd}.log")));
    }

    [Fact]
    public void EditedConfig_ReloadsChecks_FlagsRestart_AndKeepsTheLastGoodOnABrokenEdit()
    {
        using var agent = new Agent();
        var log = Path.Combine(agent.DataFolder, "app.log");
        File.WriteAllText(log, "");
        agent.StartConsole(Config(log));
        agent.CheckState("errors");
        // The actual port is read back from state.json, because the rewrites below must keep it
        // for a reload to stay in place.
        var port = new Uri((string)agent.State()!["urls"]!).Port;

        // The fragment starts with a comma so it can follow the LogFileChecks array.
        var second = $$""", "VersionChecks": [ { "Name": "versions", "IntervalSeconds": 1, "Targets": [ { "Path": {{JsonValue.Create(log).ToJsonString()}} } ] } ]""";
        // Filling {PORT} with the running port makes the added check the only change.
        File.WriteAllText(agent.ConfigPath, Config(log, second).Replace("{PORT}", port.ToString()));
        agent.CheckState("versions");
        Assert.Equal(2, (int)agent.State()!["checksConfigured"]!);
        // Adding a check reloads in place, so restartNeeded stays false and the log records the
        // reload.
        Assert.False((bool)agent.State()!["restartNeeded"]!);
        var logs = Path.Combine(agent.DataFolder, "logs", $"tfa-{DateTime.Now:yyyyMMdd}.log");
        Agent.WaitFor(() => File.ReadAllText(logs).Contains("config.json changed: checks reloaded"));
        Assert.Contains("config.json changed: checks reloaded", File.ReadAllText(logs));

        // Changing only the port cannot be applied while running, so the agent sets restartNeeded.
        File.WriteAllText(agent.ConfigPath, Config(log, second).Replace("{PORT}", (port + 1).ToString()));
        Agent.WaitFor(() => (bool?)agent.State()?["restartNeeded"] == true);
        Assert.True((bool)agent.State()!["restartNeeded"]!);

        // This truncated JSON makes configError mention invalid JSON, while the count of two
        // checks from the last good config remains.
        File.WriteAllText(agent.ConfigPath, "{ \"Monitor\": { \"LogFileChecks\": [ ");
        Agent.WaitFor(() => agent.State()?["configError"] is not null);
        Assert.Contains("not valid JSON", (string?)agent.State()!["configError"]);
        Assert.Equal(2, (int)agent.State()!["checksConfigured"]!);
    }

    [Fact]
    public void ACheckWithAZeroInterval_DoesNotStopTheNextReload()
    {
        using var agent = new Agent();
        var log = Path.Combine(agent.DataFolder, "app.log");
        File.WriteAllText(log, "");
        // Builds the VersionChecks fragment with a chosen interval.
        string Versions(int seconds) => $$""", "VersionChecks": [ { "Name": "versions", "IntervalSeconds": {{seconds}}, "Targets": [ { "Path": {{JsonValue.Create(log).ToJsonString()}} } ] } ]""";
        // The versions check starts with an interval of 0. The edit to 60 must still be picked up,
        // and the check must then appear with type versions.
        agent.StartConsole(Config(log, Versions(0)));
        agent.CheckState("errors");
        var port = new Uri((string)agent.State()!["urls"]!).Port;

        File.WriteAllText(agent.ConfigPath, Config(log, Versions(60)).Replace("{PORT}", port.ToString()));

        Assert.Equal("versions", (string?)agent.CheckState("versions")["type"]);
    }

    [Theory]
    [InlineData(null, "was not found")]
    [InlineData("{ \"Monitor\": { \"LogFileCheck\": 5 } }", "LogFileCheck")]
    public void MissingOrInvalidConfig_WritesStartupErrorAndExitsWith1(string? config, string error)
    {
        using var agent = new Agent();
        if (config is not null) File.WriteAllText(agent.ConfigPath, config);

        var (exit, _, _) = agent.Run("--console", "--data-folder", agent.DataFolder);

        // A bad or missing config ends the process with exit code 1 and records startupError in
        // state.json.
        Assert.Equal(1, exit);
        Assert.Contains(error, (string?)agent.State()!["startupError"]);
    }

    [Fact]
    public void PlainSqlPassword_IsEncryptedInPlace_WithCommentsKept()
    {
        using var agent = new Agent();
        // The asserts below look only at config.json and state.json, not at the check's result.
        var sql = """, "SqlChecks": [ { "Name": "sql", "ConnectionString": "Server=127.0.0.1,1;Database=x;User ID=u;Password=plain-secret;Connect Timeout=1", "IntervalSeconds": 60 } ]""";
        agent.StartConsole(Config(Path.Combine(agent.DataFolder, "none.log"), sql));

        var text = File.ReadAllText(agent.ConfigPath);
        // The plain password is replaced in place by a dpapi: value, the comment line is kept, and
        // no secretWarning is set.
        Assert.DoesNotContain("plain-secret", text);
        Assert.Contains("Password=dpapi:", text);
        Assert.Contains("// this site's agent", text);
        Assert.Null(agent.State()!["secretWarning"]);
    }
}
