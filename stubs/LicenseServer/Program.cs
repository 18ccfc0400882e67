// Stand-in for the PelveNor licence server. The real licence server can't be had, so this one
// takes its place on this machine and refuses everything: every activation is answered Invalid and
// every validation NotActivated, whatever key is sent. It never says Valid, so the app stays in trial.
//
// Usage: dotnet run --project stubs/LicenseServer [port]
// The port defaults to the one in LicenseService.DefaultServerUrl, which the app uses unless the
// PELVENOR_LICENSE_SERVER setting points elsewhere.
using PelveNor.Licensing.Client;
using PelveNor.Stubs.LicenseServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : new Uri(LicenseService.DefaultServerUrl).Port;

using var server = LicenseServerStandIn.Start(port);
Console.WriteLine($"Licence server stand-in on {server.Url}: refusing every activation and validation. Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
