// Starts the stand-ins for the sync relay, the Link API, the points ledger and the update location
// (see StubServer) on 127.0.0.1:<port>; with <version> <file> it also serves that file as the newest
// version.
namespace Belrivel.Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length is not (1 or 3) || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/Belrivel.Stubs -- <port> [<version> <file>]");
            return 2;
        }
        using var server = StubServer.Start(port);
        if (args.Length == 3) server.Updates.Serve(args[1], System.IO.Path.GetFileName(args[2]), File.ReadAllBytes(args[2]));
        Console.WriteLine("sync relay: " + server.SyncUrl);
        Console.WriteLine("link api:   " + server.LinkUrl);
        Console.WriteLine("updates:    " + server.UpdateUrl);
        Console.WriteLine("ledger:     " + server.SiteUrl + LedgerStub.Path);
        Console.WriteLine("Ctrl+C stops.");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }
}
