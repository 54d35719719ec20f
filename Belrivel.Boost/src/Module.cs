/*
 * Plugs the Boost module into the host. CreateFeatures registers the premium live guards and
 * journal entries and returns four feature pages, and RegisterElevated lets the six listed
 * components register their elevated work. Each StartAsync returns a completed task at once. Any
 * long-running work is left to a background task, a watcher or a dispatcher callback.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

public static class Module
{
    public static IReadOnlyList<IFeature> CreateFeatures()
    {
        // Each guard pairs a name with a check that is read when it is needed, so later changes to
        // those settings are picked up. Default-browser watch always reports true.
        Premium.RegisterLiveGuard("Smart boost",() => SmartBoost.Enabled);
        Premium.RegisterLiveGuard("Pop-up blocking",
            () => PopupGuard.Enabled && PopupGuard.BlockedApps.Count > 0);
        Premium.RegisterLiveGuard("Default-browser watch",() => true);
        Premium.RegisterLiveGuard("Automatic cleanup",() => AutoCleanup.Enabled);
        Journal.RegisterAll();
        return new IFeature[]
        {
            new BoostFeature(),
            new StorageFeature(),
            new AppsFeature(),
            new ToolboxFeature(),
        };
    }

    public static void RegisterElevated()
    {
        CleanupEngine.RegisterElevated();
        StartupManager.RegisterElevated();
        Toolbox.RegisterElevated();
        StartupTasks.RegisterElevated();
        BrowserStartPages.RegisterElevated();
        WindowsUpdates.RegisterElevated();
    }
}

public sealed class BoostFeature : IFeature
{
    private readonly IReadOnlyList<IProtectionSource> _sources =
        new IProtectionSource[]
        {
            new BoostProtectionSource(),
        };

    /// <summary>
    /// Id, Title and Order are fixed values; Order 15, 16 and 17 place these three features one
    /// after another.
    /// </summary>
    public string Id => "boost";

    public string Title => "PC Boost";

    public string Glyph => "\ue945";

    public int Order => 15;

    public IReadOnlyList<IProtectionSource> ProtectionSources => _sources;

    public FrameworkElement CreatePage() => new BoostPage();

    public Task StartAsync(CancellationToken ct)
    {
        // Fire and forget: the host gets a finished task back at once, while the loop runs until
        // ct is cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                // Let the app finish starting first.
                await Task.Delay(TimeSpan.FromSeconds(30),ct);
                await SmartBoost.LoopAsync(ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Error("boost.smart",ex); }
        },ct);
        return Task.CompletedTask;
    }
}

public sealed class StorageFeature : IFeature
{
    public string Id => "storage";

    public string Title => "Storage";

    public string Glyph => "\ueda2";

    public int Order => 16;

    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } =
        Array.Empty<IProtectionSource>();

    public FrameworkElement CreatePage() => new StoragePage();

    public Task StartAsync(CancellationToken ct)
    {
        // Same pattern as BoostFeature without the start delay; any other failure is logged under
        // its own key.
        _ = Task.Run(async () =>
        {
            try { await AutoCleanup.LoopAsync(ct); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Error("boost.autoclean",ex); }
        },ct);
        return Task.CompletedTask;
    }
}

public sealed class AppsFeature : IFeature
{
    private readonly IReadOnlyList<IProtectionSource> _sources =
        new IProtectionSource[]
        {
            new DefaultBrowserProtectionSource(),
        };

    public string Id => "apps";

    public string Title => "Apps & startup";

    public string Glyph => "\ue71d";

    public int Order => 17;

    public IReadOnlyList<IProtectionSource> ProtectionSources => _sources;

    public FrameworkElement CreatePage() => new AppsPage();

    public Task StartAsync(CancellationToken ct)
    {
        try
        {
            DefaultBrowser.StartWatching(ct);

            // The dispatcher is captured once. If there is no current application, ui is null and
            // the pop-up guard is never started or stopped.
            var ui = Application.Current?.Dispatcher;
            ui?.BeginInvoke(new Action(() =>
            {
                // PopupGuard is only touched on the UI thread, and only started when premium is
                // already active.
                try { if (Premium.IsActive) { PopupGuard.Start(); } }
                catch (Exception uiEx) { Log.Error("boost.popup",uiEx); }
            }));
            // Keeps the pop-up guard in step with premium status: it stops when premium lapses and
            // starts when it is activated, and each state check prevents a double start or stop.
            Premium.Changed += (_,_) => ui?.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!Premium.IsActive && PopupGuard.IsRunning) { PopupGuard.Stop(); }
                    else if (Premium.IsActive && !PopupGuard.IsRunning) { PopupGuard.Start(); }
                }
                catch (Exception uiEx) { Log.Error("boost.popup",uiEx); }
            }));
        }
        catch (Exception ex) { Log.Error("boost.apps.start",ex); }
        return Task.CompletedTask;
    }
}
