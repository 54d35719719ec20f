using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// The chunked encrypted stream ("AGXF") under a .aegixvault backup and each vault file.
/// Layout: "AGXF", version (1), chunk size (4, big-endian), wrapped key length (2) and the key
/// wrapped by an <see cref="IVaultKeyWrapper"/>; then records of a 4-byte length, whose top bit
/// marks the last one, followed by a box of <see cref="VaultCryptoCore.Seal"/>. Each box's
/// associated data is the header, the record's index (8) and the last flag (1), so records cannot
/// be reordered, swapped between streams or cut off unnoticed.
/// </summary>
internal static class Agxf
{
    public static readonly byte[] Magic = "AGXF"u8.ToArray();
    public const int Version = 1;
    public const int FixedLen = 4 + 1 + 4 + 2;
    public const int MaxChunk = 16 * 1024 * 1024;
    public const int MaxWrapped = 1024;
    public const uint LastFlag = 0x8000_0000;
    public const int Overhead = VaultCryptoCore.IvLen + VaultCryptoCore.TagLen;

    public static byte[] Aad(byte[] header, long index, bool last)
    {
        var aad = new byte[header.Length + 9];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(header.Length), index);
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }
}

/// <summary>
/// Encrypts what is written to it into <see cref="Agxf"/> records on the output, under a fresh
/// random key. <see cref="Finish"/> writes the last record; a stream disposed without it reads as
/// cut off. The output is left open.
/// </summary>
public sealed class AgxfWriter : Stream
{
    private readonly Stream _out;
    private readonly byte[] _header;
    private readonly byte[] _key;
    private readonly byte[] _buf;
    private readonly byte[] _len = new byte[4];
    private int _filled;
    private long _index, _written;
    private bool _finished, _disposed;

