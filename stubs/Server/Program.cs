// Stand-in for the game's site and update server: serves a data folder on 127.0.0.1.
// Usage: dotnet run --project stubs/Server -- [dataDir] [port]   (defaults: the sample data, a free port)
using Milerex.Stubs.Server;

var data = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data");
var port = args.Length > 1 ? int.Parse(args[1]) : 0;
if (!Directory.Exists(data))
{
    Console.Error.WriteLine("no data folder: " + Path.GetFullPath(data));
    return 2;
}
using var server = new SiteServer();
var address = server.Start(data, port);
Console.WriteLine($"serving {Path.GetFullPath(data)} at {address}");
Console.WriteLine($"launcher (dev build): HBW_LAUNCHER_SITE={address} HBW_LAUNCHER_WORLD=127.0.0.1");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
