using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.Vault.Items;

/// <summary>
/// The photos, videos and files of the vault, under <c>files/</c>: <c>index.bin</c> (the list,
/// sealed with the files key), <c>&lt;id&gt;.bin</c> (the body, an encrypted stream whose own key
/// is wrapped by the files key for that id) and <c>&lt;id&gt;.t</c> (a sealed thumbnail). Decrypted
/// copies for other apps go under <c>view/</c> and are swept by <see cref="SweepTemp"/>.
/// </summary>
public sealed class VaultFilesStore
{
    public const long MaxPhotoBytes = 40L * 1024 * 1024;
    public const long MaxFileBytes = 200L * 1024 * 1024;

    private static readonly Regex IdShape = new("^[A-Za-z0-9_-]{22}$", RegexOptions.CultureInvariant);
    private static readonly byte[] IndexAad = VaultCryptoCore.Aad("files", "index");

    private readonly string _vaultDir;
    private readonly string _dir;
    private readonly byte[] _key;
    private readonly Func<long> _now;
    private readonly Action<bool> _activity;
    private readonly object _gate = new();
    private List<VaultFile> _rows = new();
    private bool _closed;

    public VaultFilesStore(string vaultDir, byte[] key, Func<long> now, Action<bool> activity)
    {
        _vaultDir = vaultDir;
        _dir = Path.Combine(vaultDir, "files");
        _key = key;
        _now = now;
        _activity = activity;
        var index = Path.Combine(_dir, "index.bin");
        if (!File.Exists(index)) return;
        byte[]? raw = null;
        try
        {
            raw = SealedFile.Open(_key, File.ReadAllBytes(index), IndexAad);
            _rows = ParseIndex(raw);
        }
        catch (Exception e) when (e is VaultException or JsonException or IOException or UnauthorizedAccessException)
        {
            // The list stays empty and every write is refused, so nothing overwrites the file.
            LoadError = "files_unreadable";
        }
        finally { if (raw != null) CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>Set for a read-only (legacy) vault: everything can be read, nothing changed.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>"files_unreadable" when the list on disk could not be opened, else null.</summary>
    public string? LoadError { get; }

    public long MaxBytes(VaultFileKind kind) => kind == VaultFileKind.Photo ? MaxPhotoBytes : MaxFileBytes;

    /// <summary>Every file of every kind carrying <paramref name="tag"/> (all for null), newest first.</summary>
    public IReadOnlyList<VaultFile> All(string? tag) => Query(f => VaultTagging.Has(f.Tags, tag));

    public IReadOnlyList<VaultFile> List(VaultFileKind kind, string? tag) =>
        Query(f => f.Kind == kind && VaultTagging.Has(f.Tags, tag));

    private List<VaultFile> Query(Func<VaultFile, bool> match)
    {
        List<VaultFile> result;
        lock (_gate)
        {
            RequireOpen();
            result = _rows.Where(match).OrderByDescending(f => f.Added).ToList();
        }
        _activity(false);
        return result;
    }

    /// <summary>Whether a file with these contents is already in the vault.</summary>
    internal bool Contains(string sha256, long size)
    {
        lock (_gate)
        {
            RequireOpen();
            return _rows.Any(f => f.Size == size && string.Equals(f.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Encrypts the file at <paramref name="path"/> into the vault. The kind follows the type its
    /// name gives; <paramref name="progress"/> gets the bytes done.
    /// </summary>
    public VaultFile Add(string path, Action<long>? progress = null, CancellationToken ct = default)
    {
        var name = Path.GetFileName(path);
        var mime = MimeFor(name);
        var kind = KindOf(mime);
        FileStream src;
        try { src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("source_unreadable", e); }
        using (src)
        {
            if (src.Length == 0) throw new VaultException("empty");
            if (src.Length > MaxBytes(kind)) throw new VaultException("too_large");
            if (kind == VaultFileKind.Photo && !LooksLikeImage(src)) throw new VaultException("not_a_photo");
            return Put(src, name, mime, kind, _now(), Array.Empty<string>(), progress, ct);
        }
    }

    /// <summary>A file read from a backup, with the date and tags it had there.</summary>
    internal VaultFile Import(Stream data, string? name, string? mime, VaultFileKind kind, long added,
                              IReadOnlyList<string> tags, CancellationToken ct)
    {
        name = string.IsNullOrWhiteSpace(name) ? "file" : name.Trim();
        mime = string.IsNullOrWhiteSpace(mime) ? MimeFor(name) : mime.Trim();
        return Put(data, name, mime, kind, added > 0 ? added : _now(), tags, null, ct);
    }

    private VaultFile Put(Stream data, string name, string mime, VaultFileKind kind, long added,
                          IReadOnlyList<string> tags, Action<long>? progress, CancellationToken ct)
    {
        byte[] key;
        lock (_gate)
        {
            RequireWritable();
            key = _key.ToArray();
        }
        var id = LinkCrypto.RandomB64u(16);
        string bin = BinPath(id), thumb = ThumbPath(id);
        try
        {
            FileStream output;
            try
            {
                Directory.CreateDirectory(_dir);
                output = new FileStream(bin, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
            VaultStreamCrypto.Result? r;
            using (output)
            {
                r = VaultStreamCrypto.Encrypt(data, output, Wrapper(key, id), MaxBytes(kind), progress, ct);
                if (r != null) output.Flush(flushToDisk: true);
            }
            if (r == null) throw new VaultException("too_large");
            if (r.PlainLength == 0) throw new VaultException("empty");
            if (!Verify(bin, key, id, r)) throw new VaultException("verify");
            bool hasThumb = kind == VaultFileKind.Photo && WriteThumb(bin, thumb, key, id);
            var f = new VaultFile(id, kind, name, mime, r.PlainLength, r.Sha256Hex, added, hasThumb)
                { Tags = VaultTags.Normalize(tags) };
            lock (_gate)
            {
                RequireWritable();
                var rows = new List<VaultFile>(_rows) { f };
                SaveIndex(rows);
                _rows = rows;
            }
            _activity(true);
            return f;
        }
        catch
        {
            TryDelete(bin);
            TryDelete(thumb);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>The encrypted copy reads back whole, with the length and hash that went in.</summary>
    private static bool Verify(string bin, byte[] key, string id, VaultStreamCrypto.Result r)
    {
        try
        {
            using var s = VaultStreamCrypto.OpenRead(bin, Wrapper(key, id));
            var (len, sha) = Digest(s, Stream.Null);
            return len == r.PlainLength && sha == r.Sha256Hex;
        }
        catch (Exception e) when (e is VaultFormatException or CryptographicException) { return false; }
    }

    /// <summary>A small JPEG of the photo, sealed; a photo Windows cannot decode just has none.</summary>
    private static bool WriteThumb(string bin, string thumb, byte[] key, string id)
    {
        var ms = new MemoryStream();
        try
        {
            using (var s = VaultStreamCrypto.OpenRead(bin, Wrapper(key, id))) s.CopyTo(ms);
            ms.Position = 0;
            byte[]? jpeg = VaultThumbs.Make(ms);
            if (jpeg == null) return false;
            File.WriteAllBytes(thumb, SealedFile.Wrap(key, jpeg, VaultCryptoCore.Aad("thumb", id)));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
        finally { CryptographicOperations.ZeroMemory(ms.GetBuffer()); }
    }

    public void Rename(string id, string newName)
    {
        var name = newName?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("empty name");
        Change(id, f => f with { Name = name });
    }

    public void SetTags(string id, IEnumerable<string> tags)
    {
        var norm = VaultTags.Normalize(tags);
        Change(id, f => VaultTagging.SameSet(f.Tags, norm) ? null : f with { Tags = norm });
    }

    /// <summary>Rewrites one row; a null from <paramref name="edit"/> means nothing changed.</summary>
    private void Change(string id, Func<VaultFile, VaultFile?> edit)
    {
        lock (_gate)
        {
            RequireWritable();
            int i = IndexOf(id);
            var changed = edit(_rows[i]);
            if (changed == null) return;
            var rows = new List<VaultFile>(_rows) { [i] = changed };
            SaveIndex(rows);
            _rows = rows;
        }
        _activity(true);
    }

    /// <summary>Takes the file off the list, then erases its encrypted body and thumbnail.</summary>
    public void Delete(string id)
    {
        lock (_gate)
        {
            RequireWritable();
            int i = IndexOf(id);
            var rows = new List<VaultFile>(_rows);
            rows.RemoveAt(i);
            SaveIndex(rows);
            _rows = rows;
        }
        TryDelete(BinPath(id));
        TryDelete(ThumbPath(id));
        _activity(true);
    }

    /// <summary>The decrypted body. Reading it throws <see cref="VaultFormatException"/> when the
    /// encrypted file was changed.</summary>
    public Stream OpenRead(string id)
    {
        byte[] key;
        string fid;
        lock (_gate)
        {
            RequireOpen();
            fid = _rows[IndexOf(id)].Id;
            key = _key.ToArray();
        }
        try { return VaultStreamCrypto.OpenRead(BinPath(fid), Wrapper(key, fid)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { throw new VaultException("not_found", e); }
        finally
        {
            // The key is only needed to unwrap the file's own key, which the stream now holds.
            CryptographicOperations.ZeroMemory(key);
            _activity(false);
        }
    }

    /// <summary>The thumbnail's JPEG bytes, or null when the file has none.</summary>
    public byte[]? ReadThumb(string id)
    {
        byte[] key;
        lock (_gate)
        {
            RequireOpen();
            if (!_rows[IndexOf(id)].HasThumb) return null;
            key = _key.ToArray();
        }
        try
        {
            var path = ThumbPath(id);
            return File.Exists(path) ? SealedFile.Open(key, File.ReadAllBytes(path), VaultCryptoCore.Aad("thumb", id)) : null;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Writes a decrypted copy to <paramref name="destPath"/>, replacing what is there.</summary>
    public void ExportTo(string id, string destPath) => Decrypt(id, destPath);

    /// <summary>
    /// A decrypted, read-only copy under <c>view/</c> for another app to open; it stays until the
    /// vault locks or Belrivel starts again (<see cref="SweepTemp"/>).
    /// </summary>
    public string OpenTempCopy(string id)
    {
        VaultFile f;
        lock (_gate)
        {
            RequireOpen();
            f = _rows[IndexOf(id)];
        }
        var dir = Path.Combine(_vaultDir, "view", LinkCrypto.RandomB64u(9));
        var path = Path.Combine(dir, SafeName(f.Name));
        try
        {
            Directory.CreateDirectory(dir);
            Decrypt(id, path);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            return path;
        }
        catch
        {
            if (Directory.Exists(dir)) SweepDir(dir);
            throw;
        }
    }

    /// <summary>
    /// Decrypts to a work file beside <paramref name="dest"/> and moves it into place once the
    /// length and hash match the list; on any failure nothing is left behind.
    /// </summary>
    private void Decrypt(string id, string dest)
    {
        VaultFile f;
        lock (_gate)
        {
            RequireOpen();
            f = _rows[IndexOf(id)];
        }
        var work = dest + ".belrivel-tmp";
        try
        {
            using (var input = OpenRead(id))
            {
                FileStream output;
                try { output = new FileStream(work, FileMode.Create, FileAccess.Write, FileShare.None, 65536); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
                using (output)
                {
                    var (len, sha) = Digest(input, output);
                    if (len != f.Size || (f.Sha256.Length > 0 && !string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase)))
                        throw new VaultException("integrity");
                }
            }
            try { File.Move(work, dest, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
        }
        catch
        {
            TryDelete(work);
            throw;
        }
    }

    /// <summary>Copies <paramref name="from"/> to <paramref name="to"/>; the byte count and SHA-256 hex.
    /// A write to the target that fails is reported as "write".</summary>
    private static (long Length, string Sha) Digest(Stream from, Stream to)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[65536];
        long total = 0;
        try
        {
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0)
            {
                sha.AppendData(buf, 0, n);
                try { to.Write(buf, 0, n); }
                catch (IOException e) { throw new VaultException("write", e); }
                total += n;
            }
        }
        finally { CryptographicOperations.ZeroMemory(buf); }
        return (total, VaultCryptoCore.Hex(sha.GetHashAndReset()));
    }

    /// <summary>Wipes the key; every call after this reports "locked".</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            CryptographicOperations.ZeroMemory(_key);
            _rows = new();
        }
    }

    /// <summary>Deletes the decrypted copies under <c>view/</c>; one still open elsewhere is left
    /// for the next sweep.</summary>
    public static void SweepTemp(string vaultDir)
    {
        var view = Path.Combine(vaultDir, "view");
        if (Directory.Exists(view)) SweepDir(view);
    }

    private static void SweepDir(string dir)
    {
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        try { Directory.Delete(dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ---------------------------------------------------------------- the list

    /// <summary>The rows of a decrypted index; a row with a bad id or kind is left out.</summary>
    /// <exception cref="JsonException">the list is not a JSON array</exception>
    public static List<VaultFile> ParseIndex(byte[] json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new JsonException("the file list is not an array");
        var rows = new List<VaultFile>();
        foreach (var o in doc.RootElement.EnumerateArray())
        {
            if (o.ValueKind != JsonValueKind.Object) continue;
            var id = Str(o, "id");
            if (!IdShape.IsMatch(id) || !Enum.TryParse<VaultFileKind>(Str(o, "kind"), true, out var kind)
                || !Enum.IsDefined(kind)) continue;
            rows.Add(new VaultFile(id, kind, Str(o, "name"), Str(o, "mime"), Num(o, "size"), Str(o, "sha256"),
                Num(o, "added"), o.TryGetProperty("thumb", out var t) && t.ValueKind == JsonValueKind.True)
            {
                Tags = o.TryGetProperty("tags", out var tags) ? VaultTags.FromJson(tags) : Array.Empty<string>(),
            });
        }
        return rows;
    }

    private static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static long Num(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    private void SaveIndex(List<VaultFile> rows)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartArray();
            foreach (var f in rows)
            {
                w.WriteStartObject();
                w.WriteString("id", f.Id);
                w.WriteString("kind", f.Kind.ToString().ToLowerInvariant());
                w.WriteString("name", f.Name);
                w.WriteString("mime", f.Mime);
                w.WriteNumber("size", f.Size);
                w.WriteString("sha256", f.Sha256);
                w.WriteNumber("added", f.Added);
                w.WriteBoolean("thumb", f.HasThumb);
                if (f.Tags.Count > 0)
                {
                    w.WritePropertyName("tags");
                    VaultTags.WriteArray(w, f.Tags);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        var json = ms.ToArray();
        try
        {
            Directory.CreateDirectory(_dir);
            AtomicFile.Write(Path.Combine(_dir, "index.bin"), SealedFile.Wrap(_key, json, IndexAad));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(ms.GetBuffer());
        }
    }

    private int IndexOf(string id)
    {
        int i = _rows.FindIndex(f => f.Id == id);
        return i >= 0 ? i : throw new VaultException("not_found");
    }

    private void RequireOpen()
    {
        if (_closed) throw new VaultException("locked");
    }

    private void RequireWritable()
    {
        RequireOpen();
        if (ReadOnly) throw new VaultException("read_only");
        if (LoadError != null) throw new VaultException(LoadError);
    }

    private string BinPath(string id) => Path.Combine(_dir, id + ".bin");
    private string ThumbPath(string id) => Path.Combine(_dir, id + ".t");

    private static IVaultKeyWrapper Wrapper(byte[] key, string id) =>
        new FileKeyWrapper(key, VaultCryptoCore.Aad("files", id + "/dek"));

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ---------------------------------------------------------------- kinds

    private static readonly Dictionary<string, string> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
        [".bmp"] = "image/bmp", [".webp"] = "image/webp", [".heic"] = "image/heic", [".heif"] = "image/heif",
        [".tif"] = "image/tiff", [".tiff"] = "image/tiff",
        [".mp4"] = "video/mp4", [".m4v"] = "video/x-m4v", [".mov"] = "video/quicktime", [".avi"] = "video/x-msvideo",
        [".wmv"] = "video/x-ms-wmv", [".mkv"] = "video/x-matroska", [".webm"] = "video/webm", [".3gp"] = "video/3gpp",
        [".mp3"] = "audio/mpeg", [".m4a"] = "audio/mp4", [".wav"] = "audio/wav", [".aac"] = "audio/aac",
        [".ogg"] = "audio/ogg", [".flac"] = "audio/flac",
        [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".csv"] = "text/csv", [".rtf"] = "application/rtf",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".odt"] = "application/vnd.oasis.opendocument.text", [".zip"] = "application/zip",
    };

    private static string MimeFor(string name) =>
        Mimes.TryGetValue(Path.GetExtension(name), out var m) ? m : "application/octet-stream";

    private static VaultFileKind KindOf(string mime) =>
        mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? VaultFileKind.Photo
        : mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) || mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
            ? VaultFileKind.Media
            : VaultFileKind.Document;

    /// <summary>The first bytes are those of an image format the photo types name.</summary>
    private static bool LooksLikeImage(Stream s)
    {
        Span<byte> h = stackalloc byte[12];
        int n = Io.ReadUpTo(s, h);
        s.Position = 0;
        h = h[..n];
        return h.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])                   // JPEG
            || h.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47])             // PNG
            || h.StartsWith("GIF8"u8) || h.StartsWith("BM"u8)
            || h.StartsWith("II*\0"u8) || h.StartsWith("MM\0*"u8)                     // TIFF
            || (n == 12 && h.StartsWith("RIFF"u8) && h[8..].SequenceEqual("WEBP"u8))
            || (n == 12 && h[4..8].SequenceEqual("ftyp"u8));                          // HEIC / HEIF
    }

    /// <summary>Each file's own key, sealed under the files key for that file's id.</summary>
    private sealed class FileKeyWrapper : IVaultKeyWrapper
    {
        private readonly byte[] _key, _aad;

        public FileKeyWrapper(byte[] key, byte[] aad) { _key = key; _aad = aad; }

        public byte[] Wrap(byte[] rawKey) => VaultCryptoCore.Seal(_key, rawKey, _aad);

        public byte[] Unwrap(byte[] blob)
        {
            try { return VaultCryptoCore.Open(_key, blob, _aad); }
            catch (CryptographicException e) { throw new VaultFormatException("the file's key does not open", e); }
        }
    }

    private static string SafeName(string name)
    {
        // The name is the user's, or a backup's: it becomes one file name and never a path.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        return safe.Length == 0 ? "file" : safe;
    }
}
