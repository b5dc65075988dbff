// xMongoServerStub is a small stand-in for a MongoDB server for local runs and tests. It is not a
// database: collections live in memory and are gone when the process stops, and it answers only
// the commands MongoDB.Driver 2.30 sends for xDataService's XBaseMongoRepository (008). It is
// written from what that driver sends, and it listens on 127.0.0.1 only.
//
// Usage: dotnet run --project stubs/xMongoServerStub -- [port] [--log]
//   port: first argument, else env XMONGO_STUB_PORT, else 27017 (0 picks a free port).
//   --log (or env XMONGO_STUB_LOG=1): print every command received.
// It prints "xMongoServerStub listening on 127.0.0.1:<port>" once it accepts connections.
using System.Net;
using System.Net.Sockets;

namespace xMongoServerStub;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var portText = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Environment.GetEnvironmentVariable("XMONGO_STUB_PORT");
        var port = 27017;
        if (!string.IsNullOrWhiteSpace(portText) && (!int.TryParse(portText, out port) || port < 0 || port > 65535))
        {
            Console.Error.WriteLine($"xMongoServerStub: invalid port '{portText}'.");
            return 2;
        }
        var log = args.Contains("--log") || Environment.GetEnvironmentVariable("XMONGO_STUB_LOG") == "1";

        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"xMongoServerStub: cannot listen on 127.0.0.1:{port}: {e.Message}");
            return 1;
        }
        Console.WriteLine($"xMongoServerStub listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var commands = new Commands(log);
        var connectionId = 0;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                var connection = new Connection(client, commands, Interlocked.Increment(ref connectionId));
                _ = Task.Run(() => connection.RunAsync(stop.Token));
            }
        }
        catch (OperationCanceledException) { }
        listener.Stop();
        return 0;
    }
}
