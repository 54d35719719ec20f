using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Stubs;
using Belrivel.Tests.Passwords.Sync;

namespace Belrivel.Tests.Core;

// Premium against the ledger's stand-in in stubs/, reached through the setting services.url,
// which no other test may read meanwhile (the feed cache test does).
[Collection("Services origin")]
public class PremiumLedgerTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Premium_joins_the_ledger_with_no_points_and_a_friends_code_earns_none()
    {
        string[] keys = [BelrivelHttp.SiteSetting, "pc.wallet", "pc.joined_at", "pc.balance", "pc.credits", "pc.synced_at", "pc.paid_day",
            "pc.ref_code", "pc.ref_code_pending", "pc.ref_sender_synced", "pc.ref_confirmed", "pc.ref_redeemed"];
        var restore = UserDataGuard.KeepSettings(keys);
        using var server = StubServer.Start(PasswordsServices.FreePort());
        try
        {
            foreach (var k in keys) Settings.Set<JsonNode?>(k, null);
            Settings.Set(BelrivelHttp.SiteSetting, server.SiteUrl);

            // The Premium page's Refresh: join, this PC's invite code registered, a sync.
            await Premium.RefreshAsync(Ct, force: true);
            Assert.True(Premium.IsJoined);
            Assert.NotNull(Premium.LastSynced);
            Assert.Equal(0, Premium.Balance);

            // A friend's PC registers its code, as Premium does for its own; this PC redeems it (the page's Redeem).
            var friend = "AEGIXPC-0A1B2C3D";
            await BelrivelHttp.PostJsonAsync(LedgerStub.Path, new { action = "register_code", app = Premium.App, device_id = new string('f', 32), code = friend }, Ct);
            Assert.Equal((false, "The code could not be used. Please try again later."), await Premium.RedeemAsync(friend, Ct));
            Assert.Equal(0, Premium.Balance);
            Assert.False(Premium.HasRedeemed);
        }
        finally { restore(); }
    }
}

[CollectionDefinition("Services origin", DisableParallelization = true)]
public class ServicesOriginCollection { }
