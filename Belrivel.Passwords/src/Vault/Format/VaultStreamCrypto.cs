using System.Security.Cryptography;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// A vault file's body: an <see cref="AgxfWriter"/> stream whose key is wrapped by the caller's
/// wrapper (the files key, bound to the file's id).
/// </summary>
public static class VaultStreamCrypto
{
    public const int Chunk = 256 * 1024;

    /// <summary>How many plain bytes went in, and their SHA-256 as lowercase hex.</summary>
    public sealed record Result(long PlainLength, string Sha256Hex);

    /// <summary>The decrypting stream over the file at <paramref name="path"/>; it owns the file.</summary>
    public static Stream OpenRead(string path, IVaultKeyWrapper wrapper)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        try { return new AgxfReadStream(fs, wrapper, ownsInput: true); }
        catch { fs.Dispose(); throw; }
    }

    /// <summary>
    /// Encrypts <paramref name="input"/> to <paramref name="output"/>. Returns null, with the
    /// output left unfinished, when the input holds more than <paramref name="max"/> bytes.
    /// <paramref name="progress"/> gets the plain bytes done after each block.
    /// </summary>
    public static Result? Encrypt(Stream input, Stream output, IVaultKeyWrapper wrapper, long max,
                                  Action<long>? progress = null, CancellationToken ct = default)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var writer = new AgxfWriter(output, wrapper, Chunk);
        var buf = new byte[65536];
        long total = 0;
        try
        {
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                total += n;
                if (total > max) return null;
                sha.AppendData(buf, 0, n);
                writer.Write(buf, 0, n);
                progress?.Invoke(total);
            }
            writer.Finish();
        }
        finally { CryptographicOperations.ZeroMemory(buf); }
        return new Result(total, VaultCryptoCore.Hex(sha.GetHashAndReset()));
    }
}
