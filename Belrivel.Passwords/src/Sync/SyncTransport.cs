using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;

namespace Belrivel.Passwords.Sync;

/// <summary>
/// The recovery code. It is not guessable: 130 bits from the Crockford base-32 alphabet (no I, L, O, U,
/// so it reads aloud cleanly), grouped five at a time for display. Retyping accepts lower case
/// and the look-alikes.
///
/// Two derived things:
///   - the lookup id the desktops post as the recovery object's name, a one-way function of the
///     code and nothing else, and
///   - the wrapping key for the master key. PBKDF2 rather than HKDF only because this one is
///     human-retypeable and so has to be slow to brute-force.
/// </summary>
public static class SyncRecovery
{
    public const string Label = "belrivel-sync-recovery-v1";
    public const int Iterations = 310_000;

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Display form, 26 characters in dash-separated groups of five, the last group of six.</summary>
    public static string NewCode()
    {
        var sb = new StringBuilder(30);
        for (var i = 0; i < 26; i++)
        {
            // A dash goes before index 5, 10, 15 and 20 only; index 25 is excluded, so the last
            // group holds six characters and the display form is 30 characters, matching the
            // builder's capacity.
            if (i > 0 && i % 5 == 0 && i < 25) sb.Append('-');
            // GetInt32 draws uniformly over the 32 symbols, so each character carries 5 bits and
            // 26 of them give 130 bits.
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Canonicalise retyped input: upper-case, read I/L as 1 and O as 0, and drop dashes, spaces and tabs.
    /// Null when any other character is present or the length is not 26.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (input == null) return null;
        var sb = new StringBuilder(26);
        foreach (var raw in input.ToUpperInvariant())
        {
            switch (raw)
            {
                // Separators are skipped before the length check, so any grouping or none
                // normalises to the same 26 characters.
                case '-' or ' ' or '\t': continue;
                // Look-alikes are mapped before the alphabet check, because I, L and O are not in
                // the alphabet and would otherwise be rejected.
                case 'I' or 'L': sb.Append('1'); continue;
                case 'O': sb.Append('0'); continue;
            }
            // Anything outside the alphabet, U included, rejects the whole input rather than being
            // dropped.
            if (Alphabet.IndexOf(raw) < 0) return null;
            sb.Append(raw);
        }
        // The code's characters are all ASCII, so the character count equals the byte count fed to
        // the key derivations.
        return sb.Length == 26 ? sb.ToString() : null;
    }

    /// <summary>The recovery object's name: a function of the code and nothing else.</summary>
    public static string LookupId(string normalized) =>
        LinkCrypto.B64u(HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(normalized),
            16, Encoding.UTF8.GetBytes(Label), Encoding.UTF8.GetBytes("rid")));

    /// <summary>
    /// The salt is the fixed label, so the same code always yields the same key; the code's own 130
    /// bits must supply the uniqueness.
    /// </summary>
    private static byte[] Key(string normalized, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normalized),
            Encoding.UTF8.GetBytes(Label), iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The master key wrapped under the code, for that group. The AAD carries the group id, so a
    /// wrapped code from one group will not open in any other.
    /// </summary>
    public static string Wrap(string normalized, string groupId, ReadOnlySpan<byte> secret,
        int iterations = Iterations)
    {
        var key = Key(normalized, iterations);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            // Layout: 12-byte nonce, ciphertext the same length as the secret, then the 16-byte
            // tag. A 32-byte secret gives a 60-byte blob.
            var blob = new byte[12 + secret.Length + 16];
            nonce.CopyTo(blob, 0);
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(nonce, secret, blob.AsSpan(12, secret.Length),
                blob.AsSpan(12 + secret.Length, 16), Encoding.UTF8.GetBytes(Label + "|" + groupId));
            return LinkCrypto.B64u(blob);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>The master key. Throws <see cref="SyncFormatException"/> on a wrong code.</summary>
    public static byte[] Unwrap(string normalized, string groupId, string wrappedB64,
        int iterations = Iterations)
    {
        byte[] blob;
        try { blob = LinkCrypto.B64uDecode(wrappedB64); }
        catch (FormatException) { throw new SyncFormatException("malformed"); }
        // At least 12 + 1 + 16 = 29 bytes, so a secret of zero bytes is treated as malformed.
        if (blob.Length < 12 + 1 + 16) throw new SyncFormatException("malformed");

        var key = Key(normalized, iterations);
        // 28 is the nonce plus the tag; the remainder is the secret, as laid out by Wrap.
        var secret = new byte[blob.Length - 28];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, secret.Length),
                blob.AsSpan(12 + secret.Length, 16), secret, Encoding.UTF8.GetBytes(Label + "|" + groupId));
            return secret;
        }
        catch (CryptographicException)
        {
            // The buffer is cleared before it is dropped, so a failed decrypt leaves no partial
            // plaintext in it.
            CryptographicOperations.ZeroMemory(secret);
            throw new SyncFormatException("decrypt");   // wrong code, or a code for another group
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}

