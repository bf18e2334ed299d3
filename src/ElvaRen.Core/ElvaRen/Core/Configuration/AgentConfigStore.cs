using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using CyteVel.Common;

namespace ElvaRen.Core.Configuration;

/// <summary>
/// Access to config.json — the dashboard's key and everything this agent watches. Protects a
/// plain-text ConnectionString Password in place.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentConfigStore : ConfigFileStore<AgentConfig>
{
    /// <summary>
    /// Every value named ConnectionString, in any casing and in every check type, has its password
    /// protected. Returning null leaves a value as written.
    /// </summary>
    public AgentConfigStore(AgentPaths paths, SecretProtector protector, ILogger<AgentConfigStore> logger)
        : base(
            paths.ConfigPath,
            AgentConfig.Parse,
            (_, name, value) => string.Equals(name, nameof(SqlCheckOptions.ConnectionString), StringComparison.OrdinalIgnoreCase)
                ? ConnectionStringSecrets.Protect(value, protector)
                : null,
            "the SQL password",
            logger)
    {
    }
}
