using System.Security.Cryptography;
using Belrivel.Passwords.Vault;
using Belrivel.Passwords.Vault.Format;
using Belrivel.Passwords.Vault.Items;

namespace Belrivel.Tests.Passwords.Files;

public sealed class FilesStoreTests : IDisposable
{
    /// <summary>
    /// A JPEG SOI marker followed by a JFIF APP0 header, which is enough for the photo check.
    /// </summary>
    private static readonly byte[] JpegHead = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1];
    private readonly string _dir = Directory.CreateTempSubdirectory("belrivel-files-").FullName;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Each call to the clock returns a later time.
    /// </summary>
    private long _clock = 1_700_000_000_000;

    public void Dispose() => Directory.Delete(_dir, true);

    // Close wipes the key it was given, so each store gets its own copy, as the session's HKDF gives.
    private VaultFilesStore Open() => new(_dir, _key.ToArray(), () => _clock++, _ => { });

    private string Source(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Each body is kept as files/&lt;id&gt;.bin next to index.bin.
    /// </summary>
    private string BinOf(string id) => Path.Combine(_dir, "files", id + ".bin");

    [Fact]
    public void Added_file_reads_back_and_keeps_rename_and_tags_across_reopen_until_deleted()
    {
        // More than two stream chunks, so the body spans several encrypted records.
        var data = RandomNumberGenerator.GetBytes(600_000);
        var store = Open();
        var f = store.Add(Source("report.pdf", data));
        // Kind and MIME type follow the .pdf extension.
        Assert.Equal((VaultFileKind.Document, "application/pdf", 600_000L), (f.Kind, f.Mime, f.Size));
        // Sha256 is the lowercase hex digest of the plain bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), f.Sha256);
        using (var s = store.OpenRead(f.Id))
        {
            var back = new MemoryStream();
            s.CopyTo(back);
            Assert.Equal(data, back.ToArray());
        }

        store.Rename(f.Id, "annual.pdf");
        // Tags are trimmed, blanks are dropped and duplicates are removed ignoring case, keeping
        // the first spelling. The result is ["Work", "Tax"].
        store.SetTags(f.Id, ["Work", " work ", "Tax", ""]);
        store.Close();
        // After Close, reads throw "locked".
        Assert.Equal("locked", Assert.Throws<VaultException>(() => store.All(null)).Reason);

        store = Open();
        var row = Assert.Single(store.All(null));
        Assert.Equal("annual.pdf", row.Name);
        Assert.Equal(["Work", "Tax"], row.Tags);
        // The tag filter ignores case.
        Assert.Single(store.List(VaultFileKind.Document, "tax"));
        Assert.Empty(store.List(VaultFileKind.Document, "home"));
        Assert.Empty(store.List(VaultFileKind.Photo, null));

        var dest = Path.Combine(_dir, "copy.pdf");
        store.ExportTo(f.Id, dest);
        Assert.Equal(data, File.ReadAllBytes(dest));

        // The temp copy sits under the view folder and takes the current name. SweepTemp removes
        // the whole folder.
        var temp = store.OpenTempCopy(f.Id);
        Assert.StartsWith(Path.Combine(_dir, "view"), temp);
        Assert.Equal("annual.pdf", Path.GetFileName(temp));
        Assert.Equal(data, File.ReadAllBytes(temp));
        VaultFilesStore.SweepTemp(_dir);
        Assert.False(Directory.Exists(Path.Combine(_dir, "view")));

        store.Delete(f.Id);
        Assert.False(File.Exists(BinOf(f.Id)));
        // A freshly opened store sees the deletion.
        Assert.Empty(Open().All(null));
    }

    [Fact]
    public void Changed_or_swapped_encrypted_file_is_refused()
    {
        var store = Open();
        var a = store.Add(Source("a.txt", RandomNumberGenerator.GetBytes(5000)));
        var b = store.Add(Source("b.txt", RandomNumberGenerator.GetBytes(5000)));

        var bytes = File.ReadAllBytes(BinOf(a.Id));
        // This flips one bit 40 bytes before the end. The fault only shows once reading gets
        // there, which is why the stream is read to the end.
        bytes[^40] ^= 1;
        File.WriteAllBytes(BinOf(a.Id), bytes);
        Assert.Throws<VaultFormatException>(() =>
        {
            using var s = store.OpenRead(a.Id);
            s.CopyTo(Stream.Null);
        });
        var dest = Path.Combine(_dir, "out.txt");
        Assert.Throws<VaultFormatException>(() => store.ExportTo(a.Id, dest));
        // A failed export leaves no partial copy at the destination.
        Assert.False(File.Exists(dest));

        // Each body's key is bound to its id: another file's body under this id does not open.
        File.Copy(BinOf(b.Id), BinOf(a.Id), true);
        // The swapped body is refused as soon as it is opened, before any read.
        Assert.Throws<VaultFormatException>(() => store.OpenRead(a.Id));

        // A changed list is not read, and nothing may overwrite it.
        var index = Path.Combine(_dir, "files", "index.bin");
        var list = File.ReadAllBytes(index);
        list[^1] ^= 1;
        File.WriteAllBytes(index, list);
        // The store opens but reports LoadError. Adds are refused, and the index file keeps its
        // damaged bytes.
        var broken = Open();
        Assert.Equal("files_unreadable", broken.LoadError);
        Assert.Equal("files_unreadable", Assert.Throws<VaultException>(() => broken.Add(Source("c.txt", [1, 2, 3]))).Reason);
        Assert.Equal(list, File.ReadAllBytes(index));
    }

    [Fact]
    public void Add_sorts_by_type_and_refuses_empty_fake_and_oversized_photos()
    {
        var store = Open();
        // Zero bytes after a valid header still pass as a photo. The mp4 is accepted as Media from
        // its name alone.
        Assert.Equal(VaultFileKind.Photo, store.Add(Source("cat.jpg", [.. JpegHead, .. new byte[500]])).Kind);
        Assert.Equal(VaultFileKind.Media, store.Add(Source("clip.mp4", new byte[300])).Kind);
        Assert.Equal("empty", Assert.Throws<VaultException>(() => store.Add(Source("none.pdf", []))).Reason);
        Assert.Equal("not_a_photo", Assert.Throws<VaultException>(() => store.Add(Source("fake.jpg", "hello"u8.ToArray()))).Reason);
        var big = Path.Combine(_dir, "big.jpg");
        // A sparse file one byte over the limit, refused by its size.
        using (var fs = File.Create(big)) fs.SetLength(VaultFilesStore.MaxPhotoBytes + 1);
        Assert.Equal("too_large", Assert.Throws<VaultException>(() => store.Add(big)).Reason);
        // A missing source file.
        Assert.Equal("source_unreadable", Assert.Throws<VaultException>(() => store.Add(Path.Combine(_dir, "gone.pdf"))).Reason);
        // Only the jpg and the mp4 were stored.
        Assert.Equal(2, store.All(null).Count);
        // Nothing refused left a body behind.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_dir, "files"), "*.bin").Count(p => !p.EndsWith("index.bin")));
    }
}
