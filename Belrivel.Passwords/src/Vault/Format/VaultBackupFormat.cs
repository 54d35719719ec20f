using Belrivel.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
///     Reads and writes <c>.aegixvault</c> backup files: a header with magic and the key-encryption parameters, then
///     the encrypted archive. the archive holds records split into length-prefixed segments, each record with a
///     status byte and a SHA-256 checksum of its data.
/// </summary>
public static class VaultBackupFormat
{
    public const string Extension = "aegixvault";
    /// <summary>
    ///     the minimum passphrase length when writing.
    /// </summary>
    public const int MinPassphrase = 10;
    /// <summary>
    ///     record types of the archive.
    /// </summary>
    public const int TPasswords = 1;
    public const int TNotes = 2;
    public const int TPhoto = 3;
    public const int TMedia = 4;
    public const int TDocument = 5;
    /// <summary>
    ///     count of pbkdf2 rounds when saving and the lowest count accepted when opening. the count is written into the
    ///     header, the upper limit protects against an attacker making the program wait for a long time with a crafted file.
    /// </summary>
    public const int Iterations = 310000;
    public const int MaxIterations = 10_000_000;
    /// <summary>
    ///     header: magic (5) + version (1) + salt (16) + count of rounds (4).
    /// </summary>
    public const int HeaderLen = 5 + 1 + 16 + 4;
    /// <summary>
    ///     maximum size of a segment.
    /// </summary>
    public const int SegmentMax = 1 << 20;
    // size limits written as two bytes, longer is cut short at writing
    public const int MaxNameBytes = 1024;
    public const int MaxMimeBytes = 255;
    public const int MaxShaChars = 128;
    /// <summary>
    ///     the largest picture or file that is saved inline.
    /// </summary>
    public const int MaxInlineBytes = 128 * 1024 * 1024;
    // the envelope part of the file, the outer format around one encrypted archive, magic together with the version
    // mark the start. The archive itself is below, with its own version.
    private static readonly byte[] MagicBytes = "AGXBK"u8.ToArray();
    // magic at the start of the archive inside the envelope
    internal static readonly byte[] ArchiveMagic = "AGXA"u8.ToArray();
    internal const int TEnd = 0; 
    internal const int RecordTypes = 5;
    internal const int Version = 1;
    internal const int ArchiveVersion = 1;

    // status of a record: whether its data was read in full
    internal const int StatusUnusable = 0;
    internal const int StatusOk = 1;
    internal const int ShaLen = 32;
    internal const int SegmentBuf = 1 << 16;
    internal const string DamagedText = "The backup file is damaged or incomplete";
    internal const string TruncatedText = "The backup file ends too early (it is incomplete)";

