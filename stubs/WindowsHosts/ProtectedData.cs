// Stands in for DPAPI (System.Security.Cryptography.ProtectedData, Windows only) on Linux.
// Blobs are AES-GCM under a key derived (HKDF-SHA256) from this machine's key and the caller's
// entropy, so a blob from another machine or made with other entropy fails to decrypt with a
// CryptographicException, as DPAPI's does. Blob layout: 12-byte nonce, 16-byte tag, ciphertext.
// The machine key is 32 random bytes in /var/lib/windowshosts/machine.key, created with mode 600
// on first use. The environment variable WINDOWSHOSTS_MACHINE_KEY names another key file instead
// (read on every call), so tests can stand in for "another machine".
namespace System.Security.Cryptography;

/// <summary>Accepted for the caller's sake; both scopes use the one machine key.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    /// <summary>Throws CryptographicException for a short, tampered or foreign blob.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    // The entropy goes in as HKDF's info, so each caller's entropy gets its own key.
    private static byte[] DeriveKey(byte[]? entropy) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, MachineKey(), 32, info: entropy ?? []);

    private static byte[] MachineKey()
    {
        var path = Environment.GetEnvironmentVariable("WINDOWSHOSTS_MACHINE_KEY") ?? "/var/lib/windowshosts/machine.key";
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            try
            {
                // CreateNew with mode 600: only the owner (root for the service) can read it. This
                // library is only referenced off Windows, where UnixCreateMode applies.
#pragma warning disable CA1416
                using var file = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
#pragma warning restore CA1416
                file.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another caller created it first; use theirs.
            }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException($"The machine key {path} is not 32 bytes.");
        return key;
    }
}
