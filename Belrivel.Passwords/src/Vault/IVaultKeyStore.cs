using System.Security.Cryptography;
using Belrivel.Core;

namespace Belrivel.Passwords.Vault;

/// <summary>Where a store's key comes from.</summary>
public interface IVaultKeyStore
{
    bool Exists { get; }
    byte[] Load();
    void Save(byte[] key);
}

/// <summary>
/// The pre-2.0 machine-local key (secrets/passwords.vault.bin): the vault key under DPAPI for this
/// Windows account. Kept only until the one-time upgrade has re-wrapped everything.
/// </summary>
public sealed class DpapiKeyFile : IVaultKeyStore
{
    public DpapiKeyFile(string path) { Path = path; }

    public string Path { get; }

    public bool Exists => File.Exists(Path);

    public byte[] Load()
    {
        if (!File.Exists(Path)) throw new VaultException("key_missing");
        byte[] key;
        try { key = Secrets.Unprotect(File.ReadAllBytes(Path)); }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new VaultException("key_unreadable", e);
        }
        // Anything but a 256-bit key cannot be the vault key.
        if (key.Length != 32)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new VaultException("key_unreadable");
        }
        return key;
    }

    public void Save(byte[] key)
    {
        try { AtomicFile.Write(Path, Secrets.Protect(key)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
    }
}
