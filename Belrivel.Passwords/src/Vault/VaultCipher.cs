using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// vault.bin's seal: the sealed-file layout (magic, version, nonce, ciphertext, tag) under the vault
/// key itself, bound to the store by its associated data. Open throws <c>not_a_vault</c> or
/// <c>decrypt</c>.
/// </summary>
internal static class VaultCipher
{
    private static readonly byte[] Aad = VaultCryptoCore.Aad("vault", "store");

    public static byte[] Seal(byte[] key, byte[] plain) => SealedFile.Wrap(key, plain, Aad);

    public static byte[] Open(byte[] key, byte[] file) => SealedFile.Open(key, file, Aad);
}
