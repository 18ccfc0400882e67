// Stand-in for the PelveNor update server. The real update server can't be had, so this one takes
// its place on this machine and offers a single release: the version and installer file given on
// the command line. The manifest it serves names the file at its own loopback address.
//
// Usage: dotnet run --project stubs/UpdateServer -- <version> <installer-file> [port]
// The port defaults to 53940, the one in UpdateService.DefaultManifestUrl (the desktop project,
// which this program cannot reference), where the app looks unless its "UpdateManifestUrl"
// setting names another address.
using PelveNor.Stubs.UpdateServer;

if (args.Length < 2 || !File.Exists(args[1]))
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/UpdateServer -- <version> <installer-file> [port]");
    return 1;
}
var port = args.Length > 2 && int.TryParse(args[2], out var p) ? p : 53940;

using var server = UpdateServerStandIn.Start(port, args[0], args[1]);
Console.WriteLine($"Update server stand-in on {server.Url}: offering {args[0]} at {server.ManifestUrl}. Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
