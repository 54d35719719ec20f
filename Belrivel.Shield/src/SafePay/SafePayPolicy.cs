using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Belrivel.Shield.SafePay;

public enum NavVerdict { Allow, Block, Ask }

/// <summary>The verdict for one navigation request.</summary>
public sealed record NavDecision(NavVerdict Verdict, string Host, string Reason) {
    /// <summary>True when the page counts as verified.</summary>
    public bool Verified { get; init; }
}

/// <summary>
/// Decides whether Safe Pay loads an address. Only HTTPS pages with a named
/// host are opened; numeric hosts, look-alike alphabets, listed threats and
/// addresses that borrow a bank's name are refused. Verified sites, payment
/// pages, sites added by the user and sites allowed for the session load; any
/// other page is asked about.
/// </summary>
public static class SafePayPolicy {
    // Brand signatures for look-alike detection: the brand set ScamAnalyzer
    // uses, plus the banks and payment gateways below. Built once, the first
    // time it is needed.
    private static (string Brand, string[] Home)[] _brands;

    /// <summary>
    /// Not locked; two threads on first use may each build the array, and either result is the
    /// same.
    /// </summary>
    private static (string Brand, string[] Home)[] Brands
        => _brands ??= BuildBrands();

    /// <summary>
    /// Analyzer brands come first, so a bank key with the same brand keeps the analyzer's home
    /// list. Brands under three letters are dropped to avoid matching short unrelated labels; "Yes
    /// Bank" becomes "yesbank".
    /// </summary>
    private static (string Brand, string[] Home)[] BuildBrands() {
        var list = new List<(string Brand, string[] Home)>();
        foreach (var (name, home) in Checker.ScamAnalyzer.Brands) {
            string brand = name.Trim().Replace(" ", "").ToLowerInvariant();
            if (brand.Length >= 3) list.Add((brand, home));
        }
        foreach (var k in BankKeys)
            if (!list.Any(x => x.Brand == k.Brand)) list.Add((k.Brand, k.Home));
        return list.ToArray();
    }

    /// <summary>Decides where a navigation may go.</summary>
    public static NavDecision Decide(
        string url,
        System.Collections.Generic.ISet<string> sessionAllowed,
        Func<string, string?>? threat = null,
        IReadOnlyList<string>? custom = null) {
        // about:blank has no host and would otherwise fail the HTTPS check below.
        if (string.Equals(url, "about:blank", StringComparison.OrdinalIgnoreCase))
            return new NavDecision(NavVerdict.Allow, "", "") { Verified = true };

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return new NavDecision(NavVerdict.Block, "", "This address is not valid.");

        // The punycode (IdnHost) form is the one checked, so look-alike letters
        // cannot hide behind their Unicode spelling.
        string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();

        // The scheme is checked before the empty-host test so an http address gets the
        // insecure-page message.
        if (uri.Scheme != Uri.UriSchemeHttps) {
            // Plain http gets its own message; every other scheme is refused
            // as not being a web page.
            return new NavDecision(NavVerdict.Block, host,
                uri.Scheme == Uri.UriSchemeHttp
                    ? "This page is not secure (no HTTPS). Safe Pay only opens encrypted pages."
                    : "Safe Pay only opens web pages.");
        }
        // A host of only dots trims to empty here.
        if (host.Length == 0)
            return new NavDecision(NavVerdict.Block, host, "This address is not valid.");

        // A bare numeric host has no name to check against any list.
        if (IPAddress.TryParse(host.Trim('[', ']'), out _))
            return new NavDecision(NavVerdict.Block, host,
                "This page uses a bare number address instead of a name. Real banks never do.");

        // An xn-- label means the name uses characters from another alphabet.
        if (host.Split('.').Any(l => l.StartsWith("xn--", StringComparison.Ordinal)))
            return new NavDecision(NavVerdict.Block, host,
                "This address uses look-alike letters from another alphabet, a common trick of fake bank pages.");

        // Known threats, as reported by the caller's threat lookup.
        string? kind = threat?.Invoke(host);
        // Any non-null kind blocks, even one KindLabel does not know; it then reads as
        // "dangerous".
        if (kind != null)
            return new NavDecision(NavVerdict.Block, host,
                "This site is on the Belrivel list of known " + KindLabel(kind) + " sites.");

        // Verified and payment sites come after the threat lookup, so a listed threat blocks even
        // a verified host.
        SafeSite? site = SafeSites.SiteFor(host);
        if (site != null)
            return new NavDecision(NavVerdict.Allow, host, site.Name) { Verified = true };

        // A payment-gateway page, which a bank page opens to pay a merchant or
        // to add funds.
        if (SafeSites.IsPaymentFlow(host))
            return new NavDecision(NavVerdict.Allow, host, "Payment page") { Verified = true };

        // Sites the user added are allowed before the look-alike check.
        if ((custom ?? SafeSites.Custom).Any(c => string.Equals(c, host,
                StringComparison.OrdinalIgnoreCase)))
            return new NavDecision(NavVerdict.Allow, host, "Added by you");

        // Runs after the user's own list, so a site the user added is never refused as a
        // look-alike, but before the session list, so a look-alike cannot be allowed for the
        // session.
        string? lookalike = LookalikeOf(host);
        if (lookalike != null)
            return new NavDecision(NavVerdict.Block, host,
                "This address uses the name \"" + lookalike +
                "\" but is not its real website. Fake bank pages look exactly like this.");

        // The set is matched with its own comparer; hosts here are already lowercase.
        if (sessionAllowed.Contains(host))
            return new NavDecision(NavVerdict.Allow, host, "Allowed for this session");

        // Anything else is unlisted rather than known to be bad, so it is asked
        // about and can be allowed for the session.
        return new NavDecision(NavVerdict.Ask, host,
            "This page is not on the Safe Pay verified list.");
    }

