using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelveNor.Core.Data;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using PelveNor.Licensing.Client;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// A temp folder holding a SQLite library migrated by the real migration, and the Core services
/// registered the way App.ConfigureServices registers them. Create with CreateAsync, dispose at
/// the end of the test; the folder and everything in it goes.
/// </summary>
public sealed class TestEnvironment : IAsyncDisposable
{
    /// <summary>
    /// Where code that reads ApplicationData (MOV frames, the default thumbnail and CLIP folders,
    /// the licence file) writes during tests: off Windows it follows XDG_CONFIG_HOME, which is
    /// pointed here once for the whole test run so no test touches the user's folders. A new
    /// folder per test process, deleted when the process ends, so runs side by side keep apart.
    /// </summary>
    public static string AppDataRoot { get; }

    static TestEnvironment()
    {
        AppDataRoot = Directory.CreateTempSubdirectory("pelvenor-tests-appdata-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => DeleteFolder(AppDataRoot);
    }

    public string Dir { get; } = Directory.CreateTempSubdirectory("pelvenor-lib-").FullName;
    public string DbPath => Path.Combine(Dir, "library.db");
    public string ThumbnailDir => Path.Combine(Dir, "thumbs");
    /// <summary>ClipModelManager's root: put test models under ModelsRoot/vit-b-32/.</summary>
    public string ModelsRoot => Path.Combine(Dir, "models", "clip");
    public ServiceProvider Services { get; }

    public ILibraryService Library => Services.GetRequiredService<ILibraryService>();

    private TestEnvironment(ILicenseService license)
    {
        var services = new ServiceCollection();
        // Pooling off, so no pooled connection keeps the file open when the folder is deleted.
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={DbPath};Pooling=False"));
        services.AddSingleton(license);

        services.AddSingleton<IThumbnailService>(new ThumbnailService(ThumbnailDir));
        services.AddSingleton<IPerceptualHashService, PerceptualHashService>();
        services.AddSingleton<IDuplicateDetectionService, DuplicateDetectionService>();

        services.AddSingleton(new TaggingLogger(false));
        services.AddSingleton(_ => new ClipModelManager(() => ClipModelManager.DefaultModelId, ModelsRoot));
        services.AddSingleton<FfmpegManager>();
        services.AddSingleton<MovImportService>();
        services.AddSingleton<KeywordTagger>();
        services.AddSingleton<ColorAnalysisTagger>();
        services.AddSingleton<ClipTaggerService>();
        services.AddSingleton<ExemplarTagger>();
        services.AddSingleton<IAutoTaggerService, AutoTaggerService>();
        services.AddSingleton<TaggingQueue>();
        services.AddSingleton<EmbeddingSearchService>();

        services.AddSingleton<IMetadataService, MetadataService>();
        services.AddScoped<ILibraryService, LibraryService>();

        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    /// <summary>
    /// Makes the folder and migrates a new database in it. The licence defaults to the real
    /// LicenseService, which without a saved key runs as the trial.
    /// </summary>
    public static async Task<TestEnvironment> CreateAsync(ILicenseService? license = null)
    {
        var env = new TestEnvironment(license ?? new LicenseService());
        await using var db = env.CreateDb();
        await db.Database.MigrateAsync();
        return env;
    }

    public AppDbContext CreateDb() =>
        Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A subfolder of the environment's folder (created), e.g. a watched folder.</summary>
    public string Folder(params string[] parts)
    {
        var path = Path.Combine([Dir, .. parts]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Draws a small PNG filled with <paramref name="color"/> (a lighter square in the middle so it
    /// is not flat) and returns its path; the folder is created when missing.
    /// </summary>
    public static string DrawPng(string folder, string fileName, SKColor color, int width = 32, int height = 32)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(color);
            using var paint = new SKPaint { Color = new SKColor(255, 255, 255, 160) };
            canvas.DrawRect(width / 4f, height / 4f, width / 2f, height / 2f, paint);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(path);
        data.SaveTo(file);
        return path;
    }

    /// <summary>
    /// Makes a clip with ffmpeg from a lavfi <paramref name="source"/> (by default a 10-frame
    /// 16×16 test pattern) and returns its path; the container follows the file's extension.
    /// <paramref name="codecArgs"/> pick the encoding, by default 4:2:0 that every player reads.
    /// </summary>
    public static string MakeClip(string folder, string fileName,
        string source = "testsrc=size=16x16:rate=10:duration=1", params string[] codecArgs)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var arg in new[] { "-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", source })
            psi.ArgumentList.Add(arg);
        foreach (var arg in codecArgs.Length > 0 ? codecArgs : ["-pix_fmt", "yuv420p"])
            psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add(path);
        using var ffmpeg = Process.Start(psi)!;
        var error = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, error);
        return path;
    }

    /// <summary>
    /// Draws the named PNGs into a new folder under Dir, adds it as a watched folder, scans it
    /// through the library and returns the imported assets by file name.
    /// </summary>
    public async Task<Dictionary<string, Asset>> ImportPngsAsync(string folderName, params string[] fileNames)
    {
        var folder = Folder(folderName);
        for (var i = 0; i < fileNames.Length; i++)
            DrawPng(folder, fileNames[i], SKColor.FromHsv(i * 360f / fileNames.Length % 360, 80, 90));
        var watched = await Library.AddWatchedFolderAsync(folder);
        var scan = await Library.ScanFolderAsync(watched.Value!.Id);
        if (!scan.IsSuccess) throw new InvalidOperationException(scan.Error);
        await using var db = CreateDb();
        return await db.Assets.Where(a => a.FilePath.StartsWith(folder)).ToDictionaryAsync(a => a.FileName);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing stops the tagging queue and the CLIP sessions before their files go.
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        // Background work (the tagging queue writing its pending rows, a thumbnail being saved)
        // may still be finishing and bring files back, so the folder is tried again for up to
        // about three seconds.
        for (var attempt = 0; attempt < 30 && Directory.Exists(Dir); attempt++)
        {
            if (attempt > 0) await Task.Delay(100);
            DeleteFolder(Dir);
        }
    }

    /// <summary>A loopback port nothing listens on at the moment, for a server the test starts.</summary>
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void DeleteFolder(string path)
    {
        try { Directory.Delete(path, recursive: true); }
        catch (IOException) { /* a file still held open stays in the temp folder */ }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Progress that reports on the calling thread, so the test sees every report before the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
