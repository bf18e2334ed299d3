/*
 * Runs the SQL checks against a small seeded database, both through a console agent and through
 * CheckTests.Run, and compares statuses and summaries with figures worked out from the seeded
 * rows. Timestamps are seeded relative to the current UTC time, so the ages in the summaries come
 * out the same on every run. The Readings fixture creates the database once for the class, and
 * each test instance gets its own temp folder, removed in Dispose.
 */
using System.Text.Json.Nodes;
using ElvaRen.Core.Checks;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>The SQL checks against a database on the SQL Server stand-in.</summary>
public sealed class SqlCheckTests : IDisposable, IClassFixture<SqlCheckTests.Readings>
{
    private const string Database = "elvaren_checks";
    private readonly string _folder = Directory.CreateTempSubdirectory("elvaren-sql-").FullName;

    /// <summary>The database the checks read, made once for the class: its sessions stay pooled between tests.</summary>
    public sealed class Readings
    {
        /// <summary>
        /// There are five rows: three recent ones at 10, 30 and 50 minutes old, one 3 days in the
        /// future and one 800 days old, plus an empty table. Every expected count, age and sum
        /// below follows from these rows.
        /// </summary>
        public Readings() => SqlServer.CreateDatabase(Database, """
        CREATE TABLE dbo.Readings (Id int, Site text, At timestamp, Value float);
        INSERT INTO dbo.Readings VALUES
          (1, 'a', now() at time zone 'utc' - interval '10 minutes', 2.5),
          (2, 'a', now() at time zone 'utc' - interval '30 minutes', 4),
          (3, 'b', now() at time zone 'utc' - interval '50 minutes', 6),
          (4, 'a', now() at time zone 'utc' + interval '3 days', 1),
          (5, 'a', now() at time zone 'utc' - interval '800 days', 1);
        CREATE TABLE dbo.Empty (At timestamp);
        """);
    }

    /// <summary>
    /// The connection string is encoded as a quoted JSON literal, ready to splice into config text.
    /// </summary>
    private static string Cs => JsonValue.Create(SqlServer.ConnectionString(Database)).ToJsonString();

    [Fact]
    public async Task Console_RunsTheSqlChecks_AndAWrongPasswordIsUnhealthy()
    {
        using var agent = new Agent();
        // This is the same database with a wrong password, which gives a login failure.
        var wrong = JsonValue.Create(SqlServer.ConnectionString(Database, password: "wrong")).ToJsonString();
        agent.StartConsole($$"""
            {
              "Urls": "http://127.0.0.1:{PORT}",
              "Monitor": {
                "SqlChecks": [ { "Name": "query", "ConnectionString": {{Cs}}, "Query": "SELECT COUNT(*) FROM dbo.Readings", "WarnIfGreaterThan": 3 },
                               { "Name": "wrong-password", "ConnectionString": {{wrong}} } ],
                "SqlFreshnessGroups": [ { "ConnectionString": {{Cs}},
                    "Tables": [ { "Name": "fresh", "Table": "dbo.Readings", "TimestampColumn": "At", "Aggregate": "Newest" } ],
                    "ValueChecks": [ { "Name": "max", "Table": "dbo.Readings", "Column": "Value", "Aggregate": "Max" } ],
                    "TableChecks": [ { "Name": "rows", "Query": "SELECT TOP 2 Id, Site FROM dbo.Readings ORDER BY Id" } ] } ]
              }
            }
            """);

        // COUNT(*) over five rows gives 5, which is above WarnIfGreaterThan 3, so the check is
        // Degraded.
        Assert.Equal("Degraded", (string?)agent.CheckState("query")["status"]);
        Assert.Contains("Value 5 exceeds warn threshold 3", (string?)agent.CheckState("query")["summary"]);
        Assert.Equal("Unhealthy", (string?)agent.CheckState("wrong-password")["status"]);
        Assert.Contains("Login failed", (string?)agent.CheckState("wrong-password")["summary"]);
        // The newest good row is 10 minutes old, because the future-dated row is not counted.
        Assert.StartsWith("Newest row in dbo.Readings is 10", (string?)agent.CheckState("fresh")["summary"]);
        // The largest Value is 6, from row 3.
        Assert.StartsWith("MAX(dbo.Readings.Value) = 6", (string?)agent.CheckState("max")["summary"]);
        // TOP 2 returns two rows.
        Assert.StartsWith("2 row(s)", (string?)agent.CheckState("rows")["summary"]);
        // The config's plain password was encrypted at load, and the checks still connect with it.
        Assert.Contains("Password=dpapi:", File.ReadAllText(agent.ConfigPath));
    }