    /// <summary>
    /// Whether a frame at this address must be blocked. Plain http frames are
    /// refused, other non-HTTPS schemes and invalid addresses are let through,
    /// and HTTPS frames are refused only when the threat lookup lists their host.
    /// Frames are not held to the verified list.
    /// </summary>
    public static bool BlockFrame(string url, Func<string, string?>? threat = null) {
        // An unparseable frame address is let through; only the top-level check refuses those.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttp) return true;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        // The threat lookup applies in frames as well as at the top level.
        string frameHost = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        // A null threat lookup means no HTTPS frame is ever blocked.
        return (threat?.Invoke(frameHost)) != null;
    }

    /// <summary>The brand a host imitates, or null.</summary>
    public static string? LookalikeOf(string host) {
        // Splitting on '-' and '_' too makes "sbi-onlinesbi-login.com" yield the label
        // "onlinesbi".
        string[] labels = host.Split(new[] { '.', '-', '_' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var (brand, home) in Brands) {
            // Brand comparison is ordinal; brands are lowercased when built, like the
            // labels. A label matches when it equals,
            // starts with or ends with the brand: "mycanara" and "canaraupdate" both match
            // "canara".
            if (!labels.Any(t => t == brand || t.StartsWith(brand, StringComparison.Ordinal)
                              || t.EndsWith(brand, StringComparison.Ordinal))) continue;
            // A home site that really belongs to the brand is fine, and so are
            // verified sites.
            if (home.Any(o => SafeSites.Under(host, o))) continue;
            // Decide has already allowed verified and payment hosts, so these two checks matter
            // only for direct callers.
            if (SafeSites.SiteFor(host) != null) continue;
            // Payment pages are not look-alikes either.
            if (SafeSites.IsPaymentFlow(host)) continue;
            // The first matching brand in Brands order is reported, analyzer brands before bank
            // keys.
            return brand;
        }
        return null;
    }

    // Words for the verdict line, so a phishing site reads as phishing.
    private static string KindLabel(string kind) => kind switch {
        "PHISHING" => "phishing",
        "MALWARE"  => "malware",
        "SCAM" or "FRAUD" => "scam",
        "ADS"      => "advertising and tracking",
        _          => "dangerous",
    };

    // Bank domains and where they really live.
    private static readonly (string Brand, string[] Home)[] BankKeys = new[] {
        ("canara",    new[] { "canarabank.in", "canarabank.com", "canarabank.bank.in" }),
        ("indusind",  new[] { "indusind.com", "indusind.bank.in" }),
        ("yesbank",   new[] { "yesbank.co.in", "yesbank.in", "yes.bank.in" }),
        ("idfc",      new[] { "idfcfirstbank.com", "idfcfirst.bank.in" }),
        ("fednet",    new[] { "fednetbank.com" }),
        ("idbi",      new[] { "idbibank.co.in", "idbibank.in", "idbi.bank.in" }),
        ("bobibanking",   new[] { "bobibanking.com" }),
        ("bankofbaroda",  new[] { "bankofbaroda.in", "bankofbaroda.com", "bankofbaroda.bank.in" }),
        ("unionbank",     new[] { "unionbankonline.co.in", "unionbankofindia.co.in", "unionbankofindia.bank.in" }),
        ("netpnb",        new[] { "netpnb.com" }),
        ("onlinesbi",     new[] { "onlinesbi.sbi", "onlinesbi.com" }),
        ("sbicard",       new[] { "sbicard.com" }),
        ("razorpay",  new[] { "razorpay.com" }),
        ("billdesk",  new[] { "billdesk.com" }),
        ("ccavenue",  new[] { "ccavenue.com" }),
    };
}
