using System.Security.Cryptography;
using System.Text;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;
using Belrivel.Stubs;

namespace Belrivel.Tests.Passwords.Sync;

// The phone link through LinkApi, LinkPairing, LinkCryptoV2, LinkReceive and LinkImport against the
// stand-in in stubs/. LinkService itself keeps its identity and phone book through DPAPI (Secrets):
// not on Linux, so its own steps (HandleMessageCore building the ReceivedLogin) are read, not run.
public class LinkTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task A_login_sealed_by_a_paired_phone_arrives_and_saves_into_the_vault()
    {
        using var server = StubServer.Start(SyncRelayTests.FreePort());
        LinkApi.Url = server.LinkUrl;

        // The PC, as LinkService.EnsureReadyAsync and StartPairingAsync run it.
        using var pcKey = LinkCrypto.NewKey();
        string pcId = LinkCrypto.RandomB64u(16), pcSecret = LinkCrypto.RandomB64u(32), pub = LinkCrypto.B64u(LinkCrypto.RawPublic(pcKey));
        var auth = new Dictionary<string, string> { ["pcId"] = pcId, ["pcSecret"] = pcSecret };
        await LinkApi.PostAsync("pc_register", new Dictionary<string, string>(auth) { ["pcPub"] = pub, ["name"] = LinkService.PcName }, Ct);
        var start = await LinkApi.PostAsync("pair_start", auth, Ct);
        var code = (string)start["code"]!;
        var kPair = RandomNumberGenerator.GetBytes(16);
        var pending = new LinkPending(LinkCryptoV2.PairKey(kPair, pcId, pub), DateTime.UtcNow.AddMinutes(10));
        var qr = LinkPairing.QrLink(code, kPair, pub, LinkService.PcName);

        // The phone scans the QR code, claims the code and sends a login.
        var scanned = LinkPairing.Parse(qr)!;
        string phoneId = LinkCrypto.RandomB64u(16), phoneSecret = LinkCrypto.RandomB64u(32);
        var paired = await LinkApi.PostAsync("phone_pair", new Dictionary<string, string>
        {
            ["code"] = scanned.RelayCode, ["phoneId"] = phoneId, ["phoneSecret"] = phoneSecret, ["phoneName"] = "Pixel",
        }, Ct);
        var pcPub = (string)paired["pcPub"]!;
        Assert.True(LinkPairing.Verify(scanned, pcId, pcPub));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var (epk, iv, ct) = LinkCryptoV2.Seal(pcPub, (string)paired["pcId"]!, phoneId, LinkCryptoV2.PairKey(scanned.Secret, pcId, pcPub),
            Encoding.UTF8.GetBytes($$"""{"v":1,"type":"login","ts":{{now}},"t":"Mail","u":"ann","p":"s3cret!","w":"https://mail.example.com/login"}"""));
        await LinkApi.PostAsync("phone_send", new Dictionary<string, string>
        {
            ["pcId"] = pcId, ["phoneId"] = phoneId, ["phoneSecret"] = phoneSecret, ["epk"] = epk, ["iv"] = iv, ["ct"] = ct,
        }, Ct);

        // The PC's poll lists the phone and hands over the message once; the pending pairing key opens it.
        var poll = await LinkApi.PostAsync("pc_poll", auth, Ct);
        Assert.Equal(phoneId, (string)poll["pairs"]![0]!["phoneId"]!);
        var m = poll["msgs"]!.AsArray().Single()!;
        Assert.Equal(phoneId, (string)m["phoneId"]!);
        var (msg, path) = LinkReceive.Open(LinkPhoneBook.NewEmpty(), pending, DateTime.UtcNow, pcKey, pcId, phoneId,
            (string)m["epk"]!, (string)m["iv"]!, (string)m["ct"]!);
        Assert.Equal(LinkPath.PendingV2, path);
        Assert.Empty((await LinkApi.PostAsync("pc_poll", auth, Ct))["msgs"]!.AsArray());

        // Saved into the vault (LinkImport): a new login with the site's host; the same login again changes nothing.
        var item = LinkImport.ToItem(msg);
        Assert.Equal(("Mail", "ann", "s3cret!"), (item.Title, item.Username, item.Password));
        Assert.Equal(["mail.example.com"], item.Domains);
        var vault = new Dictionary<string, VaultItem>();
        var dev = LinkCrypto.RandomB64u(16);
        var clock = new SyncClock();
        var (saved, dup) = LinkImport.Save(vault, item, dev, clock);
        Assert.False(dup);
        Assert.Same(saved, LinkImport.Save(vault, LinkImport.ToItem(msg), dev, clock).Item);
        Assert.Single(vault);

        // A wrong PC secret is refused as LinkService's loop handles it.
        var bad = await Assert.ThrowsAsync<LinkApiException>(() =>
            LinkApi.PostAsync("pc_poll", new Dictionary<string, string>(auth) { ["pcSecret"] = LinkCrypto.RandomB64u(32) }, Ct));
        Assert.Equal("bad_secret", bad.Code);
    }
}
