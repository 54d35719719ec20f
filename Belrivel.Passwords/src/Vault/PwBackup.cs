/*
 * Encrypts and decrypts password backup files, and converts vault items to and from their JSON
 * payload. Seal derives a 32-byte key from the passphrase with PBKDF2-SHA256 over a random salt.
 * It encrypts with AES-GCM under fixed associated data and writes the format version, salt,
 * iteration count, nonce and ciphertext-plus-tag into a small JSON object. Open reverses this and
 * reports failures as BackupException reason codes. ExportJson produces the plaintext that Seal
 * takes, and ParseExport reads what Open returns. Lenient field readers turn bad values into empty
 * strings, zeros or empty lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault.Format;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// Thrown by <see cref="PwBackup.Open"/> under a short reason code
/// (wrong_passphrase / version / iterations / too_large / not_a_backup), so
/// the UI can show a sentence that fits instead of a crypto stack.
/// </summary>
public sealed class BackupException : Exception
{
    /// <summary>
    /// The reason code also becomes the exception message, so Message and Reason read the same.
    /// </summary>
    public BackupException(string reason, Exception? inner = null) : base(reason, inner)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

/// <summary>
/// The encrypted .aegixpw backup format and its payload: sealing and
/// opening the file, and writing and reading its JSON. The field readers
/// degrade (bad or missing values read as "no data"), so a damaged field
/// costs that field rather than the whole file.
/// </summary>
public static class PwBackup
{
    /// <summary>
    /// Seal writes this into every file, and Open rejects any file whose "v" differs from it.
    /// </summary>
    public const int Version = 1;             // current format
    /// <summary>
    /// Default PBKDF2 count for Seal. Open accepts stored counts from 10,000 to 10,000,000
    /// inclusive, so files sealed with other counts in that range still open.
    /// </summary>
    public const int Iterations = 310_000;
    public const int MinPassphrase = 10;

    /// <summary>
    /// Bound into every GCM tag. Changing these bytes makes every existing file fail to decrypt,
    /// and Open reports that as wrong_passphrase.
    /// </summary>
    private static readonly byte[] Aad = "aegixpw-v1"u8.ToArray();
    /// <summary>
    /// Relaxed escaping writes non-ASCII and HTML-sensitive characters unescaped. The result is
    /// still valid JSON for the parsers here.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Open compares against this before parsing, so a file over 20 MiB (20,971,520 bytes) never
    /// reaches the JSON parser.
    /// </summary>
    public const long MaxFileBytes = 20L * 1024 * 1024; // generous ceiling for the format
    public const string Extension = ".aegixpw";

    // ---------------- crypto ----------------

    public static byte[] DeriveKey(string pass, byte[] salt, int iterations)
    {
        // empty passphrase is never valid (defense in depth under the
        // UI check, which enforces MinPassphrase first).
        var passBytes = Encoding.UTF8.GetBytes(pass);
        // The check is on encoded bytes, and any non-empty string encodes to at least one byte, so
        // only "" is rejected here.
        if (passBytes.Length == 0) throw new ArgumentException("empty passphrase");
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                passBytes, salt, iterations, HashAlgorithmName.SHA256, outputLength: 32);
        }
        finally { CryptographicOperations.ZeroMemory(passBytes); }
    }

    /// <summary>Writes a backup file's raw bytes. salt/iv/iterations are
    /// injectable for the test-vector test; production passes nothing.</summary>
    public static byte[] Seal(byte[] plain, string pass,
                              int iterations = Iterations,
                              byte[]? salt = null, byte[]? iv = null)
    {
        // A fresh 16-byte salt and 12-byte nonce on each call mean that sealing the same payload
        // twice yields different files.
        salt ??= RandomNumberGenerator.GetBytes(16);
        iv ??= RandomNumberGenerator.GetBytes(12);
        var key = DeriveKey(pass, salt, iterations);
        // Layout is ciphertext the same length as the plaintext, then a 16-byte tag. For example,
        // a 100-byte payload gives 116 bytes, and Open splits them at 100.
        var cipher = new byte[plain.Length + 16];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(iv, plain, cipher.AsSpan(0, plain.Length),
                        cipher.AsSpan(plain.Length, 16), Aad);
        }
        finally { CryptographicOperations.ZeroMemory(key); }

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("v", Version);
            w.WriteString("salt", LinkCrypto.B64u(salt));
            w.WriteNumber("iter", iterations);
            w.WriteString("iv", LinkCrypto.B64u(iv));
            w.WriteString("ct", LinkCrypto.B64u(cipher));
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Returns the decrypted payload, or throws
    /// <see cref="BackupException"/> with a short reason code the UI can
    /// turn into a plain sentence.</summary>
    public static byte[] Open(byte[] file, string pass)
    {
        // Checked on the raw byte count, before any parsing work.
        if (file.Length > MaxFileBytes) throw new BackupException("too_large");

        int v, iterations;
        byte[] salt, iv, cipher;
        try
        {
            using var doc = JsonDocument.Parse(file);
            var root = doc.RootElement;
            // A missing or non-integer "v" or "iter" reads as 0. That then fails the version or
            // iterations check rather than producing not_a_backup.
            v = root.TryGetProperty("v", out var vEl) && vEl.TryGetInt32(out var vi) ? vi : 0;
            iterations = root.TryGetProperty("iter", out var iEl) && iEl.TryGetInt32(out var ii) ? ii : 0;
            // A missing field or a non-string value throws here, and the exception filter below
            // turns it into not_a_backup.
            salt = LinkCrypto.B64uDecode(root.GetProperty("salt").GetString()!);
            iv = LinkCrypto.B64uDecode(root.GetProperty("iv").GetString()!);
            cipher = LinkCrypto.B64uDecode(root.GetProperty("ct").GetString()!);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException or ArgumentException
            or NullReferenceException)
        {
            throw new BackupException("not_a_backup", ex);
        }

        if (v != Version) throw new BackupException("version");
        // Bounds the PBKDF2 work before it runs, so a file cannot demand an extreme iteration
        // count.
        if (iterations is < 10_000 or > 10_000_000) throw new BackupException("iterations");
        // AES-GCM needs exactly a 12-byte nonce, and the ciphertext must hold at least the 16-byte
        // tag. An empty payload seals to exactly 16 bytes and passes.
        if (iv.Length != 12 || cipher.Length < 16) throw new BackupException("not_a_backup");
        // Reported as a wrong passphrase rather than letting DeriveKey throw ArgumentException,
        // which callers would not expect from Open.
        if (pass.Length == 0) throw new BackupException("wrong_passphrase");

        var key = DeriveKey(pass, salt, iterations);
        // Plaintext length is the ciphertext length minus the tag. For example, 116 bytes gives
        // 100.
        var plain = new byte[cipher.Length - 16];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(iv, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length, 16),
                        plain, Aad);
        }
        catch (CryptographicException ex)
        {
            // GCM cannot tell a wrong key from altered bytes, so both surface as wrong_passphrase.
            throw new BackupException("wrong_passphrase", ex);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        // The key buffer is wiped, but the returned plaintext is not. It belongs to the caller.
        return plain;
    }

    // ---------------- payload ----------------

    public static byte[] ExportJson(IEnumerable<VaultItem> live)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteString("app", "belrivel");
            w.WriteString("kind", "passwords");
            w.WriteStartArray("entries");
            // Deleted items are left out of the export entirely.
            foreach (var x in live.Where(x => !x.Deleted))
            {
                w.WriteStartObject();
                w.WriteString("id", x.Id);
                w.WriteString("title", x.Title);
                w.WriteString("username", x.Username);
                w.WriteString("password", x.Password);
                w.WriteStartArray("packages");
                foreach (var p in x.Packages) w.WriteStringValue(p);
                w.WriteEndArray();
                w.WriteStartArray("domains");
                foreach (var d in x.Domains) w.WriteStringValue(d);
                w.WriteEndArray();
                w.WriteString("notes", x.Notes);
                w.WriteNumber("created", x.Created);
                w.WriteNumber("updated", x.Updated);
                // These three no longer live on VaultItem; the export
                // writes them as their "new entry" values so the file
                // stays importable.
                w.WriteNumber("lastUsed", 0);
                w.WriteNull("breached");
                w.WriteNumber("breachCheckedAt", 0);
                w.WriteStartArray("history");
                foreach (var h in x.History)
                {
                    w.WriteStartObject();
                    w.WriteString("password", h.Password);
                    w.WriteNumber("updated", h.Updated);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                // "tags" is omitted when empty. ParseExport reads an absent "tags" as an empty
                // array, so the round trip keeps the same value.
                if (x.Tags.Count > 0)
                {
                    w.WritePropertyName("tags");
                    VaultTags.WriteArray(w, x.Tags);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // ToArray copies the data. Zeroing the stream's whole buffer, including unused capacity,
        // keeps that copy of the plaintext from lingering.
        var bytes = ms.ToArray();
        CryptographicOperations.ZeroMemory(ms.GetBuffer());
        return bytes;
    }

    /// <summary>
    /// Reads the JSON that ExportJson writes. A non-object root or malformed JSON becomes
    /// not_a_backup, while a missing or non-array "entries" gives an empty list.
    /// </summary>
    public static List<VaultItem> ParseExport(byte[] plain)
    {
        var outItems = new List<VaultItem>();
        try
        {
            using var doc = JsonDocument.Parse(plain);
            var root = doc.RootElement;
            // Thrown directly inside the try block. The catch filter does not match
            // BackupException, so it propagates unchanged.
            if (root.ValueKind != JsonValueKind.Object) throw new BackupException("not_a_backup");
            if (!root.TryGetProperty("entries", out var arr) ||
                arr.ValueKind != JsonValueKind.Array) return outItems;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var id = Str(e, "id");
                // Entries whose id is blank after trimming are skipped. A kept id is stored
                // untrimmed.
                if (id.Trim().Length == 0) continue;
                var history = new List<PasswordHistoryEntry>();
                if (e.TryGetProperty("history", out var hArr) && hArr.ValueKind == JsonValueKind.Array)
                    foreach (var h in hArr.EnumerateArray())
                    {
                        if (h.ValueKind != JsonValueKind.Object) continue;
                        var hp = Str(h, "password");
                        // History rows without a non-empty password are dropped. A missing
                        // "updated" reads as 0.
                        if (hp is { Length: > 0 }) history.Add(new PasswordHistoryEntry(hp, Num(h, "updated")));
                    }
                outItems.Add(new VaultItem
                {
                    Id = id,
                    Title = Str(e, "title"),
                    Username = Str(e, "username"),
                    Password = Str(e, "password"),
                    Packages = List(e, "packages"),
                    Domains = List(e, "domains"),
                    Notes = Str(e, "notes"),
                    Created = Num(e, "created"),
                    Updated = Num(e, "updated"),
                    History = history,
                    Tags = e.TryGetProperty("tags", out var tArr) ? VaultTags.FromJson(tArr) : Array.Empty<string>(),
                });
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new BackupException("not_a_backup", ex);
        }
        return outItems;
    }

    /// <summary>
    /// Strings come back as stored. Numbers and booleans come back as their raw JSON text, for
    /// example 123 gives "123" and true gives "true". Null, objects, arrays and missing properties
    /// give "".
    /// </summary>
    private static string Str(JsonElement o, string name)
        => !o.TryGetProperty(name, out var el) ? "" :
           el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" :
           el.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
               ? el.GetRawText() : "";

    /// <summary>
    /// Integer numbers are read directly, and fractional ones are truncated through double, so 12.9
    /// gives 12. Numeric strings such as "42" are parsed. Everything else gives 0.
    /// </summary>
    private static long Num(JsonElement o, string name)
        => !o.TryGetProperty(name, out var el) ? 0 :
           el.ValueKind == JsonValueKind.Number
               ? (el.TryGetInt64(out var l) ? l : (long)el.GetDouble())
               : el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var s) ? s : 0;

    /// <summary>
    /// Returns an empty list when the property is missing or not an array. String items are
    /// trimmed, numbers keep their raw text, and other kinds or empty results are dropped.
    /// </summary>
    private static IReadOnlyList<string> List(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var x in el.EnumerateArray())
        {
            var s = x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim()
                : x.ValueKind == JsonValueKind.Number ? x.GetRawText() : "";
            if (s.Length > 0) list.Add(s);
        }
        return list;
    }
}