    /// <summary>
    ///     Maximum size of the serialized <c>Meta.Tags</c>, larger values are trimmed off.
    /// </summary>
    public const int MaxTagsJsonBytes = 60_000;
    /// <summary>
    ///     Receives a warning if the serialized tags did not fit into <see cref="MaxTagsJsonBytes"/>.
    ///     By default it goes to the log.
    /// </summary>
    internal static Action<string> Warn = msg => Log.Write("vault", msg);
    private static readonly JsonWriterOptions TagJsonOptions = new()
    {
        // tags can contain quotation marks, backslashes etc., no HTML/JS escape so the size is predictable
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    ///     Writes an encrypted backup with the given records. the data of each record is opened through its factory
    ///     and copied in segments, the record counts per type follow at the end.
    /// </summary>
    public static void Write(Stream output, ReadOnlySpan<char> passphrase, IEnumerable<OutRecord> records,
        Action<long>? progress = null, CancellationToken ct = default)
    {
        if (passphrase.Length < MinPassphrase) throw new ArgumentException($"The passphrase needs at least {MinPassphrase} characters");

        byte[] salt = VaultCryptoCore.Random(16);
        byte[] header = EncodeHeader(salt, Iterations);
        AgxfWriter agxf;
        // The wrapper is disposed as soon as the writer exists, so the key-encryption key is
        // zeroed before any record is copied.
        using (var wrap = new PassphraseWrapper(passphrase, salt, Iterations, header))
        {
            // The plain header goes first because the reader parses it before anything else. It is
            // also the additional data of the wrapped key, so it must be exactly these bytes.
            output.Write(header);
            agxf = new AgxfWriter(output, wrap, 256 * 1024);
        }

        using (agxf)
        {
        var archive = new ArchiveWriter(agxf, progress);
        foreach (OutRecord r in records)
        {
            ct.ThrowIfCancellationRequested();
            archive.Add(r, ct);
        }
        // the counts per record type last
        archive.Finish();

        agxf.Finish();

        }
        output.Flush();
    }

    /// <summary>
    ///     Writes given archive bytes directly behind an encrypted envelope, without distribution into records.
    /// </summary>
    internal static void WriteRawArchive(Stream output, ReadOnlySpan<char> passphrase, ReadOnlySpan<byte> archive)
    {
        byte[] salt = VaultCryptoCore.Random(16);
        byte[] header = EncodeHeader(salt, Iterations);
        AgxfWriter agxf;
        using (var wrap = new PassphraseWrapper(passphrase, salt, Iterations, header))
        {
            output.Write(header);
            agxf = new AgxfWriter(output, wrap, 256 * 1024);
        }

        using (agxf)
        {
            agxf.Write(archive);
            agxf.Finish();
        }
    }

    /// <summary>
    ///     Opens the backup with the passphrase and returns a <see cref="BackupReader"/>. a wrong passphrase throws
    ///     <see cref="WrongPassphraseException"/>, a damaged envelope <see cref="DamagedBackupException"/>.
    /// </summary>
    public static BackupReader Open(Stream input, ReadOnlySpan<char> passphrase)
    {
        if (passphrase.IsEmpty) throw new ArgumentException("empty passphrase");
        byte[] header = new byte[HeaderLen];
        int n = Io.ReadUpTo(input, header);
        // Only the bytes actually read are passed on. A short file is then reported as not a
        // backup or as truncated rather than parsed with trailing zeros.
        var (salt, iterations) = ParseHeader(header.AsSpan(0, n), Iterations);

        // the header is the additional data of the key, changing the salt or the count of rounds breaks it
        using var wrap = new PassphraseWrapper(passphrase, salt, iterations, header);
        AgxfReadStream agxf;
        // A wrong passphrase must pass through unchanged. Only I/O and crypto failures of the
        // envelope become a damaged-backup error.
        try { agxf = new AgxfReadStream(input, wrap); }
        catch (WrongPassphraseException) { throw; }
        catch (Exception e) when (e is IOException or CryptographicException) { throw new DamagedBackupException(DamagedText, e); }
        // If the archive cannot be opened, the envelope stream is disposed here, because the
        // caller never receives it.
        try { return new BackupReader(agxf); }
        catch { agxf.Dispose(); throw; }
    }

    /// <summary>
    ///     Encodes <c>MAGIC || version || salt || count (4B, big endian)</c>.
    /// </summary>
    internal static byte[] EncodeHeader(byte[] salt, int iterations)
    {
        if (salt.Length != 16) throw new ArgumentException("salt must be 16 bytes");
        if (iterations < 1 || iterations > MaxIterations) throw new ArgumentException("bad iteration count");
        byte[] header = new byte[HeaderLen];
        MagicBytes.CopyTo(header, 0);
        // Layout is magic at 0..4, version at 5, salt at 6..21 and count at 22..25, 26 bytes in
        // all.
        header[MagicBytes.Length] = Version;
        salt.CopyTo(header, 6);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(6 + 16), iterations);
        return header;
    }

    /// <summary>
    ///     Parses the header, it does not touch the rest of the file.
    /// </summary>
    internal static (byte[] Salt, int Iterations) ParseHeader(ReadOnlySpan<byte> b, int minIterations)
    {
        // Magic is checked before length, so a short file with the wrong start is "not a backup"
        // and one with the right start is "truncated".
        if (b.Length < MagicBytes.Length || !b[..MagicBytes.Length].SequenceEqual(MagicBytes))
            throw new NotABackupException();
        if (b.Length < HeaderLen) throw new DamagedBackupException(TruncatedText);
        int version = b[MagicBytes.Length];
        // A higher version gets its own exception so it can be told apart from damage. Any other
        // mismatch is damage.
        if (version > Version) throw new NewerVersionException(version);
        if (version != Version) throw new DamagedBackupException(DamagedText);
        int iterations = BinaryPrimitives.ReadInt32BigEndian(b[(6 + 16)..]);
        // The lower bound comes from the caller, so a file cannot lower the cost of the key
        // derivation below it. The upper bound caps the time a crafted count can take.
        if (iterations < minIterations || iterations > MaxIterations) throw new DamagedBackupException("The backup header is damaged");
        return (b.Slice(6, 16).ToArray(), iterations);
    }

