using Belrivel.App.Direct;
using static Belrivel.App.Direct.UpdateTrial;

namespace Belrivel.Tests.App;

public class UpdateTrialTests
{
    private static readonly Version Old = new(1, 4, 1), New = new(1, 4, 2);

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
        Assert.Equal(2, DirectSetup.Run(["--rollback"]));
        Assert.Equal(2, DirectSetup.Run(["--rollback", "not-a-pid"]));
        // Only the private rollback copy may roll back; this process is not it.
        Assert.Equal(1, DirectSetup.Run(["--rollback", "999999"]));
        // A portable copy goes on to start the app.
        Assert.Null(DirectSetup.Run(["--portable"]));
    }
}
