using System;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.Sync;

/// <summary>What the sync engine does to the vault.</summary>
public interface ISyncVault
{
    /// <summary>Runs <paramref name="fn"/> with the vault open and returns its result.</summary>
    T Access<T>(Func<VaultStore, T> fn);
}