    [Fact]
    public async Task Freshness_AggregatesTheGoodRows_AndReportsTheBadDates()
    {
        var results = await CheckTests.Run($$"""
            { "SqlFreshnessChecks": [
                { "Name": "newest", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "TimestampColumn": "At", "Aggregate": "Newest", "Threshold": { "Warn": 5 } },
                { "Name": "oldest", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "TimestampColumn": "At", "Aggregate": "Oldest", "WhereClause": "Site = 'a'" },
                { "Name": "average", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "TimestampColumn": "At", "Aggregate": "Average", "TopRows": 2, "BadDateAfterDays": 0 },
                { "Name": "empty", "ConnectionString": {{Cs}}, "Table": "dbo.Empty", "TimestampColumn": "At", "EmptyResultIsHealthy": false } ] }
            """, _folder);

        // Newest is 10 minutes, over Warn 5, so the check is Degraded. The summary also counts the
        // future row and the 800-day row as bad dates.
        Assert.Equal(CheckStatus.Degraded, results["newest"].Status);
        Assert.Contains("is 10", results["newest"].Summary);
        Assert.Contains("1 dated more than a day in the future", results["newest"].Summary);
        Assert.Contains("1 dated over 365 days ago", results["newest"].Summary);
        // With Site = 'a', the good rows are 10 and 30 minutes old, so the oldest is 30.
        Assert.StartsWith("Oldest row in dbo.Readings is 30", results["oldest"].Summary);
        // TopRows 2 takes the two newest good rows, at 10 and 30 minutes, averaging 20.
        Assert.StartsWith("Average of the newest 2 rows in dbo.Readings is 20", results["average"].Summary);
        // An empty table with EmptyResultIsHealthy false is Unhealthy.
        Assert.Equal(CheckStatus.Unhealthy, results["empty"].Status);
    }

    [Fact]
    public async Task Values_Tables_AndQueryErrors()
    {
        var results = await CheckTests.Run($$"""
            {
              "SqlValueChecks": [
                { "Name": "count", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "Aggregate": "Count", "WhereClause": "Site = 'a'", "Threshold": { "Fail": 3 } },
                { "Name": "avg", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "Column": "Value", "Aggregate": "Avg" },
                { "Name": "sum", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "Column": "Value", "Aggregate": "Sum" },
                { "Name": "min", "ConnectionString": {{Cs}}, "Table": "dbo.Readings", "Column": "Value", "Aggregate": "Min" },
                { "Name": "custom", "ConnectionString": {{Cs}}, "Query": "SELECT MAX(Id) FROM dbo.Readings WHERE Site = N'b'" } ],
              "SqlTableChecks": [
                { "Name": "rows", "ConnectionString": {{Cs}}, "Query": "SELECT Id, At FROM dbo.Readings WHERE Id <= 3 ORDER BY Id",
                  "Threshold": { "Warn": 2 }, "Freshness": { "TimestampColumn": "At", "WarnMinutes": 20, "FailMinutes": 40, "TimestampIsUtc": true } } ],
              "SqlChecks": [ { "Name": "broken", "ConnectionString": {{Cs}}, "Query": "SELECT * FROM dbo.Missing" } ]
            }
            """, _folder);

        // Site a has rows 1, 2, 4 and 5, so the count is 4, above Fail 3, and the check is
        // Unhealthy.
        Assert.Equal(CheckStatus.Unhealthy, results["count"].Status);
        Assert.StartsWith("COUNT(*) of dbo.Readings = 4", results["count"].Summary);
        // The values 2.5, 4, 6, 1 and 1 sum to 14.5, average 14.5 / 5 = 2.9, and have a minimum of
        // 1.
        Assert.StartsWith("AVG(dbo.Readings.Value) = 2.9", results["avg"].Summary);
        Assert.StartsWith("SUM(dbo.Readings.Value) = 14.5", results["sum"].Summary);
        Assert.StartsWith("MIN(dbo.Readings.Value) = 1", results["min"].Summary);
        // Only row 3 has site b, so MAX(Id) is 3.
        Assert.StartsWith("Query value = 3", results["custom"].Summary);
        // Rows 1 to 3 are 10, 30 and 50 minutes old. Only the 50-minute row is over FailMinutes
        // 40, giving 1 of 3, and the check is Stale.
        Assert.Equal(CheckStatus.Stale, results["rows"].Status);
        Assert.Contains("3 row(s)", results["rows"].Summary);
        Assert.Contains("1 of 3 row(s) over 40 min", results["rows"].Summary);
        // A missing table puts the server's Invalid object name error into an Unhealthy result.
        Assert.Equal(CheckStatus.Unhealthy, results["broken"].Status);
        Assert.Contains("Invalid object name", results["broken"].Summary);
    }

    /// <summary>
    /// Deletes this test's folder recursively.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);
}
