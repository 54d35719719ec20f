using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// Seals a this-PC vault's device key to this device, and holds the key that binds PIN guesses to
/// it. A blob is only ever opened with the tag it was sealed under.
/// </summary>
public interface IDeviceKeyProtector
{
    /// <summary>Seals <paramref name="kDev"/>; the tag names how ("tpm" or "dpapi").</summary>
    (string Tag, string Blob) Protect(byte[] kDev, string vaultId);

    /// <summary>The device key, or null when it cannot be opened here (any more).</summary>
    byte[]? Unprotect(string bind, string blob, string vaultId);

    void Delete(string bind, string blob);

    /// <summary>A new hardware signing key for the PIN; null when there is none to be had.</summary>
    string? CreatePinKey();

    /// <summary>The same bytes signed the same way every time; null when the key cannot sign.</summary>
    byte[]? SignPin(string pinKey, ReadOnlySpan<byte> data);

    void DeletePinKey(string pinKey);
}

/// <summary>
/// The device key in this PC's TPM (an RSA key of the Platform Crypto Provider wraps it, and a second
/// one signs PIN shares), or under DPAPI for this Windows account where the machine has no usable
/// TPM. A TPM blob is "keyname.ciphertext".
/// </summary>
public sealed class WindowsDeviceKey : IDeviceKeyProtector
{
    private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");
    private readonly Action<string> _log;

    public WindowsDeviceKey(Action<string> log) { _log = log; }

    private static byte[] Entropy(string vaultId) => Encoding.UTF8.GetBytes("belrivel-pc-vault-dev|" + vaultId);

    public (string Tag, string Blob) Protect(byte[] kDev, string vaultId)
    {
        string? name = null;
        try
        {
            name = NewKey(CngKeyUsages.Decryption);
            using var key = CngKey.Open(name, Tpm);
            using var rsa = new RSACng(key);
            return ("tpm", name + "." + LinkCrypto.B64u(rsa.Encrypt(kDev, RSAEncryptionPadding.OaepSHA1)));
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            // A key made but not used is not left behind in the TPM.
            if (name != null) DeleteKey(name);
            _log("vault: no TPM key (" + e.GetType().Name + "), device key under DPAPI");
        }
        try
        {
            return ("dpapi", LinkCrypto.B64u(ProtectedData.Protect(kDev, Entropy(vaultId), DataProtectionScope.CurrentUser)));
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            throw new VaultException("device_key", e);
        }
    }

    public byte[]? Unprotect(string bind, string blob, string vaultId)
    {
        try
        {
            if (bind == "dpapi")
                return ProtectedData.Unprotect(LinkCrypto.B64uDecode(blob), Entropy(vaultId), DataProtectionScope.CurrentUser);
            if (bind != "tpm") return null;
            var dot = blob.IndexOf('.');
            if (dot <= 0) return null;
            using var key = CngKey.Open(blob[..dot], Tpm);
            using var rsa = new RSACng(key);
            return rsa.Decrypt(LinkCrypto.B64uDecode(blob[(dot + 1)..]), RSAEncryptionPadding.OaepSHA1);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            _log("vault: device key not opened (" + e.GetType().Name + ")");
            return null;
        }
    }

    public void Delete(string bind, string blob)
    {
        // A DPAPI blob lives only in the key file; a TPM one also has its key in the TPM.
        var dot = blob.IndexOf('.');
        if (bind == "tpm" && dot > 0) DeleteKey(blob[..dot]);
    }

    public string? CreatePinKey()
    {
        try { return NewKey(CngKeyUsages.Signing); }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            _log("vault: no TPM PIN key (" + e.GetType().Name + ")");
            return null;
        }
    }

    public byte[]? SignPin(string pinKey, ReadOnlySpan<byte> data)
    {
        try
        {
            using var key = CngKey.Open(pinKey, Tpm);
            using var rsa = new RSACng(key);
            // PKCS#1 v1.5 signatures are deterministic (PSS is not), so the same PIN always gives
            // the same key.
            return rsa.SignData(data.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            _log("vault: PIN key did not sign (" + e.GetType().Name + ")");
            return null;
        }
    }

    public void DeletePinKey(string pinKey) => DeleteKey(pinKey);

    /// <summary>A new 2048-bit RSA key in the TPM, for this Windows account; returns its name.</summary>
    private static string NewKey(CngKeyUsages usage)
    {
        var name = "Belrivel-Vault-" + LinkCrypto.RandomB64u(12);
        var p = new CngKeyCreationParameters { Provider = Tpm, KeyUsage = usage };
        p.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        CngKey.Create(CngAlgorithm.Rsa, name, p).Dispose();
        return name;
    }

    private void DeleteKey(string name)
    {
        try { using var key = CngKey.Open(name, Tpm); key.Delete(); }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            _log("vault: TPM key not deleted (" + e.GetType().Name + ")");
        }
    }
}
