/*
 * Exercises the secure-payment browser rules and their session storage. SafePayPolicy.Decide turns
 * a URL, the session's allowed hosts and an optional threat lookup into an Allow, Ask or Block
 * verdict. BlockFrame judges embedded frames. SafeSites keeps the user's own hosts. SafePaySession
 * makes a profile folder for each session and deletes it later. The custom-site test changes
 * shared SafeSites state, so it removes its host again in finally.
 */
using Belrivel.Core;
using Belrivel.Shield.SafePay;

namespace Belrivel.Tests.Shield;

public class SafePayTests
{
    /// <summary>
    /// Lets each test pass little more than a URL: a null allowed set becomes a new empty set on
    /// every call, and the fourth argument is always an empty string array.
    /// </summary>
    private static NavDecision Decide(string url, ISet<string>? allowed = null, Func<string, string?>? threat = null)
        => SafePayPolicy.Decide(url, allowed ?? new HashSet<string>(), threat, Array.Empty<string>());

    [Fact]
    public void Navigation_opens_verified_https_sites_and_refuses_the_tricks()
    {
        // A known bank login page over https is allowed and marked verified, and the reason
        // carries the bank's display name.
        var sbi = Decide("https://onlinesbi.sbi.bank.in/retail/login.htm");
        Assert.Equal(NavVerdict.Allow, sbi.Verdict);
        Assert.True(sbi.Verified);
        Assert.Equal("State Bank of India", sbi.Reason);
        Assert.True(Decide("https://api.razorpay.com/pay").Verified);

        // Plain http is refused even on the verified bank host. A bare IP address and an xn--
        // (punycode) host are refused too.
        Assert.Equal(NavVerdict.Block, Decide("http://onlinesbi.sbi.bank.in/").Verdict);
        Assert.Equal(NavVerdict.Block, Decide("https://192.168.1.20/login").Verdict);
        Assert.Equal(NavVerdict.Block, Decide("https://xn--hdfcbnk-x9a.com/").Verdict);
        // A hyphenated host that contains a bank's short name is blocked, and the reason quotes
        // that name in double quotes.
        var lookalike = Decide("https://hdfc-netbanking-login.com/");
        Assert.Equal(NavVerdict.Block, lookalike.Verdict);
        Assert.Contains("\"hdfc\"", lookalike.Reason);
        // A listed threat is refused even on a verified bank's domain.
        Assert.Equal(NavVerdict.Block, Decide("https://sbi.bank.in/", threat: h => h == "sbi.bank.in" ? "PHISHING" : null).Verdict);
    }

    [Fact]
    public void Unlisted_pages_ask_until_allowed_for_the_session_and_frames_follow_the_frame_rules()
    {
        // An unknown https page yields Ask. Once its host is in the session's allowed set, it
        // yields Allow.
        Assert.Equal(NavVerdict.Ask, Decide("https://shop.example.org/checkout").Verdict);
        var allowed = new HashSet<string> { "shop.example.org" };
        Assert.Equal(NavVerdict.Allow, Decide("https://shop.example.org/checkout", allowed).Verdict);
        // A look-alike cannot be let through for the session.
        Assert.Equal(NavVerdict.Block, Decide("https://sbi-login.example.org/", new HashSet<string> { "sbi-login.example.org" }).Verdict);

        // For frames, plain http is blocked and a threat hit is blocked, but an unknown https
        // frame is not.
        Assert.True(SafePayPolicy.BlockFrame("http://ads.example.org/frame"));
        Assert.True(SafePayPolicy.BlockFrame("https://bad.example.org/", h => h == "bad.example.org" ? "MALWARE" : null));
        Assert.False(SafePayPolicy.BlockFrame("https://acs.example.org/3ds"));
    }

    [Fact]
    public void Own_sites_are_kept_once_and_open_as_added_by_you()
    {
        // The host sits under example.in, so it cannot match a listed site. SafeSites is shared
        // state, which is why the host is removed in finally.
        const string host = "netbanking.mycoop-test.example.in";
        try
        {
            SafeSites.AddCustom(host);
            // Adding the same host in upper case must not make a second entry, so Custom holds it
            // once under a case-insensitive match.
            SafeSites.AddCustom(host.ToUpperInvariant());
            Assert.Single(SafeSites.Custom, h => h.Equals(host, StringComparison.OrdinalIgnoreCase));
            Assert.True(SafeSites.IsCustom(host));
            // A custom host opens with Allow even with an empty allowed set, but it is not marked
            // verified.
            var d = SafePayPolicy.Decide("https://" + host + "/login", new HashSet<string>());
            Assert.Equal((NavVerdict.Allow, "Added by you", false), (d.Verdict, d.Reason, d.Verified));
        }
        finally { SafeSites.RemoveCustom(host.ToUpperInvariant()); }
        // Removing by the upper-case form also clears the entry, so either case reaches the same
        // record.
        Assert.False(SafeSites.IsCustom(host));
    }

    [Fact]
    public async Task Each_session_gets_a_fresh_folder_that_is_deleted_afterwards()
    {
        // Two new session folders must differ, sit directly under the app's safepay folder, be
        // named s- plus 12 lower-case hex digits, and start empty.
        var a = SafePaySession.NewSessionDir();
        var b = SafePaySession.NewSessionDir();
        Assert.NotEqual(a, b);
        Assert.Equal(AppPaths.For("safepay"), Path.GetDirectoryName(a));
        Assert.Matches("^s-[0-9a-f]{12}$", Path.GetFileName(a));
        Assert.Empty(Directory.GetFileSystemEntries(a));

        // Folder a gets a file so that deleting a non-empty folder is tested; b stays empty.
        File.WriteAllText(Path.Combine(a, "Cookies"), "x");
        SafePaySession.DeleteLater(a);
        SafePaySession.DeleteLater(b);
        // DeleteLater retries for ~30 s; wait that long at most.
        for (int i = 0; i < 350 && (Directory.Exists(a) || Directory.Exists(b)); i++) await Task.Delay(100);
        // The loop above polls every 100 ms up to 350 times, which is 35 s, so these fail only if
        // deletion takes longer than that.
        Assert.False(Directory.Exists(a));
        Assert.False(Directory.Exists(b));
    }
}
