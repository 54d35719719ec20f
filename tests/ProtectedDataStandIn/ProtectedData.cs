// Test-only stand-in of DPAPI's ProtectedData: seals with AES-GCM under a key of this user (and scope),
// binding the optional entropy, so a wrong entropy or damaged blob fails with CryptographicException as
// DPAPI does. Loaded only by the test host (see ProtectedDataStandIn.csproj).
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static byte[] Key(DataProtectionScope scope) => SHA256.HashData(Encoding.UTF8.GetBytes(
        $"belrivel-test-dpapi|{scope}|{(scope == DataProtectionScope.CurrentUser ? Environment.UserName : "")}"));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var gcm = new AesGcm(Key(scope), TagSize);
        gcm.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize),
            blob.AsSpan(NonceSize, TagSize), optionalEntropy ?? []);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var gcm = new AesGcm(Key(scope), TagSize);
        gcm.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy ?? []);
        return plain;
    }
}
