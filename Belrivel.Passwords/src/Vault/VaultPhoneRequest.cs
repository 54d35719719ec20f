using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

// The phone's answer to one challenge. KPhone is only set on a grant and is
// wiped when the reply is disposed.
public sealed record PhoneReply(PhoneReplyKind Kind, string Dev = "", SecretBytes? KPhone = null)
    : IDisposable
{
    public void Dispose() => KPhone?.Dispose();
}

// One phone challenge in flight. s and Kresp exist only here, and both are
// zeroed the moment we are done.
//
// The poll cursor is this instance's own: two sessions polling the same box
// each carry their own cursor and are deaf to each other, which is the point.
public sealed class VaultPhoneRequest : IDisposable
{
    /// <summary>
    /// The request lapses three minutes after it is built; WaitAsync then stops polling and reports
    /// Expired.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(3);

    // The default poll interval.
    public static readonly TimeSpan DefaultPoll = TimeSpan.FromSeconds(2);

    private readonly IVaultGroup _group;
    private readonly byte[] _s, _kresp;
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private readonly TimeSpan _poll;
    private long _after;

    internal VaultPhoneRequest(IVaultGroup group, string op, string vaultId, string pcName,
                               Func<long> now, Action<string> log, TimeSpan poll)
    {
        _group = group;
        Op = op;
        VaultId = vaultId;
        _now = now;
        _log = log;
        _poll = poll;
        // Not being paired fails here, before any secret is drawn or derived.
        var vsk = group.VskCopy() ?? throw new VaultException("not_paired");
        _s = RandomNumberGenerator.GetBytes(16);
        try
        {
            _kresp = VaultUnlockCrypto.Kresp(_s, vsk, op, vaultId);
        }
        finally
        {
            // The key copy is wiped even when the derivation throws, so it never outlives
            // construction.
            CryptographicOperations.ZeroMemory(vsk);
        }
        // Jid and QrLink both derive from the fresh 16-byte s, so each request gets its own
        // mailbox.
        Jid = VaultUnlockCrypto.Jid(_s);
        QrLink = VaultUnlockCrypto.QrLink(op, _s, vaultId, pcName);
        ExpiresAtMs = now() + (long)Ttl.TotalMilliseconds;
    }

    public string Op { get; }
    public string VaultId { get; }

    // The mailbox identity minted for this one request.
    public string Jid { get; }

    // The link the caller renders as a QR code for the phone.
    public string QrLink { get; }

    public long ExpiresAtMs { get; }
    public bool Expired => _now() >= ExpiresAtMs;

    // Poll until a valid answer arrives or the request lapses. devOk is the
    // check that the device which answered is one we paired with.
    // Transient transport errors retry; anything else ends the wait.
    public async Task<PhoneReply> WaitAsync(Func<string, CancellationToken, Task<bool>> devOk,
                                            CancellationToken ct)
    {
        while (!Expired)
        {
            JsonObject? r = null;
            // A transient relay error leaves r null, so this round reads no messages and falls
            // through to the delay and another poll.
            try { r = await _group.MailboxPollAsync(Jid, _after, ct).ConfigureAwait(false); }
            catch (SyncRelayException x) when (x.Transient) { _log("vault phone poll: " + x.Code); }

            foreach (var msg in (r?["msgs"] as JsonArray)?.OfType<JsonObject>()
                                ?? Enumerable.Empty<JsonObject>())
            {
                // The cursor advances past every message seen, including ones that fail Check, so
                // a bad body is never read again.
                _after = Math.Max(_after, SyncRelay.Long(msg, "id"));
                var got = Check(SyncRelay.Str(msg, "body"));
                if (got is null) continue;

                var (type, dev, w) = got.Value;
                if (type == "grant")
                {
                    // A grant that does not open under this request's Kresp is skipped, and the
                    // wait goes on for a real one.
                    var ks = VaultUnlockCrypto.OpenGrant(_kresp, Op, VaultId, w);
                    if (ks is null) { _log("vault phone: a grant that does not open was ignored"); continue; }
                    // Device membership is checked only after the grant opens, and the unwrapped
                    // key is wiped before a WrongPhone reply so it never leaves this method.
                    if (!await devOk(dev, ct).ConfigureAwait(false))
                    {
                        CryptographicOperations.ZeroMemory(ks);
                        return new PhoneReply(PhoneReplyKind.WrongPhone, Dev: dev);
                    }
                    return new PhoneReply(PhoneReplyKind.Granted, dev, new SecretBytes(ks));
                }
                // A denial is reported only when it comes from a paired device; otherwise it is
                // WrongPhone.
                if (!await devOk(dev, ct).ConfigureAwait(false))
                    return new PhoneReply(PhoneReplyKind.WrongPhone, Dev: dev);
                return new PhoneReply(PhoneReplyKind.Denied, dev);
            }
            // Rechecking here avoids one needless sleep past the deadline.
            if (Expired) break;
            await Task.Delay(_poll, ct).ConfigureAwait(false);
            r = null;
        }
        return new PhoneReply(PhoneReplyKind.Expired);
    }

    // One relayed body, judged. Three gates, in order of cost: seal, then
    // exactly the fields a grant or denial carries, then that the dev is
    // shaped like one and that it is this op's answer and not some other
    // request's.
    private (string Type, string Dev, string W)? Check(string? body)
    {
        var plain = VaultUnlockCrypto.Open(_s, body);
        if (plain is null) return null;
        JsonObject? msg;
        try { msg = JsonNode.Parse(plain) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }

        var type = SyncRelay.Str(msg, "type");
        var dev = SyncRelay.Str(msg, "dev") ?? "";
        // The op must match too, so an answer sealed for a different operation under the same s is
        // refused.
        if (type is not ("grant" or "deny")
            || SyncRelay.Str(msg, "op") != Op
            || dev.Length != 22 || !SyncCodec.IsValidId(dev))
            return null;
        return (type, dev, SyncRelay.Str(msg, "w"));
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_s);
        CryptographicOperations.ZeroMemory(_kresp);
    }
}
