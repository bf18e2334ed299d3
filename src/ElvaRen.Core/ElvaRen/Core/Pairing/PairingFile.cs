namespace ElvaRen.Core.Pairing;

/// <summary>
/// pairing.json: the code a monitor must present to pair from an address that isn't allowed
/// outright, and the count of wrong codes that locks pairing.
/// </summary>
public sealed class PairingFile
{
    /// <summary>The 6-digit pairing code.</summary>
    public string Code { get; set; } = "";

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Wrong codes since the last lockout.</summary>
    public int FailedAttempts { get; set; }

    /// <summary>Pairing is refused until then.</summary>
    public DateTimeOffset? LockedUntil { get; set; }
}
