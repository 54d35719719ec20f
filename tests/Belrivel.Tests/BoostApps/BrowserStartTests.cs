/*
 * Tests how browser start-up settings are read and rated. ReadChromiumPrefs and ReadFirefoxPrefs
 * take the raw text of a profile file and return (kind, url) pairs in file order. Classify then
 * gives each url a severity that depends on whether it came from settings or from a policy. Both
 * profiles are written into one temp folder, which is deleted recursively afterwards.
 */
using Belrivel.Boost;
using Belrivel.Core;

namespace Belrivel.Tests.BoostApps;

public class BrowserStartTests
{
    [Fact]
    public void Start_pages_are_read_from_a_Chromium_and_a_Firefox_profile()
    {
        // CreateTempSubdirectory gives a fresh folder for each run, so parallel runs never share
        // profile files.
        var dir = Directory.CreateTempSubdirectory("belrivel-startpages").FullName;
        try
        {
            var chromium = Path.Combine(dir, "Default");
            Directory.CreateDirectory(chromium);
            // This JSON ends with a trailing comma before its last brace. The non-empty result
            // below therefore shows that the reader tolerates trailing commas.
            File.WriteAllText(Path.Combine(chromium, "Preferences"), """
                {"homepage":"http://home.example.net/","homepage_is_newtabpage":false,
                 "session":{"restore_on_startup":4,"startup_urls":["https://www.bing.com/","http://start.example.net/"]},
                 "default_search_provider_data":{"template_url_data":{"url":"https://searchbaron.example/q={searchTerms}"}},}
                """);
            var firefox = Path.Combine(dir, "abcd.default-release");
            Directory.CreateDirectory(firefox);
            File.WriteAllText(Path.Combine(firefox, "prefs.js"),
                "// Mozilla User Preferences\n" +
                "user_pref(\"browser.startup.page\", 3);\n" +
                "user_pref(\"browser.startup.homepage\", \"https://duckduckgo.com/|about:home|http://x.example.org/p?a=\\\"b\\\"\");\n");

            var c = BrowserStartPages.ReadChromiumPrefs(File.ReadAllText(Path.Combine(chromium, "Preferences")));
            // The order is homepage, then the startup pages in list order, then the search
            // template. The {searchTerms} placeholder is kept verbatim.
            Assert.Equal(
            [
                (StartPageKind.Homepage, "http://home.example.net/"),
                (StartPageKind.StartupPage, "https://www.bing.com/"),
                (StartPageKind.StartupPage, "http://start.example.net/"),
                (StartPageKind.Search, "https://searchbaron.example/q={searchTerms}"),
            ], c);

            var f = BrowserStartPages.ReadFirefoxPrefs(File.ReadAllText(Path.Combine(firefox, "prefs.js")));
            // The homepage pref holds pages joined by |. The about:home entry is dropped, and the
            // escaped quotes inside the JS string come back as plain quotes.
            Assert.Equal([(StartPageKind.Homepage, "https://duckduckgo.com/"), (StartPageKind.Homepage, "http://x.example.org/p?a=\"b\"")], f);
        }
        finally { Directory.Delete(dir, true); }

        // A home button that opens the new tab page, or startup pages not in use, are not reported.
        Assert.Empty(BrowserStartPages.ReadChromiumPrefs(
            """{"homepage":"http://a.example/","homepage_is_newtabpage":true,"session":{"restore_on_startup":1,"startup_urls":["http://b.example/"]}}"""));
        // Truncated JSON gives an empty list rather than an exception.
        Assert.Empty(BrowserStartPages.ReadChromiumPrefs("{\"homepage\":"));
    }

    [Fact]
    public void Classify_rates_pages_and_is_hardest_on_policies()
    {
        // From settings, these all rate Ok: new-tab pages, a known engine given as a URL, as a
        // search-template placeholder or as a bare name, and a country domain of a known engine.
        Assert.Equal(Severity.Ok, BrowserStartPages.Classify("chrome://newtab", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Ok, BrowserStartPages.Classify("https://www.bing.com/search?q={searchTerms}", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Ok, BrowserStartPages.Classify("{google:baseURL}search?q={searchTerms}", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Ok, BrowserStartPages.Classify("https://www.google.co.uk/", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Ok, BrowserStartPages.Classify("Ecosia", StartPageSource.Settings).Sev);
        // An unknown engine name or an unknown http site rates Warn, and a localhost address rates
        // Suspicious.
        Assert.Equal(Severity.Warn, BrowserStartPages.Classify("FooSearch", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Warn, BrowserStartPages.Classify("http://start.example.net/", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Suspicious, BrowserStartPages.Classify("http://localhost:8080/", StartPageSource.Settings).Sev);
        // A listed domain is Bad, and so is a listed token anywhere in the URL, here inside the
        // query string.
        Assert.Equal(Severity.Bad, BrowserStartPages.Classify("https://search.yessearches.com/?q=1", StartPageSource.Settings).Sev);
        Assert.Equal(Severity.Bad, BrowserStartPages.Classify("http://example.org/?r=snap.do", StartPageSource.Settings).Sev);

        // Under a policy, pages that rate Ok from settings become Suspicious and Warn ones become
        // Bad. about:home stays Ok.
        Assert.Equal(Severity.Suspicious, BrowserStartPages.Classify("https://www.bing.com/", StartPageSource.Policy).Sev);
        Assert.Equal(Severity.Suspicious, BrowserStartPages.Classify("Bing", StartPageSource.Policy).Sev);
        Assert.Equal(Severity.Bad, BrowserStartPages.Classify("http://start.example.net/", StartPageSource.Policy).Sev);
        Assert.Equal(Severity.Bad, BrowserStartPages.Classify("FooSearch", StartPageSource.Policy).Sev);
        Assert.Equal(Severity.Ok, BrowserStartPages.Classify("about:home", StartPageSource.Policy).Sev);
    }
}
