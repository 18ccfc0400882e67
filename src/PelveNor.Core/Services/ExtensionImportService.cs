using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Data;
using PelveNor.Core.Models;
using PelveNor.Core.Tagging;
using PelveNor.Licensing.Client;

namespace PelveNor.Core.Services;

/// <summary>
/// Imports what the browser extension sends through the local API: the pin's image (or animated
/// GIF, or video) is downloaded into the inbox folder and added to the library with the page it
/// came from as Asset.SourceUrl, which is also what makes a second send of the same pin a
/// duplicate. Expected failures come back as Results, which the API answers with 422.
/// </summary>
public sealed class ExtensionImportService
{
    // The setting "MovFrameCap" lives in the desktop app; its default is used for video pins.
    private const int VideoFrameCap = 300;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    // Content types the extension's pins come as, mapped to the extension the file is saved with.
    private static readonly Dictionary<string, string> ExtensionByContentType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg",
        ["image/gif"] = ".gif",
        ["image/webp"] = ".webp",
        ["image/bmp"] = ".bmp",
        ["video/mp4"] = ".mp4",
        ["video/quicktime"] = ".mov",
        ["video/webm"] = ".webm",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".webm", ".m4v",
    };

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IThumbnailService _thumbnails;
    private readonly TaggingQueue _taggingQueue;
    private readonly MovImportService _movImport;
    private readonly Func<string> _inboxRootResolver;
    private readonly ILicenseService _license;

    // One import at a time, so two sends of the same pin cannot both pass the duplicate check.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Raised once for every asset an import adds (each frame of a video), on the HTTP worker
    /// thread; a UI handler must marshal to its own thread.
    /// </summary>
    public event Action<Asset>? AssetImported;

    public ExtensionImportService(
        IDbContextFactory<AppDbContext> dbFactory,
        IThumbnailService thumbnails,
        TaggingQueue taggingQueue,
        MovImportService movImport,
        Func<string> inboxRootResolver,
        ILicenseService license)
    {
        _dbFactory = dbFactory;
        _thumbnails = thumbnails;
        _taggingQueue = taggingQueue;
        _movImport = movImport;
        _inboxRootResolver = inboxRootResolver;
        _license = license;
    }

    /// <summary>
    /// The save folder used until the user picks another ("ExtensionImport.InboxRoot"). It is
    /// created on first read, because the folder dialog opens in it without checking.
    /// </summary>
    public static string DefaultInboxRoot
    {
        get
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(pictures))
                pictures = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var path = Path.Combine(pictures, "PelveNor", "Browser Imports");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public async Task<Result<ImportResult>> ImportAsync(ImportRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.SourceUrl))
            return Result<ImportResult>.Failure("The request has no sourceUrl.");
        if (!Uri.TryCreate(request.ImageUrl, UriKind.Absolute, out var imageUri)
            || (imageUri.Scheme != Uri.UriSchemeHttp && imageUri.Scheme != Uri.UriSchemeHttps))
            return Result<ImportResult>.Failure($"Not an http(s) image URL: {request.ImageUrl}");

        await _gate.WaitAsync(ct);
        try
        {
            await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            {
                var existingId = await db.Assets
                    .Where(a => a.SourceUrl == request.SourceUrl)
                    .OrderBy(a => a.Id)
                    .Select(a => (int?)a.Id)
                    .FirstOrDefaultAsync(ct);
                if (existingId is int id)
                    return Result<ImportResult>.Success(new ImportResult(id, "duplicate", id));

                // The trial limit counts every asset in the library, as the folder import does.
                var remaining = _license.AssetsRemainingInTrial(await db.Assets.CountAsync(ct));
                if (remaining <= 0)
                    return Result<ImportResult>.Failure(
                        $"The trial library is full ({_license.TrialAssetLimit} assets). Upgrade to import more.");

                var download = await DownloadAsync(request, imageUri, ct);
                if (!download.IsSuccess)
                    return download.Exception is null
                        ? Result<ImportResult>.Failure(download.Error!)
                        : Result<ImportResult>.Failure(download.Error!, download.Exception);
                var filePath = download.Value!;

                return VideoExtensions.Contains(Path.GetExtension(filePath))
                    ? await ImportVideoAsync(request, filePath, Math.Min(VideoFrameCap, remaining), ct)
                    : await ImportImageAsync(request, filePath, db, ct);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Result<ImportResult>> ImportImageAsync(
        ImportRequest request, string filePath, AppDbContext db, CancellationToken ct)
    {
        // The thumbnail doubles as the check that the download is an image the library can show.
        var thumb = await _thumbnails.GenerateThumbnailAsync(filePath, ct);
        if (!thumb.IsSuccess)
        {
            TryDelete(filePath);
            return Result<ImportResult>.Failure($"The downloaded file is not a readable image: {thumb.Error}");
        }

        var asset = AssetImportHelper.BuildAsset(filePath);
        asset.ThumbnailPath = thumb.Value!.ThumbnailPath;
        asset.SourceUrl = request.SourceUrl;
        db.Assets.Add(asset);
        await db.SaveChangesAsync(ct);

        _taggingQueue.EnqueueAsset(asset.Id);
        AssetImported?.Invoke(asset);
        return Result<ImportResult>.Success(new ImportResult(asset.Id, "imported", null));
    }

    /// <summary>
    /// A video pin becomes a frame group like a video from a watched folder; every frame keeps the
    /// pin's SourceUrl and the first frame is the asset answered. MovImportService queues tagging.
    /// </summary>
    private async Task<Result<ImportResult>> ImportVideoAsync(
        ImportRequest request, string filePath, int frameCap, CancellationToken ct)
    {
        var mov = await _movImport.ImportMovAsync(filePath, frameCap, null, ct);
        if (!mov.IsSuccess || mov.Value!.Assets.Count == 0)
        {
            TryDelete(filePath);
            return Result<ImportResult>.Failure(
                $"The downloaded video could not be imported: {mov.Error ?? "no frames"}");
        }

        var frames = mov.Value.Assets;
        var ids = frames.Select(a => a.Id).ToList();
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            await db.Assets.Where(a => ids.Contains(a.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.SourceUrl, request.SourceUrl), ct);
        }
        foreach (var frame in frames)
        {
            frame.SourceUrl = request.SourceUrl;
            AssetImported?.Invoke(frame);
        }
        return Result<ImportResult>.Success(new ImportResult(frames[0].Id, "imported", null));
    }

    /// <summary>Saves the pin's media into the inbox folder under a name not yet taken.</summary>
    private async Task<Result<string>> DownloadAsync(ImportRequest request, Uri imageUri, CancellationToken ct)
    {
        string? target = null;
        try
        {
            using var response = await Http.GetAsync(imageUri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return Result<string>.Failure(
                    $"Downloading {imageUri} failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

            var contentType = response.Content.Headers.ContentType?.MediaType;
            var ext = contentType != null && ExtensionByContentType.TryGetValue(contentType, out var byType)
                ? byType
                : Path.GetExtension(imageUri.AbsolutePath);
            if (string.IsNullOrEmpty(ext))
                return Result<string>.Failure($"{imageUri} is neither an image nor a video ({contentType ?? "no content type"}).");

            var inbox = _inboxRootResolver();
            Directory.CreateDirectory(inbox);
            target = UniquePath(inbox, FileStem(request, imageUri), ext.ToLowerInvariant());
            await using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                await response.Content.CopyToAsync(file, ct);
            return Result<string>.Success(target);
        }
        // A timeout surfaces as TaskCanceledException without the caller's token being cancelled.
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or TaskCanceledException)
        {
            if (target != null) TryDelete(target);
            return Result<string>.Failure($"Downloading {imageUri} failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The pin's title names the file when there is one, so the keyword tagger and the blend-mode
    /// guess read its words; otherwise the image URL's own file name.
    /// </summary>
    private static string FileStem(ImportRequest request, Uri imageUri)
    {
        var raw = !string.IsNullOrWhiteSpace(request.Title)
            ? request.Title
            : Path.GetFileNameWithoutExtension(imageUri.AbsolutePath);
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(raw.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        if (clean.Length > 80) clean = clean[..80].TrimEnd(' ', '.');
        return clean.Length > 0 ? clean : "pin";
    }

    private static string UniquePath(string folder, string stem, string ext)
    {
        var path = Path.Combine(folder, stem + ext);
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
        return path;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* a leftover file in the inbox is harmless */ }
        catch (UnauthorizedAccessException) { }
    }
}