/// <summary>
/// Mapping an entry's raw URL onto a host and a registrable domain.
///
/// The dedupe key is (registrable domain, username). The public-suffix handling is deliberately
/// small: two-letter country codes under a common second level, plus a few listed two-level
/// suffixes. Everything else keeps its last two labels.
/// </summary>
public static class SyncDomains
{
    // A two-level public suffix's third label counts as the registrable domain.
    //   bbc.co.uk -> bbc.co.uk, not co.uk
    private static readonly HashSet<string> Sld = new(StringComparer.Ordinal)
    {
        "co", "com", "net", "org", "gov", "ac", "edu", "nic", "res", "gen", "firm", "ind", "ltd",
        "plc", "or", "ne", "go",
    };

    /// <summary>
    /// These two-level suffixes are matched whatever the top-level label's length, which lets
    /// three-letter and longer endings qualify where the Sld rule would not.
    /// </summary>
    public static readonly IReadOnlySet<string> PublicSuffixes = new HashSet<string>(StringComparer.Ordinal)
    {
        "bank.in", "fin.in", "mil.in", "nhs.uk", "police.uk", "sch.uk",
    };

    /// <summary>Host from a raw URL or a bare host; userinfo, port, path and case are dropped.</summary>
    public static string Host(string? urlOrHost)
    {
        var s = (urlOrHost ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return "";
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];
        // Path, query and fragment are cut before the userinfo step, so an '@' that appears only
        // in a path cannot move the host.
        s = Before(Before(Before(s, '/'), '?'), '#');
        var at = s.LastIndexOf('@');
        // The last '@' is used, so everything up to it counts as userinfo even if it contains more
        // '@' signs.
        if (at >= 0) s = s[(at + 1)..];
        // A bracketed literal is rejected here, before the port split, which would otherwise cut
        // it at its first colon.
        if (s.StartsWith('[')) return "";   // no IPv6 literals
        // The port is cut and trailing dots are trimmed, so "example.com.:443" gives
        // "example.com".
        s = Before(s, ':').TrimEnd('.');
        if (s.StartsWith("www.", StringComparison.Ordinal)) s = s[4..];
        // A single-label host such as "localhost" returns empty, which makes DedupeKey use its
        // fallbacks.
        if (s.Length == 0 || !s.Contains('.') || s.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '-')) return "";
        return s;
    }

    /// <summary>The registrable domain of a host. An IP literal is its own.</summary>
    public static string Registrable(string host)
    {
        var h = Host(host);
        if (h.Length == 0) return "";
        // Any all-digit dotted host, such as an IPv4 address, is returned whole rather than cut to
        // its last two labels.
        if (h.All(c => char.IsDigit(c) || c == '.')) return h;
        var parts = h.Split('.');
        if (parts.Length <= 2) return h;
        var tld = parts[^1];
        var second = parts[^2];
        // Example: "news.bbc.co.uk" has tld "uk" and second "co", so the result is "bbc.co.uk";
        // "a.b.example.com" gives "example.com".
        if ((tld.Length == 2 && Sld.Contains(second)) || PublicSuffixes.Contains(second + "." + tld))
            return string.Join('.', parts[^3..]);
        return string.Join('.', parts[^2..]);
    }

    /// <summary>
    /// The key two replicas agree on: registrable domain and username. When the entry has no usable
    /// URL it falls back to the app package, then to the title.
    /// </summary>
    public static string DedupeKey(VaultItem e)
    {
        var d = e.Domains.Count > 0 ? Registrable(e.Domains[0]) : "";
        // Only the first domain is considered; if it has no registrable form the first package is
        // used, then the lower-cased title.
        if (d.Length == 0) d = e.Packages.Count > 0 ? e.Packages[0] : e.Title.ToLowerInvariant();
        // A NUL separator keeps domain and username apart, so no pair of them can join into
        // another pair's key.
        return d + "\0" + e.Username.ToLowerInvariant();
    }

    private static string Before(string s, char c)
    {
        var i = s.IndexOf(c);
        return i < 0 ? s : s[..i];
    }
}

