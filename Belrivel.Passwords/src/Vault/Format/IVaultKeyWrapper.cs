namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// Seals and opens the random key of one encrypted stream (<see cref="AgxfWriter"/>,
/// <see cref="AgxfReadStream"/>). Unwrap throws when the blob was not made by the same key and
/// associated data.
/// </summary>
public interface IVaultKeyWrapper
{
    byte[] Wrap(byte[] rawKey);

    byte[] Unwrap(byte[] blob);
}
