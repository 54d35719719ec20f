/*
 * Holds a fixed set of hostnames treated as safe, merging the bundled Core list with every brand
 * token from ScamAnalyzer.Brands. The set is built once when the class initializes and is only
 * read after that. IsSafe checks a host and each of its parent suffixes against the set, and
 * Entries exposes the same set.
 */
using Belrivel.Shield.Checker;

namespace Belrivel.Shield;

/// <summary>Bundled safe hostnames: platform/CDN/security plumbing, card issuers, and the brand families the checker knows.</summary>
public static class SafeList
{
    private static readonly string[] Core =
    [
        "microsoft.com", "windows.com", "windows.net", "windowsupdate.com", "update.microsoft.com",
        "msftconnecttest.com", "msftncsi.com", "live.com", "live.net", "msn.com", "bing.com", "office.com",
        "office.net", "office365.com", "microsoftonline.com", "microsoft365.com", "outlook.com", "hotmail.com",
        "skype.com", "xbox.com", "xboxlive.com",
        "msedge.net", "azureedge.net", "azure.com", "azure.net", "s-microsoft.com", "msecnd.net", "aka.ms",
        "sfx.ms", "msauth.net", "msftauth.net", "msocsp.com", "trafficmanager.net",
        "linkedin.com", "github.com", "githubusercontent.com", "visualstudio.com", "nuget.org", "dotnet.microsoft.com",
        "digicert.com", "verisign.com", "symcd.com", "symcb.com", "globalsign.com", "globalsign.net",
        "letsencrypt.org", "lencr.org", "sectigo.com", "usertrust.com", "comodoca.com", "entrust.net",
        "godaddy.com", "pki.goog", "torrimex.com",
        "google.com", "google.co.in", "googleapis.com", "gstatic.com", "googleusercontent.com", "googlevideo.com",
        "gvt1.com", "gvt2.com", "ggpht.com", "android.com", "youtube.com", "ytimg.com", "youtu.be", "goo.gl",
        "g.co", "googlemail.com", "gmail.com", "withgoogle.com", "googleblog.com", "recaptcha.net",
        "apple.com", "icloud.com", "mzstatic.com", "apple-dns.net",
        "cloudflare.com", "cloudflare-dns.com", "one.one.one.one", "1dot1dot1dot1.cloudflare-dns.com", "quad9.net",
        "avast.com", "avg.com", "kaspersky.com", "mcafee.com", "norton.com", "nortonlifelock.com", "bitdefender.com",
        "eset.com", "malwarebytes.com", "quickheal.com", "sophos.com", "trendmicro.com",
        "sbi.co.in", "onlinesbi.sbi", "onlinesbi.com", "sbi",
        "hdfcbank.com", "hdfc.com", "icicibank.com", "axisbank.com", "kotak.com", "pnbindia.in", "netpnb.com",
        "bankofbaroda.in", "bankofbaroda.co.in", "canarabank.com", "canarabank.in", "unionbankofindia.co.in",
        "bankofindia.co.in", "centralbankofindia.co.in", "indianbank.in", "iob.in", "ucobank.com", "idbibank.in",
        "idfcfirstbank.com", "yesbank.in", "indusind.com", "federalbank.co.in", "southindianbank.com", "rblbank.com",
        "bandhanbank.com", "aubank.in", "kvb.co.in", "karnatakabank.com", "dbs.com", "citi.com",
        "hsbc.co.in", "sc.com",
        "airtel.in", "airtelbank.com", "jio.com", "myvi.in", "bsnl.co.in",
        "npci.org.in", "bhimupi.org.in", "rbi.org.in", "sebi.gov.in",
        "paytm.com", "phonepe.com", "razorpay.com", "billdesk.com", "payu.in", "ccavenue.com", "cred.club",
        "mobikwik.com", "amazonpay.in",
        "gov.in", "nic.in", "digilocker.gov.in", "uidai.gov.in", "incometax.gov.in", "cybercrime.gov.in",
        "sancharsaathi.gov.in", "irctc.co.in", "indiapost.gov.in", "epfindia.gov.in", "cert-in.org.in",
        "gov", "gov.uk", "gov.au", "gc.ca", "europa.eu",
        "paypal.com", "wellsfargo.com", "bankofamerica.com", "chase.com",
    ];

    /// <summary>
    /// Core is declared above this field, so static initializers fill it before Build runs; if Set
    /// came first, Build would get a null Core. Names that appear both in Core and among the brand
    /// tokens end up as one entry.
    /// </summary>
    private static readonly HashSet<string> Set = Build();

    /// <summary>The effective set - bundled core plus the checker's brand names.</summary>
    public static IReadOnlyCollection<string> Entries => Set;

    /// <summary>Is this host safe - a bundled safe name or any subdomain of one (walk the suffix chain).</summary>
    public static bool IsSafe(string host)
    {
        // Each pass drops one leading label, down to the last label, so bare-suffix entries like
        // "sbi" or "gov" cover every host under them. For example, "login.onlinesbi.sbi" hits on
        // "onlinesbi.sbi", while "evil.example" tries "example", finds no dot and returns false.
        for (string h = host; ; )
        {
            // The lookup is ordinal and case-sensitive, so a host matches only if it is already
            // lower case, as HostName.Normalise returns it.
            if (Set.Contains(h)) return true;
            int dot = h.IndexOf('.');
            if (dot < 0) return false;
            h = h[(dot + 1)..];
        }
    }

    private static HashSet<string> Build()
    {
        var s = new HashSet<string>(StringComparer.Ordinal);
        foreach (string d in Core) s.Add(d);
        // Only each brand's token array is used. Tokens are added as they are, so they match only
        // if written in the same lower-case form as the hosts being checked.
        foreach ((string _, string[] tokens) in ScamAnalyzer.Brands)
            foreach (string t in tokens) s.Add(t);
        return s;
    }
}
