using System.Threading;
using Belrivel.App.Direct;
using Belrivel.Core;

namespace Belrivel.App;

public static class Program
{
    // Names carry the test tag, so the window and its single-instance mutex are visible to the
    // UI-Automation tests — see TestSandbox. Empty outside a test, production gets the clean
    // names, and two copies at once (one elevated, one not) still share these.
    private static readonly string MutexName = "Local\\TorriMex.Belrivel.SingleInstance" + TestSandbox.Tag;
    /// <summary>
    /// Both names gain the same tag, so a test copy and a production copy never see each other's
    /// mutex or event.
    /// </summary>
    private static readonly string ActivateEventName = "Local\\TorriMex.Belrivel.Activate" + TestSandbox.Tag;

    [STAThread]
    public static int Main(string[] args)
    {
        // Must run before TryDispatch, because a helper process only finds calls that have already
        // been registered.
        FeatureModules.RegisterElevated();

        // An elevated helper process is NOT a second copy of the app — it is the app doing one
        // admin action on Belrivel's behalf, and Belrivel asked for it. Answer it first: before the UI,
        // the tray and the mutex, because the helper needs none of them. Anything else is not
        // for us and falls through.
        var elevated = Elevation.TryDispatch(args);
        // A helper exits with its own code and never touches the mutex, the event or the UI.
        if (elevated is { } helperExit) return helperExit;

        // Belrivel Direct only: a Direct setup request is handled here and ends the process.
        var direct = DirectSetup.Run(args);
        if (direct is { } directExit) return directExit;

        // --background is how the "start when I sign in" task launches us. Using the
        // arg instead of trying to detect "first boot" keeps the two cases distinct.
        // Also honour launches that arrive via the startup registration itself.
        var background =
            args.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase))
            || StartupRegistration.LaunchedByStartupTask();
        var openIndex = Array.FindIndex(args, a => string.Equals(a, "--open", StringComparison.OrdinalIgnoreCase));
        // --open as the last argument, with no value after it, gives no request.
        var openRequest = openIndex >= 0 && openIndex + 1 < args.Length ? args[openIndex + 1] : null;

        EventWaitHandle activate;
        Mutex singleInstance;
        bool firstInstance;
        try
        {
            // The event is opened first, so a second copy can signal the running one; AutoReset
            // wakes one waiter per Set.
            activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            // initiallyOwned is true, so only the copy that created the mutex owns it; the out
            // flag tells the others they came second.
            singleInstance = new Mutex(true, MutexName, out firstInstance);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            // The mutex and the wake-up event are kernel objects ELEVATION DECIDES: a copy started
            // as administrator creates them under its admin token, so an ordinary copy may not even
            // OPEN them. Say so, and leave the running copy alone.
            Log.Write("app", "another Belrivel (run as administrator) is already running: " + ex.Message);
            // Exits quietly with 0 rather than starting a second UI.
            return 0;
        }

        // Both handles are disposed on every return from here on, including the early exit of a
        // second copy.
        using var waiter = activate;
        using var mutex = singleInstance;

        if (!firstInstance)
        {
            // A start that wants a window is a second attempt to reach Belrivel, so it wakes the
            // running copy; one that asked to stay hidden (startup task, --background) is not a
            // reason to open a window and leaves it alone.
            if (!background)
            {
                // Put the request somewhere before waking it, so the running copy can pick it up.
                if (openRequest != null) Settings.Set("app.open_request", openRequest);
                // The request is stored in settings before Set, so the running copy finds it when
                // it wakes.
                try { activate.Set(); }
                catch (Exception ex)
                {
                    // Say so rather than swallowing it: a second start that does nothing at all
                    // would otherwise look like the app ignores its own arguments.
                    Log.Write("app", "could not wake the running copy: " + ex.Message);
                }
            }
            // A second copy always exits here with 0, whether it woke the running copy or not.
            return 0;
        }

        Log.Write("app", "start v" + AppInfo.Version + (background ? " (background)" : ""));

        System.Windows.Forms.Application.EnableVisualStyles();
        var application = new BelrivelApp(background, activate, openRequest);
        var exitCode = application.Run();
        // Keeps the mutex reachable until Run returns, so it cannot be collected and released
        // while the app is still running.
        GC.KeepAlive(mutex);
        return exitCode;
    }
}

/// <summary>
/// Which features Belrivel has. A product's feature list is its own wiring — the core knows
/// only IFeature — so it lives with the product.
/// </summary>
public static class FeatureModules
{
    private static readonly (string Name, Func<IReadOnlyList<IFeature>> Create, Action Elevated)[] Modules =
    [
        ("Security", Belrivel.Security.Module.CreateFeatures, Belrivel.Security.Module.RegisterElevated),
        ("Scan", Belrivel.Scan.Module.CreateFeatures, Belrivel.Scan.Module.RegisterElevated),
        ("Shield", Belrivel.Shield.Module.CreateFeatures, Belrivel.Shield.Module.RegisterElevated),
        ("Passwords", Belrivel.Passwords.Module.CreateFeatures, Belrivel.Passwords.Module.RegisterElevated),
        ("Boost", Belrivel.Boost.Module.CreateFeatures, Belrivel.Boost.Module.RegisterElevated),
    ];

    /// <summary>
    /// Install the elevated call surface FIRST. Elevated helper processes construct no
    /// features, and <see cref="Belrivel.Core.Elevation.TryDispatch"/> therefore runs AFTER this.
    /// A call nobody registered is indistinguishable from one that did nothing, which is how a
    /// feature applies "successfully" without doing anything.
    /// </summary>
    public static void RegisterElevated()
    {
        // Each module is isolated: one that throws is logged, and the rest still register.
        foreach (var (name, _, elevated) in Modules)
            try
            {
                elevated();
            }
            catch (Exception ex)
            {
                Log.Error("module:" + name + ":elevated", ex);
            }
    }

    /// <summary>Feature ids stay unique across modules. IFeature only promises Id, so two
    /// modules could otherwise collide silently and shadow each other.</summary>
    public static List<IFeature> CreateAll()
    {
        var all = new List<IFeature>();
        // "home" and "settings" are reserved ids, so a module feature using either one is skipped
        // as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "home", "settings" };
        foreach (var (name, create, _) in Modules)
        {
            try
            {
                // A null list from a module counts as no features.
                foreach (var f in create() ?? Array.Empty<IFeature>())
                {
                    // The comparison ignores case, so "Scan" and "scan" are treated as the same
                    // id.
                    if (f is null || !seen.Add(f.Id))
                    {
                        // One module may not spend another's id (or its own, twice). Refuse the
                        // duplicate and leave a trace naming it, rather than shipping two
                        // features that shadow each other or losing one without a word.
                        if (f is not null)
                            Log.Write("app", $"module {name}: duplicate feature id '{f.Id}' skipped");
                        continue;
                    }
                    all.Add(f);
                }
            }
            catch (Exception ex)
            {
                Log.Error("module:" + name, ex);
            }
        }
        // Modules and the features within them come out by Order, with Title breaking ties,
        // whatever order the modules are listed in.
        return all.OrderBy(f => f.Order).ThenBy(f => f.Title).ToList();
    }
}
