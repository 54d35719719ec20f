/*
 * Checks app wiring that runs without a user. Registering the feature modules makes their undo
 * tasks known to elevation. The popup gate follows its switch, quiet hours and daily count, and
 * Critical gets past all three. The update check runs only when the process path is the installed
 * copy, reads the stub server at the set URL, and stages a download only when its SHA-256 matches
 * the announced one.
 */
using System.Net;
using System.Net.Sockets;
using Belrivel.App;
using Belrivel.App.Direct;
using Belrivel.Core;
using Belrivel.Stubs;

namespace Belrivel.Tests.App;

/// <summary>
/// These tests change shared settings, folders and the process path, so the collection turns off
/// parallel runs.
/// </summary>
[Collection("App")]
public class AppTests
{
    [Fact]
    public void Every_module_registers_its_elevated_calls_before_dispatch()
    {
        FeatureModules.RegisterElevated();
        // Each name is also the assertion message, so a failure shows which undo task is not
        // registered.
        foreach (var undo in new[] { "security.undo", "scan.undo.task", "shield.uninstall_undo", "boost.undo.browserpolicy_hklm" })
            Assert.True(Elevation.IsUndoTask(undo), undo);
    }

    [Fact]
    public void Popups_keep_to_the_switch_quiet_hours_and_daily_budget_but_critical_always_shows()
    {
        // No paths are set aside; the four notify keys are saved and put back on dispose.
        using var state = new UserState([], "notify.enabled", "notify.quiet_hours", "notify.day", "notify.count");
        var noon = new DateTime(2026, 3, 2, 12, 0, 0);
        Settings.Set("notify.enabled", true);
        Settings.Set("notify.quiet_hours", true);
        Settings.Set("notify.day", "2026-03-02");
        // One below the budget leaves room for exactly one more Info popup today.
        Settings.Set("notify.count", NotificationService.DailyBudget - 1);
        Assert.True(NotificationService.WouldPopUp(NotifyKind.Info, noon));
        Assert.False(NotificationService.WouldPopUp(NotifyKind.Info, noon.AddHours(11)));    // 23:00
        Settings.Set("notify.count", NotificationService.DailyBudget);
        // Once the count reaches the budget, Threat is held back on the same day as well.
        Assert.False(NotificationService.WouldPopUp(NotifyKind.Threat, noon));
        Assert.True(NotificationService.WouldPopUp(NotifyKind.Info, noon.AddDays(1)));       // a new day's budget
        // Critical shows at 23:00 with quiet hours on.
        Assert.True(NotificationService.WouldPopUp(NotifyKind.Critical, noon.AddHours(11)));
        Settings.Set("notify.enabled", false);
        Assert.False(NotificationService.WouldPopUp(NotifyKind.Info, noon.AddDays(1)));
    }

    [Fact]
    public async Task Update_check_runs_in_the_installed_copy_against_the_set_location_and_stages_only_a_verified_file()
    {
        using var state = new UserState([DirectInstall.InstallDir, UserState.UpdatesDir], DirectUpdater.UrlSetting);
        // Port 0 makes the OS choose a free port; it is read and released so the stub server can
        // bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var server = StubServer.Start(port);
        Settings.Set(DirectUpdater.UrlSetting, server.UpdateUrl);
        var good = "new build"u8.ToArray();
        server.Updates.Serve("99.0.0", "Belrivel.exe", good);
        async Task<string?> Check()
        {
            // LastResult holds the status text from the check just run.
            await DirectUpdater.CheckAsync(manual: true, CancellationToken.None);
            return DirectUpdater.LastResult;
        }

        await Check();                                       // a portable copy does not check
        Assert.False(File.Exists(DirectInstall.StagedExe));

        // From here the process path is the install exe, so the updater sees itself as the
        // installed copy.
        state.RunAs(DirectInstall.InstallExe);
        Assert.Contains("99.0.0 is ready", await Check());
        Assert.Equal(good, File.ReadAllBytes(DirectInstall.StagedExe));
        Assert.True(DirectInstall.StagedHashMatches());

        // The announced hash is not this file's, so verification must refuse the download.
        server.Updates.Serve("99.0.1", "Belrivel.exe", "tampered"u8.ToArray(), announcedSha256: new string('0', 64));
        Assert.Contains("damaged", await Check());
        Assert.Equal(good, File.ReadAllBytes(DirectInstall.StagedExe));   // the verified copy stays

        // This version is older than the running build, so nothing new is reported.
        server.Updates.Serve("0.0.1", "Belrivel.exe", good);
        Assert.Equal("Belrivel is up to date.", await Check());
    }
}