    public AgxfWriter(Stream output, IVaultKeyWrapper wrapper, int chunk)
    {
        if (chunk < 1 || chunk > Agxf.MaxChunk) throw new ArgumentOutOfRangeException(nameof(chunk));
        _out = output;
        _key = VaultCryptoCore.Random(VaultCryptoCore.KeyLen);
        byte[] wrapped = wrapper.Wrap(_key);
        if (wrapped.Length > Agxf.MaxWrapped) throw new ArgumentException("wrapped key too long");
        _header = new byte[Agxf.FixedLen + wrapped.Length];
        Agxf.Magic.CopyTo(_header, 0);
        _header[4] = Agxf.Version;
        BinaryPrimitives.WriteInt32BigEndian(_header.AsSpan(5), chunk);
        BinaryPrimitives.WriteUInt16BigEndian(_header.AsSpan(9), (ushort)wrapped.Length);
        wrapped.CopyTo(_header, Agxf.FixedLen);
        _buf = new byte[chunk];
        _out.Write(_header);
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) throw new InvalidOperationException("the stream is finished");
        while (!data.IsEmpty)
        {
            // A full chunk goes out only when more data follows, so the last record is the one
            // Finish writes.
            if (_filled == _buf.Length) Emit(false);
            int take = Math.Min(data.Length, _buf.Length - _filled);
            data[..take].CopyTo(_buf.AsSpan(_filled));
            _filled += take;
            _written += take;
            data = data[take..];
        }
    }

    /// <summary>Writes the last record; nothing may be written after it.</summary>
    public void Finish()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) return;
        Emit(true);
        _finished = true;
        _out.Flush();
    }

    private void Emit(bool last)
    {
        byte[] box = VaultCryptoCore.Seal(_key, _buf.AsSpan(0, _filled), Agxf.Aad(_header, _index, last));
        BinaryPrimitives.WriteUInt32BigEndian(_len, (uint)box.Length | (last ? Agxf.LastFlag : 0));
        _out.Write(_len);
        _out.Write(box);
        _index++;
        CryptographicOperations.ZeroMemory(_buf.AsSpan(0, _filled));
        _filled = 0;
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_disposed && !_finished;
    public override long Length => throw new NotSupportedException();
    /// <summary>The count of plain bytes written so far.</summary>
    public override long Position { get => _written; set => throw new NotSupportedException(); }
    public override void Flush() => _out.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            _disposed = true;
            CryptographicOperations.ZeroMemory(_key);
            CryptographicOperations.ZeroMemory(_buf);
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reads and checks an <see cref="Agxf"/> stream. The key is unwrapped in the constructor, and
/// whatever the wrapper throws there (a <see cref="WrongPassphraseException"/>, say) passes
/// through. A damaged, reordered, cut off or extended stream throws
/// <see cref="VaultFormatException"/> when it is read.
/// </summary>
public sealed class AgxfReadStream : Stream
{
    private readonly Stream _in;
    private readonly bool _ownsInput;
    private readonly byte[] _header;
    private readonly byte[] _key;
    private readonly int _chunk;
    private byte[] _plain = [];
    private int _pos;
    private long _index, _read;
    private bool _ended, _disposed;

    public AgxfReadStream(Stream input, IVaultKeyWrapper wrapper, bool ownsInput = false)
    {
        _in = input;
        _ownsInput = ownsInput;
        Span<byte> head = stackalloc byte[Agxf.FixedLen];
        if (Io.ReadUpTo(input, head) != head.Length || !head[..4].SequenceEqual(Agxf.Magic))
            throw new VaultFormatException("not an encrypted stream");
        if (head[4] != Agxf.Version) throw new VaultFormatException($"unsupported stream version {head[4]}");
        _chunk = BinaryPrimitives.ReadInt32BigEndian(head[5..]);
        int wrappedLen = BinaryPrimitives.ReadUInt16BigEndian(head[9..]);
        if (_chunk < 1 || _chunk > Agxf.MaxChunk || wrappedLen == 0 || wrappedLen > Agxf.MaxWrapped)
            throw new VaultFormatException("damaged stream header");
        _header = new byte[Agxf.FixedLen + wrappedLen];
        head.CopyTo(_header);
        if (Io.ReadUpTo(input, _header.AsSpan(Agxf.FixedLen)) != wrappedLen)
            throw new VaultFormatException("the stream ends too early");
        _key = wrapper.Unwrap(_header[Agxf.FixedLen..]);
        if (_key.Length != VaultCryptoCore.KeyLen)
        {
            CryptographicOperations.ZeroMemory(_key);
            throw new VaultFormatException("damaged stream key");
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (buffer.IsEmpty) return 0;
        // Empty records are allowed (the last one often is), so this loops until data or the end.
        while (_pos == _plain.Length)
        {
            if (_ended) return 0;
            NextRecord();
        }
        int n = Math.Min(buffer.Length, _plain.Length - _pos);
        _plain.AsSpan(_pos, n).CopyTo(buffer);
        _pos += n;
        _read += n;
        return n;
    }

    private void NextRecord()
    {
        Span<byte> len = stackalloc byte[4];
        if (Io.ReadUpTo(_in, len) != 4) throw new VaultFormatException("the stream ends too early");
        uint word = BinaryPrimitives.ReadUInt32BigEndian(len);
        bool last = (word & Agxf.LastFlag) != 0;
        long boxLen = word & ~Agxf.LastFlag;
        if (boxLen < Agxf.Overhead || boxLen > _chunk + Agxf.Overhead) throw new VaultFormatException("damaged stream record");
        var box = new byte[boxLen];
        if (Io.ReadUpTo(_in, box) != box.Length) throw new VaultFormatException("the stream ends too early");
        byte[] plain;
        try { plain = VaultCryptoCore.Open(_key, box, Agxf.Aad(_header, _index, last)); }
        catch (CryptographicException e) { throw new VaultFormatException("the stream was changed", e); }
        CryptographicOperations.ZeroMemory(_plain);
        _plain = plain;
        _pos = 0;
        _index++;
        if (!last) return;
        // Nothing may follow the last record.
        Span<byte> more = stackalloc byte[1];
        if (_in.Read(more) > 0) throw new VaultFormatException("unexpected data after the end of the stream");
        _ended = true;
    }

    public override bool CanRead => !_disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    /// <summary>The count of plain bytes read so far.</summary>
    public override long Position { get => _read; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            _disposed = true;
            CryptographicOperations.ZeroMemory(_key);
            CryptographicOperations.ZeroMemory(_plain);
            if (_ownsInput) _in.Dispose();
        }
        base.Dispose(disposing);
    }
}
