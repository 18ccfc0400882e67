// Stand-in for the PelveNor update server, which can't be had here: the loopback listener that
// stubs/UpdateServer's Program.cs runs. It offers one release, the version and installer file it
// was started with.
using System.Net;
using System.Text.Json;

namespace PelveNor.Stubs.UpdateServer;

/// <summary>
/// Public so tests can run it in-process on a free port. GET /manifest.json answers the manifest
/// in the shape of the app's UpdateInfo, whose downloadUrl names GET /&lt;installer file name&gt;
/// here, which answers the file's bytes; anything else is 404.
/// </summary>
public sealed class UpdateServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serveLoop;
    private readonly string _version;
    private readonly string _installerPath;
    private readonly string _installerName;

    public string Url { get; }
    public string ManifestUrl => Url + "manifest.json";

    private UpdateServerStandIn(int port, string version, string installerPath)
    {
        _version = version;
        _installerPath = Path.GetFullPath(installerPath);
        _installerName = Uri.EscapeDataString(Path.GetFileName(_installerPath));
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _serveLoop = Task.Run(ServeAsync);
    }

    public static UpdateServerStandIn Start(int port, string version, string installerPath) => new(port, version, installerPath);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return; // stopped
            }
            try
            {
                Answer(ctx);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                // The caller hung up mid-answer; keep serving the others.
            }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        // Compared escaped, as the downloadUrl below spells the file name.
        var path = ctx.Request.Url?.AbsolutePath;
        if (ctx.Request.HttpMethod == "GET" && path == "/manifest.json")
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = _version,
                downloadUrl = Url + _installerName,
                isRequired = false,
            });
            ctx.Response.ContentType = "application/json";
            ctx.Response.Close(body, willBlock: true);
        }
        else if (ctx.Request.HttpMethod == "GET" && path == "/" + _installerName && File.Exists(_installerPath))
        {
            // Read on each request, so a file replaced while the stand-in runs is served as it is now.
            var bytes = File.ReadAllBytes(_installerPath);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Close(bytes, willBlock: true);
        }
        else
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _serveLoop.Wait(TimeSpan.FromSeconds(2));
    }
}
