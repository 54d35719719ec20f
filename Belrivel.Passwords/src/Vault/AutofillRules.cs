using System.Net;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

/// <summary>Pure matching rules for the tray's password fill.</summary>
public static class AutofillRules
{
    /// <summary>Registrable site of a host. Empty for IPs, public suffixes and hosts where filling
    /// is refused; a subdomain of shared hosting is its own site, so `api.github.io` must not fill
    /// GitHub logins.</summary>
    public static string SiteKey(string host)
    {
        string h = SyncDomains.Host(host);
        // A single-label name such as "localhost" never gets a site.
        if (h.Length == 0 || !h.Contains('.')) return "";
        // IPs and malformed names are not ours to match.
        if (h.All(c => char.IsDigit(c) || c == '.') || IPAddress.TryParse(h, out _)) return "";
        // Empty labels from leading, trailing or doubled dots make the host malformed.
        if (h.Split('.').Any(l => l.Length == 0)) return "";
        // Exact hosts, then whole subtrees: `translate.goog` serves other sites under its own name.
        if (NoFillHosts.Contains(h) || NoFillSuffixes.Any(s => Under(h, s))) return "";
        foreach (string s in SharedHosting)
        {
            // The shared suffix itself gets no site. Any host under it is keyed by its full name,
            // so for example a.github.io and b.github.io never match each other.
            if (h == s) return "";
            if (h.EndsWith("." + s, StringComparison.Ordinal)) return h;
        }
        // A bare public suffix has nothing registrable to key on.
        if (SyncDomains.PublicSuffixes.Contains(h)) return "";
        return SyncDomains.Registrable(h);
    }

    /// <summary>Site of an absolute https URL with a DNS host; empty for anything else.</summary>
    public static string SiteOfUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? u)) return "";
        // Plain http and IP-literal hosts never match, so no login fills there.
        if (u.Scheme != Uri.UriSchemeHttps || u.HostNameType != UriHostNameType.Dns) return "";
        // IdnHost gives the punycode form, so Unicode and ASCII spellings of a host produce the
        // same key.
        return SiteKey(u.IdnHost);
    }

    /// <summary>
    /// An empty key never matches, so a refused host cannot match items whose domains also key to
    /// empty.
    /// </summary>
    public static bool Matches(VaultItem item, string siteKey) =>
        siteKey.Length > 0 && !item.Deleted && item.Domains.Any(d => SiteKey(d) == siteKey);

    /// <summary>
    /// The match is on whole labels: "xtranslate.goog" is not under "translate.goog".
    /// </summary>
    private static bool Under(string host, string suffix) =>
        host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal);

    /// <summary>Shared hosting suffixes: every subdomain is its own site.</summary>
    private static readonly string[] SharedHosting = { "github.io", "gitlab.io", "blogspot.com", "wordpress.com",
                                                       "wixsite.com", "weebly.com", "herokuapp.com", "azurewebsites.net",
                                                       "cloudapp.net", "cloudfront.net", "amazonaws.com", "appspot.com",
                                                       "googleapis.com", "web.app", "firebaseapp.com", "netlify.app",
                                                       "vercel.app", "pages.dev", "workers.dev", "onrender.com", "glitch.me",
                                                       "repl.co", "ngrok.io", "ngrok-free.app", "trycloudflare.com",
                                                       "myshopify.com", "sharepoint.com", "dropboxusercontent.com",
                                                       "000webhostapp.com", "carrd.co", "notion.site" };
    /// <summary>Hosts on shared domains where filling is refused — exact host match only.</summary>
    private static readonly string[] NoFillHosts = { "sites.google.com", "docs.google.com", "drive.google.com",
                                                     "script.google.com", "forms.gle", "forms.office.com",
                                                     "onedrive.live.com", "1drv.ms" };
    /// <summary>Suffixes under which the whole subtree is refused.</summary>
    private static readonly string[] NoFillSuffixes = { "translate.goog" };
}