/// <summary>How a confirmed pairing ended on this side.</summary>
public enum SyncJoinResult { Granted, Joined, Aborted, Expired }

/// <summary>
/// The pairing ceremony, on either side.
///
/// The QR link and the typed code carry the same pairing secret, so the ceremony does not know or
/// care which was used. Each side posts its device id, platform and a fresh ephemeral key into a
/// mailbox derived from that secret; both derive a confirmation code from the ephemerals and the
/// transcript, and once it is confirmed one side grants the group key to the other.
/// </summary>
public sealed class SyncJoin : IDisposable
{
    private readonly SyncClient _client;
    private readonly byte[] _ps;
    private readonly SyncDeviceKey _me;
    private readonly string _jid;
    private readonly string _myEpk;
    private readonly ECDiffieHellman _eph = LinkCrypto.NewKey();
    private string? _m1, _m2, _peerEpk, _transcript;
    private bool _peerHasGroup;
    private int _peerLive;
    private long _after;
    private readonly List<System.Text.Json.Nodes.JsonObject> _later = new();

    internal SyncJoin(SyncClient client, bool initiator, byte[] ps, SyncDeviceKey me)
    {
        _client = client;
        IsInitiator = initiator;
        _ps = ps;
        _me = me;
        _jid = SyncJoinCrypto.MailboxId(ps);
        _myEpk = LinkCrypto.B64u(LinkCrypto.RawPublic(_eph));
        // Expiry is fixed when the object is built, so a slow poll loop cannot extend the pairing
        // window.
        ExpiresAt = DateTimeOffset.FromUnixTimeMilliseconds(client.Clock()) + SyncClient.PairingTtl;
        QrLink = SyncPairing.QrLink(ps, client.Options.DeviceName);
        TypedCode = SyncPairing.TypedCode(ps);
    }

    public bool IsInitiator { get; }
    public string QrLink { get; }
    public string TypedCode { get; }
    public DateTimeOffset ExpiresAt { get; }
    public string? PeerName { get; internal set; }
    public string? PeerPlatform { get; private set; }
    public string? PeerDevId { get; private set; }
    /// <summary>The confirmation code, null until the peer has been seen.</summary>
    public string? Code { get; private set; }
    public string? CodeDisplay => Code == null ? null : $"{Code[..3]} {Code[3..]}";

    private bool Expired => DateTimeOffset.FromUnixTimeMilliseconds(_client.Clock()) > ExpiresAt;

    private Task PostAsync(string message, CancellationToken ct) =>
        _client.MailboxPostAsync(_jid, SyncMailbox.Envelope(_ps, message), ct);

    private async Task<List<(string Raw, System.Text.Json.Nodes.JsonObject Msg)>> PollAsync(CancellationToken ct)
    {
        var resp = await _client.MailboxPollAsync(_jid, _after, ct).ConfigureAwait(false);
        var list = new List<(string, System.Text.Json.Nodes.JsonObject)>();
        foreach (var m in (resp["msgs"] as System.Text.Json.Nodes.JsonArray)?.OfType<System.Text.Json.Nodes.JsonObject>() ?? Enumerable.Empty<System.Text.Json.Nodes.JsonObject>())
        {
            // The cursor advances even for messages dropped below, so a bad post is not fetched
            // again on the next poll.
            _after = Math.Max(_after, SyncRelay.Long(m, "id"));
            var raw = SyncMailbox.Open(_ps, SyncRelay.Str(m, "body"));
            if (raw == null) continue;   // undecryptable, not necessarily hostile
            try
            {
                if (System.Text.Json.Nodes.JsonNode.Parse(raw) is System.Text.Json.Nodes.JsonObject o) list.Add((raw, o));
            }
            catch (System.Text.Json.JsonException) { /* malformed */ }
        }
        return list;
    }

    private Task DelayAsync(CancellationToken ct) => Task.Delay(_client.Options.MailboxPoll, ct);

