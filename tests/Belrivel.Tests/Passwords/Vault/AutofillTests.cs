/*
 * Tests the autofill provider's static helpers against a fresh VaultStore. The store lives in a
 * temp directory, is opened with a random in-memory key and a fixed clock, and the directory is
 * deleted on dispose. One case checks which logins are offered for a page URL; the other checks
 * how saves from the browser add, match or update a login.
 */
using System.Security.Cryptography;
using Belrivel.Core;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords;

public sealed class AutofillTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vault-fill-").FullName;
    private readonly VaultStore _store;

    public AutofillTests() =>
        _store = VaultStore.Open(Path.Combine(_dir, "vault.bin"), new MemoryKeyStore(RandomNumberGenerator.GetBytes(32)),
                                 () => 1_700_000_000_000, false);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_login_is_offered_on_its_own_site_over_https_only()
    {
        var gh = _store.Add(new VaultItem { Title = "GitHub", Username = "ann", Password = "p1", Domains = new[] { "github.com" } });
        _store.Add(new VaultItem { Title = "Pages", Username = "ann", Password = "p2", Domains = new[] { "ann.github.io" } });

        // Only the github.com login is offered on gist.github.com, because a subdomain of a saved
        // domain matches it.
        var offered = Assert.Single(VaultAutofillProvider.LoginsIn(_store, "https://gist.github.com/ann"));
        Assert.Equal((gh.Id, "GitHub", "ann"), (offered.Id, offered.Title, offered.Username));
        // Plain http offers nothing. bob.github.io is a sibling of the saved ann.github.io, not
        // the same site, and github.com.example.net only begins with the saved name.
        Assert.Empty(VaultAutofillProvider.LoginsIn(_store, "http://github.com/"));
        Assert.Empty(VaultAutofillProvider.LoginsIn(_store, "https://bob.github.io/"));
        Assert.Empty(VaultAutofillProvider.LoginsIn(_store, "https://github.com.example.net/"));
    }

    [Fact]
    public void Saving_from_the_browser_adds_then_updates_the_login_for_that_site_and_user()
    {
        Assert.Equal(VaultSaveOutcome.Saved, VaultAutofillProvider.SaveIn(_store, "https://www.example.com/login", "ann", "one").Outcome);
        // This matches the first save: www and example.com are the same site (only example.com is
        // kept), the user name is compared without letter case, and the password is the same.
        Assert.Equal(VaultSaveOutcome.AlreadyCurrent, VaultAutofillProvider.SaveIn(_store, "https://example.com/", "ANN", "one").Outcome);
        Assert.Equal(VaultSaveOutcome.Updated, VaultAutofillProvider.SaveIn(_store, "https://shop.example.com/", "ann", "two").Outcome);
        // http is refused, so the password stays "two".
        Assert.Equal(VaultSaveOutcome.Refused, VaultAutofillProvider.SaveIn(_store, "http://example.com/", "ann", "three").Outcome);

        var login = Assert.Single(_store.Live);
        Assert.Equal(new[] { "example.com" }, login.Domains);
        Assert.Equal("two", login.Password);
        // The update keeps the password it replaced as the single history entry.
        Assert.Equal("one", Assert.Single(login.History).Password);
    }
}
