/*
 * Decides each pairing request and creates the codes and API keys it relies on. Decide only
 * computes: it returns an outcome plus the PairingFile the caller should store. A new file comes
 * back only on a wrong code, so failure counting and lockout work only if the caller writes that
 * file back.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ElvaRen.Core.Pairing;

public static class PairingRules
{
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
    public const int MaxFailures = 5;

    public static PairingDecision Decide(
        string currentKey,
        string presentedKey,
        IPAddress remote,
        IEnumerable<string> allowFrom,
        string code,
        PairingFile file,
        DateTimeOffset now)
    {
        // Once a key exists, only a caller presenting that exact key is Paired. Address, code and
        // lockout are never consulted.
        if (!string.IsNullOrWhiteSpace(currentKey))
        {
            if (!Same(presentedKey, currentKey))
            {
                return new(PairingOutcome.AlreadyPaired,
                    "This agent is already paired. Present its current key to re-pair, " +
                    "or run \"ElvaRen.Service.exe --unpair\" on the agent's PC for a new pairing code.",
                    file);
            }

            return new(PairingOutcome.Paired, "Key rotated.", file);
        }

        // Lockout is checked before the allowed-address shortcut, so even loopback is refused
        // while locked.
        if (file?.LockedUntil is { } lockedUntil && lockedUntil > now)
        {
            return new(PairingOutcome.LockedOut,
                $"Too many wrong pairing codes. Try again after {lockedUntil.ToLocalTime():HH:mm}.",
                file);
        }

        if (IPAddress.IsLoopback(remote) || IsAllowed(remote, allowFrom))
        {
            return new(PairingOutcome.Paired, "Paired (allowed address).", file);
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return new(PairingOutcome.CodeRequired,
                "This agent only pairs without a code from " + Describe(allowFrom) +
                ". Enter the 6-digit pairing code the installer showed (also in " +
                "state.json on the agent's PC).",
                file);
        }

        // Spaces and dashes are stripped, so "123-456" matches a stored 123456.
        if (file is { Code.Length: > 0 } && Same(code.Trim().Replace(" ", "").Replace("-", ""), file.Code))
        {
            return new(PairingOutcome.Paired, "Paired (pairing code).", file);
        }

        // Example: 4 stored failures plus this one reach MaxFailures of 5, so the count resets to
        // 0 and pairing locks for 15 minutes.
        var next = new PairingFile
        {
            Code = file?.Code ?? "",
            CreatedAt = file?.CreatedAt ?? now,
            FailedAttempts = (file?.FailedAttempts ?? 0) + 1
        };

        if (next.FailedAttempts >= MaxFailures)
        {
            next.FailedAttempts = 0;
            next.LockedUntil = now + Lockout;
        }

        return new(PairingOutcome.WrongCode, "That pairing code is wrong.", next);
    }

    public static bool IsAllowed(IPAddress remote, IEnumerable<string> allowFrom)
    {
        if (remote.IsIPv4MappedToIPv6)
        {
            remote = remote.MapToIPv4();
        }

        foreach (var entry in allowFrom.Select(a => a.Trim()).Where(a => a.Length > 0))
        {
            // A malformed CIDR entry is skipped rather than retried as a single address.
            if (entry.Contains('/'))
            {
                if (IPNetwork.TryParse(entry, out var network) && network.Contains(remote))
                {
                    return true;
                }

                continue;
            }

            if (IPAddress.TryParse(entry, out var single) && single.Equals(remote))
            {
                return true;
            }
        }

        return false;
    }

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    public static string NewApiKey()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        // 32 random bytes become 43 URL-safe base64 characters with the padding removed.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static bool Same(string a, string b)
        => a != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static string Describe(IEnumerable<string> allowFrom)
    {
        var entries = allowFrom.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
        return entries.Count == 0 ? "this PC" : string.Join(", ", entries);
    }
}
