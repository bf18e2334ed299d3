namespace ElvaRen.Core.Pairing;

/// <summary>
/// What <see cref="PairingRules.Decide"/> concluded, the message for the caller, and the pairing
/// file to write back after a wrong code.
/// </summary>
public sealed record PairingDecision(PairingOutcome Outcome, string Message, PairingFile? File);
