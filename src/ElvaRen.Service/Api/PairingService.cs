using System.Net;
using System.Text.Json;
using CyteVel.Common;
using ElvaRen.Core;
using ElvaRen.Core.Configuration;
using ElvaRen.Core.Pairing;

namespace ElvaRen.Service.Api;

/// <summary>
/// The agent's half of pairing: shows the pairing code in the log and handles a monitor's /pair request.
/// Deliberately small; all the decision logic is in <see cref="PairingRules"/>.
/// </summary>
public sealed class PairingService
{
    private readonly AgentPaths _paths;
    private readonly AgentConfigStore _config;
    private readonly PairingStore _store;
    private readonly ILogger<PairingService> _logger;
    /// <summary>
    /// One /pair at a time, so two requests can't both use one code or both write config.json.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _announcedCode;

    public PairingService(AgentPaths paths, AgentConfigStore config, ILogger<PairingService> logger)
    {
        _paths = paths;
        _config = config;
        _store = new PairingStore(paths);
        _logger = logger;
    }

    /// <summary>
    /// Whether this agent is paired with a monitor. A config that refuses to load counts as unpaired.
    /// </summary>
    public bool IsPaired => _config.Current?.IsPaired ?? false;

    /// <summary>
    /// Null once paired, or when pairing.json doesn't exist.
    /// </summary>
    public string? CurrentCode => IsPaired ? null : _store.Read()?.Code;

    /// <summary>
    /// Resumes an unfinished pairing when the service starts: a code that already ran out is renewed,
    /// one still open is kept.
    /// </summary>
    public void EnsureCode()
    {
        var config = _config.Current;
        // No code is issued while config.json doesn't load or the agent is already paired.
        if (config is null || config.IsPaired) return;

        try
        {
            var stored = _store.Ensure(DateTimeOffset.Now);

            // Announced once per code.
            if (stored.Code != _announcedCode)
            {
                _announcedCode = stored.Code;
                _logger.LogWarning(
                    "Not paired with a Fleet Monitor yet: add this PC in the Fleet Monitor's console. Pairing code {Code} (needed only from an address not in Pairing.AllowFrom).",
                    stored.Code);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not pairable yet isn't fatal.
            _logger.LogWarning("Could not write pairing.json: {Error}", ex.Message);
        }
    }

    public async Task<IResult> PairAsync(IPAddress? remote, string? presentedKey, string? code)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var config = _config.Current;
            // Without a remote address there is nothing to check against Pairing.AllowFrom.
            if (config is null || remote is null)
            {
                return Results.Json(new { error = "not-ready", message = "The agent's config.json isn't loaded." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            var now = DateTimeOffset.Now;
            var decision = PairingRules.Decide(
                config.ApiKey, presentedKey, remote, config.Pairing.AllowFrom, code, _store.Read(), now);

            switch (decision.Outcome)
            {
                case PairingOutcome.Paired:
                {
                    // The order matters. The key is written and reloaded before the code is
                    // deleted, so if the write throws, the code stays open for a retry.
                    var key = PairingRules.NewApiKey();
                    var json = File.ReadAllText(_paths.ConfigPath);
                    JsonFile.WriteText(_paths.ConfigPath, JsonConfigEdit.SetTopLevelString(json, nameof(AgentConfig.ApiKey), key));
                    _config.Refresh();
                    _store.Delete();
                    // Cleared so the code of a later unpair is announced again.
                    _announcedCode = null;

                    _logger.LogInformation("Paired with the Fleet Monitor at {Remote}: {How}", remote, decision.Message);
                    return Results.Ok(new
                    {
                        apiKey = key,
                        machine = Environment.MachineName,
                        product = AgentProduct.ProductName,
                        version = AppVersion.Running,
                    });
                }

                case PairingOutcome.WrongCode:
                    // The bumped counter has to be written for the lockout to mean anything.
                    if (decision.File is not null) _store.Write(decision.File);
                    _logger.LogWarning("Pairing refused from {Remote}: wrong code.", remote);
                    return Problem("wrong-code", decision.Message, StatusCodes.Status403Forbidden);

                // Neither LockedOut nor CodeRequired writes pairing.json.
                case PairingOutcome.LockedOut:
                    return Problem("locked", decision.Message, StatusCodes.Status429TooManyRequests);

                case PairingOutcome.CodeRequired:
                    return Problem("code-required", decision.Message, StatusCodes.Status403Forbidden);

                // Already paired, and any outcome not listed above, answer 409.
                default:
                    return Problem("already-paired", decision.Message, StatusCodes.Status409Conflict);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static IResult Problem(string error, string message, int status) =>
        Results.Json(new { error, message }, statusCode: status);
}
