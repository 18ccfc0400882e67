/*
 * Runs a loopback HTTP server that binds the first free candidate port, accepts requests on a
 * background loop and handles each request on its own task. Requests are routed to a preflight
 * reply, a health report, pairing or import, and every reply is JSON that only browser-extension
 * origins may read. The pairing, validation, pair-state and import logic comes from delegates
 * given to the constructor. Start binds the port and begins accepting, and Dispose cancels the
 * loop and stops the listener.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace PelveNor.Core.Services;

/// <summary>
/// ローカルIPC API の HTTP サーバー。OVSC（Photoshop UXP プラグイン）からのインポートを受ける。
/// ループバック（<c>127.0.0.1</c>）のみで待ち受け、ポートは 53917→53918→53919 の順に
/// 利用できるものを採用。
/// import は body 受信→ブリッジ経由で Core のインポート処理を呼ぶ。
/// </summary>
public sealed class LocalApiService : IDisposable
{
    /// <summary>候補ポート順。</summary>
    public static readonly int[] CandidatePorts = { 53917, 53918, 53919 };

    private readonly string _appVersion;

    /// <summary>
    /// These are the host's delegates; any of them may be null, and a null one makes its endpoint
    /// answer 503, or makes health report unpaired.
    /// </summary>
    private readonly Func<Task<string?>> _requestPairing;
    private readonly Func<string, bool> _validateToken;
    private readonly Func<bool> _isPaired;
    private readonly Func<ImportRequest, CancellationToken, Task<Result<ImportResult>>> _import;
    /// <summary>
    /// Start sets these three together on a successful bind, and they stay null if no port could be
    /// bound.
    /// </summary>
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <summary>
    /// This is null until a port is bound, and the health and pair replies include it.
    /// </summary>
    public int? ListeningPort { get; private set; }
    public bool IsRunning => _listener?.IsListening == true;

    public LocalApiService(string appVersion,
        Func<Task<string?>>? pairingRequestor = null,
        Func<string, bool>? tokenValidator = null,
        Func<bool>? isPaired = null,
        Func<ImportRequest, CancellationToken, Task<Result<ImportResult>>>? importHandler = null)
    {
        _appVersion = appVersion;
        // The null-forgiving operator only silences nullability warnings: null delegates are
        // stored as they are and checked when a request arrives.
        _requestPairing = pairingRequestor!;
        _validateToken = tokenValidator!;
        _isPaired = isPaired!;
        _import = importHandler!;
    }

    public void Start()
    {
        // Ports are tried in order, and the first listener that starts wins. If all three throw
        // HttpListenerException, Start returns quietly with ListeningPort null and IsRunning
        // false.
        foreach (var port in CandidatePorts)
        {
            var l = new HttpListener();
            // ループバック限定。インターネット/LAN からは到達不能。
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                l.Start();
                _listener = l;
                ListeningPort = port;
                _cts = new CancellationTokenSource();
                // The loop runs on the thread pool, so Start returns right after binding.
                _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
                return;
            }
            catch (HttpListenerException)
            {
                l.Close(); // ポート使用中 → 次へ
            }
            catch (Exception)
            {
                // HttpListener 構築/Start で HttpListenerException 以外が出ても必ず close して
                // ポートリソースを解放してから伝播させる。
                l.Close();
                throw;
            }
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        if (_listener == null) return;
        while (!ct.IsCancellationRequested && _listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                // WaitAsync lets the cancellation from Dispose end a pending wait even when
                // GetContextAsync has not completed.
                ctx = await _listener.GetContextAsync().WaitAsync(ct);
            }
            catch (OperationCanceledException) { return; }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }

            // Each request is handled without being awaited, so a slow pairing or import does not
            // block the next accept. Any exception becomes a 500, and an error while closing is
            // ignored because the response may already be closed.
            _ = Task.Run(async () =>
            {
                try { await HandleRequestAsync(ctx); }
                catch
                {
                    try { ctx.Response.StatusCode = 500; ctx.Response.Close(); }
                    catch { /* ignore */ }
                }
            });
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url?.AbsolutePath ?? "";
        var method = req.HttpMethod;

        // A CORS preflight is answered with 204 before routing, which lets the browser follow with
        // a POST that carries an Authorization header.
        if (method == "OPTIONS")
        {
            ctx.Response.StatusCode = 204;
            AllowExtensionOrigin(ctx);
            ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");
            ctx.Response.Close();
            return;
        }

        if (method == "GET" && path == "/api/v1/health")
        {
            WriteJson(ctx, 200, new
            {
                appVersion = _appVersion,
                port = ListeningPort,
                pairState = (_isPaired?.Invoke() ?? false) ? "paired" : "unpaired"
            });
            return;
        }

        if (method == "POST" && path == "/api/v1/pair")
        {
            await HandlePairAsync(ctx);
            return;
        }

        if (method == "POST" && path == "/api/v1/import")
        {
            await HandleImportAsync(ctx);
            return;
        }

        // Any other path, or a known path with the wrong method, gets a 404.
        WriteJson(ctx, 404, new { error = "not_found" });
    }

    private async Task HandleImportAsync(HttpListenerContext ctx)
    {
        if (_import == null || _validateToken == null)
        {
            WriteJson(ctx, 503, new { error = "import_unavailable" });
            return;
        }

        // Authorization: Bearer <token>。欠落/不正は 401。
        var authz = ctx.Request.Headers["Authorization"];
        // Only an exact, case-sensitive "Bearer " prefix yields a token, so "Bearer abc " gives
        // "abc". A missing header or another scheme passes null to the validator.
        var token = (authz != null && authz.StartsWith("Bearer ")) ? authz["Bearer ".Length..].Trim() : null;
        if (!_validateToken(token!))
        {
            WriteJson(ctx, 401, new { error = "unauthorized" });
            return;
        }

        ImportRequest? body;
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var raw = await reader.ReadToEndAsync();
            // Property names match without regard to case, and a read or parse error becomes a 400
            // that carries the exception message. A JSON body of null deserializes to null and is
            // rejected just below.
            body = JsonSerializer.Deserialize<ImportRequest>(raw,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            WriteJson(ctx, 400, new { error = "bad_request", detail = ex.Message });
            return;
        }

        if (body == null)
        {
            WriteJson(ctx, 400, new { error = "bad_request" });
            return;
        }

        Result<ImportResult> r;
        try
        {
            // The import gets no cancellation token, so Dispose does not interrupt an import
            // already running.
            r = await _import(body, CancellationToken.None);
        }
        catch (Exception ex)
        {
            WriteJson(ctx, 500, new { error = "import_failed", detail = ex.Message });
            return;
        }

        // A failed Result becomes a 422 with its error, while a thrown exception above becomes a
        // 500.
        if (!r.IsSuccess)
        {
            WriteJson(ctx, 422, new { error = "import_failed", detail = r.Error });
            return;
        }

        var res = r.Value!;
        WriteJson(ctx, 200, new { assetId = res.AssetId, status = res.Status, existingAssetId = res.ExistingAssetId });
    }

    private async Task HandlePairAsync(HttpListenerContext ctx)
    {
        if (_requestPairing == null)
        {
            WriteJson(ctx, 503, new { error = "pairing_unavailable" });
            return;
        }

        string? token;
        try
        {
            // The request stays open while the host decides on the pairing.
            token = await _requestPairing();
        }
        catch
        {
            WriteJson(ctx, 500, new { error = "pairing_failed" });
            return;
        }

        if (token == null)
        {
            // 手動拒否（タイムアウトで自動拒否の場合も含む）。
            WriteJson(ctx, 403, new { error = "pairing_denied" });
            return;
        }

        WriteJson(ctx, 200, new { token, port = ListeningPort });
    }

    private static void WriteJson(HttpListenerContext ctx, int status, object body)
    {
        // Default serializer options keep the anonymous property names exactly as written, for
        // example assetId.
        var json = JsonSerializer.Serialize(body);
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        AllowExtensionOrigin(ctx);
        // The length is set before the body is written, and Close ends the response.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>
    /// Only a browser extension's own origin may read the answers; a web page open in the browser
    /// may still send a request, but never reads the pairing token it would be given.
    /// </summary>
    private static void AllowExtensionOrigin(HttpListenerContext ctx)
    {
        var origin = ctx.Request.Headers["Origin"];
        if (origin != null && (origin.StartsWith("chrome-extension://") || origin.StartsWith("moz-extension://")))
            ctx.Response.Headers.Add("Access-Control-Allow-Origin", origin);
    }

    public void Dispose()
    {
        // Cancelling first ends the accept wait, and then the listener is stopped and closed. The
        // loop gets up to two seconds to finish, and each step is guarded so that one failure does
        // not skip the rest. Request tasks already running are not awaited.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        try { _acceptLoop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts?.Dispose();
    }
}