    internal Task PostFirstAsync(CancellationToken ct)
    {
        _m1 = new System.Text.Json.Nodes.JsonObject
        {
            ["dev"] = _me.DevId, ["platform"] = _client.Options.Platform, ["epk"] = _myEpk,
        }.ToJsonString();
        return PostAsync(_m1, ct);
    }

    /// <summary>Wait until a device turns up, then surface the Code. False on timeout.</summary>
    public async Task<bool> WaitForPeerAsync(CancellationToken ct)
    {
        if (!IsInitiator) return Code != null;
        while (!Expired)
        {
            foreach (var (raw, m) in await PollAsync(ct).ConfigureAwait(false))
            {
                // The relay returns this side's own posts too; comparing raw text skips the first
                // post, and the device id skips later ones.
                if (raw == _m1) continue;                                  // our own first post
                if (SyncRelay.Str(m, "dev") == _me.DevId) continue;        // and our own reply
                if (SyncRelay.Str(m, "type") == "abort") return false;
                // Only the first device reply is taken; a second responder is ignored, so the
                // transcript stays fixed once the code is shown.
                if (_m2 == null && m["type"] == null && IsDevice(m))
                {
                    _m2 = raw;
                    _peerEpk = SyncRelay.Str(m, "epk");
                    PeerDevId = SyncRelay.Str(m, "dev");
                    PeerPlatform = SyncRelay.Str(m, "platform");
                    var model = (SyncRelay.Str(m, "model") ?? "").Trim();
                    // The peer chooses its model name, so it is trimmed and cut to 64 characters
                    // before display.
                    PeerName = model.Length > 64 ? model[..64] : model;
                    _peerHasGroup = SyncRelay.Bool(m, "hasGroup");
                    // Clamped so a peer-supplied count cannot overflow the cast or outbid every
                    // real count in ConfirmAsync.
                    _peerLive = (int)Math.Clamp(SyncRelay.Long(m, "liveCount"), 0, 100000);
                    MakeCode();
                    return true;
                }
                // A post that decrypts but is not a device message is noted, not dropped: a
                // keyed join can outrun this poll and its handover must still be read.
                if (m["type"] != null) _later.Add(m);
            }
            await DelayAsync(ct).ConfigureAwait(false);
        }
        return false;
    }

    private static bool IsDevice(System.Text.Json.Nodes.JsonObject o) =>
        SyncRelay.Str(o, "dev") is { Length: 22 }
        && SyncRelay.Str(o, "epk") is { Length: 87 } // base64url of 65 bytes, unpadded
        && SyncRelay.Str(o, "platform") is { Length: > 0 };

    private void MakeCode()
    {
        // The initiator's post comes first on both sides, so both compute the same transcript and
        // code.
        _transcript = SyncJoinCrypto.Transcript(Encoding.UTF8.GetBytes(_m1!), Encoding.UTF8.GetBytes(_m2!));
        Code = SyncJoinCrypto.ConfirmationCode(_eph, _peerEpk!, _ps, _transcript);
    }

    internal async Task AnswerAsync(CancellationToken ct)
    {
        // The loop polls at most four times, with a delay between tries, before giving up.
        for (var tries = 0; _m1 == null; tries++)
        {
            foreach (var (raw, m) in await PollAsync(ct).ConfigureAwait(false))
                if (_m1 == null && m["type"] == null && IsDevice(m) && SyncRelay.Str(m, "dev") != _me.DevId)
                {
                    _m1 = raw;
                    _peerEpk = SyncRelay.Str(m, "epk");
                    PeerDevId = SyncRelay.Str(m, "dev");
                    PeerPlatform = SyncRelay.Str(m, "platform");
                }
            if (_m1 != null) break;
            if (tries >= 3) throw new SyncRelayException("pairing_not_found");
            await DelayAsync(ct).ConfigureAwait(false);
        }
        var (hasGroup, live) = _client.GroupFacts();
        _m2 = new System.Text.Json.Nodes.JsonObject
        {
            ["dev"] = _me.DevId, ["platform"] = _client.Options.Platform, ["epk"] = _myEpk,
            ["model"] = _client.Options.DeviceName, ["hasGroup"] = hasGroup, ["liveCount"] = live,
        }.ToJsonString();
        await PostAsync(_m2, ct).ConfigureAwait(false);
        MakeCode();
    }