    /// <summary>
    ///     Additional data for wrapping the data key: the backup/dek context followed by the whole header.
    /// </summary>
    internal static byte[] WrapAad(byte[] header)
    {
        // The context prefix keeps this wrapped key from being accepted under another use of the
        // same key.
        byte[] kind = VaultCryptoCore.Aad("backup", "dek");
        var aad = new byte[kind.Length + header.Length];
        new ReadOnlySpan<byte>(kind).CopyTo(aad.AsSpan());
        new ReadOnlySpan<byte>(header).CopyTo(aad.AsSpan(kind.Length));
        return aad;
    }

    /// <summary>
    ///     Metadata of one record: name, MIME type, date, size, checksum and optional tags.
    /// </summary>
    /// <param name="Name">File name, may be null.</param>
    /// <param name="Mime">MIME type of the file, may be null.</param>
    /// <param name="DateAdded">Date of adding, <c>Unix milliseconds</c>.</param>
    /// <param name="Size">Size of the data, negative when unknown (then the size is not checked).</param>
    /// <param name="Sha256">SHA-256 as lowercase hex, empty if it was not computed.</param>
    public sealed record Meta(string? Name, string? Mime, long DateAdded, long Size, string Sha256 = "")
    {
        /// <summary>
        ///     Tags of a picture, media or document record. empty if absent.
        /// </summary>
        public IReadOnlyList<string> Tags { get; init; } = [];
        /// <summary>
        ///     Notes tags per note id, an object <c>{ "id": ["tags…"] }</c>. only for notes.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>>? NoteTags { get; init; }
    }

    /// <summary>
    ///     One record for writing. <paramref name="OpenData"/> opens the data stream, the archive writer disposes the
    ///     stream after copying it.
    /// </summary>
    public sealed record OutRecord(int Type, Meta Meta, Func<Stream> OpenData);

    /// <summary>
    ///     The key wrapping stage behind <see cref="VaultBackupFormat"/>: a password derived key-encryption key and the
    ///     header as additional key data. Disposing zeroes the key-encryption key.
    /// </summary>
    private sealed class PassphraseWrapper : IVaultKeyWrapper, IDisposable
    {
        private readonly byte[] _kek;
        private readonly byte[] _aad;

        public PassphraseWrapper(ReadOnlySpan<char> pass, byte[] salt, int iterations, byte[] header)
        {
            _kek = VaultCryptoCore.Pbkdf2(pass, salt, iterations, ShaLen);
            _aad = WrapAad(header);
        }

        public byte[] Wrap(byte[] rawKey) => VaultCryptoCore.Seal(_kek, rawKey, _aad);

        public byte[] Unwrap(byte[] blob)
        {
            try { return VaultCryptoCore.Open(_kek, blob, _aad); }
            catch (CryptographicException) { throw new WrongPassphraseException(); }
        }

        public void Dispose() => CryptographicOperations.ZeroMemory(_kek);
    }

    /// <summary>
    ///     Writes the archive into the agxf stream: magic and version, then each record with its metadata, data
    ///     segments, status byte and SHA-256, and the counts per record type at the end.
    /// </summary>
    private sealed class ArchiveWriter
    {
        private readonly Stream _o;
        private readonly Action<long>? _progress;
        private long _dataBytes;
        private readonly int[] _counts = new int[RecordTypes + 1];
        private readonly byte[] _seg = new byte[SegmentBuf];
        private readonly byte[] _small = new byte[8];

        public ArchiveWriter(Stream o, Action<long>? progress)
        {
            _o = o;
            _progress = progress;
            _o.Write(ArchiveMagic);
            _o.WriteByte(ArchiveVersion);
        }

