/*
 * These tests drive a running LocalApiService over HTTP the way the browser extension would, with
 * a real ExtensionImportService as its import handler and a small HttpListener acting as the pin
 * image host. InitializeAsync builds the test environment, draws a PNG, wires the importer to an
 * inbox folder and to the AssetImported event, starts the API, and then starts the pin server.
 * Each test posts pin JSON whose imageUrl points at the pin server, then checks the HTTP answer,
 * the database rows, the inbox files and the announced assets. The _served table decides what each
 * image URL returns, so a test can add a video or a bad body before posting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using PelveNor.Licensing.Client;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// The test plays the browser extension: HTTP to the real LocalApiService with the real
/// ExtensionImportService behind it (wired as App wires them), fetching pin images from a loopback
/// server the test runs. LocalApiService binds fixed ports, so every test using them is in one
/// collection and never runs beside another.
/// </summary>
[Collection(LocalApiPorts.Name)]
public sealed class LocalApiTests : IAsyncLifetime
{
    /// <summary>
    /// The only bearer value the token validator accepts; the pairing requestor hands out this same
    /// string.
    /// </summary>
    private const string Token = "test-token";

    private TestEnvironment _env = null!;
    private ExtensionImportService _import = null!;
    private LocalApiService _api = null!;
    private HttpListener _pinServer = null!;
    private string _pinServerUrl = null!;
    /// <summary>
    /// Imported downloads are written straight into this folder, which the import test checks
    /// through the directory of the asset's FilePath.
    /// </summary>
    private string _inbox = null!;
    private byte[] _png = null!;
    // What the pin server answers, by path; anything else is 404.
    private readonly Dictionary<string, (string Type, byte[] Bytes)> _served = new();
    private readonly HttpClient _http = new();
    /// <summary>
    /// Collects every asset the importer announces; it is always touched under a lock on itself, in
    /// the handler and in the asserts alike.
    /// </summary>
    private readonly List<Asset> _announced = new();

    public async Task InitializeAsync()
    {
        _env = await TestEnvironment.CreateAsync();
        _inbox = Path.Combine(_env.Dir, "inbox");
        // DrawPng returns the written file's path, so these bytes are the exact content an import
        // must store.
        _png = File.ReadAllBytes(TestEnvironment.DrawPng(_env.Folder("drawn"), "pin.png", SKColors.OrangeRed));
        _served["/pin.png"] = ("image/png", _png);
        // Answers 200 with an image content type but an HTML body, so an import has to reject it
        // by its bytes rather than by status or header.
        _served["/not-an-image.png"] = ("image/png", "<html>sign in</html>"u8.ToArray());
        _import = new ExtensionImportService(
            _env.Get<IDbContextFactory<AppDbContext>>(),
            _env.Get<IThumbnailService>(),
            _env.Get<TaggingQueue>(),
            _env.Get<MovImportService>(),
            inboxRootResolver: () => _inbox,
            license: _env.Get<ILicenseService>());
        _import.AssetImported += a => { lock (_announced) _announced.Add(a); };
        // isPaired is fixed to true, which is why the health check expects the "paired" state.
        _api = new LocalApiService(
            appVersion: "1.3.0",
            pairingRequestor: () => Task.FromResult<string?>(Token),
            tokenValidator: token => token == Token,
            isPaired: () => true,
            importHandler: _import.ImportAsync);
        _api.Start();
        // Start must leave the service running, or every later request would have no port to go
        // to.
        Assert.True(_api.IsRunning);
        // The pin server starts last, because only the tests build URLs on _pinServerUrl and none
        // runs before InitializeAsync completes.
        StartPinServer();
    }

    public async Task DisposeAsync()
    {
        _api.Dispose();
        _pinServer.Close();
        _http.Dispose();
        // The environment goes last, because the importer and the API built above use its database
        // and services.
        await _env.DisposeAsync();
    }

    [Fact]
    public async Task Health_AnswersVersionPortAndPairState()
    {
        using var response = await _http.GetAsync(ApiUrl("health"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("1.3.0", body.GetProperty("appVersion").GetString());
        Assert.Equal(_api.ListeningPort, body.GetProperty("port").GetInt32());
        Assert.Equal("paired", body.GetProperty("pairState").GetString());
    }

    [Theory]
    [InlineData("https://pins.example", null)]
    [InlineData("chrome-extension://pelvenor", "chrome-extension://pelvenor")]
    public async Task Pair_TokenIsReadableByAnExtension_NotByAWebPage(string origin, string? allowed)
    {
        // The CORS preflight (OPTIONS) and the real POST are both checked, and each must give the
        // same Allow-Origin answer.
        foreach (var method in new[] { HttpMethod.Options, HttpMethod.Post })
        {
            using var request = new HttpRequestMessage(method, ApiUrl("pair"));
            request.Headers.Add("Origin", origin);
            using var response = await _http.SendAsync(request);

            // Pairing succeeds for any origin; only the Allow-Origin header differs. It is null
            // when absent, so a web page cannot read the token, while the extension's origin is
            // echoed back.
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal(allowed, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null);
        }
    }

    [Fact]
    public async Task Import_WithoutValidToken_IsUnauthorized()
    {
        // With a null token no Authorization header is sent at all, which is a separate case from
        // sending a wrong value.
        using var none = await PostImportAsync(Pin("https://pins.example/1", "pin.png"), token: null);
        using var wrong = await PostImportAsync(Pin("https://pins.example/1", "pin.png"), token: "guess");

        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        await using var db = _env.CreateDb();
        // Neither refused request may leave an asset behind.
        Assert.Empty(db.Assets);
    }

    [Fact]
    public async Task Import_CreatesOneAssetWithThumbnailAndPendingTagging_AndSameSourceUrlGivesExistingId()
    {
        // The title carries "light", which drives the blend mode that is checked below.
        using var first = await PostImportAsync(Pin("https://pins.example/42", "pin.png", "Light leak, warm"));
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var imported = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("imported", imported.GetProperty("status").GetString());
        var id = imported.GetProperty("assetId").GetInt32();

        await using (var db = _env.CreateDb())
        {
            var asset = await db.Assets.SingleAsync();
            Assert.Equal(id, asset.Id);
            Assert.Equal("https://pins.example/42", asset.SourceUrl);
            Assert.Equal(_inbox, Path.GetDirectoryName(asset.FilePath));
            Assert.Equal(_png, File.ReadAllBytes(asset.FilePath));
            Assert.Equal(BlendMode.Screen, asset.SuggestedBlendMode); // "light" in the pin's title
            Assert.True(File.Exists(asset.ThumbnailPath));
        }
        // Tagging is queued in the background, so the test polls rather than checking the table
        // right away.
        await WaitForPendingTaggingAsync(id);
        // Exactly one asset must have been announced, and it must be the one imported.
        lock (_announced) Assert.Equal(id, Assert.Single(_announced).Id);

        // Same source URL, new title: the answer names the earlier asset in both assetId and
        // existingAssetId, with no second row created.
        using var again = await PostImportAsync(Pin("https://pins.example/42", "pin.png"));
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        var duplicate = await again.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(id, duplicate.GetProperty("assetId").GetInt32());
        Assert.Equal(id, duplicate.GetProperty("existingAssetId").GetInt32());
        await using (var db = _env.CreateDb())
            Assert.Equal(1, await db.Assets.CountAsync());
        // The duplicate's image must not be kept, so the inbox still holds one file.
        Assert.Single(Directory.GetFiles(_inbox));
    }

    [Fact]
    public async Task Import_VideoPin_BecomesFrameGroupCarryingSourceUrl()
    {
        // 3 frames; their previews go to the test process's app-data folder, deleted at its exit.
        var clip = TestEnvironment.MakeClip(_env.Folder("drawn"), "clip.mp4", "testsrc=size=16x16:rate=3:duration=1");
        // Added to the served table before posting, so the pin server answers /pin.mp4 with the
        // clip's bytes.
        _served["/pin.mp4"] = ("video/mp4", File.ReadAllBytes(clip));

        using var response = await PostImportAsync(Pin("https://pins.example/video", "pin.mp4"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("assetId").GetInt32();
        await using var db = _env.CreateDb();
        // Sorted by FrameIndex, so frames[0] is the first frame, whose id the response must
        // return.
        var frames = await db.Assets.OrderBy(a => a.FrameIndex).ToListAsync();
        Assert.Equal(3, frames.Count);
        Assert.Equal(id, frames[0].Id);
        Assert.All(frames, f => Assert.Equal("https://pins.example/video", f.SourceUrl));
        Assert.All(frames, f => Assert.NotNull(f.GroupId));
        // One announcement per frame: 3 frames give 3 events.
        lock (_announced) Assert.Equal(3, _announced.Count);
    }

    [Fact]
    public async Task Import_BadImageUrl_Is422()
    {
        // missing.png is not in _served, so it gets a 404; not-an-image.png gets 200 with HTML.
        // Both must fail with 422.
        using var missing = await PostImportAsync(Pin("https://pins.example/7", "missing.png"));
        using var notImage = await PostImportAsync(Pin("https://pins.example/8", "not-an-image.png"));

        Assert.Equal((HttpStatusCode)422, missing.StatusCode);
        Assert.Equal("import_failed", (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal((HttpStatusCode)422, notImage.StatusCode);
        await using var db = _env.CreateDb();
        Assert.Empty(db.Assets);
        // A failed import may never create the inbox, so a missing folder counts as empty.
        Assert.Empty(Directory.Exists(_inbox) ? Directory.GetFiles(_inbox) : []);
    }

    [Fact]
    public async Task Import_PastTrialLimit_IsRefused()
    {
        var limit = _env.Get<ILicenseService>().TrialAssetLimit;
        await using (var db = _env.CreateDb())
        {
            // Fills the library with exactly TrialAssetLimit rows, so the next import would go one
            // past the limit.
            db.Assets.AddRange(Enumerable.Range(0, limit).Select(i => new Asset
            {
                FilePath = $"/library/{i}.png", FileName = $"{i}.png", FileType = ".png",
            }));
            await db.SaveChangesAsync();
        }

        using var response = await PostImportAsync(Pin("https://pins.example/9", "pin.png"));

        Assert.Equal((HttpStatusCode)422, response.StatusCode);
        await using (var db = _env.CreateDb())
            Assert.Equal(limit, await db.Assets.CountAsync());
    }

    /// <summary>
    /// The anonymous object is serialized with these property names as the import body; imageUrl is
    /// the pin server's base URL plus the file name.
    /// </summary>
    private object Pin(string sourceUrl, string file, string title = "") => new
    {
        sourceUrl,
        imageUrl = _pinServerUrl + file,
        site = "pins.example",
        title,
        author = "someone",
    };

    private string ApiUrl(string route) => $"http://127.0.0.1:{_api.ListeningPort}/api/v1/{route}";

    /// <summary>
    /// The token defaults to the valid one; callers pass null or another string to test refusal.
    /// </summary>
    private async Task<HttpResponseMessage> PostImportAsync(object pin, string? token = Token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl("import"))
        {
            Content = JsonContent.Create(pin),
        };
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request);
    }

    /// <summary>The tagging queue writes its pending row from a background task.</summary>
    private async Task WaitForPendingTaggingAsync(int assetId)
    {
        // Polls every 50 ms and fails the test if no row has appeared after 10 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            await using (var db = _env.CreateDb())
                if (await db.PendingTaggings.AnyAsync(p => p.AssetId == assetId)) return;
            Assert.True(DateTime.UtcNow < deadline, "no pending tagging row");
            await Task.Delay(50);
        }
    }

    /// <summary>Serves <see cref="_served"/> on a free loopback port.</summary>
    private void StartPinServer()
    {
        // FreePort picks a loopback port, so this server does not clash with the API's fixed
        // ports.
        _pinServerUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
        _pinServer = new HttpListener();
        _pinServer.Prefixes.Add(_pinServerUrl);
        _pinServer.Start();
        // The serving loop runs in the background without being awaited; closing the listener in
        // DisposeAsync is what ends it.
        _ = Task.Run(async () =>
        {
            while (_pinServer.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, and that exception is the
                // loop's exit.
                try { ctx = await _pinServer.GetContextAsync(); }
                catch (Exception) { return; }
                // For an unknown path, TryGetValue leaves found as the default tuple with null
                // Bytes, and the plain-text body is served instead.
                var (type, bytes) = _served.TryGetValue(ctx.Request.Url!.AbsolutePath, out var found)
                    ? found
                    : ("text/plain", "not found"u8.ToArray());
                // A null Bytes marks the miss: /pin.png gives 200, while /missing.png gives 404
                // with "not found".
                ctx.Response.StatusCode = found.Bytes != null ? 200 : 404;
                ctx.Response.ContentType = type;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and frees the connection for the next request.
                ctx.Response.Close();
            }
        });
    }
}

/// <summary>Tests that bind LocalApiService's fixed loopback ports (53917-53919).</summary>
[CollectionDefinition(Name)]
public sealed class LocalApiPorts
{
    /// <summary>
    /// The Collection attribute on LocalApiTests names this constant, which places every
    /// port-binding test in one collection.
    /// </summary>
    public const string Name = "LocalApiPorts";
}