    /// <summary>
    /// The initiator decides who grants: it grants itself when it has a group and the peer has none,
    /// or when both are alike there and it holds more live entries; otherwise it answers ok and the
    /// peer grants. Whoever has a group makes the one-way grant, so two fresh devices never argue over it.
    /// </summary>
    public async Task<SyncJoinResult> ConfirmAsync(CancellationToken ct)
    {
        if (Code == null || _peerEpk == null || _transcript == null) throw new InvalidOperationException("no peer yet");

        if (IsInitiator)
        {
            var (hasGroup, live) = _client.GroupFacts();
            // When both sides have the same group state and equal live counts, neither branch
            // grants; the initiator posts ok and the peer grants.
            if ((hasGroup && !_peerHasGroup) || (hasGroup == _peerHasGroup && live > _peerLive))
            {
                await GrantAsync(ct).ConfigureAwait(false);
                return SyncJoinResult.Granted;
            }
            await PostAsync(new System.Text.Json.Nodes.JsonObject { ["type"] = "ok", ["dev"] = _me.DevId }.ToJsonString(), ct).ConfigureAwait(false);
        }

        while (true)
        {
            // Messages noted while waiting for the peer are handled first, so a grant that arrived
            // early is not lost.
            var held = _later.ToList(); _later.Clear();
            held.AddRange((await PollAsync(ct).ConfigureAwait(false)).Select(x => x.Msg));
            foreach (var o in held)
            {
                // Only posts from the device that formed the transcript are acted on.
                if (SyncRelay.Str(o, "dev") != PeerDevId) continue;
                switch (SyncRelay.Str(o, "type"))
                {
                    case "abort": return SyncJoinResult.Aborted;
                    case "grant":
                        var grant = SyncJoinCrypto.Unwrap(_eph, _peerEpk, _ps, _transcript, SyncRelay.Str(o, "wrap") ?? "");
                        await _client.JoinGroupAsync(_me, grant, ct).ConfigureAwait(false);
                        // The sync is retried up to 15 times, 4 seconds apart, while the join is
                        // still pending; the result is Joined either way.
                        for (var i = 0; i < 15; i++)
                        {
                            await _client.SyncNowAsync(true, ct).ConfigureAwait(false);
                            if (!_client.JoinPending) break;
                            await Task.Delay(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
                        }
                        return SyncJoinResult.Joined;
                    case "ok":
                        // An initiator that posted ok ignores ok messages, so two initiators
                        // cannot keep passing the grant back and forth.
                        if (IsInitiator) continue;
                        await GrantAsync(ct).ConfigureAwait(false);
                        return SyncJoinResult.Granted;
                }
            }
            if (Expired) return SyncJoinResult.Expired;
            await DelayAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task GrantAsync(CancellationToken ct)
    {
        var grant = await _client.MakeGrantAsync(_me, ct).ConfigureAwait(false);
        try
        {
            var wrap = SyncJoinCrypto.Wrap(_eph, _peerEpk!, _ps, _transcript!, grant);
            await PostAsync(new System.Text.Json.Nodes.JsonObject { ["type"] = "grant", ["dev"] = _me.DevId, ["wrap"] = wrap }.ToJsonString(), ct).ConfigureAwait(false);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(grant); }
        // Listeners are notified only after the post succeeds.
        _client.RaiseChanged();
    }

    public async Task<bool> WaitForJoinAsync(TimeSpan max, CancellationToken ct)
    {
        var until = _client.Clock() + (long)max.TotalMilliseconds;
        while (_client.Clock() < until)
        {
            if ((await _client.RefreshDevicesAsync(ct).ConfigureAwait(false)).Any(d => d.DevId == PeerDevId))
            {
                await _client.SyncNowAsync(true, ct).ConfigureAwait(false);
                return true;
            }
            await DelayAsync(ct).ConfigureAwait(false);
        }
        return false;
    }

    public async Task AbortAsync(CancellationToken ct)
    {
        try { await PostAsync(new System.Text.Json.Nodes.JsonObject { ["type"] = "abort", ["dev"] = _me.DevId }.ToJsonString(), ct).ConfigureAwait(false); }
        catch (SyncRelayException) { /* best effort */ }
    }

    public void Dispose()
    {
        _eph.Dispose();
        // The pairing secret array is cleared here, so the caller must not reuse the array it
        // passed in.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(_ps);
    }
}
