/*
 * Drives the built service binary through dotnet as child processes. One-shot command-line steps
 * run to completion and return their exit code and both output streams. StartConsole instead
 * leaves a long-running agent up and polls its state.json. Every instance owns a fresh temporary
 * data folder, and Dispose kills the console's process tree and deletes that folder, so each test
 * wraps an Agent in using.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ElvaRen.Tests;

/// <summary>
/// Runs ElvaRen.Service as a user would: a command-line step that exits, or the agent itself with
/// --console, each against a data folder of its own.
/// </summary>
public sealed class Agent : IDisposable
{
    public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "ElvaRen.Service.dll");

    public string DataFolder { get; } = Directory.CreateTempSubdirectory("elvaren-").FullName;
    public string ConfigPath => Path.Combine(DataFolder, "config.json");
    public string StatePath => Path.Combine(DataFolder, "state.json");

    private Process? _console;

    /// <summary>Runs one command-line step to its end.</summary>
    public (int Exit, string Out, string Err) Run(params string[] args) => RunWith(null, args);

    /// <summary>Runs one step as the unprivileged account (nobody), through setpriv.</summary>
    public (int Exit, string Out, string Err) RunUnprivileged(params string[] args) =>
        RunWith(null, ["--reuid=65534", "--regid=65534", "--clear-groups", "dotnet", Exe, .. args], "setpriv");

    public (int Exit, string Out, string Err) RunWith(IDictionary<string, string?>? environment, params string[] args) =>
        RunWith(environment, ["dotnet", Exe, .. args], null);

    /// <summary>
    /// Both streams are read asynchronously before the wait, so a child that writes a lot can't
    /// stall on a full pipe; after 120 seconds the whole process tree is killed.
    /// </summary>
    private static (int Exit, string Out, string Err) RunWith(IDictionary<string, string?>? environment, string[] command, string? runner)
    {
        using var process = Start(runner is null ? command : [runner, .. command], environment);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Writes config.json and starts the agent with --console, waiting for its first heartbeat.</summary>
    public string StartConsole(string config, int port = 0)
    {
        // Port 0 means pick a free one; the chosen port replaces every {PORT} token in the config
        // text and forms the returned URL.
        port = port == 0 ? FreePort() : port;
        File.WriteAllText(ConfigPath, config.Replace("{PORT}", port.ToString()));
        _console = Start(["dotnet", Exe, "--console", "--data-folder", DataFolder], null);
        // The empty handlers, together with BeginOutputReadLine and BeginErrorReadLine, keep
        // draining the redirected pipes, so the console agent never blocks writing to them.
        _console.OutputDataReceived += (_, _) => { };
        _console.ErrorDataReceived += (_, _) => { };
        _console.BeginOutputReadLine();
        _console.BeginErrorReadLine();
        // Returns once a heartbeat appears, once the process exits, or after WaitFor's default 30
        // seconds; the caller's later assertions show which of these happened.
        WaitFor(() => State()?["serviceHeartbeat"] is not null || _console.HasExited);
        return $"http://127.0.0.1:{port}";
    }

    public Process Console => _console!;

    /// <summary>state.json as the agent last wrote it, or null.</summary>
    public JsonNode? State()
    {
        try { return JsonNode.Parse(File.ReadAllText(StatePath)); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The check's row in state.json once it has one.</summary>
    public JsonNode CheckState(string name)
    {
        JsonNode? row = null;
        // The lambda assigns row as it searches, so the match from the last poll is kept; a
        // missing or unparsable state.json counts as no row yet.
        WaitFor(() => (row = (State()?["checks"] as JsonArray)?.FirstOrDefault(c => (string?)c?["name"] == name)) is not null);
        return row ?? throw new Xunit.Sdk.XunitException($"No state for check {name}: {State()?.ToJsonString()}");
    }

    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        // Polls every 200 ms and returns quietly on timeout, without throwing.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(200);
    }

    public static int FreePort()
    {
        // Binding port 0 lets the system choose a free loopback port; the listener is disposed
        // before the port number is returned.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static Process Start(string[] command, IDictionary<string, string?>? environment)
    {
        var info = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in command[1..]) info.ArgumentList.Add(arg);
        if (environment is not null)
            foreach (var (key, value) in environment) info.Environment[key] = value;
        return Process.Start(info)!;
    }

    public void Dispose()
    {
        if (_console is { HasExited: false }) _console.Kill(true);
        _console?.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
