/*
 * Tests the scam-alert radar. ScamRadar.Parse turns a feed JSON object into a RadarFeed, keeping
 * only valid alerts with normalised fields. The inbox calls (Visible by region, Filtered by
 * severity and channel, Unread, Saved) read user settings that these tests change. Those settings
 * are saved with UserDataGuard.KeepSettings and restored in finally. Alert ids carry a random tag,
 * so read and saved ids left from earlier runs cannot match. The last test writes the cached feed
 * file and drives TickAsync to check notifications.
 */
using System.Text.Json.Nodes;
using Belrivel.Core;
using Belrivel.Shield.Radar;
using Belrivel.Tests.Core;

namespace Belrivel.Tests.Shield;

public class ScamRadarTests
{
    /// <summary>
    /// Builds a feed with four valid alerts and three that must be dropped: a repeated id, an empty
    /// id and an empty title. The tag prefixes every id, so each test has its own.
    /// </summary>
    private static RadarFeed Feed(string tag) => ScamRadar.Parse((JsonObject)JsonNode.Parse($$"""
        {"version":3,"updated":"2026-12-01","alerts":[
          {"id":"{{tag}}-mh","title":"Fake power bill SMS","since":"2026-11-20","regions":["in-mh"],"severity":"HIGH","channel":"SMS","summary":"Texts say the power is cut tonight. Pay now.","source":"https://example.org/report"},
          {"id":"{{tag}}-ka","title":"Bus ticket refund call","since":"2026-11-25","regions":["IN-KA"],"severity":"medium","channel":"call"},
          {"id":"{{tag}}-in","title":"KYC expiry link","since":"2026-11-22","channel":"sms","severity":"urgent","source":"javascript:alert(1)"},
          {"id":"{{tag}}-ww","title":"Fake parcel fee","since":"bad date","regions":["WW"],"severity":"low","channel":"carrier pigeon"},
          {"id":"{{tag}}-in","title":"Duplicate id"},
          {"id":"","title":"No id"},
          {"id":"{{tag}}-x","title":""}]}
        """)!);

    [Fact]
    public void Feed_parse_keeps_valid_alerts_and_normalises_their_fields()
    {
        // Of two alerts with the same id only the first is kept, and the JSON order is preserved.
        var f = Feed("p");
        Assert.Equal((3, "2026-12-01"), (f.Version, f.Updated));
        Assert.Equal(["p-mh", "p-ka", "p-in", "p-ww"], f.Alerts.Select(a => a.Id));
        var mh = f.Alerts[0];
        // Regions are upper-cased, severity and channel are lower-cased, and an https source is
        // kept.
        Assert.Equal(["IN-MH"], mh.Regions);
        Assert.Equal(("high", "sms", "https://example.org/report"), (mh.Severity, mh.Channel, mh.Source));
        Assert.Equal(new DateTime(2026, 11, 20), mh.SinceDate);
        // An alert with no regions becomes nationwide (IN). The unknown severity "urgent" falls
        // back to low, and a javascript: source is dropped to null.
        var nation = f.Alerts[2];
        Assert.Equal(["IN"], nation.Regions);
        Assert.Equal(("low", null), (nation.Severity, nation.Source));
        // A since date that cannot be parsed becomes DateTime.MinValue instead of failing the
        // parse.
        Assert.Equal(DateTime.MinValue, f.Alerts[3].SinceDate);
    }

    [Fact]
    public void Inbox_shows_the_users_region_through_the_filter_with_read_and_saved_state()
    {
        var tag = "t" + Guid.NewGuid().ToString("N")[..8];
        var f = Feed(tag);
        var restore = UserDataGuard.KeepSettings("radar.region", "radar.read", "radar.saved", "radar.filter_sev_off", "radar.filter_chan_off");
        try
        {
            // The region setter upper-cases its input. A state region sees the nationwide alert,
            // its own alert and the worldwide WW one but not another state's. The expected order
            // matches newest since date first, which puts the undated WW alert last.
            ScamRadar.Region = "in-mh";
            Assert.Equal("IN-MH", ScamRadar.Region);
            Assert.Equal([tag + "-in", tag + "-mh", tag + "-ww"], ScamRadar.Visible(f).Select(a => a.Id));
            // Region WW shows only the worldwide alert, while Nationwide shows all four.
            ScamRadar.Region = "WW";
            Assert.Equal([tag + "-ww"], ScamRadar.Visible(f).Select(a => a.Id));
            ScamRadar.Region = ScamRadar.Nationwide;
            Assert.Equal(4, ScamRadar.Visible(f).Count);

            // With low severity and the call channel switched off, only mh is left: ka is a call,
            // and in and ww are low.
            ScamRadar.SetSevOn("low", false);
            ScamRadar.SetChanOn("call", false);
            Assert.True(ScamRadar.FilterActive);
            Assert.Equal([tag + "-mh"], ScamRadar.Filtered(f).Select(a => a.Id));
            ScamRadar.ResetFilter();
            // A channel outside the catalogue always passes.
            ScamRadar.SetChanOn("sms", false);
            // Turning sms off removes mh and in. ka is a call and ww's channel is outside the
            // catalogue, so both remain.
            Assert.Equal([tag + "-ka", tag + "-ww"], ScamRadar.Filtered(f).Select(a => a.Id));
            ScamRadar.ResetFilter();

            // MarkRead returns true only when the id was not already read.
            Assert.True(ScamRadar.MarkRead(tag + "-ka"));
            Assert.False(ScamRadar.MarkRead(tag + "-ka"));
            Assert.DoesNotContain(ScamRadar.Unread(f), a => a.Id == tag + "-ka");
            // After the reset the filtered list holds all four alerts, so MarkAllRead over it
            // leaves nothing unread.
            ScamRadar.MarkAllRead(ScamRadar.Filtered(f));
            Assert.Empty(ScamRadar.Unread(f));

            // ToggleSaved returns the new saved state: true on the first call and false on the
            // second, which empties Saved again.
            Assert.True(ScamRadar.ToggleSaved(tag + "-ww"));
            Assert.Equal([tag + "-ww"], ScamRadar.Saved(f).Select(a => a.Id));
            Assert.False(ScamRadar.ToggleSaved(tag + "-ww"));
            Assert.Empty(ScamRadar.Saved(f));
        }
        finally { restore(); }
    }

