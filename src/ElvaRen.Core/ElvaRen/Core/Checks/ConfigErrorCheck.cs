namespace ElvaRen.Core.Checks;

/// <summary>
/// A check whose settings are wrong or missing — standing in for one that cannot run. It reports
/// <see cref="CheckStatus.Unknown"/> with the reason, so the problem shows up instead of the check
/// vanishing without a word. Does no work.
/// </summary>
public sealed class ConfigErrorCheck : MonitorCheckBase
{
    /// <summary>
    /// The base call floors the interval at 30 seconds, so a configured 0, negative or 5 still
    /// reports the problem every 30 seconds.
    /// </summary>
    private readonly string _name;
    private readonly string _type;
    private readonly string _error;

    /// <param name="name">The check's configured name, shown as the row name.</param>
    /// <param name="type">The configured check type.</param>
    /// <param name="error">Why the check could not run.</param>
    /// <param name="intervalSeconds">How often to report the problem — the check's interval.</param>
    public ConfigErrorCheck(string name, string type, string error, int intervalSeconds)
        : base(TimeSpan.FromSeconds(Math.Max(30, intervalSeconds)))
    {
        _name = name;
        _type = type;
        // The error goes into both the summary text and the ConfigError detail field.
        _error = error;
    }

    /// <inheritdoc/>
    public override string Name => _name;

    /// <inheritdoc/>
    public override string Type => _type;

    /// <inheritdoc/>
    protected override Task<CheckResult> CheckAsync(CancellationToken ct) =>
        Task.FromResult(Report(CheckStatus.Unknown, $"Not running: {_error}", new { ConfigError = _error }));
}
