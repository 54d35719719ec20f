using System.Security.Cryptography;
using System.Text;

namespace Belrivel.Shield;

/// <summary>The key half of the Shield feed pair - the publisher signs threat_domains.json, the app verifies it before trusting it.</summary>
public static class FeedSignature
{
    /// <summary>Base64 X.509 SubjectPublicKeyInfo of the feed's signing key - public, so shipping it in plain text leaks nothing.</summary>
    public const string PublicKeyB64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArz/GMoY5J71+" +
        "1ePh+TCZ4UvUJlU8v3/rUPiMGLiDTs2+ILDCNw3BkNiyR4gLqXH1OChq" +
        "T2ZMpZF4hBo0TcbX/2ybK48zPvXSoIBSqAuQQuIb80qZ6DMaRpMYAfnx" +
        "BjhY8v8PHXgPR8eH44s9sYZBrY1xPozZXHRC5y2SiuVpayZeqeARoFO6" +
        "/WRo4Im5WTdWd2Ei5UaGj9v9moRFByC/z5P/aVchaHKFHugJt8wfx2b9" +
        "sUCUDaEH3OBk24v+s+HbJA1ZkS6wAe+Fy4ruuUnDcIWu6Wr/7XRrV2bx" +
        "fD6WMKDy4fkDvHB4LlyNuCwuusl/anfqBgF1SyLPGNomqoEvGQIDAQAB";

    /// <summary>
    /// Loose cap on the sig file, which holds base64 text plus whitespace, not the raw 256 bytes.
    /// </summary>
    public const int MaxSigBytes  = 4096;        // RSA-2048 signature is 256 B
    public const int MaxFeedBytes = 8 * 1024 * 1024; // feed JSON cap

    /// <summary>Verify a detached base64 RSA-SHA256/PKCS#1 signature - a parse, length or verify failure is just false.</summary>
    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> sigFile)
        => Verify(data, sigFile, PublicKeyB64);

    /// <summary><see cref="Verify(ReadOnlySpan{byte}, ReadOnlySpan{byte})"/> against a specific key - the seam tests use to prove a forged pair is rejected.</summary>
    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> sigFile, string publicKeyB64)
    {
        try
        {
            // Size caps are enforced here as well, so a caller outside LoadAsync cannot feed
            // oversized input into RSA.
            if (data.Length == 0 || data.Length > MaxFeedBytes || sigFile.Length == 0 || sigFile.Length > MaxSigBytes) return false;

            string b64 = Encoding.ASCII.GetString(sigFile).Trim();
            // Whitelisting base64 characters after Trim rejects embedded whitespace or junk before
            // decoding.
            if (b64.Length == 0 || b64.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '='))) return false;
            byte[] sig = Convert.FromBase64String(b64);

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);
            // Key-size match: a 2048-bit key needs exactly 256 signature bytes.
            if (sig.Length != rsa.KeySize / 8) return false;   // a truncated/short forged blob fails fast
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { return false; }
    }
}
