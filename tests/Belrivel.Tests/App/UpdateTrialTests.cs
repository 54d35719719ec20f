using System.Security.Cryptography;
using Belrivel.App.Direct;
using Belrivel.Core;
using static Belrivel.App.Direct.UpdateTrial;

namespace Belrivel.Tests.App;

[Collection("App")]
public class UpdateTrialTests
{
    private static readonly Version Old = new(1, 4, 1), New = new(1, 4, 2);
    /// <summary>Older than this build.</summary>
    private static readonly Version Before = new(0, 9, 0);

    [Fact]
    public void An_update_is_counted_then_rolled_back_unless_it_is_confirmed()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(dir, "Belrivel.exe");
        File.WriteAllText(exe, "old build");

        Assert.True(Begin(dir, exe, New, Old));
        Assert.Equal("old build", File.ReadAllText(PrevPath(dir)));
        var m = Read(dir)!;
        Assert.Equal(new Marker(New, Old, 0), m);
        Assert.Equal(Decision.Count, Decide(m, New, prevExists: true));

        CountStart(dir, m);
        CountStart(dir, Read(dir)!);
        Assert.Equal(Decision.RollBack, Decide(Read(dir), New, prevExists: true));

        // A confirmed start closes the trial and drops the kept copy.
        Write(dir, m);
        Assert.False(Confirm(dir, Old));
        Assert.True(Confirm(dir, New));
        Assert.Null(Read(dir));
        Assert.False(File.Exists(PrevPath(dir)));
        Assert.Equal(Decision.None, Decide(null, New, prevExists: false));
    }

    [Fact]
    public void A_failed_start_or_a_marker_that_does_not_fit_decides_at_once()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Write(dir, new Marker(New, Old, 0));
        MarkFailed(dir, New);
        Assert.Equal(Decision.RollBack, Decide(Read(dir), New, prevExists: true));
        Assert.Equal(Decision.RollBack, Decide(new Marker(New, Old, 0), New, prevExists: true, knownBad: true));

        Assert.Equal(Decision.Clear, Decide(new Marker(New, Old, 0), Old, prevExists: true));   // another version's marker
        Assert.Equal(Decision.Clear, Decide(new Marker(New, Old, 0), New, prevExists: false));  // nothing to go back to
        Assert.Equal(Decision.Clear, Decide(new Marker(New, New, 0), New, prevExists: true));   // "previous" not older
        File.WriteAllText(MarkerPath(dir), "garbage");
        Assert.Equal(Decision.Clear, Decide(Read(dir), New, prevExists: true));

        // No trial without a copy to keep.
        Assert.False(Begin(dir, Path.Combine(dir, "missing.exe"), New, Old));
    }

    [Fact]
    public void Setup_arguments_that_need_no_Windows()
    {
        using var state = new UserState([UserState.UpdatesDir]);
        Assert.Equal(2, DirectSetup.Run(["--rollback"]));
        Assert.Equal(2, DirectSetup.Run(["--rollback", "not-a-pid"]));
        // Only the private rollback copy may roll back; this process is not it.
        Assert.Equal(1, DirectSetup.Run(["--rollback", "999999"]));
        // A portable copy goes on to start the app.
        Assert.Null(DirectSetup.Run(["--portable"]));
    }

    [Fact]
    public void The_rollback_copy_puts_the_kept_version_back()
    {
        using var state = new UserState([DirectInstall.InstallDir, UserState.UpdatesDir], RolledBackKey);
        var dir = Directory.CreateDirectory(DirectInstall.InstallDir).FullName;
        var (failed, kept) = (UserState.Belrivel(DirectInstall.SelfVersion), UserState.Belrivel(Before));
        File.WriteAllBytes(DirectInstall.InstallExe, failed);
        File.WriteAllBytes(PrevPath(dir), kept);
        Write(dir, new Marker(DirectInstall.SelfVersion, Before, MaxStarts));

        // Started by the failed copy (gone by now) as "Belrivel.rollback.exe --rollback <pid>".
        state.RunAs(DirectInstall.RollbackExe);
        Assert.Equal(0, DirectSetup.Run(["--rollback", int.MaxValue.ToString()]));
        Assert.Equal(kept, File.ReadAllBytes(DirectInstall.InstallExe));
        Assert.False(File.Exists(PrevPath(dir)));
        Assert.Null(Read(dir));
        Assert.Equal(DirectInstall.SelfVersion.ToString(3), Settings.Get(RolledBackKey, ""));
    }

    [Fact]
    public void A_staged_update_is_started_by_the_installed_copy_and_puts_itself_in_place()
    {
        using var state = new UserState([DirectInstall.InstallDir]);
        var dir = Directory.CreateDirectory(DirectInstall.InstallDir).FullName;
        void Stage(byte[] exe, Version v)
        {
            File.WriteAllBytes(DirectInstall.StagedExe, exe);
            File.WriteAllText(DirectInstall.StagedInfo, v.ToString(3) + " " + Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant());
        }
        var log = Path.Combine(AppPaths.Logs, $"belrivel-{DateTime.Now:yyyy-MM-dd}.log");
        int Tries() => File.Exists(log) ? File.ReadLines(log).Count(l => l.Contains("start the update failed")) : 0;
        int tries = Tries();

        // The installed copy's start hands over to a newer staged copy. Linux cannot run the
        // stand-in file, so the attempt shows only in the log.
        Stage(UserState.Belrivel(new Version(99, 0, 0)), new Version(99, 0, 0));
        state.RunAs(DirectInstall.InstallExe);
        DirectSetup.Run([]);
        Assert.Equal(tries + 1, Tries());

        // The staged copy, started, replaces the installed one and keeps it for the trial.
        var (old, next) = (UserState.Belrivel(Before), UserState.Belrivel(DirectInstall.SelfVersion));
        File.WriteAllBytes(DirectInstall.InstallExe, old);
        Stage(next, DirectInstall.SelfVersion);
        state.RunAs(DirectInstall.StagedExe);
        Assert.Equal(0, DirectSetup.Run([]));
        Assert.Equal(next, File.ReadAllBytes(DirectInstall.InstallExe));
        Assert.Equal(old, File.ReadAllBytes(PrevPath(dir)));
        Assert.Equal(new Marker(DirectInstall.SelfVersion, Before, 0), Read(dir));
    }
}
