using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrivel.Core;

namespace Belrivel.Passwords.Link;

/// <summary>
/// The PC’s Link identity: a P-256 keypair plus a 16-byte device id and a 32-byte pairing secret
/// (the QR’s `k`). Both persist as one DPAPI-sealed blob. The fingerprint is what both screens
/// show so the user can eyeball-compare before trusting a pairing.
/// </summary>
public sealed class LinkIdentity : IDisposable
{
    private const string SecretName = "link.identity";

    /// <summary>
    /// Decodes to exactly 16 bytes, which Load re-checks before trusting a stored blob.
    /// </summary>
    public string PcId { get; }        // base64url(16 random bytes)
    /// <summary>
    /// Decodes to exactly 32 bytes; a stored value of any other length makes Load return null.
    /// </summary>
    public string PcSecret { get; }    // base64url(32 random bytes) — the QR's k
    public string PubB64 { get; }      // base64url(raw uncompressed 65 bytes)
    /// <summary>
    /// Zero-padded so the code is always 10 digits, e.g. a hash starting 00 00 01 00 gives 00000
    /// 00256.
    /// </summary>
    public string Fingerprint { get; } // first 4 bytes of SHA-256(raw pub) as 10 decimal digits, split 5–5

    internal ECDiffieHellman Key { get; }

    private LinkIdentity(string pcId, string pcSecret, ECDiffieHellman key)
    {
        PcId = pcId;
        PcSecret = pcSecret;
        Key = key;
        PubB64 = LinkCrypto.B64u(LinkCrypto.RawPublic(key));
        Fingerprint = LinkCrypto.Fingerprint(PubB64);
    }

    /// <summary>
    /// Reading the sealed blob here can raise the credential prompt; use StoredExists to avoid it.
    /// </summary>
    public static bool Exists => Secrets.Load(SecretName) is not null;

    /// <summary>
    /// Whether an identity is STORED, without the Windows Hello / password prompt that
    /// <see cref="Exists"/> triggers (DPAPI gates the read behind the user credential — the
    /// "Unlock Data" dialog). A DPAPI-corrupt blob still counts as stored.
    /// </summary>
    public static bool StoredExists
    {
        get
        {
            try
            {
                // The file name must stay in step with the name Secrets.Save derives from
                // SecretName, or this check goes blind.
                return File.Exists(Path.Combine(AppPaths.For("secrets"), "link.identity.bin"));
            }
            catch
            {
                // Answering true errs toward "an identity may exist", so callers never assume a
                // fresh start they can't verify.
                return true; // unreadable path config — don't promise a fresh identity
            }
        }
    }

    /// <summary>Load the identity, or null if none exists / it can't be read (DPAPI blob, wrong key on this machine).</summary>
    public static LinkIdentity? Load()
    {
        var blob = Secrets.Load(SecretName);
        if (blob is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(blob);
            var root = doc.RootElement;
            var pcId = root.GetProperty("pcId").GetString()!;
            var pcSecret = root.GetProperty("pcSecret").GetString()!;
            // The private scalar is decoded into a buffer that is wiped right after the key import
            // below.
            var d = LinkCrypto.B64uDecode(root.GetProperty("d").GetString()!);
            var pub = LinkCrypto.B64uDecode(root.GetProperty("pub").GetString()!);

            // The stored pub is taken as 04 ‖ X ‖ Y; a shorter array throws on the slice and ends
            // in the catch as null.
            var key = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = d,
                Q = new ECPoint { X = pub[1..33], Y = pub[33..65] },
            });
            CryptographicOperations.ZeroMemory(d);

            // Lengths are checked after import, so a bad id or secret still yields null rather
            // than a half-built identity.
            if (LinkCrypto.B64uDecode(pcId).Length != 16 || LinkCrypto.B64uDecode(pcSecret).Length != 32)
                return null; // structurally wrong — treat as absent (a fresh identity will rotate the fingerprint)
            return new LinkIdentity(pcId, pcSecret, key);
        }
        catch (Exception ex)
        {
            // DPAPI-sealed to this machine/user: on a restored-from-backup copy the blob decrypts to
            // garbage. A null here makes LoadOrCreate mint a NEW identity → a new fingerprint → every
            // paired phone/advertiser is silently orphaned. Say why.
            Log.Write("link", "stored identity unreadable: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>Load, creating and persisting a fresh identity if none exists (or the blob is unreadable).</summary>
    public static LinkIdentity LoadOrCreate() => Load() ?? Create();

    public static LinkIdentity Create()
    {
        var key = LinkCrypto.NewKey();
        // The key is wrapped before export so PubB64 and the fingerprint come from the same key
        // that gets stored.
        var id = new LinkIdentity(LinkCrypto.RandomB64u(16), LinkCrypto.RandomB64u(32), key);

        var p = key.ExportParameters(true);
        var blob = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["pcId"] = id.PcId,
            ["pcSecret"] = id.PcSecret,
            ["d"] = LinkCrypto.B64u(p.D),
            ["pub"] = id.PubB64,
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        // Wiping p.D leaves the serialized copy in blob, which is wiped after it is saved.
        CryptographicOperations.ZeroMemory(p.D);
        Secrets.Save(SecretName, blob);
        // Zeroed only after Save has returned, because Save reads this buffer.
        CryptographicOperations.ZeroMemory(blob);
        Log.Write("link", "new PC identity created");
        return id;
    }

    /// <summary>Forget this PC — the next <see cref="LoadOrCreate"/> mints a new identity (same effect as un-pairing every phone).</summary>
    public static void Delete() => Secrets.Delete(SecretName);

    public void Dispose() => Key.Dispose();
}
