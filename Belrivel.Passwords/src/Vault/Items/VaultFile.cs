namespace Belrivel.Passwords.Vault.Items;

/// <summary>
/// Plaintext metadata for one file stored inside the vault.
/// </summary>
public sealed record VaultFile(
    string Id,
    VaultFileKind Kind,
    string Name,
    string Mime,
    long Size,
    string Sha256,
    long Added,
    bool HasThumb)
{
    /// <summary>User tags.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
}
