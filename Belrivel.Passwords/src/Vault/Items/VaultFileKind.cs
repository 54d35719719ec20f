namespace Belrivel.Passwords.Vault.Items;

/// <summary>Which tab a vault file shows in: photos, videos and audio, or everything else.</summary>
public enum VaultFileKind
{
    Photo,
    Media,
    Document,
}
