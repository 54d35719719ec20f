using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belrivel.Core;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

/// <summary>Parsed vault.key document. Immutable; <see cref="Write"/> produces a new file.</summary>
public sealed record VaultKeyFile(
    string VaultId,
    byte[] PinSalt,
    int Iter,
    byte[] PinVerifier,
    string PhoneDev,
    string PhoneName,
    int Fails,
    long Until,
    IReadOnlyDictionary<string, string>? Wraps)
{
    // A hostile vault.key must not be a DoS vector; 10M covers any realistic calibration.
    public const int MinIter = 100_000;
    public const int MaxIter = 10_000_000;

    /// <summary>Name of the policy that demanded the full unlock. Empty when unlocked lazily.</summary>
    public string RekeyDue { get; init; } = "";

    /// <summary>Local mode: the daily pair is PIN plus device.</summary>
    public bool IsLocal { get; init; }

    /// <summary>"tpm" or "dpapi" (local mode only).</summary>
    public string DevBind { get; init; } = "";

    /// <summary>Device key material (local mode only).</summary>
    public string DevKey { get; init; } = "";

    /// <summary>Derived PIN key for the device pair. Empty on older files.</summary>
    public string PinKey { get; init; } = "";

    /// <summary>Persisted attempt state beyond the fail count.</summary>
    public long Wait { get; init; }
    public long Tick { get; init; }
    public long Boot { get; init; }

    /// <summary>True while the recovery code has not been confirmed.</summary>
    public bool CodeUnconfirmed { get; init; }

    /// <summary>Attempt state as a unit, so the store can rollback-adopt without rebuilding the file.</summary>
    public AttemptState Attempt => new AttemptState(Fails, Until, Wait, Tick, Boot);

    /// <summary>
    /// Replaces all five attempt fields together, so a rolled-back state never mixes with current
    /// values.
    /// </summary>
    public VaultKeyFile WithAttempt(AttemptState s) =>
        this with { Fails = s.Fails, Until = s.Until, Wait = s.Wait, Tick = s.Tick, Boot = s.Boot };

    /// <summary>True once the PIN+phone pair has been removed (two-factor mode only).</summary>
    public bool PhoneRemoved => !IsLocal && !Wraps!.ContainsKey("pin+phone");

    /// <summary>The pair used for daily unlock.</summary>
    public string DailyPair => IsLocal ? "pin+dev" : "pin+phone";

    /// <summary>Drop the phone half of the record, keep the recovery half.</summary>
    public VaultKeyFile WithoutPhone() => this with
    {
        PhoneDev = "", PhoneName = "",
        Wraps = new Dictionary<string, string>(StringComparer.Ordinal) { ["pin+rec"] = Wraps!["pin+rec"] },
    };

    public override string ToString() => "VaultKeyFile(" + VaultId + ")";

    /// <summary>
    /// Lower-case letters and underscores only, 1 to 32 characters.
    /// </summary>
    private static readonly Regex ReasonShape = new(@"^[a-z_]{1,32}$", RegexOptions.CultureInvariant);

    /// <summary>The key file at <paramref name="path"/>, or null when there is none. One that does not
    /// open for this account or does not parse is <c>key2_unreadable</c>; one that cannot be read
    /// right now is <c>read</c>.</summary>
    public static VaultKeyFile? Read(string path)
    {
        byte[] json;
        try { json = Secrets.Unprotect(File.ReadAllBytes(path)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("read", e); }
        catch (System.Security.Cryptography.CryptographicException e) { throw new VaultException("key2_unreadable", e); }
        try
        {
            var o = JsonNode.Parse(json) as JsonObject ?? throw new FormatException();
            return SyncRelay.Str(o, "mode") == "local" ? ReadLocal(o) : ReadPhone(o);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            throw new VaultException("key2_unreadable", e);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
    }

    // A phone file holds all three wraps, or once the phone was removed only PIN + recovery code
    // and no phone.
    private static VaultKeyFile ReadPhone(JsonObject o)
    {
        if (SyncRelay.Long(o, "v", 0) != 1) throw new FormatException();
        string vaultId = SyncRelay.Str(o, "vaultId") ?? "";
        byte[] salt = LinkCrypto.B64uDecode(SyncRelay.Str(o, "pinSalt"));
        int iter = (int)SyncRelay.Long(o, "iter", 0);
        byte[] verifier = LinkCrypto.B64uDecode(SyncRelay.Str(o, "pinVerifier"));
        string phoneDev = SyncRelay.Str(o, "phoneDev") ?? "";
        string phoneName = SyncRelay.Str(o, "phoneName") ?? "";

        var wraps = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o["wraps"] is JsonObject w)
            foreach (string pair in Vault2fCrypto.Pairs) { string? s = SyncRelay.Str(w, pair); if (!string.IsNullOrEmpty(s)) wraps[pair] = s; }
        bool removed = !wraps.ContainsKey("pin+phone");

        if (vaultId.Length != 22 || salt.Length != 16 || iter < MinIter || iter > MaxIter || verifier.Length != 16 ||
            !wraps.ContainsKey("pin+rec") || (removed ? wraps.Count != 1 : wraps.Count != 3 || phoneDev.Length != 22) ||
            phoneName.Length > 64)
            throw new FormatException();

        string rekeyDue = SyncRelay.Str(o, "rekeyDue") ?? "";
        if (rekeyDue.Length > 0 && !ReasonShape.IsMatch(rekeyDue)) rekeyDue = "unknown";

        return new VaultKeyFile(vaultId, salt, iter, verifier, phoneDev, phoneName,
            (int)SyncRelay.Long(o, "fails", 0), SyncRelay.Long(o, "until", 0), wraps)
        { RekeyDue = rekeyDue }.WithCommon(o);
    }

    // A local file with a short salt, a missing wrap or an unknown binding must not parse.
    private static VaultKeyFile ReadLocal(JsonObject o)
    {
        if (SyncRelay.Str(o, "mode") != "local") throw new FormatException();
        string vaultId = SyncRelay.Str(o, "vaultId") ?? "";
        byte[] salt = LinkCrypto.B64uDecode(SyncRelay.Str(o, "pinSalt"));
        int iter = (int)SyncRelay.Long(o, "iter", 0);
        string devBind = SyncRelay.Str(o, "devBind") ?? "";
        string devKey = SyncRelay.Str(o, "devKey") ?? "";
        string pinKey = SyncRelay.Str(o, "pinKey") ?? "";

        var wraps = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o["wraps"] is JsonObject w)
            foreach (string pair in Vault2fCrypto.LocalPairs) { string? s = SyncRelay.Str(w, pair); if (!string.IsNullOrEmpty(s)) wraps[pair] = s; }

        // Validation runs only after every field is read, so any missing or malformed field ends
        // in the same FormatException. A 16-byte salt is what this parser accepts, and all three
        // local wraps must be present, no more and no fewer.
        if (vaultId.Length != 22 || salt.Length != 16 || iter < MinIter || iter > MaxIter ||
            wraps.Count != 3 ||
            (devBind != "tpm" && devBind != "dpapi") ||
            devKey.Length is var l && (l > 4096 || l == 0) || pinKey.Length > 256)
            throw new FormatException();

        string rekeyDue = SyncRelay.Str(o, "rekeyDue") ?? "";
        // A reason that fails the shape check is kept as "unknown" rather than rejected, so a full
        // unlock is still demanded instead of the file failing to parse.
        if (rekeyDue.Length > 0 && !ReasonShape.IsMatch(rekeyDue)) rekeyDue = "unknown"; // future writer

        // Local files carry no PIN verifier or phone fields, so these stay empty. The remaining
        // attempt fields are filled in by WithCommon.
        return new VaultKeyFile(vaultId, salt, iter, Array.Empty<byte>(), "", "",
            (int)SyncRelay.Long(o, "fails", 0), SyncRelay.Long(o, "until", 0), wraps)
        { RekeyDue = rekeyDue, IsLocal = true, DevBind = devBind, DevKey = devKey, PinKey = pinKey }.WithCommon(o);
    }

    /// <summary>
    /// Wait, tick and boot default to 0 when absent. rcUnconfirmed counts only as a real JSON true;
    /// a string "true" or any other value reads as false.
    /// </summary>
    private VaultKeyFile WithCommon(JsonObject o) => this with
    {
        Wait = SyncRelay.Long(o, "wait", 0), Tick = SyncRelay.Long(o, "tick", 0), Boot = SyncRelay.Long(o, "boot", 0),
        CodeUnconfirmed = (o["rcUnconfirmed"] as JsonValue)?.TryGetValue<bool>(out var u) == true && u,
    };

    /// <summary>Write with the container's atomic semantics.</summary>
    public void Write(string path)
    {
        var wrapsJson = new JsonObject();
        // Only the pairs in the list for the mode are written, in that list's order. Any other key
        // in Wraps is dropped from the file.
        foreach (string pair in IsLocal ? Vault2fCrypto.LocalPairs : Vault2fCrypto.Pairs)
            if (Wraps!.TryGetValue(pair, out var b)) wrapsJson[pair] = b;
        JsonObject root = IsLocal
            ? new JsonObject
            {
                ["v"] = 2, ["mode"] = "local",
                ["vaultId"] = VaultId, ["pinSalt"] = LinkCrypto.B64u(PinSalt), ["iter"] = Iter,
                ["devBind"] = DevBind, ["devKey"] = DevKey, ["pinKey"] = PinKey,
                ["fails"] = Fails, ["until"] = Until, ["wraps"] = wrapsJson,
            }
            : new JsonObject
            {
                ["v"] = 1,
                ["vaultId"] = VaultId, ["pinSalt"] = LinkCrypto.B64u(PinSalt), ["iter"] = Iter,
                ["pinVerifier"] = LinkCrypto.B64u(PinVerifier), ["phoneDev"] = PhoneDev, ["phoneName"] = PhoneName,
                ["fails"] = Fails, ["until"] = Until, ["wraps"] = wrapsJson,
            };
        // Optional fields are written only when set.
        if (RekeyDue.Length > 0) root["rekeyDue"] = RekeyDue;
        // The three values are written together, or not at all when all are zero. A reader treats
        // an absent field as 0, so both forms read back the same.
        if (Wait != 0 || Tick != 0 || Boot != 0) { root["wait"] = Wait; root["tick"] = Tick; root["boot"] = Boot; }
        if (CodeUnconfirmed) root["rcUnconfirmed"] = true;
        // The plaintext JSON is zeroed in the finally block whether or not the write succeeds.
        // Only the protected bytes reach the disk.
        byte[] json = Encoding.UTF8.GetBytes(root.ToJsonString());
        // IO and permission failures come out as VaultException "write". Other exceptions, such as
        // those from Protect, pass through unwrapped.
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!); AtomicFile.Write(path, Secrets.Protect(json)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new VaultException("write", e); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>Build a fresh container. Every list is exactly three — no per-factor revocation.</summary>
    public static VaultKeyFile Build(string vaultId, byte[] pinSalt, int iter,
        ReadOnlySpan<byte> kPin, ReadOnlySpan<byte> kPhone, ReadOnlySpan<byte> rc16, ReadOnlySpan<byte> dek,
        string phoneDev, string phoneName)
    {
        // The recovery key is derived once, shared by both wraps that need it, and zeroed even if
        // a wrap throws.
        byte[] kRec = Vault2fCrypto.KRec(rc16);
        try
        {
            var wraps = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["pin+phone"] = Vault2fCrypto.WrapPair("pin+phone", kPin, kPhone, vaultId, dek),
                ["pin+rec"] = Vault2fCrypto.WrapPair("pin+rec", kPin, kRec, vaultId, dek),
                ["phone+rec"] = Vault2fCrypto.WrapPair("phone+rec", kPhone, kRec, vaultId, dek),
            };
            // A null name is treated as empty. After trimming, a name longer than 64 characters is
            // cut to its first 64.
            string name = (phoneName ?? "").Trim();
            if (name.Length > 64) name = name[..64];
            // Fails and Until start at 0 on a fresh container.
            return new VaultKeyFile(vaultId, pinSalt, iter, Vault2fCrypto.PinVerifier(kPin, vaultId),
                phoneDev, name, 0, 0, wraps);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kRec); }
    }

    /// <summary>Local container: three wraps where the daily pair is the device pair.</summary>
    public static VaultKeyFile BuildLocal(string vaultId, byte[] pinSalt, int iter,
        ReadOnlySpan<byte> kPin, ReadOnlySpan<byte> kDev, ReadOnlySpan<byte> rc16, ReadOnlySpan<byte> dek,
        string devBind, string devKey)
        => BuildLocal(vaultId, pinSalt, iter, kPin, kPin, kDev, rc16, dek, devBind, devKey, "");

    /// <summary><paramref name="kPinDev"/> wraps pin+dev, <paramref name="kDev"/> wraps
    /// pin+dev and dev+rec.</summary>
    public static VaultKeyFile BuildLocal(string vaultId, byte[] pinSalt, int iter,
        ReadOnlySpan<byte> kPin, ReadOnlySpan<byte> kPinDev, ReadOnlySpan<byte> kDev,
        ReadOnlySpan<byte> rc16, ReadOnlySpan<byte> dek,
        string devBind, string devKey, string pinKey)
    {
        byte[] kRec = Vault2fCrypto.KRec(rc16);
        try
        {
            // The local pin+dev wrap can use a separate PIN key; the shorter overload passes kPin
            // for both.
            return new VaultKeyFile(vaultId, pinSalt, iter, Array.Empty<byte>(), "", "", 0, 0,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["pin+dev"] = Vault2fCrypto.WrapPair("pin+dev", kPinDev, kDev, vaultId, dek),
                    ["pin+rec"] = Vault2fCrypto.WrapPair("pin+rec", kPin, kRec, vaultId, dek),
                    ["dev+rec"] = Vault2fCrypto.WrapPair("dev+rec", kDev, kRec, vaultId, dek),
                })
            { IsLocal = true, DevBind = devBind, DevKey = devKey, PinKey = pinKey };
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kRec); }
    }
}
