/*
 * Request body record holding an optional pairing code, which may be null.
 */
namespace ElvaRen.Service.Api;

public sealed record PairRequest(string? Code);
