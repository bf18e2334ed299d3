/*
 * Runs --configure as the installer would, against a registered data folder and a database that
 * the Site fixture creates once for the class; the admin password is passed through the
 * environment. The first test follows setup through a console agent and then a password change.
 * The second covers skipped, refused and unreachable SQL, and the third a data folder with no
 * config. The collection attribute keeps these tests from running alongside the other tests that
 * write the machine-wide product registry.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ElvaRen.Tests;

/// <summary>
/// --configure on a PC with CashRallato in /CashRallato and its database on the SQL Server stand-in,
/// set up as the sa login.
/// </summary>
[Collection("product registry")]
public sealed class ConfigureTests : IClassFixture<ConfigureTests.Site>
{
    /// <summary>The CashRallato install and database the setup finds.</summary>
    public sealed class Site : IDisposable
    {
        // A /CashRallato this fixture made is removed again, so no later --configure on this
        // machine finds a CashRallato that was never installed.
        private readonly bool _made = !Directory.Exists("/CashRallato");

        public Site()
        {
            Directory.CreateDirectory("/CashRallato/Logs");
            // Egm 1 has meter data and no MachineId, Egm 2 has neither, and Egm 3 has a MachineId.
            // So the egms-missing-machineid query that requires meter data finds one row, and the
            // table counts 3.
            SqlServer.CreateDatabase("CashRallato", """
                CREATE TABLE dbo.Egm (EgmId int, SerialNumber text, Location text, MachineId text);
                CREATE TABLE dbo.MeterData (EgmId int, ReadAt timestamp);
                INSERT INTO dbo.Egm VALUES (1, 'S-1', 'Floor 1', NULL), (2, 'LC-2', 'Link controller', NULL), (3, 'S-3', 'Floor 2', 'M3');
                INSERT INTO dbo.MeterData VALUES (1, now() at time zone 'utc' - interval '5 minutes'), (3, now() at time zone 'utc');
                """);
        }

        public void Dispose()
        {
            if (_made) Directory.Delete("/CashRallato", true);
        }
    }

    /// <summary>
    /// The admin password reaches the child process only through this environment variable.
    /// </summary>
    private static readonly Dictionary<string, string?> AsSa = new() { ["RALLATO_SQL_ADMIN_PASSWORD"] = SqlServer.SaPassword };

    private static (int Exit, string Out, string Err) Configure(Agent agent, params string[] options) =>
        agent.RunWith(AsSa, ["--configure", "--data-folder", agent.DataFolder, "--sql-admin-user", "sa", .. options]);

    private static Agent Registered()
    {
        var agent = new Agent();
        Assert.Equal(0, agent.Run("--register", "--data-folder", agent.DataFolder).Exit);
        // A config.json from before this version's egms-missing-machineid query.
        File.WriteAllText(agent.ConfigPath, File.ReadAllText(agent.ConfigPath).Replace("AND EXISTS (SELECT 1 FROM [dbo].[MeterData] m WHERE m.[EgmId] = e.[EgmId]) ", ""));
        return agent;
    }

    [Fact]
    public void Configure_SetsUpThisPc_AndTheSqlChecksReadAsTheReadOnlyLogin()
    {
        using var agent = Registered();
        var port = Agent.FreePort();

        // --monitor takes a comma list of addresses and ranges; the range shows up as its own
        // quoted entry in config.json.
        var (exit, output, error) = Configure(agent, "--port", port.ToString(), "--monitor", "10.1.2.3,10.1.0.0/16");

        Assert.True(exit == 0, output + error);
        Assert.Contains("[OK] CashRallato found at /CashRallato", output);
        Assert.Contains("[OK] egms-missing-machineid updated", output);
        Assert.Contains($"[OK] Listening on http://0.0.0.0:{port}", output);
        Assert.Contains("[OK] CashRallato database: CashRallato on localhost", output);
        Assert.Contains("[OK] 1 SQL check group(s) set to use it", output);
        Assert.Matches(@"\[OK\] Not paired yet\. Pairing code \d{3} \d{3}", output);
        var config = JsonConfigText(agent);
        Assert.Contains("/CashRallato\\\\Logs\\\\CashRallato-{yyyyMMdd}.log", config);
        Assert.Contains("\"10.1.0.0/16\"", config);
        // The checks connect as the read-only login, with its generated password stored protected.
        Assert.Contains("User ID=ElvaRenReader;Password=dpapi:", config);

        // The console reuses the configured port, so StartConsole's URL matches what --configure
        // wrote.
        agent.StartConsole(File.ReadAllText(agent.ConfigPath), port);
        Assert.StartsWith("1 row(s)", (string?)agent.CheckState("egms-missing-machineid")["summary"]);
        Assert.Equal("Healthy", (string?)agent.CheckState("meter-data")["status"]);
        Assert.StartsWith("COUNT(*) of dbo.Egm = 3", (string?)agent.CheckState("egm-count")["summary"]);

        (exit, output, _) = Configure(agent);
        Assert.Equal(0, exit);
        Assert.Contains("[OK] SQL is already set up", output);

        var before = JsonConfigText(agent);
        (exit, output, _) = Configure(agent, "--redo-sql");
        Assert.Equal(0, exit);
        Assert.Contains("Read-only SQL login ElvaRenReader given a new password", output);
        Assert.NotEqual(before, JsonConfigText(agent));
        // Waits until no check is Unknown and egm-count has a result less than 2 seconds old, so
        // the count asserted next was taken after the password changed.
        Agent.WaitFor(() => agent.State()?["checks"]?.AsArray().All(c => (string?)c!["status"] != "Unknown") == true
                            && DateTimeOffset.Parse((string)agent.CheckState("egm-count")["at"]!) > DateTimeOffset.Now.AddSeconds(-2));
        Assert.StartsWith("COUNT(*) of dbo.Egm = 3", (string?)agent.CheckState("egm-count")["summary"]);
    }

    [Fact]
    public void Configure_SkipsSqlOnRequest_AndWarnsForAWrongPasswordOrNoServer()
    {
        using var agent = Registered();

        var (exit, output, _) = Configure(agent, "--skip-sql");
        Assert.Equal(0, exit);
        Assert.Contains("WARNING SQL setup skipped", output);

        (exit, output, _) = agent.RunWith(new Dictionary<string, string?> { ["RALLATO_SQL_ADMIN_PASSWORD"] = "wrong" },
            "--configure", "--data-folder", agent.DataFolder, "--sql-admin-user", "sa");
        Assert.Equal(0, exit);
        // A wrong password is reported but not fatal: the exit code is 0, and the output holds the
        // login error and a hint naming -SqlAdminUser.
        Assert.Contains("Login failed for user 'sa'", output);
        Assert.Contains("-SqlAdminUser sa", output);

        // No password in the environment and input redirected: no prompt, and an empty password is refused alike.
        (exit, output, _) = agent.Run("--configure", "--data-folder", agent.DataFolder, "--sql-admin-user", "sa");
        Assert.Equal(0, exit);
        Assert.Contains("Login failed for user 'sa'", output);

        (exit, output, _) = Configure(agent, "--sql-server", "127.0.0.1,1", "--port", "5200");
        // Nothing listens on port 1, so the database search only warns, yet the --port change is
        // still written.
        Assert.Equal(0, exit);
        Assert.Contains("WARNING Could not look for the CashRallato database", output);
        Assert.Contains("http://0.0.0.0:5200", JsonConfigText(agent));
    }

    [Fact]
    public void Configure_WithoutAConfig_SaysToRegisterFirst()
    {
        using var agent = new Agent();
        var (exit, _, error) = Configure(agent);

        // Exit code 1 and the register-first message on stderr when config.json is missing.
        Assert.Equal(1, exit);
        Assert.Contains("Run --register first", error);
    }

    private static string JsonConfigText(Agent agent) => File.ReadAllText(agent.ConfigPath);
}
