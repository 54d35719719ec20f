using System.Text;
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Passwords;
using Belrivel.Passwords.Link;
using Belrivel.Passwords.Sync;
using Belrivel.Stubs;

namespace Belrivel.Tests.Passwords.Sync;

// The phone link through LinkService as the Vault page runs it (PageOpened, StartPairingAsync,
// Logins, UnpairAsync) and the Protection screen's Link item, against the stand-in Link API. The
// phone's side (phone_pair, phone_send) is the stand-in's own, sealed as the phone app seals it.
public class LinkTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task A_login_from_a_paired_phone_is_listed_and_unpairing_ends_the_pairing()
    {
        Assert.False(LinkIdentity.StoredExists);
        using var server = StubServer.Start(PasswordsServices.FreePort());
        var url = LinkApi.Url;
        var pairCount = Settings.Get<JsonNode?>(LinkService.PairCountKey, null);
        LinkApi.Url = server.LinkUrl;
        // What PasswordsFeature.ProtectionSources lists (the feature itself loads WPF).
        var protection = new LinkProtectionSource();
        async Task<string?> ProtectionTitle() => (await protection.CheckAsync(Ct)).SingleOrDefault()?.Title;
        Assert.Null(await ProtectionTitle());

        LinkService.PageOpened();
        try
        {
            await LinkService.StartPairingAsync(Ct);
            Assert.Equal("Belrivel Link: no phone paired", await ProtectionTitle());

            // The phone scans the QR code, claims the code and sends a login.
            var scanned = LinkPairing.Parse(LinkService.PairQr)!;
            var phone = new Dictionary<string, string> { ["phoneId"] = LinkCrypto.RandomB64u(16), ["phoneSecret"] = LinkCrypto.RandomB64u(32) };
            var pc = await LinkApi.PostAsync("phone_pair", new Dictionary<string, string>(phone) { ["code"] = scanned.RelayCode, ["phoneName"] = "Pixel" }, Ct);
            string pcId = (string)pc["pcId"]!, pcPub = (string)pc["pcPub"]!;
            Task<JsonObject> SendAsync()
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var (epk, iv, ct) = LinkCryptoV2.Seal(pcPub, pcId, phone["phoneId"], LinkCryptoV2.PairKey(scanned.Secret, pcId, pcPub),
                    Encoding.UTF8.GetBytes($$"""{"v":1,"type":"login","ts":{{now}},"t":"Mail","u":"ann","p":"s3cret!","w":"https://mail.example.com/login"}"""));
                return LinkApi.PostAsync("phone_send", new Dictionary<string, string>(phone) { ["pcId"] = pcId, ["epk"] = epk, ["iv"] = iv, ["ct"] = ct }, Ct);
            }
            await SendAsync();

            // The page's list shows it by the next poll, from a phone whose pairing key is now kept.
            for (var i = 0; i < 100 && LinkService.Logins.Count == 0; i++) await Task.Delay(50);
            var login = Assert.Single(LinkService.Logins);
            Assert.Equal(("Mail", "ann", "s3cret!", "https://mail.example.com/login", "Pixel"),
                (login.Title, login.Username, login.Password, login.Website, login.PhoneName));
            Assert.Equal(PhoneTrust.Verified, LinkService.TrustOf(phone["phoneId"]));
            Assert.Equal("Belrivel Link: phone paired", await ProtectionTitle());

            // Saved as the page saves it (LinkImport over the vault's items): a new login with the
            // site's host; the same login again changes nothing.
            var vault = new Dictionary<string, VaultItem>();
            var (dev, clock) = (LinkCrypto.RandomB64u(16), new SyncClock());
            var (saved, duplicate) = LinkImport.Save(vault, LinkImport.ToItem(login), dev, clock);
            Assert.False(duplicate);
            Assert.Equal(["mail.example.com"], saved.Domains);
            Assert.Same(saved, LinkImport.Save(vault, LinkImport.ToItem(login), dev, clock).Item);
            Assert.Single(vault);

            // Unpaired on the page: gone here and at the relay, so the phone can send no more.
            await LinkService.UnpairAsync(phone["phoneId"], Ct);
            Assert.Empty(LinkService.Pairs);
            Assert.Equal(PhoneTrust.Unconfirmed, LinkService.TrustOf(phone["phoneId"]));
            Assert.Equal("Belrivel Link: no phone paired", await ProtectionTitle());
            Assert.Equal("not_paired", (await Assert.ThrowsAsync<LinkApiException>(SendAsync)).Code);
        }
        finally
        {
            LinkService.PageClosed();
            await LinkService.ResetAsync(Ct);
            Secrets.Delete("link.phones");
            Settings.Set(LinkService.PairCountKey, pairCount);
            LinkApi.Url = url;
        }
    }
}
