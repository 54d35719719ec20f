/*
 * Keeps one failed-attempt record per vault id, made of a fail count and four long fields, in a
 * swappable store. The registry store writes each record as a small JSON object with one-letter
 * keys, encrypts it with DPAPI for the current user, and saves it as a binary value under a
 * CurrentUser subkey. Reading reverses these steps and returns null on any of the listed failures,
 * so a missing, unreadable or malformed record looks absent. The memory store keeps records in a
 * locked dictionary, with flags that mimic refused reads and dropped writes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// The persistent state of the failed-attempt budget for one vault.
/// </summary>
public readonly record struct AttemptState(
    int Fails,
    long Until,
    long Wait = 0,
    long Tick = 0,
    long Boot = 0)
{
    public static readonly AttemptState Zero = new(0, 0, 0, 0, 0);
}

/// <summary>
/// A store that mirrors the attempt state of each vault.
/// </summary>
public interface IAttemptMirror
{
    AttemptState? Get(string vaultId);
    void Set(string vaultId, AttemptState s);
    void Remove(string vaultId);
}

/// <summary>
/// The shipped path: CurrentUser, no elevation, DPAPI-protected with this
/// component's own entropy. An unreadable or tampered mirror is treated as
/// absent.
/// </summary>
public sealed class RegistryAttemptMirror : IAttemptMirror
{
    private readonly string _key;
    /// <summary>
    /// The same entropy goes to both Protect and Unprotect, so a blob protected with other entropy
    /// fails to decrypt, and Get turns that CryptographicException into null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("belrivel-pc-vault-guard-v1");

    public RegistryAttemptMirror(string? keyPath = null)
        => _key = keyPath ?? $@"Software\{IdentityContract.PublisherDirectory}\{IdentityContract.ProductName}\VaultGuard";

    public AttemptState? Get(string vaultId)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(_key);
            // A missing key, a missing value or a value that is not binary all give null, the same
            // as no record.
            if (k?.GetValue(vaultId) is not byte[] protectedBytes) return null;
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // The decrypted plaintext is zeroed in the finally block even when parsing throws.
            try
            {
                // Any missing field reads as 0, so {"f":2} gives (2, 0, 0, 0, 0); a non-object
                // JSON value throws FormatException, which is caught below.
                var obj = JsonNode.Parse(Encoding.UTF8.GetString(bytes)) as JsonObject ?? throw new FormatException();
                return new AttemptState(
                    (int)(obj["f"] ?? 0), (long)(obj["u"] ?? 0L),
                    (long)(obj["w"] ?? 0L), (long)(obj["t"] ?? 0L),
                    (long)(obj["b"] ?? 0L));
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException
            or InvalidOperationException or UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            return null;
        }
    }

    public void Set(string vaultId, AttemptState s)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates the whole path if it does not.
            using var k = Registry.CurrentUser.CreateSubKey(_key, writable: true)!;
            var bytes = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["f"] = s.Fails, ["u"] = s.Until, ["w"] = s.Wait, ["t"] = s.Tick, ["b"] = s.Boot
            }.ToJsonString());
            // Each call replaces the whole value; if it throws, the earlier value stays in place.
            k.SetValue(vaultId, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser),
                RegistryValueKind.Binary);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException
            or System.Security.SecurityException or CryptographicException)
        {
            // A denied write to the mirror is ignored.
        }
    }

    public void Remove(string vaultId)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(_key, writable: true);
            // A missing key or value is a no-op.
            k?.DeleteValue(vaultId, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
        }
    }
}

/// <summary>In-memory double for tests.</summary>
public sealed class MemoryAttemptMirror : IAttemptMirror
{
    private readonly Dictionary<string, AttemptState> _d = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, Get returns null as if the mirror could not be read; Remove ignores both flags.
    /// </summary>
    public bool Denied;
    /// <summary>
    /// When set, Set drops the write, and earlier values stay readable.
    /// </summary>
    public bool ReadOnly;

    public AttemptState? Get(string vaultId)
    {
        lock (_d) return Denied ? null : _d.TryGetValue(vaultId, out var s) ? s : null;
    }

    public void Set(string vaultId, AttemptState s)
    {
        lock (_d) { if (!ReadOnly) _d[vaultId] = s; }
    }

    public void Remove(string vaultId)
    {
        lock (_d) _d.Remove(vaultId);
    }
}