        public void Add(OutRecord r, CancellationToken ct)
        {
            // Type 0 is reserved for the end marker, so only 1..RecordTypes may be written.
            if (r.Type is < 1 or > RecordTypes) throw new ArgumentException($"bad record type {r.Type}");
            byte[] metaBytes = EncodeMeta(r.Meta, r.Type);
            _o.WriteByte((byte)r.Type);
            // The cast cannot overflow. At most 2+1024 + 2+255 + 16 + 2+128 + 2+60000 = 61431
            // bytes, below 65535.
            BinaryPrimitives.WriteUInt16BigEndian(_small, (ushort)metaBytes.Length);
            _o.Write(_small, 0, 2);
            _o.Write(metaBytes);
            // A record is counted even if its data later fails to read. The counts match records
            // written, not records usable.
            _counts[r.Type]++;
            // the declared size of the data, negative when unknown
            long declared = r.Meta.Size;

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long dataLen = 0;
            int filled = 0;
            bool read = true;
            bool overshot = false;

            // the copy buffer holds a secret too, it is going to be zeroed after use
            byte[] copyBuf = new byte[SegmentBuf];
            Stream? data = null;
            try
            {
                // A failing factory still yields a complete record with no segments and status 0.
                // Cancellation is not swallowed.
                data = r.OpenData();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                read = false;
            }

            try
            {
            while (data != null)
            {
                ct.ThrowIfCancellationRequested();
                int got;
                try { got = data.Read(copyBuf, 0, copyBuf.Length); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    read = false;
                    break;
                }
                if (got <= 0) break;
                // The chunk that would pass the declared size is dropped whole. The hash and the
                // segments then cover only the accepted bytes.
                if (declared >= 0 && dataLen + got > declared)
                {
                    overshot = true;
                    break;
                }
                sha.AppendData(copyBuf, 0, got);
                int off = 0;
                while (off < got)
                {
                    // Segments are filled to SegmentBuf (65536), so every segment except the last
                    // one of a record is full.
                    int take = Math.Min(got - off, _seg.Length - filled);
                    Buffer.BlockCopy(copyBuf, off, _seg, filled, take);
                    filled += take;
                    off += take;
                    if (filled == _seg.Length)
                    {
                        Emit(filled);
                        filled = 0;
                    }
                }
                dataLen += got;
                _dataBytes += got;
                _progress?.Invoke(_dataBytes);
            }
            if (filled > 0) Emit(filled);
            // A zero length ends the segment list. Emit is only called with filled > 0, so no data
            // segment can be mistaken for it.
            BinaryPrimitives.WriteInt32BigEndian(_small, 0);
            _o.Write(_small, 0, 4);
            // The record is usable only if reading never failed, nothing was cut, and a known size
            // was matched exactly. A negative size skips the size check.
            bool ok = read && !overshot && (declared < 0 || dataLen == declared);
            // 1 and 0 are StatusOk and StatusUnusable.
            _o.WriteByte(ok ? (byte)StatusOk : (byte)StatusUnusable);
            // The checksum is written for unusable records too, over whatever bytes were stored.
            _o.Write(sha.GetHashAndReset());
            }
            finally
            {
                // A failing dispose must not throw here, since the record bytes are already in the
                // output.
                try { data?.Dispose(); } catch (IOException) { } // the record is already written at this point
                CryptographicOperations.ZeroMemory(copyBuf);
                // _seg is shared by all records, so it is zeroed after each one and refilled from
                // offset 0 by the next.
                CryptographicOperations.ZeroMemory(_seg);
            }
        }

        private void Emit(int n)
        {
            BinaryPrimitives.WriteInt32BigEndian(_small, n);
            _o.Write(_small, 0, 4);
            _o.Write(_seg, 0, n);
        }

        public void Finish()
        {
            // The end marker is 0, which no record type uses. Five big-endian int32 counts follow,
            // for types 1..5 in order.
            _o.WriteByte(TEnd);
            for (int i = 1; i <= RecordTypes; i++)
            {
                BinaryPrimitives.WriteInt32BigEndian(_small, _counts[i]);
                _o.Write(_small, 0, 4);
            }
        }
    }

