/*
 * Runs the agent's host, or first lets Cli.Handle act on the command line and return an exit code
 * instead. When Cli.Handle returns null, the host is set up as follows. It gets file logging, plus
 * Event Log or console logging. Its parts are registered as singletons. config.json is loaded once
 * so that Kestrel can listen on the configured addresses, and a middleware then guards /api by API
 * key, or by loopback address before pairing. AgentWorker then runs a three-second loop: it
 * applies a newly loaded config, keeps a pairing code, starts a daily history trim and rewrites
 * state.json. StartupInfo carries the bound URLs and any config error from the top-level code into
 * AgentWorker, whose FailStartup sets the exit code the program returns.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging.EventLog;
using ElvaRen.Core;
using ElvaRen.Core.Configuration;
using ElvaRen.Core.Storage;
using ElvaRen.Service;
using ElvaRen.Service.Api;
using ElvaRen.Service.Scheduling;

#region Host

// The Windows service and HTTP API that run one venue's checks.

if (Cli.Handle(args, out var paths) is { } exitCode) return exitCode;

// Read here only to choose Event Log or console logging below; under the service control manager
// Cli.Handle has already returned null.
var runningAsService = WindowsServiceHelpers.IsWindowsService();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    ContentRootPath = AppContext.BaseDirectory,
});

// Clearing the sources drops appsettings, environment variables and command-line configuration, so
// the agent's settings come only from config.json through AgentConfigStore.
builder.Configuration.Sources.Clear();
builder.Host.UseWindowsService(options => options.ServiceName = AgentProduct.ServiceName);

// The default providers are removed so the only sinks are the file logger and the one chosen by
// how the process runs.
builder.Logging.ClearProviders();
builder.Logging.SetMinimumLevel(LogLevel.Information);
// Framework categories are held to warnings so per-request and HTTP client chatter doesn't fill
// the agent's log.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Logging.AddFilter("System.Net.Http", LogLevel.Warning);
builder.Logging.AddProvider(new CyteVel.Common.FileLoggerProvider(paths.LogFolder, AgentProduct.LogPrefix, LogLevel.Information));

if (runningAsService)
    // Only warnings and errors go to the Event Log: the agent's own log file has the rest.
    builder.Logging.AddEventLog(settings =>
    {
    settings.SourceName = AgentProduct.EventLogSource;
    settings.LogName = "Application";
    settings.Filter = (_, level) => level >= LogLevel.Warning;
    });
else builder.Logging.AddSimpleConsole(options => options.SingleLine = true);

// The AgentPaths chosen by Cli.Handle, possibly from --data-folder, so every service works in the
// same data folder.
builder.Services.AddSingleton(paths);
builder.Services.AddSingleton(new CyteVel.Common.SecretProtector(AgentProduct.ProductId))
    .AddSingleton<AgentConfigStore>()
    .AddSingleton<StartupInfo>();
// A factory is used because the store needs the database path as well as a logger; it is still one
// instance, opened later by AgentWorker through InitializeAsync.
builder.Services.AddSingleton<IResultStore>(sp => new SqliteResultStore(
    paths.HistoryDbPath, sp.GetRequiredService<ILogger<SqliteResultStore>>()));
builder.Services.AddSingleton<CheckRunner>();
builder.Services.AddSingleton<PairingService>();
builder.Services.AddHostedService<AgentWorker>();

var app = builder.Build();

// Load the config now, before the server starts, so it listens on the configured address. Without a usable config
// it falls back to localhost, and AgentWorker stops with the error.
var configStore = app.Services.GetRequiredService<AgentConfigStore>();
// Reads config.json now; when Current is null, Error holds the reason.
configStore.Refresh();
var startup = app.Services.GetRequiredService<StartupInfo>();
// With no config the default URLs are used and the error is kept for AgentWorker, which reports it
// and stops the host.
startup.Urls = configStore.Current?.EffectiveUrls ?? AgentProduct.DefaultUrls;
startup.Error = configStore.Current == null ? configStore.Error : null;

// Kestrel's address comes from `Urls`; binding it after Build() is how you bind a URL that came out of
// config.json.
foreach (var url in startup.Urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    app.Urls.Add(url);

// /api/pair is open. Once the agent is paired, every other /api endpoint needs the API key; until then only this
// PC may call them.
app.Use(async (context, next) =>
{
    // StartsWithSegments matches whole segments, ignoring case: "/api/status" is guarded, "/apis"
    // and "/index" pass, and "/api/pair" and anything under it pass.
    var path = context.Request.Path;
    if (!path.StartsWithSegments("/api") || path.StartsWithSegments("/api/pair"))
    {
        await next();
        return;
    }

    // The key is read per request, so a key saved by pairing or removed by unpairing applies as
    // soon as the store has been refreshed, with no restart.
    var expected = configStore.Current?.ApiKey;
    if (string.IsNullOrEmpty(expected))
    {
        // Not paired yet: only this PC may reach the API.
        if (context.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsync("This agent isn't paired yet: add it in the Fleet Monitor's console.");
            return;
        }
    }
    else
    {
        // A missing header gives an empty string, which can't match because the expected key is
        // non-empty here.
        var supplied = context.Request.Headers["X-Api-Key"].ToString();
        // FixedTimeEquals takes the same time however many leading bytes match; byte arrays of
        // different lengths are simply unequal.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(supplied), Encoding.UTF8.GetBytes(expected)))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync("Missing or invalid X-Api-Key.");
            return;
        }
    }

    await next();
});

// Mapped after the middleware, so every /api endpoint except pairing passes the key check first.
StatusEndpoints.MapStatusEndpoints(app);

await app.RunAsync();
// 0 unless FailStartup set 1 before stopping the host.
return Environment.ExitCode;

#endregion

#region AgentWorker

namespace ElvaRen.Service
{
/// <summary>The configured address, handed on from startup (which read it out of <c>config.json</c> before Kestrel was built).</summary>
public sealed class StartupInfo
{
    /// <summary>
    /// Holds the defaults until the top-level code overwrites both properties after Build().
    /// </summary>
    public string Urls { get; set; } = AgentProduct.DefaultUrls;
    public string? Error { get; set; }
}

/// <summary>
/// Owns the long-running work: loads checks from <c>config.json</c>, runs them on a timer, keeps <c>state.json</c>
/// up to date, and reloads the checks when the file changes.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    /// <summary>
    /// Interval of the main loop: config reloads, pairing code upkeep, trim checks and state.json
    /// writes each happen at most once per tick.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(3);
    // The first trim a couple of minutes after the service starts, then a day between trims.
    private static readonly TimeSpan FirstTrim = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan TrimEvery = TimeSpan.FromDays(1);

    private readonly AgentConfigStore _config;
    private readonly CheckRunner _runner;
    private readonly IResultStore _store;
    private readonly AgentPaths _paths;
    private readonly CyteVel.Common.SecretProtector _protector;
    private readonly StartupInfo _startup;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly PairingService _pairing;
    private readonly ILogger<AgentWorker> _logger;

    /// <summary>
    /// One object reused for every state.json write; the trim task also sets its HistoryTrimmedAt
    /// and HistoryTrimError fields.
    /// </summary>
    private readonly AgentState _state = new();
    /// <summary>
    /// 0 means no config applied yet, so TickAsync treats the first generation it sees as a first
    /// load rather than a reload.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The last state.json write error, so a failure that repeats every tick is logged once, until
    /// a write succeeds or the message changes.
    /// </summary>
    private string? _lastStateError;
    private DateTimeOffset _nextTrim = DateTimeOffset.Now + FirstTrim;
    /// <summary>
    /// Starts completed so the first StartTrimIfDue isn't blocked and StopAsync has nothing to wait
    /// for.
    /// </summary>
    private Task _trim = Task.CompletedTask;

    public AgentWorker(AgentConfigStore config, CheckRunner runner, IResultStore store, AgentPaths paths,
        CyteVel.Common.SecretProtector protector, StartupInfo startup, ILoggerFactory loggerFactory,
        IHostApplicationLifetime lifetime, PairingService pairing, ILogger<AgentWorker> logger)
    {
        _config = config;
        _runner = runner;
        _store = store;
        _paths = paths;
        _protector = protector;
        _startup = startup;
        _loggerFactory = loggerFactory;
        _lifetime = lifetime;
        _pairing = pairing;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Header fields of state.json, set once per run.
        _state.ServiceVersion = CyteVel.Common.AppVersion.Running;
        _state.StartedAt      = DateTimeOffset.Now;
        _state.Urls           = _startup.Urls;

        _logger.LogInformation("{Product} {Version} starting. Data folder: {Folder}", AgentProduct.ProductName, CyteVel.Common.AppVersion.Running, _paths.DataFolder);

        // Without a usable config.json the service has nothing to run: say why somewhere readable and stop cleanly.
        if (_startup.Error != null)
        {
            // FailStartup writes state.json with no heartbeat, sets exit code 1 and stops the
            // host.
            FailStartup(_startup.Error);
            return;
        }

        // If the history database won't open, the service stops.
        try
        {
            // A cancellation from stopping passes through the filter below instead of being
            // reported as a database fault.
            await _store.InitializeAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            FailStartup($"The check history database could not be opened at {_paths.HistoryDbPath}: {ex.Message}");
            return;
        }

        // Recorded once, when the agent starts.
        PRIROBEX.Common.PrirobexRegistry.TryTouchLastRun(AgentProduct.ProductId);

        // Written before the first tick applies the checks, so state.json shows the service
        // running even if building the checks takes a while.
        WriteState(DateTimeOffset.Now);

        using var timer = new PeriodicTimer(Tick);
        // The do-while runs the first tick at once rather than after three seconds; the loop ends
        // when WaitAsync returns false.
        do await TickAsync(stoppingToken).ConfigureAwait(false);
        while (await WaitAsync(timer, stoppingToken).ConfigureAwait(false));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels stoppingToken and waits for ExecuteAsync to end, so no tick runs
        // while or after the runner stops.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        await _runner.StopAsync().ConfigureAwait(false);
        // The trim already has the cancelled token; the wait is capped at ten seconds, and a
        // timeout or cancellation is swallowed so the final state is still written.
        try { await _trim.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
        // A null heartbeat marks the service as stopped in state.json.
        WriteState(null); // no heartbeat: stopped
        _logger.LogInformation("{Product} stopped.", AgentProduct.ProductName);
    }

    private async Task TickAsync(CancellationToken ct)
    {
        try
        {
            // When Current is null, nothing is replaced and the runner keeps whatever checks it
            // already had.
            _config.Refresh();
            var current = _config.Current;
            if (current != null && _config.Generation != _generation)
            {
                // On the first tick _generation is 0, so the checks load without the reload
                // message; a later change, say generation 2 to 3, logs it.
                var reload = _generation != 0;
                // Recorded before ApplyAsync, so if applying throws, that generation isn't retried
                // each tick; the catch below logs the error.
                _generation = _config.Generation;
                await ApplyAsync(current, ct).ConfigureAwait(false);
                if (reload) _logger.LogInformation("config.json changed: checks reloaded without a restart.");
            }

            // While the agent is unpaired, keep a pairing code ready.
            _pairing.EnsureCode();

            // The retention period is read from the current config each tick.
            if (current != null) StartTrimIfDue(current.Monitor.HistoryDays, ct);

            WriteState(DateTimeOffset.Now);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other error is logged and the loop carries on at the next tick; state.json isn't
            // written for a tick that threw before WriteState.
            _logger.LogError(ex, "Error in the agent's main loop");
        }
    }

    private async Task ApplyAsync(AgentConfig config, CancellationToken ct)
    {
        // Created before the checks are built so they can keep their own state files there.
        Directory.CreateDirectory(_paths.CheckStateFolder);
        // Checks get connection strings through this delegate, which reveals protected secrets
        // with the shared protector when called.
        var context = new CheckContext(_paths.CheckStateFolder, cs => ConnectionStringSecrets.Reveal(cs, _protector));
        // The whole set of checks built from config.Monitor replaces the runner's previous set.
        await _runner.ReplaceAsync(CheckFactory.Create(config.Monitor, context, _loggerFactory), ct).ConfigureAwait(false);

        // Kestrel keeps the addresses bound at startup, so a changed Urls in config.json only
        // flags that a restart is needed.
        _state.RestartNeeded = !CyteVel.Common.UrlHelper.SameBinding(config.EffectiveUrls, _startup.Urls);
        _state.RestartReason = _state.RestartNeeded
            ? $"config.json now has Urls = {config.EffectiveUrls}, but the service is listening on {_startup.Urls}. "
              + "Restart the service to apply it."
            : null;
        if (_state.RestartNeeded) _logger.LogWarning("{Reason}", _state.RestartReason);
    }

    private void FailStartup(string error)
    {
        _logger.LogCritical("{Product} could not start: {Error}", AgentProduct.ProductName, error);
        _state.StartupError = error;
        WriteState(null);

        // StopApplication makes app.RunAsync return, and the top-level code then returns this 1 as
        // the process exit code.
        Environment.ExitCode = 1;
        _lifetime.StopApplication();
    }

    private void StartTrimIfDue(int historyDays, CancellationToken ct)
    {
        var now = DateTimeOffset.Now;
        // Skips when not yet due or while the previous trim is still running: a start at 09:00
        // first trims at 09:02, then about a day after each started trim.
        if (now < _nextTrim || !_trim.IsCompleted) return;
        // The next time is set even when historyDays is 0 or less, so turning retention on is
        // picked up at the next daily check.
        _nextTrim = now + TrimEvery;
        if (historyDays <= 0) return;

        // Runs off the loop so a long trim or compaction doesn't delay ticks;
        // CancellationToken.None makes the task always start, and ct only reaches TrimAsync.
        _trim = Task.Run(async () =>
        {
            try
            {
                // With HistoryDays 30, results older than 30 days before now, in UTC, are removed.
                var result = await _store.TrimAsync(DateTimeOffset.UtcNow.AddDays(-historyDays), ct).ConfigureAwait(false);
                _state.HistoryTrimmedAt = DateTimeOffset.Now;
                _state.HistoryTrimError = null;
                // Only logged when rows were removed; byte sizes are divided by 1048576 to give
                // MB.
                if (result.Removed > 0)
                    _logger.LogInformation(
                        "History: removed {Removed:N0} result(s) older than {Days} days{Compacted}. history.db {Before:N1} MB -> {After:N1} MB.",
                        result.Removed, historyDays, result.Compacted ? " and compacted the file" : "",
                        result.BytesBefore / 1048576.0, result.BytesAfter / 1048576.0);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Kept in state.json until a later successful trim clears it.
                _state.HistoryTrimError = ex.Message;
                _logger.LogWarning("History: could not trim history.db: {Error}", ex.Message);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// A null heartbeat marks the service as stopped or failed to start; a value marks it running.
    /// </summary>
    private void WriteState(DateTimeOffset? heartbeat)
    {
        _state.ServiceHeartbeat = heartbeat;
        _state.ConfigLoadedAt   = _config.LoadedAt;
        _state.ConfigError      = _config.Error;
        _state.SecretWarning    = _config.SecretWarning;
        _state.ChecksConfigured = _runner.Checks.Count;
        _state.Paired           = _pairing.IsPaired;
        _state.PairingCode      = _pairing.CurrentCode;
        // Rounded to one decimal: 5,767,168 bytes gives 5.5 MB. On IOException the previous value
        // is left in place.
        try { _state.HistoryDbMb = File.Exists(_paths.HistoryDbPath) ? Math.Round(new FileInfo(_paths.HistoryDbPath).Length / 1048576.0, 1) : null; }
        catch (IOException) { }
        // Sorted by check name, ignoring case, so the order in state.json stays stable; timestamps
        // are turned into local time.
        _state.Checks = _runner.Latest
            .OrderBy(result => result.CheckName, StringComparer.OrdinalIgnoreCase)
            .Select(result => new AgentCheckState
            {
                Name    = result.CheckName,
                Type    = result.CheckType,
                Status  = result.Status.ToString(),
                Summary = result.Summary,
                At      = result.TimestampUtc.ToLocalTime(),
            })
            .ToList();

        try
        {
            CyteVel.Common.JsonFile.Write(_paths.StatePath, _state);
            _lastStateError = null;
        }
        catch (Exception ex)
        {
            if (_lastStateError != ex.Message)
            {
                _lastStateError = ex.Message;
                _logger.LogWarning("Could not write state.json: {Error}", ex.Message);
            }
        }
    }

    // Stopping cancels the wait: that ends the loop instead of throwing.
    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Any cancellation becomes false, so ExecuteAsync's loop ends normally when the service
        // stops.
        try { return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }
}
}
#endregion

#region Cli

// The command-line options (--console, --register, ...) and what each of them does.

namespace ElvaRen.Service
{
using CyteVel.Common;
using ElvaRen.Core.Setup;

/// <summary>
/// The command-line options, what each of them does, and, for the ones that install or remove the agent, the work
/// itself.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// An interpolated raw string, so the help text names the password variable from the constant
    /// below.
    /// </summary>
    private const string Usage = $"""
        PRIROBEX ElvaRen

          ElvaRen.Service.exe                Open the data folder (what the Start menu shortcut does)
          ElvaRen.Service.exe --console      Run the agent in this window instead of as a service (testing)
          ElvaRen.Service.exe --register     Install step: data folder, config, Event Log, Start menu, registry
          ElvaRen.Service.exe --unregister   Uninstall step: remove the Start menu shortcut and registry entry
          ElvaRen.Service.exe --configure    Install step: set this agent up for this PC (CashRallato folder, SQL
                                                    access, network, pairing). Safe to run again; fills in what's missing.
          ElvaRen.Service.exe --unpair       Forget the API key and make a new pairing code, so the Fleet Monitor
                                                    can claim this agent again

        Options
          --data-folder <path>   Use this data folder instead of C:\ProgramData\PRIROBEX\ElvaRen (testing only)
          --product-info         Print the product's names and folders as JSON (used by the install scripts)
          --import-1x <folder>   Migration step: bring a 1.x install's settings and history into the data folder
          --new-checks           With --import-1x: use this version's checks, keeping the venue's API key, address,
                                 SQL connection, CashRallato folder and NIC labels (old settings kept as config.1x.json)
          --seed <file>          With --register: import this site's config if the data folder has none yet

        Options for --configure (anything not given is detected)
          --monitor <address>    The Fleet Monitor's IP (or a range like 10.144.0.0/16): may pair without the code
          --sql-server <server>  The SQL Server holding the CashRallato database, e.g. 127.0.0.1\NOTIFYME
          --sql-database <name>  The CashRallato database, e.g. AnalyseMe
          --skip-sql             Don't set SQL up (its checks then say they aren't set up)
          --redo-sql             Set SQL up again, with a new password
          --sql-admin-user <u>   Do the SQL setup as this SQL login (e.g. sa) instead of the Windows account. Its
                                 password is read from {SqlAdminPasswordVariable}, or asked for. Never stored.
          --port <n>             Listen on this port instead of 5099

        The service itself (PRIROBEXElvaRen) is started by Windows, not from here.
        """;

    // The account's password for --configure's SQL setup. Read from here, or asked for: never on the command line.
    public const string SqlAdminPasswordVariable = "RALLATO_SQL_ADMIN_PASSWORD";

    /// <summary>
    /// Returns an exit code when the command line has been handled, or null to go on and run the
    /// host; paths is always set, to the default unless --data-folder is given.
    /// </summary>
    public static int? Handle(string[] args, out AgentPaths paths)
    {
        paths = AgentPaths.Default;

        // Under the Service Control Manager the EXE is the service, whatever the options.
        if (WindowsServiceHelpers.IsWindowsService()) return null;

        string? dataFolder = null, seedFile = null, import1xFolder = null;
        bool runInConsole = false, register = false, unregister = false, showHelp = false, printProductInfo = false,
            configure = false, unpair = false, newChecks = false;
        var setup = new SetupOptions();

        // Options ignore case; value options take the next argument through ++i, and one given
        // last has no value, so its guard fails and it is reported as unknown.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--console":    runInConsole = true; break;
                case "--register":   register = true;     break;
                case "--unregister": unregister = true;   break;
                case "--help" or "-h" or "-?" or "/?": showHelp = true; break;
                case "--data-folder" when i + 1 < args.Length: dataFolder = args[++i]; break;
                case "--seed"        when i + 1 < args.Length: seedFile   = args[++i]; break;
                case "--product-info": printProductInfo = true; break;
                case "--import-1x" when i + 1 < args.Length: import1xFolder = args[++i]; break;
                case "--new-checks": newChecks = true; break;
                case "--configure":     configure = true; break;
                case "--unpair":        unpair = true; break;
                case "--monitor" when i + 1 < args.Length: setup.MonitorAddress = args[++i]; break;
                case "--sql-server" when i + 1 < args.Length: setup.SqlServer = args[++i]; break;
                case "--sql-database" when i + 1 < args.Length: setup.SqlDatabase = args[++i]; break;
                case "--skip-sql": setup.SkipSql = true; break;
                case "--redo-sql": setup.RedoSql = true; break;
                case "--sql-admin-user" when i + 1 < args.Length: setup.SqlAdminUser = args[++i]; break;
                // The port must parse and lie in 1 to 65535: "--port 0" or "--port abc" falls to
                // default and exits with 2.
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var port) && port is > 0 and < 65536:
                    setup.Port = port;
                    i++;
                    break;
                default:
                    Console.Error.WriteLine("Unknown option: " + args[i]);
                    Console.Error.WriteLine();
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        // Only these count as modes; --help, --seed, --new-checks and the setup options may be
        // combined with one. "--console --register" exits with 2.
        var modes = new[] { runInConsole, register, unregister, printProductInfo, import1xFolder != null, configure, unpair };
        if (modes.Count(mode => mode) > 1)
        {
            Console.Error.WriteLine(
                "Use only one of --console, --register, --unregister, --configure, --unpair, --product-info and --import-1x.");
            return 2;
        }
        // Applied before any mode runs, so each of them uses the chosen data folder.
        if (dataFolder != null) paths = new AgentPaths(dataFolder);

        // Checked after the mode conflict, so "--help" alongside two modes still reports the
        // conflict.
        if (showHelp)
        {
            Console.WriteLine(Usage);
            return 0;
        }
        if (printProductInfo) return Installer.PrintProductInfo(paths);

        if (newChecks && import1xFolder == null)
        {
            Console.Error.WriteLine("--new-checks only goes with --import-1x.");
            return 2;
        }

        // At most one mode is set by now, so this order only decides which installer step handles
        // it.
        if (import1xFolder != null) return Installer.ImportLegacy(paths, import1xFolder, newChecks);
        if (register) return Installer.Register(paths, seedFile);
        if (unregister) return Installer.Unregister(paths);
        if (configure)
        {
            if (!string.IsNullOrWhiteSpace(setup.SqlAdminUser))
            {
                // The password comes from the environment, which is cleared once it's read, or, with a console,
                // is asked for.
                setup.SqlAdminPassword = Environment.GetEnvironmentVariable(SqlAdminPasswordVariable);
                // Cleared after reading so processes started later don't inherit the password.
                Environment.SetEnvironmentVariable(SqlAdminPasswordVariable, null);
                // Asks only when input is a console; with redirected input and no variable the
                // password stays null.
                if (setup.SqlAdminPassword == null && !Console.IsInputRedirected)
                    setup.SqlAdminPassword = Installer.ReadHidden($"Password for SQL login {setup.SqlAdminUser}: ");
            }

            return Installer.Configure(paths, setup);
        }
        if (unpair) return Installer.Unpair(paths);
        // --console runs the host in this window; with no mode at all, the code below opens the
        // data folder.
        if (runInConsole) return null;

        // Open the data folder.
        var shellError = ProductLauncher.Open(paths.DataFolder);
        // A null error means the shell opened the folder.
        if (shellError == null) return 0;

        Console.Error.WriteLine($"Could not open {paths.DataFolder}: {shellError}");
        // Waits for Enter so the message stays readable in a window that would otherwise close at
        // once.
        Console.Error.WriteLine("Press Enter to close.");
        Console.ReadLine();
        return 1;
    }
}
}
#endregion
