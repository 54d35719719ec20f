/*
 * Two key stores that serve a vault key but refuse every save with a "read_only" VaultException:
 * one holds the key in memory, the other forwards Exists and Load to a wrapped store.
 */
namespace Belrivel.Passwords.Vault;

/// <summary>In-memory key store; saves are refused.</summary>
internal sealed class MemoryKeyStore : IVaultKeyStore
{
    private byte[] key;

    public MemoryKeyStore(byte[] key) { this.key = key; }

    public bool Exists => true;

    /// <summary>
    /// Returns a fresh copy on each call, so a caller that zeroes or changes its array leaves the
    /// held key intact.
    /// </summary>
    public byte[] Load() => (byte[])key.Clone();

    public void Save(byte[] k) => throw new VaultException("read_only", null);
}

/// <summary>Wraps a store to refuse saves.</summary>
internal sealed class ReadOnlyKeyStore : IVaultKeyStore
{
    private IVaultKeyStore inner;

    public ReadOnlyKeyStore(IVaultKeyStore inner) { this.inner = inner; }

    public bool Exists => inner.Exists;

    public byte[] Load() => inner.Load();

    public void Save(byte[] k) => throw new VaultException("read_only", null);
}
