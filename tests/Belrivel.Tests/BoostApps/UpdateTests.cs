/*
 * Tests reading the output of a Windows Update search and the messages built from it. Parse keeps
 * tab-separated lines that carry the record tag and ignores other output. It reports an error from
 * an error-tagged line or from a missing end line. InstallMessage and the install argument checks
 * follow.
 */
using Belrivel.Boost;

namespace Belrivel.Tests.BoostApps;

public class UpdateTests
{
    [Fact]
    public void Parse_reads_the_tagged_lines_and_says_why_a_check_failed()
    {
        var output =
            "WARNING: something unrelated\r\n" +
            "AEGIXWU\tKB5034441\t104857600\tImportant\t1\t0\t0\t0\t2024-01 Security Update\tfor x64\r\n" +
            "AEGIXWU\t\tnot-a-number\t\t0\t1\t0\t0\tOptional driver tools\r\n" +
            "AEGIXWU\tKB1\t5\t\t0\t0\t1\t0\tWindows 11, version 24H2\r\n" +
            "AEGIXWU\tKB2\t5\r\n" +
            "AEGIXWU-END\t3\r\n";
        // Fields are the KB id, the byte size, the severity, four 0/1 flags and a title; extra tab
        // parts of the title are joined with a space. A non-numeric size becomes 0, and the line
        // with only three fields is dropped, so 3 of the 4 records survive.
        var rows = WindowsUpdates.Parse(output, out var error);
        Assert.Null(error);
        Assert.Equal(3, rows.Count);
        Assert.Equal(new PendingUpdate("2024-01 Security Update for x64", "KB5034441", 104857600, "Important", true, false, false, false), rows[0]);
        Assert.Equal(0, rows[1].MaxBytes);
        Assert.True(rows[1].Optional);
        Assert.True(rows[2].Upgrade);
        // Only the first row is installable. The optional row and the upgrade row are counted
        // together in the summary.
        Assert.Equal([true, false, false], rows.Select(WindowsUpdates.Installable));
        Assert.Equal("1 update ready to install · 2 optional or feature updates (install those in Windows Settings).", WindowsUpdates.Summary(rows));
        Assert.Equal("You're up to date. No updates are waiting.", WindowsUpdates.Summary([]));

        // This code gets a fixed connection message. Other codes show their text followed by the
        // code in hex with a 0x prefix.
        WindowsUpdates.Parse("AEGIXWU-ERR\t80072efd\tno route\r\n", out error);
        Assert.Equal("Windows Update can't reach Microsoft. Check your internet connection and try again.", error);
        WindowsUpdates.Parse("AEGIXWU-ERR\t80040154\tClass not registered\n", out error);
        Assert.Equal("Windows Update could not check for updates: Class not registered (0x80040154).", error);
        // Records read before a missing end line are still returned, along with the did-not-answer
        // error.
        var partial = WindowsUpdates.Parse("AEGIXWU\tKB3\t1\t\t0\t0\t0\t0\tCut off", out error);
        Assert.Single(partial);
        Assert.Equal("Windows Update did not answer.", error);
    }

    [Fact]
    public void Install_results_and_arguments()
    {
        // Code 3 counts as success with a restart note, 5 and -1 count as failure, and other codes
        // are quoted in the message.
        Assert.Equal((true, "Updates installed. Restart your PC to finish."), WindowsUpdates.InstallMessage(3));
        Assert.False(WindowsUpdates.InstallMessage(5).Ok);
        Assert.False(WindowsUpdates.InstallMessage(-1).Ok);
        Assert.Contains("code 42", WindowsUpdates.InstallMessage(42).Message);
        // IsInstallArgs accepts only the single word install, and ElevInstall returns 2 for the
        // capitalised word.
        Assert.True(WindowsUpdates.IsInstallArgs(["install"]));
        Assert.False(WindowsUpdates.IsInstallArgs(["install", "x"]));
        Assert.Equal(2, WindowsUpdates.ElevInstall(["Install"]));
    }
}
