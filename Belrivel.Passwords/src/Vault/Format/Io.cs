namespace Belrivel.Passwords.Vault.Format;

internal static class Io
{
    /// <summary>
    /// Reads until <paramref name="buffer"/> is full or the stream ends; returns how many bytes
    /// were read, fewer than its length only at the end of the stream.
    /// </summary>
    public static int ReadUpTo(Stream s, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = s.Read(buffer[total..]);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }
}
