using System.Security.Cryptography;
using System.Text;

namespace CyteVel.Common;

/// <summary>
/// At-rest protection for the monitor password in config.json: "dpapi:" + the
/// DPAPI blob of the UTF-8 password. The blob is bound to the local
/// machine's key, so a copied config.json still cannot connect.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SecretProtector(string productId)
{
	/// <summary>
	/// Values stored under this prefix read as plain text if it ever changes.
	/// </summary>
	public const string Prefix = "dpapi:";

	// Binds the blob to this product, not just the machine.
	private readonly byte[] _entropy = Encoding.UTF8.GetBytes($"PRIROBEX.{productId}.v1");

	/// <summary>
	/// Case-sensitive: "DPAPI:..." is treated as a plain-text password.
	/// </summary>
	public static bool IsProtected(string? value) =>
		value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

	/// <summary>
	/// LocalMachine scope: any account on this machine with the same entropy can decrypt, not just
	/// the account that encrypted.
	/// </summary>
	public string Protect(string plainText) =>
		Prefix + Convert.ToBase64String(ProtectedData.Protect(
			Encoding.UTF8.GetBytes(plainText), _entropy, DataProtectionScope.LocalMachine));

	/// <summary>Unchanged for plain-text passwords; throws for undecryptable blobs.</summary>
	public string Reveal(string value)
	{
		// Plain text passes through unchanged, so a hand-typed password works until the service
		// encrypts it.
		if (!IsProtected(value)) return value;
		try
		{
			// Bad base64, a blob from another machine, or a different productId all end in the
			// same CryptographicException below.
			var bytes = ProtectedData.Unprotect(
				Convert.FromBase64String(value[Prefix.Length..]), _entropy, DataProtectionScope.LocalMachine);
			return Encoding.UTF8.GetString(bytes);
		}
		catch (Exception ex) when (ex is CryptographicException or FormatException)
		{
			throw new CryptographicException(
				$"A {Prefix} secret in config.json could not be decrypted. Secrets only work on the machine that " +
				"encrypted them, so a config copied from another PC needs each password typed in again as " +
				"plain text; the service encrypts it on its next check.", ex);
		}
	}
}
