using System.Text;
using Microsoft.Extensions.Configuration;

namespace ElvaRen.Core.Configuration;

/// <summary>
/// config.json — the dashboard's API key and everything that decides what this agent watches.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>Where to listen. Empty defaults to http://localhost:5099.</summary>
    public string Urls { get; set; }

    /// <summary>The dashboard's key. Empty means unpaired.</summary>
    public string ApiKey { get; set; }

    public PairingOptions Pairing { get; set; } = new();

    public MonitorOptions Monitor { get; set; } = new();

    /// <summary>
    /// A whitespace-only key counts as unpaired, just like a missing one.
    /// </summary>
    public bool IsPaired => !string.IsNullOrWhiteSpace(ApiKey);

    public string EffectiveUrls => string.IsNullOrWhiteSpace(Urls) ? AgentProduct.DefaultUrls : Urls.Trim();

    /// <summary>Tight parse: unknown keys fail, so a mistyped monitor check cannot silently do nothing.</summary>
    public static AgentConfig Parse(string json)
    {
        IConfigurationRoot configuration;
        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            // The stream is read during Build, so it can be disposed as soon as the block ends.
            configuration = new ConfigurationBuilder().AddJsonStream(stream).Build();
        }
        catch (Exception ex) when (ex is FormatException or System.IO.InvalidDataException or System.Text.Json.JsonException)
        {
            // The configuration JSON parser wraps its error, so the inner message is the useful
            // one. A bare JsonException already carries it.
            var detail = ex is System.Text.Json.JsonException
                ? ex.Message
                : ex.InnerException?.Message ?? ex.Message;
            throw new FormatException($"config.json is not valid JSON: {detail}", ex);
        }

        // Urls and ApiKey are read as plain values, and a missing key gives null. Only Monitor and
        // Pairing go through strict binding, so unknown keys elsewhere in the file are not
        // rejected here.
        var config = new AgentConfig
        {
            Urls = configuration["Urls"],
            ApiKey = configuration["ApiKey"]
        };

        CyteVel.Common.ConfigBinding.BindStrict(configuration.GetSection(MonitorOptions.SectionName), config.Monitor);
        CyteVel.Common.ConfigBinding.BindStrict(configuration.GetSection(PairingOptions.SectionName), config.Pairing);
        return config;
    }
}
