using System.Text;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belrivel.Passwords.Vault.Format;

/// <summary>
/// Created and Updated are written and read back as 64-bit numbers; the codec does not interpret
/// them.
/// </summary>
public sealed record VaultNote(string Id, string Title, string Body, long Created, long Updated)
{
    public const string Untitled = "Untitled note";

    // At most this many characters of a body line are shown as the title.
    public const int DisplayMax = 60;

    // The Body keeps whatever line breaks the text was typed with, so all three are split on.
    private static readonly string[] LineBreaks = ["\r\n", "\n", "\r"];

    /// <summary>
    /// The title that the notes screen shows: the Title, and if that is empty the
    /// first non-empty line of the Body (so the note is not listed as "Untitled note"),
    /// and if the note is truly empty the shared placeholder <see cref="Untitled"/>.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            string t = Title.Trim();
            if (t.Length > 0) return t;
            foreach (var l in Body.Split(LineBreaks, StringSplitOptions.None))
            {
                string line = l.Trim();
                if (line.Length > 0) return Clip(line, DisplayMax);
            }
            return Untitled;
        }
    }

    /// <summary>
    /// Shortens so that it does not show more than <paramref name="max"/> characters. If the clipping point
    /// cuts a surrogate pair in two, it is moved before the pair: the other half of the pair would
    /// show a box.
    /// </summary>
    internal static string Clip(string s, int max)
    {
        // Strings that already fit are returned unchanged, without trimming.
        if (s.Length <= max) return s;
        int at = max;
        // Only the character before the cut is checked.
        if (at > 0 && char.IsHighSurrogate(s[at - 1])) at--;
        return s[..at].TrimEnd();
    }
}

public static class VaultNotesCodec
{
    public const string Magic = "AGXN";
    public const int Version = 1;

    // Max byte size of one text. If the file is in any way crooked or from someone else, we will not reserve memory for it just like that.
    public const int MaxStringBytes = 4 * 1024 * 1024;

    // Max number of notes: without it the reader would reserve a list as large as any count the file states.
    public const int MaxNotes = 100_000;

    // The lightest note is three empty texts: 3·4 (lengths) + 2·8 (timestamps).
    private const int MinNoteBytes = (3 * 4) + 16;

    private static readonly byte[] MagicBytes = "AGXN"u8.ToArray();

    /// <summary>
    /// Layout: "AGXN", a 32-bit version, a 32-bit count, then for each note three length-prefixed
    /// UTF-8 texts and two 64-bit timestamps, all big-endian.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<VaultNote> notes)
    {
        if (notes.Count > MaxNotes) throw new ArgumentException($"too many notes: {notes.Count} (max {MaxNotes})");
        // The starting capacity is only a guess: 12 header bytes and about 64 bytes for each note.
        using var ms = new MemoryStream(12 + (notes.Count * 64));
        Span<byte> tmp = stackalloc byte[8];
        ms.Write(MagicBytes);
        BinaryPrimitives.WriteInt32BigEndian(tmp, Version); ms.Write(tmp[..4]);
        BinaryPrimitives.WriteInt32BigEndian(tmp, notes.Count); ms.Write(tmp[..4]);
        foreach (var n in notes)
        {
            WriteString(ms, n.Id); WriteString(ms, n.Title); WriteString(ms, n.Body);
            BinaryPrimitives.WriteInt64BigEndian(tmp, n.Created); ms.Write(tmp);
            BinaryPrimitives.WriteInt64BigEndian(tmp, n.Updated); ms.Write(tmp);
        }
        return ms.ToArray();
    }

    public static List<VaultNote> Decode(byte[] b)
    {
        int p = 0;
        // The header alone is 12 bytes: the magic, the version and the count.
        if (b.Length < 12) throw new FormatException("truncated notes data");
        if (!b.AsSpan(0, 4).SequenceEqual(MagicBytes)) throw new FormatException("not an Belrivel notes file");
        p = 4;
        int v = ReadInt(b, ref p);
        if (v != Version) throw new FormatException($"unsupported notes version {v}");
        int n = ReadInt(b, ref p);
        if (n < 0 || n > MaxNotes) throw new FormatException($"bad note count {n}");
        // Verify that the reported number is even able to fit before it is reserved: MinNoteBytes is
        // the smallest possible note, so anything larger than that is a lie.
        if ((long)n * MinNoteBytes > b.Length - p) throw new FormatException("truncated notes data");
        var list = new List<VaultNote>(n);
        for (int k = 0; k < n; k++)
        {
            var id = ReadString(b, ref p);
            var title = ReadString(b, ref p);
            var body = ReadString(b, ref p);
            long created = ReadLong(b, ref p);
            long updated = ReadLong(b, ref p);
            list.Add(new VaultNote(id, title, body, created, updated));
        }
        // Bytes left over after the stated count of notes make the data invalid.
        if (p != b.Length) throw new FormatException("trailing bytes after the last note");
        return list;
    }

    private static void WriteString(MemoryStream ms, string s)
    {
        // An unpaired surrogate is written as "?", so such a text does not come back exactly as it
        // went in.
        var bytes = JavaText.Utf8.GetBytes(s);
        if (bytes.Length > MaxStringBytes)
            throw new ArgumentException($"string too long: {bytes.Length} bytes (max {MaxStringBytes})");
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(tmp, bytes.Length); ms.Write(tmp);
        ms.Write(bytes);
    }

    private static int ReadInt(byte[] b, ref int p)
    {
        if (b.Length - p < 4) throw new FormatException("truncated notes data");
        int v = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(p, 4)); p += 4; return v;
    }

    private static long ReadLong(byte[] b, ref int p)
    {
        if (b.Length - p < 8) throw new FormatException("truncated notes data");
        long v = BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(p, 8)); p += 8; return v;
    }

    private static string ReadString(byte[] b, ref int p)
    {
        int len = ReadInt(b, ref p);
        if (len < 0 || len > MaxStringBytes) throw new FormatException($"bad string length {len}");
        // The length is compared with what is left rather than by adding it to p, so large values
        // cannot overflow.
        if (len > b.Length - p) throw new FormatException("truncated notes data");
        string s;
        try
        {
            s = JavaText.Strict.GetString(b, p, len);
        }
        catch (DecoderFallbackException e)
        {
            throw new FormatException("unreadable notes data: invalid UTF-8", e);
        }
        p += len;
        return s;
    }
}
