namespace ElvaRen.Core.Pairing;

/// <summary>
/// Paired is member 0, so an unset default value reads as a successful pairing.
/// </summary>
public enum PairingOutcome
{
    /// <summary>Pairing succeeded.</summary>
    Paired,

    /// <summary>The agent is already paired.</summary>
    AlreadyPaired,

    /// <summary>No pairing code was provided where a code is required.</summary>
    CodeRequired,

    /// <summary>The supplied pairing code did not match.</summary>
    WrongCode,

    /// <summary>Pairing is locked out.</summary>
    LockedOut,
}
