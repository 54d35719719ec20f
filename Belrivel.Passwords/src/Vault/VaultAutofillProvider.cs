using Belrivel.Core;
using Belrivel.Passwords.Sync;
using Belrivel.Passwords.Tools;

namespace Belrivel.Passwords.Vault;

/// <summary>
/// The vault's side of the browser fill: the logins for the site of a URL (matched by
/// <see cref="AutofillRules"/>), the password of one, saving a login, and a new password. Only an
/// open vault answers; a locked one offers nothing and saves nothing.
/// </summary>
public sealed class VaultAutofillProvider : IVaultAutofill
{
    private readonly Func<VaultSession> _session;

    private VaultAutofillProvider(Func<VaultSession> session) { _session = session; }

    /// <summary>Over <see cref="VaultService.Session"/>, looked up on each call, so registering does
    /// not create the session.</summary>
    public static IVaultAutofill CreateDefault() => new VaultAutofillProvider(() => VaultService.Session);

    public IReadOnlyList<VaultLoginRef> LoginsFor(string url)
    {
        var s = _session();
        if (s.State != VaultState.Unlocked) return Array.Empty<VaultLoginRef>();
        try { return s.Read(store => LoginsIn(store, url)); }
        catch (VaultException) { return Array.Empty<VaultLoginRef>(); }
    }

    public VaultLoginSecret? Secret(string id)
    {
        var s = _session();
        if (s.State != VaultState.Unlocked) return null;
        try
        {
            return s.Read(store => store.Items.TryGetValue(id, out var it) && !it.Deleted
                ? new VaultLoginSecret(it.Username, it.Password) : null);
        }
        catch (VaultException) { return null; }
    }

    public VaultSaveResult Save(string url, string username, string password)
    {
        var s = _session();
        if (s.State != VaultState.Unlocked) return new(VaultSaveOutcome.Locked);
        try { return s.Write(store => SaveIn(store, url, username, password)); }
        catch (VaultException e)
        {
            return new(e.Reason switch { "locked" => VaultSaveOutcome.Locked, "read_only" => VaultSaveOutcome.Refused, _ => VaultSaveOutcome.Failed },
                       e.Reason);
        }
        catch (SyncFormatException e) { return new(VaultSaveOutcome.Refused, e.Message); }
    }

    public string Generate(VaultGenerateOptions options) =>
        PasswordGenerator.Generate(new GeneratorOptions(
            Math.Clamp(options.Length, VaultGenerateOptions.MinLength, VaultGenerateOptions.MaxLength),
            Digits: options.Digits, Symbols: options.Symbols));

    internal static IReadOnlyList<VaultLoginRef> LoginsIn(VaultStore store, string url)
    {
        string site = AutofillRules.SiteOfUrl(url);
        return store.Live.Where(i => AutofillRules.Matches(i, site))
            .Select(i => new VaultLoginRef(i.Id, i.DisplayTitle, i.Username)).ToList();
    }

    /// <summary>The login for this site and user name gets the password: a new login when there is
    /// none, else an update unless it already has it.</summary>
    internal static VaultSaveResult SaveIn(VaultStore store, string url, string username, string password)
    {
        string site = AutofillRules.SiteOfUrl(url);
        if (site.Length == 0) return new(VaultSaveOutcome.Refused, "site");
        if (password.Length == 0) return new(VaultSaveOutcome.Refused, "empty");
        var same = store.Live.FirstOrDefault(i => AutofillRules.Matches(i, site)
            && string.Equals(i.Username, username, StringComparison.OrdinalIgnoreCase));
        if (same == null)
        {
            // The punycode host, as the site key is made from it.
            store.Add(new VaultItem { Username = username, Password = password, Domains = new[] { SyncDomains.Host(new Uri(url).IdnHost) } });
            return new(VaultSaveOutcome.Saved);
        }
        if (same.Password == password) return new(VaultSaveOutcome.AlreadyCurrent);
        store.Update(same with { Password = password });
        return new(VaultSaveOutcome.Updated);
    }
}
