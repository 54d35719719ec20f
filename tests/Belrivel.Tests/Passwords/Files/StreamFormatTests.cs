using System.Security.Cryptography;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Tests.Passwords.Files;

public class StreamFormatTests
{
    private sealed class Wrapper(byte[] kek) : IVaultKeyWrapper
    {
        private static readonly byte[] Aad = "test"u8.ToArray();
        public byte[] Wrap(byte[] rawKey) => VaultCryptoCore.Seal(kek, rawKey, Aad);
        public byte[] Unwrap(byte[] blob) => VaultCryptoCore.Open(kek, blob, Aad);
    }

    private static readonly Wrapper Key = new(RandomNumberGenerator.GetBytes(32));

    private static byte[] Seal(byte[] data, int chunk, bool finish = true)
    {
        var ms = new MemoryStream();
        using (var w = new AgxfWriter(ms, Key, chunk))
        {
            // Odd write sizes, so writes straddle the chunk edges.
            for (int off = 0; off < data.Length; off += 7) w.Write(data, off, Math.Min(7, data.Length - off));
            if (finish) w.Finish();
        }
        return ms.ToArray();
    }

    private static byte[] Open(byte[] sealed_)
    {
        using var r = new AgxfReadStream(new MemoryStream(sealed_), Key);
        var back = new MemoryStream();
        var buf = new byte[5];
        int n;
        while ((n = r.Read(buf, 0, buf.Length)) > 0) back.Write(buf, 0, n);
        return back.ToArray();
    }

    [Fact]
    public void Chunked_stream_reads_back_across_chunk_edges_and_refuses_changes()
    {
        foreach (int len in new[] { 0, 1, 15, 16, 17, 48, 100 })
        {
            var data = RandomNumberGenerator.GetBytes(len);
            Assert.Equal(data, Open(Seal(data, 16)));
        }

        var sealed_ = Seal(RandomNumberGenerator.GetBytes(40), 16);
        Assert.Throws<VaultFormatException>(() => Open(sealed_[..^5]));
        Assert.Throws<VaultFormatException>(() => Open([.. sealed_, 0]));
        Assert.Throws<VaultFormatException>(() => Open(Seal(RandomNumberGenerator.GetBytes(40), 16, finish: false)));
        // 40 bytes make records of 4 + 16 + 28, 4 + 16 + 28 and 4 + 8 + 28 bytes: the first two swapped.
        int head = sealed_.Length - (48 + 48 + 40);
        var swapped = sealed_.ToArray();
        sealed_.AsSpan(head, 48).CopyTo(swapped.AsSpan(head + 48));
        sealed_.AsSpan(head + 48, 48).CopyTo(swapped.AsSpan(head));
        Assert.Throws<VaultFormatException>(() => Open(swapped));
        // The wrapper decides about the key: another key fails before any data is read.
        Assert.ThrowsAny<CryptographicException>(() => new AgxfReadStream(new MemoryStream(sealed_), new Wrapper(RandomNumberGenerator.GetBytes(32))));
    }

    [Fact]
    public void Tags_are_trimmed_deduplicated_by_case_and_capped()
    {
        Assert.Equal(["Work", "Tax"], VaultTags.Normalize([" Work", "work", "", null, "Tax "]));
        Assert.Equal(VaultTags.Max, VaultTags.Normalize(Enumerable.Range(0, 30).Select(i => "t" + i)).Count);
        Assert.False(VaultTags.Same(["Work"], ["work"]));
        using var doc = System.Text.Json.JsonDocument.Parse("""["a", 1, "A", "b"]""");
        Assert.Equal(["a", "b"], VaultTags.FromJson(doc.RootElement));
    }
}
