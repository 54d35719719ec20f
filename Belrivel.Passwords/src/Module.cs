using System.Collections.Generic;
using Belrivel.Core;
using Belrivel.Passwords.UI;

namespace Belrivel.Passwords;

public static class Module
{
    /// <summary>
    /// Registers the autofill provider as a side effect before returning the feature list, so
    /// autofill is wired up even if the Vault page is never opened.
    /// </summary>
    public static IReadOnlyList<IFeature> CreateFeatures()
    {
        // Register the vault<->browser autofill door.
        VaultAutofillRegistry.Register(Vault.VaultAutofillProvider.CreateDefault());
        return new IFeature[] { new PasswordsFeature() };
    }

    public static void RegisterElevated() { }
}

public sealed class PasswordsFeature : IFeature
{
    public string Id => "passwords";
    public string Title => "Vault";
    public string Glyph => "\uE72E";
    public int Order => 60;

    public System.Collections.Generic.IReadOnlyList<IProtectionSource> ProtectionSources { get; } = new IProtectionSource[] { new LinkProtectionSource() };

    public System.Windows.FrameworkElement CreatePage() => new PasswordsPage();

    /// <summary>
    /// Each startup step is isolated: a failure in the exit hook or in sync is logged by exception
    /// type only and does not stop the Link service from starting.
    /// </summary>
    public System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken ct)
    {
        // Wipe the clipboard if Belrivel exits while something is still on
        // it and we put it there. Live for the whole session, not one
        // page.
        try
        {
            var app = System.Windows.Application.Current;
            if (app is not null)
                app.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    app.Exit += (_, _) => SecureClipboard.ClearIfOurs();

                    // Clear the clipboard as well whenever the vault locks.
                    Vault.VaultService.Session.AfterLock +=
                        () => app.Dispatcher.BeginInvoke(new System.Action(
                            SecureClipboard.ClearIfOurs));

                    // On for the whole session, not just while the
                    // Passwords page is open.
                    Vault.VaultService.Start();
                }));
        }
        catch (System.Exception ex)
        {
            Log.Write("passwords", "exit hook: " + ex.GetType().Name);
        }

        try { Sync.SyncService.Start(ct); }
        catch (System.Exception ex) { Log.Write("passwords", "sync start: " + ex.GetType().Name); }

        // Only the Link service is awaited by the caller; vault and sync start are fire-and-forget
        // from here.
        return Link.LinkService.StartAsync(ct);
    }
}

// Exposes the Link pairing count to the Protection screen.
sealed class LinkProtectionSource : IProtectionSource
{
    public string Name => "Belrivel Link";

    /// <summary>
    /// Reports nothing at all until a Link identity exists; once it does, the item is always marked
    /// Good, paired or not.
    /// </summary>
    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ProtectionItem>> CheckAsync(System.Threading.CancellationToken ct)
    {
        var items = System.Array.Empty<ProtectionItem>();
        if (Link.LinkIdentity.Exists)
        {
            // A missing setting reads as 0, which shows the "no phone paired" wording; 1 gives "1
            // phone", 2 gives "2 phones".
            int pairs = Settings.Get("passwords.link_pairs", 0);
            items = new[]
            {
                new ProtectionItem("passwords.link",
                    pairs > 0 ? "Belrivel Link: phone paired" : "Belrivel Link: no phone paired",
                    pairs > 0
                        ? $"{pairs} phone{(pairs == 1 ? "" : "s")} can send logins to this PC, end-to-end encrypted."
                        : "Pair your phone on the Vault page to send saved logins to this PC.",
                    Severity.Good)
            };
        }
        return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<ProtectionItem>>(items);
    }
}
