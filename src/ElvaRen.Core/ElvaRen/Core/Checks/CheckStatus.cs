namespace ElvaRen.Core.Checks;

/// <summary>Normalized health state reported by a monitor check.</summary>
public enum CheckStatus
{
    /// <summary>No state has been determined.</summary>
    Unknown = 0,

    /// <summary>The checked resource is within its configured limits.</summary>
    Healthy,

    /// <summary>The checked resource is available but outside its ideal range.</summary>
    Degraded,

    /// <summary>The checked resource is unavailable or outside its hard limits.</summary>
    Unhealthy,

    /// <summary>A time-based resource has not been updated recently enough.</summary>
    Stale
}
