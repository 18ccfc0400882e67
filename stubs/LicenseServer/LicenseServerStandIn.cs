// Stand-in for the PelveNor licence server, which can't be had here: the loopback listener that
// stubs/LicenseServer's Program.cs runs. It refuses every activation and validation, so the app
// always stays in trial.
using System.Net;
using System.Text.Json;
using PelveNor.Licensing.Shared;

namespace PelveNor.Stubs.LicenseServer;

/// <summary>
/// The stand-in's loopback listener (see Program.cs). Public so tests can run it in-process on a
/// free port. It answers POST /activate with Invalid and POST /validate with NotActivated, with no
/// payload; anything else is 404.
/// </summary>
public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serveLoop;

    public string Url { get; }

    private LicenseServerStandIn(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _serveLoop = Task.Run(ServeAsync);
    }

    public static LicenseServerStandIn Start(int port) => new(port);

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
                // The caller hung up before the refusal was written; keep serving the others.
            }
        }
    }

    private static void Answer(HttpListenerContext ctx)
    {
        // The key in the body is not even read: no key is ever good here.
        var refusal = ctx.Request.HttpMethod != "POST" ? (LicenseStatus?)null : ctx.Request.Url?.AbsolutePath.TrimEnd('/') switch
        {
            "/activate" => LicenseStatus.Invalid,
            "/validate" => LicenseStatus.NotActivated,
            _ => null,
        };
        if (refusal is null)
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }
        var body = JsonSerializer.SerializeToUtf8Bytes(new { status = refusal.ToString(), payload = (object?)null });
        ctx.Response.ContentType = "application/json";
        ctx.Response.Close(body, willBlock: true);
    }

    public void Dispose()
    {
        _listener.Close();
        _serveLoop.Wait(TimeSpan.FromSeconds(2));
    }
}
