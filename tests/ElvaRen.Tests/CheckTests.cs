/*
 * Exercises each monitor check kind end to end. Run parses a Monitor fragment, builds its checks
 * through CheckFactory with a pass-through connection-string resolver, and executes each check.
 * The tests write log files, service scripts and processes into a temporary folder that belongs to
 * the class. The first test instead runs the whole agent through Agent. Thresholds and timestamps
 * are picked so that each expected status follows from the data, whatever the load or the time of
 * day.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ElvaRen.Core;
using ElvaRen.Core.Checks;
using ElvaRen.Core.Configuration;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>
/// Each check kind, built from a Monitor section by CheckFactory as the agent builds it, run against
/// files and hosts made for the test.
/// </summary>
public sealed class CheckTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("elvaren-checks-").FullName;

    /// <summary>
    /// Gives a quoted JSON string literal, so paths with backslashes or quotes can be spliced into
    /// config text.
    /// </summary>
    private static string Json(string value) => JsonValue.Create(value).ToJsonString();

    /// <summary>Builds the checks of a Monitor section and runs each once (twice when asked), by name.</summary>
    internal static async Task<Dictionary<string, CheckResult>> Run(string monitor, string stateFolder, int runs = 1)
    {
        var config = AgentConfig.Parse($$"""{ "Monitor": {{monitor}} }""");
        var checks = CheckFactory.Create(config.Monitor, new CheckContext(stateFolder, cs => cs), NullLoggerFactory.Instance);
        var results = new Dictionary<string, CheckResult>();
        for (var i = 0; i < runs; i++)
        {
            // Rounds after the first wait 1.1 seconds, so the second run falls in a later second.
            // Each round overwrites the earlier result for the same name, so the dictionary holds
            // the last round only.
            if (i > 0) await Task.Delay(1100);
            foreach (var check in checks) results[check.Name] = await check.ExecuteAsync(CancellationToken.None);
        }
        return results;
    }

    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public async Task Console_ReportsEachCheckInState_Status_AndHistory()
    {
        using var agent = new Agent();
        var log = Path.Combine(agent.DataFolder, "app.log");
        File.WriteAllText(log, "ERROR a\nERROR b\n");
        var url = agent.StartConsole(ServiceTests.Config(log,
            """, "WindowsServiceChecks": [ { "Name": "svc", "ServiceName": "elvaren-no-such-service", "IntervalSeconds": 1 } ]"""));

        Assert.Equal("Unhealthy", (string?)agent.CheckState("svc")["status"]);
        Assert.Contains("Found 2 occurrence(s)", (string?)agent.CheckState("errors")["summary"]);

        using var http = new HttpClient();
        var status = await http.GetFromJsonAsync<JsonArray>(url + "/api/status");
        Assert.Equal(["errors", "svc"], status!.Select(r => (string)r!["checkName"]!));
        var history = await http.GetFromJsonAsync<JsonArray>(url + "/api/checks/svc/history");
        // The service that doesn't exist leaves a history row saying it is not installed.
        Assert.Contains("not installed", (string?)history![0]!["summary"]);
    }

    [Fact]
    public async Task WindowsService_RunningStoppedPastGraceAndNotInstalled()
    {
        // The running case needs a live process named sleep for the whole test; finally kills it.
        using var sleeper = Process.Start("sleep", "60");
        var unit = "/etc/init.d/elvaren-test-stopped";
        // An init.d script with nothing behind it gives a service that is installed but stopped;
        // writing under /etc needs root, and finally deletes the script.
        File.WriteAllText(unit, "#!/bin/sh\n");
        try
        {
            // Two runs 1.1 seconds apart let GraceSeconds 0 run out, so stopped is Unhealthy
            // rather than Degraded.
            var results = await Run("""
                { "WindowsServiceChecks": [
                    { "Name": "running", "ServiceName": "sleep" },
                    { "Name": "stopped", "ServiceName": "elvaren-test-stopped", "GraceSeconds": 0 },
                    { "Name": "missing", "ServiceName": "elvaren-test-missing" } ] }
                """, _folder, runs: 2);

            Assert.Equal(CheckStatus.Healthy, results["running"].Status);
            Assert.Equal(CheckStatus.Unhealthy, results["stopped"].Status);
            Assert.Contains("Stopped", results["stopped"].Summary);
            Assert.Equal(CheckStatus.Unhealthy, results["missing"].Status);
            Assert.Contains("not installed", results["missing"].Summary);
        }
        finally
        {
            File.Delete(unit);
            sleeper.Kill();
        }
    }

    [Fact]
    public async Task StoppedService_IsDegradedWithinItsGrace()
    {
        var unit = "/etc/init.d/elvaren-test-grace";
        File.WriteAllText(unit, "#!/bin/sh\n");
        try
        {
            // With GraceSeconds 600 the stop is still within its grace on the second run, so the
            // status is only Degraded.
            var results = await Run("""{ "WindowsServiceChecks": [ { "Name": "s", "ServiceName": "elvaren-test-grace", "GraceSeconds": 600 } ] }""", _folder, runs: 2);
            Assert.Equal(CheckStatus.Degraded, results["s"].Status);
        }
        finally
        {
            File.Delete(unit);
        }
    }

    [Fact]
    public async Task LogFile_ResolvesDateAndVariableTokens_AndCountsAgainstTheThreshold()
    {
        Environment.SetEnvironmentVariable("ELVAREN_TEST_LOGS", _folder);
        // The file name carries today's date, which the {yyyyMMdd} token in the path must produce;
        // the %…% variable in the path resolves to this test's folder.
        Write($"app-{DateTime.Now:yyyyMMdd}.log", "error one", "fine", "ERROR two");

        var results = await Run("""
            { "LogFileChecks": [
                { "Name": "today", "Path": "%ELVAREN_TEST_LOGS%/app-{yyyyMMdd}.log", "SearchString": "error", "Threshold": { "Warn": 1, "Fail": 5 } },
                { "Name": "gone", "Path": "%ELVAREN_TEST_LOGS%/none.log", "SearchString": "error" } ] }
            """, _folder);

        // SearchString error matches both "error one" and "ERROR two", so the count is 2; that
        // reaches Warn 1 but not Fail 5, which gives Degraded.
        Assert.Equal(CheckStatus.Degraded, results["today"].Status);
        Assert.Contains("Found 2 occurrence(s)", results["today"].Summary);
        Assert.Equal(CheckStatus.Degraded, results["gone"].Status);
    }

    [Fact]
    public async Task LogJson_CountsTheWindow_NewestFirst_AndLeavesOutFutureAndBrokenLines()
    {
        var now = DateTimeOffset.Now;
        // Of these six lines, only the two stamped one and two hours ago fall in the 72-hour
        // window. The unparsable line and the one without a time are dropped, and the five-day-old
        // line lies outside the window. The line three days ahead is counted on its own as a
        // future entry.
        var path = Write("events.json",
            $$"""{"time":"{{now.AddHours(-2):O}}","level":"warn","message":"older"}""",
            "not json",
            $$"""{"level":"no time"}""",
            $$"""{"time":"{{now.AddHours(-1):O}}","level":"error","message":"newer"}""",
            $$"""{"time":"{{now.AddDays(-5):O}}","message":"outside the window"}""",
            $$"""{"time":"{{now.AddDays(3):O}}","message":"bad date"}""");

        var results = await Run($$"""
            { "LogJsonChecks": [ { "Name": "json", "Path": {{Json(path)}}, "Fields": [ "level", "message" ], "MaxRows": 1 } ] }
            """, _folder);

        var result = results["json"];
        Assert.Equal(CheckStatus.Degraded, result.Status);
        Assert.StartsWith("2 event(s) in the last 72h.", result.Summary);
        var details = JsonNode.Parse(result.DetailsJson!)!;
        // MaxRows 1 keeps one of the two events, so truncated is set. The kept row is the newer
        // event, and index 2 of that row holds its message.
        Assert.True((bool)details["truncated"]!);
        Assert.Equal(1, (int)details["futureEntries"]!);
        Assert.Equal("newer", (string?)details["rows"]![0]![2]);
    }

    [Fact]
    public async Task LogMetrics_SumsTheAlertFieldOverTheWindow()
    {
        var now = DateTimeOffset.Now;
        // Over the 60-minute window the sum is 3 + 4 = 7, because the 100 stamped three hours ago
        // falls outside it. 7 reaches Warn 5 but not Fail 10, so sum is Degraded, and the check
        // pointed at a missing file is Degraded as well.
        var path = Write("metrics.log",
            $$"""{"time":"{{now.AddMinutes(-5):O}}","alerts":3}""",
            $$"""{"time":"{{now.AddMinutes(-2):O}}","alerts":4}""",
            $$"""{"time":"{{now.AddHours(-3):O}}","alerts":100}""");

        var results = await Run($$"""
            { "LogMetricsChecks": [
                { "Name": "sum", "Path": {{Json(path)}}, "AlertField": "alerts", "WindowMinutes": 60, "Threshold": { "Warn": 5, "Fail": 10 } },
                { "Name": "lines", "Path": {{Json(path)}}, "WindowMinutes": 60 },
                { "Name": "gone", "Path": {{Json(path + ".missing")}} } ] }
            """, _folder);

        Assert.Equal(CheckStatus.Degraded, results["sum"].Status);
        Assert.StartsWith("7 alerts over 2 line(s)", results["sum"].Summary);
        // Without AlertField the check counts lines instead: the same two lines in the window.
        Assert.StartsWith("2 line(s)", results["lines"].Summary);
        Assert.Equal(CheckStatus.Degraded, results["gone"].Status);
    }

    [Fact]
    public async Task LogDelimited_AndServiceEvents_ReadTheirLines()
    {
        // Every line uses the "stamp - name - text" layout with one timestamp ten minutes back;
        // the garbage line doesn't fit that layout and isn't counted.
        var stamp = DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss");
        var delimited = Write("tx.log", $"{stamp} - Till 1 - paid", $"{stamp} - Till 2 - refunded", "garbage");
        var events = Write("ssm.log", $"{stamp} - CashRallato Service - AwaitingIntervention: gave up after 3 restarts",
            $"{stamp} - Till Service - Crashed: exit code 1", $"{stamp} - Till Service - Restarted: after 1 attempt");

        var results = await Run($$"""
            {
              "LogDelimitedChecks": [ { "Name": "tx", "Path": {{Json(delimited)}}, "Threshold": { "Fail": 1 } } ],
              "ServiceEventsChecks": [ { "Name": "ssm", "Path": {{Json(events)}} } ]
            }
            """, _folder);

        // Two counted lines against Fail 1 give Unhealthy.
        Assert.Equal(CheckStatus.Unhealthy, results["tx"].Status);
        Assert.StartsWith("2 ", results["tx"].Summary);
        Assert.Equal(CheckStatus.Unhealthy, results["ssm"].Status);
        // A crash and its restart in the same second: the later line is the newer event.
        var rows = JsonNode.Parse(results["ssm"].DetailsJson!)!["rows"]!.AsArray();
        Assert.Equal("Running", (string?)rows.Single(r => (string?)r![0] == "Till Service")![1]);
    }

    [Fact]
    public async Task NetworkIpsAndVersions_ReportThisMachine()
    {
        // Any existing file will do as a version target; the second target's path doesn't exist,
        // and its label is what the summary names.
        var exe = Write("tool.exe", "x");
        var results = await Run($$"""
            {
              "IpChecks": [ { "Name": "ips" } ],
              "VersionChecks": [ { "Name": "versions", "Targets": [ { "Path": {{Json(exe)}} }, { "Label": "gone", "Path": {{Json(exe + ".missing")}} } ] } ]
            }
            """, _folder);

        Assert.Equal(CheckStatus.Healthy, results["ips"].Status);
        Assert.True(File.Exists(Path.Combine(_folder, "ipstate-ips.json")));
        Assert.Equal(CheckStatus.Degraded, results["versions"].Status);
        Assert.Contains("gone NOT FOUND", results["versions"].Summary);
    }

    [Fact]
    public async Task CpuMemoryAndDisk_CarryThisMachinesReadings_AgainstTheirThresholds()
    {
        // These thresholds fix the outcome whatever the load. Any CPU reading is above Fail -1, so
        // CPU is Unhealthy. Memory, clamped to 0–100, always lies between Warn -1 and Fail 101, so
        // it is Degraded. Disk has no threshold, so it is Healthy with a summary that carries no
        // reason.
        var results = await Run("""
            { "SystemMetrics": { "Enabled": true,
                "Cpu": { "Threshold": { "Fail": -1 } },
                "Memory": { "Threshold": { "Warn": -1, "Fail": 101 } },
                "Disk": { } } }
            """, _folder);

        Assert.Equal(CheckStatus.Unhealthy, results["cpu"].Status);
        Assert.Matches(@"^CPU \d+(\.\d)?% — ", results["cpu"].Summary);
        Assert.Equal(CheckStatus.Degraded, results["memory"].Status);
        Assert.Matches(@"^Memory \d+(\.\d)?% in use — ", results["memory"].Summary);
        Assert.Equal(CheckStatus.Healthy, results["disk"].Status);
        Assert.Matches(@"^Disk \d+(\.\d)?% busy, \d+\.\d/\d+\.\d MB/s R/W\.$", results["disk"].Summary);
    }

    [Fact]
    public async Task UnusableConnectionStrings_GiveErrorCards_AndAFailingQueryIsUnhealthy()
    {
        var foreign = "dpapi:" + Convert.ToBase64String(new byte[64]);
        var config = AgentConfig.Parse($$"""
            { "Monitor": {
                "SqlFreshnessGroups": [ { "ConnectionString": "Server=localhost;Database=x;User ID=u;Password=REPLACE_WITH_PASSWORD",
                    "Tables": [ { "Name": "t", "Table": "dbo.T", "TimestampColumn": "At" } ],
                    "TableChecks": [ { "Name": "rows", "Query": "SELECT 1" } ] } ],
                "SqlValueChecks": [ { "Name": "copied", "ConnectionString": "Server=localhost;Database=x;User ID=u;Password={{foreign}}", "Table": "T", "Aggregate": "Count" } ],
                "SqlTableChecks": [ { "Name": "refused", "ConnectionString": "Server=127.0.0.1,1;Database=x;User ID=u;Password=p;Connect Timeout=2", "Query": "SELECT 1" } ] } }
            """);
        // Unlike Run, this resolver reveals protected passwords through a SecretProtector, so
        // passwords that are unprotected or unreadable turn up as error cards.
        var protector = new CyteVel.Common.SecretProtector("ElvaRen");
        var checks = CheckFactory.Create(config.Monitor,
            new CheckContext(_folder, cs => ConnectionStringSecrets.Reveal(cs, protector)), NullLoggerFactory.Instance);
        var results = new Dictionary<string, CheckResult>();
        foreach (var check in checks) results[check.Name] = await check.ExecuteAsync(CancellationToken.None);

        // The group's plain password leaves its freshness table Unknown, and its table check,
        // typed sql-table, gets the same not-set-up summary.
        Assert.Equal(CheckStatus.Unknown, results["t"].Status);
        Assert.Contains("SQL access isn't set up", results["t"].Summary);
        Assert.Equal("sql-table", results["rows"].CheckType);
        Assert.Contains("SQL access isn't set up", results["rows"].Summary);
        // A dpapi: password that the protector can't open asks for the connection string to be
        // typed in again.
        Assert.Contains("typed in again", results["copied"].Summary);
        // Port 1 on loopback refuses the connection within the 2-second timeout, and a query that
        // can't run is Unhealthy.
        Assert.Equal(CheckStatus.Unhealthy, results["refused"].Status);
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