    /// <summary>
    ///     Encodes the metadata of a record, strings as length-prefixed UTF-8 cut to their limits.
    /// </summary>
    internal static byte[] EncodeMeta(Meta m, int type = 0)
    {
        byte[] name = FitUtf8(m.Name, MaxNameBytes);
        byte[] mime = FitUtf8(m.Mime, MaxMimeBytes);
        byte[] sha = FitUtf8(m.Sha256, MaxShaChars);
        byte[]? tags = TagsJson(type, m);
        // Each string costs 2 length bytes plus its data, plus 16 for date and size. The tags
        // field is added only when there are tags.
        var b = new byte[2 + name.Length + 2 + mime.Length + 16 + 2 + sha.Length + (tags is null ? 0 : 2 + tags.Length)];
        int p = 0;
        PutString(b, ref p, name);
        PutString(b, ref p, mime);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(p), m.DateAdded); p += 8;
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(p), m.Size); p += 8;
        PutString(b, ref p, sha);
        if (tags is not null) PutString(b, ref p, tags);
        return b;
    }

    /// <summary>
    ///     The tags part of metadata, JSON in UTF-8. the record type decides the shape of the content:
    ///     an array for a picture, media or document, or an object with labels by note id for notes. null means that
    ///     there is nothing to write, then no tags field is written.
    /// </summary>
    internal static byte[]? TagsJson(int type, Meta m)
    {
        if (type is TPhoto or TMedia or TDocument)
        {
            IReadOnlyList<string> tags = VaultTags.Normalize(m.Tags);
            // An empty tag list writes no tags field at all, which the reader treats as no tags.
            // Tags are dropped from the end until the array fits the size cap.
            var kept = new List<string>(tags);
            int cut = 0;
            byte[]? arr = null;
            while (kept.Count > 0)
            {
                arr = Json(w => VaultTags.WriteArray(w, kept));
                if (arr.Length <= MaxTagsJsonBytes) break;
                kept.RemoveAt(kept.Count - 1);
                cut++;
                arr = null;
            }
            if (cut > 0) Warn($"backup: {cut} tag(s) left out, the tag field is capped at {MaxTagsJsonBytes} bytes");
            return arr;
        }

        // Note tags apply only to notes. Entries with an empty id or no labels are left out before
        // sizing.
        if (type != TNotes || m.NoteTags is null) return null;
        var entries = new List<(string Id, IReadOnlyList<string> Labels)>(m.NoteTags.Select(kv =>
            (Id: kv.Key, Labels: VaultTags.Normalize(kv.Value)))
            .Where(e => e.Id.Length > 0 && e.Labels.Count > 0));
        int dropped = 0;
        byte[]? result = null;
        // Each pass removes one entry, so the loop ends. If every entry is dropped, the result
        // stays null and no field is written.
        while (entries.Count > 0)
        {
            byte[] json = Json(w =>
            {
                w.WriteStartObject();
                foreach ((string id, IReadOnlyList<string> labels) in entries)
                {
                    w.WritePropertyName(id);
                    VaultTags.WriteArray(w, labels);
                }
                w.WriteEndObject();
            });
            if (json.Length <= MaxTagsJsonBytes)
            {
                result = json;
                break;
            }
            // too large, drop the note with the biggest label text
            var worst = entries.MaxBy(e => JavaText.Utf8.GetByteCount(e.Id)
                + e.Labels.Sum(t => JavaText.Utf8.GetByteCount(t) + 3));
            entries.Remove(worst);
            dropped++;
        }
        // Dropped notes are reported instead of failing the whole backup.
        if (dropped > 0) Warn($"backup: tags of {dropped} note(s) left out, the notes tag field is capped at {MaxTagsJsonBytes} bytes");
        return result;
    }

    /// <summary>
    /// The writer is disposed before ToArray so its buffered output is flushed into the stream.
    /// </summary>
    private static byte[] Json(Action<Utf8JsonWriter> write)
    {
        using var memory = new MemoryStream();
        using (var w = new Utf8JsonWriter(memory, TagJsonOptions)) { write(w); }
        return memory.ToArray();
    }

    private static void PutString(byte[] b, ref int p, byte[] s)
    {
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(p), (ushort)s.Length);
        s.CopyTo(b, p + 2);
        p += 2 + s.Length;
    }

    internal static Meta DecodeMeta(byte[] b)
    {
        int p = 0;
        string? name = GetString(b, ref p, MaxNameBytes);
        string? mime = GetString(b, ref p, MaxMimeBytes);
        if (b.Length - p < 16) throw new DamagedBackupException(DamagedText);
        long date = BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(p)); p += 8;
        long size = BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(p)); p += 8;
        string sha = GetString(b, ref p, MaxShaChars);
        var meta = new Meta(name, mime, date, size, sha);
        // The tags field is optional. It is read only when at least a length field remains after
        // the checksum.
        return b.Length - p >= 2 ? ReadTags(meta, b.AsSpan(p)) : meta;
    }

    /// <summary>
    ///     Length field and UTF-8 tags from <paramref name="rest"/>. bad, empty or long content leaves the meta without tags.
    /// </summary>
    private static Meta ReadTags(Meta meta, ReadOnlySpan<byte> rest)
    {
        int n = BinaryPrimitives.ReadUInt16BigEndian(rest);
        // Bad tag data never fails the record, it only loses the tags. The cap matches the one
        // used when writing.
        if (n == 0 || n > MaxTagsJsonBytes || rest.Length - 2 < n) return meta;
        try
        {
            using var doc = JsonDocument.Parse(JavaText.Strict.GetString(rest.Slice(2, n)));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array) return meta with { Tags = VaultTags.FromJson(root) };
            if (root.ValueKind != JsonValueKind.Object) return meta;
            var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var prop in root.EnumerateObject())
            {
                IReadOnlyList<string> labels = VaultTags.FromJson(prop.Value);
                // Empty ids and empty label lists are skipped, as when writing.
                if (prop.Name.Length > 0 && labels.Count > 0) map[prop.Name] = labels;
            }
            return map.Count > 0 ? meta with { NoteTags = map } : meta;
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { return meta; }
    }

    /// <summary>
    ///     Reads a length-prefixed UTF-8 string, a bad length or bad UTF-8 throws <see cref="DamagedBackupException"/>.
    /// </summary>
    private static string? GetString(byte[] b, ref int p, int maxBytes)
    {
        if (b.Length - p < 2) throw new DamagedBackupException(DamagedText);
        int n = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p));
        // A length above the field's limit counts as damage even if the bytes are present, since
        // the writer never produces it.
        if (n > maxBytes || b.Length - p - 2 < n) throw new DamagedBackupException(DamagedText);
        string? s;
        try
        {
            // The strict decoding rejects bad UTF-8, which is then reported as damage.
            s = JavaText.Strict.GetString(b, p + 2, n);
        }
        catch (ArgumentException e)
        {
            throw new DamagedBackupException(DamagedText, e);
        }
        p += 2 + n;
        return s;
    }

    /// <summary>
    ///     UTF-8 within <paramref name="maxBytes"/> bytes. longer text is cut at a character boundary.
    /// </summary>
    internal static byte[] FitUtf8(string? s, int maxBytes)
    {
        byte[] b = JavaText.Utf8.GetBytes(s);
        if (b.Length <= maxBytes) return b;
        // Every char takes at least one byte, so more than maxBytes chars can never fit. For 1100
        // three-byte chars and a limit of 1024: 1024 chars give 3072 bytes, a surplus of 2048;
        // stepping back by 682 leaves 342 chars (1026 bytes), then one more step leaves 341 chars
        // (1023 bytes).
        int chars = Math.Min(s.Length, maxBytes);
        while (chars > 0)
        {
            // Moving back past a lone high surrogate keeps a surrogate pair from being split in
            // half.
            if (char.IsHighSurrogate(s[chars - 1])) chars--;
            b = JavaText.Utf8.GetBytes(s[..chars]);
            if (b.Length <= maxBytes) return b;
            // The step is at least 1, so the loop always shrinks and ends.
            chars -= Math.Max(1, (b.Length - maxBytes) / 3);
        }
        // If no prefix fits, an empty string is stored.
        return [];
    }
}
