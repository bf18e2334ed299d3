using CyteVel.Common;

namespace ElvaRen.Core.Pairing;

/// <summary>Reads and writes the installer's pairing code and the brute-force bookkeeping beside it.</summary>
public sealed class PairingStore(AgentPaths paths)
{
    private readonly string _path = paths.PairingPath;

    public PairingFile Read() => JsonFile.Read<PairingFile>(_path);

    public void Write(PairingFile file) => JsonFile.Write(_path, file);

    /// <summary>Returns the stored code, minting one first if the file is missing or corrupt.</summary>
    public PairingFile Ensure(DateTimeOffset now)
    {
        var existing = Read();
        // A stored code of any length other than 6 is replaced. A valid code is returned together
        // with its failure count and lockout.
        if (existing is { Code.Length: 6 })
        {
            return existing;
        }

        var minted = new PairingFile { Code = PairingRules.NewCode(), CreatedAt = now };
        Write(minted);
        return minted;
    }

    /// <summary>Mints a fresh code, discarding the old one and any lockout.</summary>
    public PairingFile Renew(DateTimeOffset now)
    {
        // This always overwrites the file, so a new code also clears the failure count and any
        // lockout.
        var minted = new PairingFile { Code = PairingRules.NewCode(), CreatedAt = now };
        Write(minted);
        return minted;
    }

    public void Delete()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
