/*
 * Holds the vault format exception and two UTF-8 encodings without a BOM. Utf8 writes "?" for
 * characters it cannot encode but throws on bad bytes when decoding, while Strict throws in both
 * directions.
 */
using System.Buffers.Binary;
using System.Text;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault.Format;

public sealed class VaultFormatException : IOException
{
    public VaultFormatException(string message, Exception? inner = null) : base(message, inner) { }
}

internal static class JavaText
{
    public static readonly Encoding Utf8 = Encoding.GetEncoding("utf-8",
        new EncoderReplacementFallback("?"), DecoderFallback.ExceptionFallback);

    public static readonly Encoding Strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
}
