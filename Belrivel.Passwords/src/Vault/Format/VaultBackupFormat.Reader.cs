/*
 * Reads a backup stream strictly in order. The constructor checks a 4-byte magic and a one-byte
 * format version. Each record is a type byte, a 2-byte big-endian metadata length with the
 * metadata, then a body made of length-prefixed segments that ends with a zero length, a status
 * byte and a SHA-256 check. Every read runs through Guard, which turns truncation, I/O and crypto
 * errors into DamagedBackupException and stores the first such fault, so every later call fails
 * with it. Asking for the next record finishes the current one. The end record holds one count per
 * type, and these are compared with the records actually seen.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// Because this derives from IOException, Guard must catch it before its IOException filter, or it
/// would be wrapped a second time.
/// </summary>
public class VaultBackupException : IOException
{
    public VaultBackupException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class NotABackupException : VaultBackupException
{
    public NotABackupException() : base("This is not an Belrivel Vault backup") { }
}

public sealed class NewerVersionException : VaultBackupException
{
    public NewerVersionException(int version) : base($"This backup was made by a newer version (format {version})") { Version = version; }

    public int Version { get; }
}

public sealed class DamagedBackupException : VaultBackupException
{
    public DamagedBackupException(string message = VaultBackupFormat.DamagedText, Exception? inner = null)
        : base(message, inner) { }
}

/// <summary>
/// This derives from Exception and not IOException, so catches for IOException or
/// VaultBackupException do not take it.
/// </summary>
public sealed class WrongPassphraseException : Exception
{
    public WrongPassphraseException() : base("Wrong passphrase") { }
}

/// <summary>
/// This is an IOException but not a VaultBackupException. Guard rethrows it without storing it, so
/// one untrusted record does not stop the reader from moving on to the next record.
/// </summary>
public sealed class UnusableRecordException : IOException
{
    public UnusableRecordException() : base("This item could not be read in full when the backup was made") { }
}

/// <summary>
/// Reads a backup from a non-seekable stream, one item at a time, from the head
/// to the end record.
/// Record bodies are not buffered by the reader: an item's body is read through
/// <see cref="BackupEntry.OpenData"/>, an item that has not been read completely
/// is finished when the next one is requested, and the item counts are checked
/// only once all items of the file are gone through.
/// </summary>
public sealed class BackupReader : IDisposable
{
    private readonly AgxfReadStream _body;
    /// <summary>
    /// The record handed out last. Next finishes it before reading on.
    /// </summary>
    private BackupEntry? _cur;
    /// <summary>
    /// The first fault stored by Guard. While it is set, every guarded call rethrows this same
    /// exception.
    /// </summary>
    private Exception? _fault;
    private bool _ended, _started, _disposed;
    /// <summary>
    /// Indexed by the record type byte, so the array has RecordTypes + 1 slots.
    /// </summary>
    private readonly int[] _counts = new int[VaultBackupFormat.RecordTypes + 1];
    /// <summary>
    /// Scratch space for the 2- and 4-byte big-endian fields, reused by Next and ReadI32.
    /// </summary>
    private readonly byte[] _small = new byte[8];

    internal BackupReader(AgxfReadStream body)
    {
        _body = body;
        // The head is read inside Guard so that a bad head becomes the stored fault. The lambda
        // returns 0 only because Guard needs a value.
        Guard(() =>
        {
            Span<byte> m = stackalloc byte[4];
            ReadExactly(m);
            if (!m.SequenceEqual(VaultBackupFormat.ArchiveMagic))
                throw new DamagedBackupException();
            int ver = ReadU8();
            // A version byte above ArchiveVersion gives NewerVersionException with that byte. A
            // version byte below it falls through to DamagedBackupException.
            if (ver > VaultBackupFormat.ArchiveVersion) throw new NewerVersionException(ver);
            if (ver != VaultBackupFormat.ArchiveVersion) throw new DamagedBackupException();
            return 0;
        });
    }

    /// <summary>The items in the order they are in the file; moving to the next item finishes the previous one.</summary>
    public IEnumerable<BackupEntry> Entries(CancellationToken ct = default)
    {
        // The check lives here and not in Iterate because an iterator body only starts at the
        // first MoveNext. Here a second call throws at once.
        if (_started) throw new InvalidOperationException("the entries can be read once");
        _started = true;
        return Iterate(ct);
    }

    private IEnumerable<BackupEntry> Iterate(CancellationToken ct)
    {
        while (true)
        {
            // Cancellation is checked only between records, not while a body is being read.
            ct.ThrowIfCancellationRequested();
            var e = Next();
            if (e is null) yield break;
            yield return e;
        }
    }

    /// <summary>
    /// The number of records of this type seen so far. It is final only after the end record. A
    /// type outside 0..RecordTypes throws IndexOutOfRangeException.
    /// </summary>
    public int Count(int type) => _counts[type];

    /// <summary>The next item; the previous one is finished even if it is not read completely.</summary>
    private BackupEntry? Next() => Guard(() =>
    {
        if (_ended) return null;
        // Finishing skips the remaining segments and the trailer of the previous record, so the
        // next byte really is a record type. _cur is cleared first so that this path finishes a
        // record at most once.
        if (_cur is { } prev) { _cur = null; prev.Finish(); }
        int b = _body.ReadByte();
        if (b < 0) throw new DamagedBackupException(VaultBackupFormat.TruncatedText);
        // The end marker is tested before the range check on the type.
        if (b == VaultBackupFormat.TEnd) { ReadEnd(); return null; }
        if (b > VaultBackupFormat.RecordTypes) throw new DamagedBackupException($"Unknown record type {b}");
        ReadExactly(_small.AsSpan(0, 2));
        // The length is an unsigned 16-bit value, so metadata is at most 65535 bytes. A length of
        // 0 gives an empty array.
        var meta = new byte[BinaryPrimitives.ReadUInt16BigEndian(_small)];
        ReadExactly(meta);
        var m = VaultBackupFormat.DecodeMeta(meta);
        // The record is counted only after its metadata has decoded.
        _counts[b]++;
        return _cur = new BackupEntry(this, b, m);
    });

    private void ReadEnd()
    {
        // Counts are read as 4-byte big-endian values in type order, starting at 1. Slot 0 is
        // never compared. The first count that differs throws.
        for (int t = 1; t <= VaultBackupFormat.RecordTypes; t++)
            if (ReadI32() != _counts[t]) throw new DamagedBackupException("Items are missing from the backup file");
        // The end record must be the last byte of the stream.
        if (_body.ReadByte() != -1) throw new DamagedBackupException("Unexpected data after the end of the backup");
        _ended = true;
    }

    /// <summary>
    /// The checks run in order: disposed, then a stored fault, then the block. The catch order
    /// matters. UnusableRecordException and VaultBackupException are IOExceptions, and so is
    /// EndOfStreamException, so each is taken before the general filter.
    /// </summary>
    internal T Guard<T>(Func<T> block)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_fault is not null) throw _fault;
        try
        {
            return block();
        }
        catch (UnusableRecordException) { throw; }
        catch (VaultBackupException e) { _fault = e; throw; }
        catch (EndOfStreamException e) { throw Remember(new DamagedBackupException(VaultBackupFormat.TruncatedText, e)); }
        catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException)
        { throw Remember(new DamagedBackupException(inner: e)); }
    }

    /// <summary>
    /// Returns the exception it stores, so callers can write throw Remember(...).
    /// </summary>
    private Exception Remember(Exception e)
    {
        _fault = e;
        return e;
    }

    internal int ReadU8()
    {
        int v = _body.ReadByte();
        // ReadByte returns -1 at the end of the stream. Guard turns the resulting
        // EndOfStreamException into the truncated message.
        if (v < 0) throw new EndOfStreamException();
        return v;
    }

    internal int ReadI32()
    {
        ReadExactly(_small.AsSpan(0, 4));
        return BinaryPrimitives.ReadInt32BigEndian(_small);
    }

    internal void ReadExactly(Span<byte> b)
    {
        // Any short count is treated as the end of the stream.
        if (Io.ReadUpTo(_body, b) != b.Length) throw new EndOfStreamException();
    }

    internal int ReadSome(Span<byte> b)
    {
        int n = _body.Read(b);
        // A zero count counts as the end, so callers must not pass an empty span.
        if (n <= 0) throw new EndOfStreamException();
        return n;
    }

    /// <summary>
    /// Calling this a second time does nothing. After it, every guarded call throws
    /// ObjectDisposedException. A pending record is not finished.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(_small);
        _body.Dispose();
    }
}

public sealed class BackupEntry
{
    /// <summary>
    /// A record stays Open until its trailer has been read, then becomes Usable or Unusable.
    /// </summary>
    private const int Open = 0, Usable = 1, Unusable = 2;

    private readonly BackupReader _r;
    private readonly DataStream _data;
    /// <summary>
    /// The hash covers body bytes only. EndOfData compares it with the stored check and then
    /// disposes it.
    /// </summary>
    private readonly System.Security.Cryptography.IncrementalHash _sha = System.Security.Cryptography.IncrementalHash.CreateHash(
        System.Security.Cryptography.HashAlgorithmName.SHA256);
    /// <summary>
    /// Bytes still left in the current segment.
    /// </summary>
    private int _segLeft, _state = Open;

    internal BackupEntry(BackupReader r, int type, VaultBackupFormat.Meta meta)
    {
        _r = r;
        Type = type;
        Meta = meta;
        _data = new DataStream(this);
    }

    public int Type { get; }
    public VaultBackupFormat.Meta Meta { get; }

    /// <summary>Bytes read from the current record.</summary>
    public long BytesRead { get; private set; }

    /// <summary>
    /// The record body as a stream. Reading fails with <see cref="UnusableRecordException"/>
    /// once the record turns out not to be trustworthy.
    /// </summary>
    public Stream OpenData() => _data;

    /// <summary>
    /// Reads the rest of the record and returns whether it arrived in full
    /// and was unaltered.
    /// </summary>
    public bool Finish()
    {
        // Reads the rest in 16 KiB chunks and throws them away. An unusable record stops the loop,
        // while damage errors propagate. Once the record is done, another call just reports its
        // state.
        byte[] d = new byte[16 * 1024];
        try
        {
            int n;
            do
            {
                try { n = ReadData(d); }
                catch (UnusableRecordException) { break; }
            } while (n != 0);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(d);
        }
        return _state == Usable;
    }

    /// <summary>Reads the whole of the record into a byte array; not suitable for really big items.</summary>
    public byte[]? ReadAll(int max = VaultBackupFormat.MaxInlineBytes)
    {
        // A record whose stored Size is over max is skipped as a whole. A negative Size passes
        // this test and is limited while reading.
        if (Meta.Size > max) { Finish(); return null; }
        // The initial capacity only has to be close: a wrong one does not break
        // anything, but a negative one (the size has not been stored) would end
        // in an error.
        var ms = new MemoryStream(Meta.Size >= 0 ? (int)Meta.Size : 8192);
        byte[] d = new byte[16 * 1024];
        try
        {
            while (true)
            {
                int n;
                try { n = ReadData(d); }
                catch (UnusableRecordException) { return null; }
                if (n == 0) break;
                // For example, with max 1000, 900 bytes held and a 200-byte chunk, 1100 > 1000, so
                // the rest of the record is skipped and the result is null.
                if (ms.Length + n > max) { Finish(); return null; }
                ms.Write(d, 0, n);
            }
            return ms.ToArray();
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(d);
            // GetBuffer exposes the stream's internal array. ToArray has already copied the data
            // out to the caller.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(ms.GetBuffer());
        }
    }

    private int ReadData(byte[] b) => ReadData(b, 0, b.Length);

    private int ReadData(byte[] b, int off, int len)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(off);
        ArgumentOutOfRangeException.ThrowIfNegative(len);
        // The bounds are tested as off > Length - len, which cannot overflow the way off + len
        // can.
        if (off > b.Length - len) throw new ArgumentOutOfRangeException(nameof(len));
        return _r.Guard(() => ReadSegments(b.AsSpan(off, len)));
    }

    private int ReadSegments(Span<byte> b)
    {
        while (true)
        {
            // The state is tested before an empty span. A finished record therefore returns 0 or
            // throws even for a zero-length read.
            if (_state == Usable) return 0;
            if (_state == Unusable) throw new UnusableRecordException();
            if (b.IsEmpty) return 0;
            if (_segLeft > 0)
            {
                // The data is always added into the record hash,
                // even if the item is rejected later.
                int n = _r.ReadSome(b[..Math.Min(b.Length, _segLeft)]);
                _sha.AppendData(b[..n]);
                _segLeft -= n;
                BytesRead += n;
                return n;
            }
            int l = _r.ReadI32();
            // A zero length ends the data. The loop goes round again so the new state decides
            // between returning 0 and throwing.
            if (l == 0) { EndOfData(); continue; }
            // Since 0 means the end, a segment of length zero can never appear inside the data.
            if (l < 0 || l > VaultBackupFormat.SegmentMax)
                throw new DamagedBackupException("A record in the backup is damaged");
            _segLeft = l;
        }
    }

    private void EndOfData()
    {
        int flags = _r.ReadU8();
        Span<byte> check = stackalloc byte[VaultBackupFormat.ShaLen];
        _r.ReadExactly(check);
        if (flags is not (VaultBackupFormat.StatusUnusable or VaultBackupFormat.StatusOk))
            throw new DamagedBackupException("A record in the backup is damaged");
        // The record is usable only if the status is Ok, the hash matches (compared in fixed time)
        // and, when Size is stored, the byte count matches. For example, Size 100 with only 90
        // bytes and a matching hash still gives Unusable.
        bool ok = flags == VaultBackupFormat.StatusOk && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(check, _sha.GetHashAndReset())
             && (Meta.Size < 0 || BytesRead == Meta.Size);
        _state = ok ? Usable : Unusable;
        // The state is no longer Open, so the disposed hash is never reached again.
        _sha.Dispose();
    }

    /// <summary>
    /// A forward-only view of the body. Position reports BytesRead.
    /// </summary>
    private sealed class DataStream : Stream
    {
        private BackupEntry _entry;

        public DataStream(BackupEntry e)
        { _entry = e; }

        public override int Read(byte[] buffer, int offset, int count) => _entry.ReadData(buffer, offset, count);

        public override int Read(Span<byte> buffer)
        {
            // ReadData takes an array, so the span overload reads into a temporary array of the
            // same length, copies from it and then zeroes it.
            var t = new byte[buffer.Length];
            try
            {
                int n = _entry.ReadData(t);
                t.AsSpan(0, n).CopyTo(buffer);
                return n;
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(t);
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _entry.BytesRead; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