    [Fact]
    public void Share_text_links_to_the_alert_without_the_full_story()
    {
        // The share text for the high alert opens with an urgent banner, names the region's state
        // and bolds the title. It cuts the summary after its first sentence with an ellipsis, so
        // "Pay now" is left out, and it links by alert id.
        var mh = Feed("share").Alerts[0];
        var text = ScamRadar.FamilyWarning(mh);
        Assert.StartsWith("🚨 URGENT", text);
        Assert.Contains("(Maharashtra)", text);
        Assert.Contains("*Fake power bill SMS*\nTexts say the power is cut tonight…", text);
        Assert.Contains("https://torrimex.com/a/share-mh", text);
        Assert.DoesNotContain("Pay now", text);
        // An id that tries to climb out of the alert path falls back to the bare alert base link.
        Assert.Equal("https://torrimex.com/a", ScamRadar.AlertLink("../evil?x=1"));
    }

    [Fact]
    public async Task A_new_high_alert_gives_one_notice_held_while_the_budget_is_spent()
    {
        // Yesterday's date and a random tag make both cached alerts new to the radar.known
        // setting.
        var tag = "n" + Guid.NewGuid().ToString("N")[..8];
        var day = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        var cache = Path.Combine(AppPaths.Cache, ScamRadar.FeedFile);
        var oldCache = File.Exists(cache) ? File.ReadAllBytes(cache) : null;
        // The cache bytes (or their absence) and four radar settings are kept so finally can put
        // everything back.
        var restore = UserDataGuard.KeepSettings("radar.region", "radar.notify", "radar.notified_at", "radar.known");
        var canPopUp = Notify.CanPopUp;
        var notes = new List<Notify.Note>();
        // Only notes raised for the radar feature are collected, and the list is locked while it
        // is added to.
        EventHandler<Notify.Note> collect = (_, n) => { if (n.FeatureId == "radar") lock (notes) notes.Add(n); };
        File.WriteAllText(cache, $$"""
            {"version":1,"alerts":[{"id":"{{tag}}-h","title":"Fake electricity bill","since":"{{day}}","severity":"high","channel":"sms"},
              {"id":"{{tag}}-l","title":"Fake parcel fee","since":"{{day}}","severity":"low"}]}
            """);
        Notify.Raised += collect;
        try
        {
            ScamRadar.Region = ScamRadar.Nationwide;
            ScamRadar.NotifyEnabled = true;
            // Clearing notified_at leaves no earlier notice counting against the budget.
            Settings.Set<DateTime?>("radar.notified_at", null);
            // With pop-ups refused, the first tick raises nothing and the new alert is still owed
            // afterwards.
            Notify.CanPopUp = _ => false;
            await ScamRadar.TickAsync(CancellationToken.None);
            Assert.Empty(notes);

            Notify.CanPopUp = _ => true;
            // Two ticks once pop-ups are allowed give exactly one notice, for the high alert only.
            // The low alert raises none, and the second tick does not repeat the first notice.
            await ScamRadar.TickAsync(CancellationToken.None);
            await ScamRadar.TickAsync(CancellationToken.None);
            Assert.Equal("New scam: Fake electricity bill", Assert.Single(notes).Title);
        }
        finally
        {
            Notify.Raised -= collect;
            Notify.CanPopUp = canPopUp;
            restore();
            // The cache file is deleted if none existed before; otherwise its old bytes are
            // written back.
            if (oldCache is null) File.Delete(cache); else File.WriteAllBytes(cache, oldCache);
        }
    }
}
