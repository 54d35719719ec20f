/*
 * Tests the checks that gate changes to scheduled logon tasks. These are TaskScope's name and
 * ownership rules, the StartupTasks path check and the CanToggle flag that rests on it, and
 * Apply's argument checks, which return 2 before the scheduler is read.
 */
using Belrivel.Boost;

namespace Belrivel.Tests.BoostApps;

public class TaskTests
{
    [Fact]
    public void TaskScope_takes_only_rooted_clean_names_and_refuses_Microsoft()
    {
        // A well-formed name starts with a backslash. It has no empty segment, trailing backslash,
        // .. segment, quote, newline or forward slash.
        Assert.True(TaskScope.IsWellFormed(@"\Dropbox Update"));
        Assert.True(TaskScope.IsWellFormed(@"\Vendor\Updater"));
        Assert.False(TaskScope.IsWellFormed(@"Vendor\Updater"));
        Assert.False(TaskScope.IsWellFormed(@"\Vendor\"));
        Assert.False(TaskScope.IsWellFormed(@"\Vendor\\Updater"));
        Assert.False(TaskScope.IsWellFormed(@"\Vendor\..\Microsoft\x"));
        Assert.False(TaskScope.IsWellFormed("\\Vendor\"x"));
        Assert.False(TaskScope.IsWellFormed("\\Vendor\nx"));
        Assert.False(TaskScope.IsWellFormed(@"\a/b"));

        // Any of the three arguments can mark a task as Microsoft's. The task's own path can be
        // under \Microsoft\, the second argument can name Microsoft or be a resource string under
        // SystemRoot, or the third can contain Microsoft\Windows.
        Assert.True(TaskScope.IsMicrosoft(@"\Microsoft\Windows\Defrag\ScheduledDefrag", "", ""));
        Assert.True(TaskScope.IsMicrosoft(@"\Other", "Microsoft Corporation", ""));
        Assert.True(TaskScope.IsMicrosoft(@"\Other", @"$(@%SystemRoot%\system32\x.dll,-600)", ""));
        Assert.True(TaskScope.IsMicrosoft(@"\Other", "", @"Microsoft\Windows\Thing"));
        Assert.False(TaskScope.IsMicrosoft(@"\Belrivel Update", "Belrivel", @"\Belrivel Update"));

        string[] listed = [@"\Vendor\Updater"];
        // IsAllowed matches a listed path ignoring case and refuses paths that are not listed. It
        // also refuses a listed path once the second argument marks it as Microsoft's.
        Assert.True(TaskScope.IsAllowed(@"\vendor\updater", "Vendor Inc.", "", listed));
        Assert.False(TaskScope.IsAllowed(@"\Vendor\Other", "Vendor Inc.", "", listed));
        Assert.False(TaskScope.IsAllowed(@"\Vendor\Updater", "Microsoft Corporation", "", listed));
    }

    [Fact]
    public void IsValidTaskPath_checks_every_name_in_the_path_and_CanToggle_needs_it()
    {
        // Every segment is checked. Null, the root alone, an unrooted path, an empty segment, ..
        // and a colon all fail.
        Assert.True(StartupTasks.IsValidTaskPath(@"\Vendor\Updater Task"));
        Assert.False(StartupTasks.IsValidTaskPath(null));
        Assert.False(StartupTasks.IsValidTaskPath(@"\"));
        Assert.False(StartupTasks.IsValidTaskPath(@"Vendor\Updater"));
        Assert.False(StartupTasks.IsValidTaskPath(@"\Vendor\\Updater"));
        Assert.False(StartupTasks.IsValidTaskPath(@"\Vendor\..\Updater"));
        Assert.False(StartupTasks.IsValidTaskPath(@"\Vendor\Up:dater"));

        // CanToggle needs IsMicrosoft false and a valid path, so a ? or a tab in a segment blocks
        // it.
        Assert.True(new LogonTask { Path = @"\Vendor\Updater" }.CanToggle);
        Assert.False(new LogonTask { Path = @"\Vendor\Updater", IsMicrosoft = true }.CanToggle);
        Assert.False(new LogonTask { Path = @"\Vendor\Up?dater" }.CanToggle);
        Assert.False(new LogonTask { Path = "\\Vendor\\Up\tdater" }.CanToggle);
    }

    [Fact]
    public void The_task_switch_refuses_bad_arguments_before_reading_the_scheduler()
    {
        // Apply returns exit code 2 for an empty argument list, the verb remove, an unrooted path,
        // or one argument too many.
        Assert.Equal(2, StartupTasks.Apply([]));
        Assert.Equal(2, StartupTasks.Apply(["remove", @"\Vendor\Updater"]));
        Assert.Equal(2, StartupTasks.Apply(["disable", @"Vendor\Updater"]));
        Assert.Equal(2, StartupTasks.Apply(["disable", @"\Vendor\Updater", "extra"]));
    }
}
