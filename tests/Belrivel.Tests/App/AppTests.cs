using System.Net;
using System.Net.Sockets;
using Belrivel.App;
using Belrivel.App.Direct;
using Belrivel.Core;
using Belrivel.Stubs;

namespace Belrivel.Tests.App;

public class AppTests
{
    [Fact]
    public void Every_module_registers_its_elevated_calls_before_dispatch()
    {
        FeatureModules.RegisterElevated();
        foreach (var undo in new[] { "security.undo", "scan.undo.task", "shield.uninstall_undo", "boost.undo.browserpolicy_hklm" })
            Assert.True(Elevation.IsUndoTask(undo), undo);
        // A registered call answers with its own code; bad arguments change nothing.
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "security.fix", "not-a-fix"]));
        Assert.Equal(2, Elevation.TryDispatch(["--elevated", "no.such.task"]));
    }

    [Fact]
    public async Task Update_check_stages_a_verified_file_and_refuses_a_damaged_one()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var server = StubServer.Start(port);
        var good = "new build"u8.ToArray();
        try
        {
            server.Updates.Serve("99.0.0", "Belrivel.exe", good);
            Assert.Contains("99.0.0 is ready", await DirectUpdater.FetchAsync(server.UpdateUrl, CancellationToken.None));
            Assert.Equal(good, File.ReadAllBytes(DirectInstall.StagedExe));
            Assert.True(DirectInstall.StagedHashMatches());

            server.Updates.Serve("99.0.1", "Belrivel.exe", "tampered"u8.ToArray(), announcedSha256: new string('0', 64));
            Assert.Contains("damaged", await DirectUpdater.FetchAsync(server.UpdateUrl, CancellationToken.None));
            Assert.Equal(good, File.ReadAllBytes(DirectInstall.StagedExe));   // the verified copy stays

            server.Updates.Serve("0.0.1", "Belrivel.exe", good);
            Assert.Equal("Belrivel is up to date.", await DirectUpdater.FetchAsync(server.UpdateUrl, CancellationToken.None));
        }
        finally { DirectInstall.DiscardStaged("test"); }
    }
}
