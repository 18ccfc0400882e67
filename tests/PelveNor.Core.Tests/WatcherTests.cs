/*
 * Checks WatcherService as App starts it. InitializeAsync adds one auto-import folder, subscribes
 * to FolderImported and starts auto-import, and DisposeAsync tears both down. Each test puts files
 * into watched folders, waits until FolderImported reports the folder's Id, and then inspects the
 * assets. AssertAssetCountStaysAsync keeps checking the count for a while, so an import the
 * watcher is still planning cannot slip in after the assertion.
 */
using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Licensing.Client;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>WatcherService as App starts it, over the real library on a temp database.</summary>
public sealed class WatcherTests : IAsyncLifetime
{
    /// <summary>
    /// These fields are set in InitializeAsync, before any test runs.
    /// </summary>
    private TestEnvironment _env = null!;
    private WatcherService _watcher = null!;
    private string _watched = null!;
    private int _watchedId;
    // Folder Ids in the order FolderImported reported them.
    private readonly List<int> _imported = new();

    public async Task InitializeAsync()
    {
        _env = await TestEnvironment.CreateAsync();
        _watched = _env.Folder("watched");
        // autoImport true is what makes StartAutoImportAsync watch the folder.
        var added = await _env.Library.AddWatchedFolderAsync(_watched, autoImport: true);
        Assert.True(added.IsSuccess, added.Error);
        _watchedId = added.Value!.Id;
        _watcher = new WatcherService(_env.Library, _env.Get<ILicenseService>());
        // The handler is not assumed to run on the test thread, so the list is locked here and
        // when read.
        _watcher.FolderImported += id => { lock (_imported) _imported.Add(id); };
        await _watcher.StartAutoImportAsync();
    }

    public async Task DisposeAsync()
    {
        // The watcher stops before the environment deletes its database and folders.
        _watcher.Dispose();
        await _env.DisposeAsync();
    }

    [Fact]
    public async Task FileCopiedIntoAutoImportFolder_BecomesAsset_AndFolderImportedIsRaised()
    {
        // Drawn elsewhere and copied in, so the file appears in one copy.
        var source = TestEnvironment.DrawPng(_env.Folder("elsewhere"), "dust_01.png", SKColors.Gray);

        File.Copy(source, Path.Combine(_watched, "dust_01.png"));

        await WaitForImportedAsync(_watchedId);
        await using var db = _env.CreateDb();
        Assert.Equal(Path.Combine(_watched, "dust_01.png"), (await db.Assets.SingleAsync()).FilePath);
    }

    [Fact]
    public async Task FileWrittenSlowly_IsImportedOnceComplete()
    {
        var png = File.ReadAllBytes(TestEnvironment.DrawPng(_env.Folder("elsewhere"), "slow.png", SKColors.Gray));

        // Ten writes a quarter second apart: longer than the quiet period in all, shorter between writes.
        await using (var file = File.Create(Path.Combine(_watched, "slow.png")))
            foreach (var chunk in png.Chunk(png.Length / 10 + 1))
            {
                await file.WriteAsync(chunk);
                await file.FlushAsync();
                await Task.Delay(250);
            }

        await WaitForImportedAsync(_watchedId);
        await using var db = _env.CreateDb();
        // A size equal to the whole PNG shows the import waited for the last write, not a partial
        // file.
        Assert.Equal(png.Length, (await db.Assets.SingleAsync()).FileSize);
    }

    [Fact]
    public async Task Resync_StartsFoldersSwitchedOn_AndStopsFoldersSwitchedOff()
    {
        var other = _env.Folder("other");
        var otherId = (await _env.Library.AddWatchedFolderAsync(other, autoImport: true)).Value!.Id;
        Assert.True((await _env.Library.UpdateWatchedFolderAsync(_watchedId, autoImport: false)).IsSuccess);

        // Calling StartAutoImportAsync again resyncs the watchers with the changed folder
        // settings.
        await _watcher.StartAutoImportAsync();
        var source = _env.Folder("elsewhere");
        File.Copy(TestEnvironment.DrawPng(source, "off.png", SKColors.Red), Path.Combine(_watched, "off.png"));
        File.Copy(TestEnvironment.DrawPng(source, "on.png", SKColors.Blue), Path.Combine(other, "on.png"));

        await WaitForImportedAsync(otherId);
        // Events of both copies came at once, so a rescan of the switched-off folder would follow now.
        await AssertAssetCountStaysAsync(1);
        await using var db = _env.CreateDb();
        Assert.Equal("on.png", (await db.Assets.SingleAsync()).FileName);
        // The switched-off folder never reports an import.
        lock (_imported) Assert.DoesNotContain(_watchedId, _imported);
    }

    [Fact]
    public async Task AutoImport_StopsAtTrialLimit()
    {
        // This is the trial limit of the environment's real LicenseService.
        var limit = _env.Get<ILicenseService>().TrialAssetLimit;
        await using (var db = _env.CreateDb())
        {
            // With a limit of N, N−1 rows go straight into the database, for example 499 for 500,
            // leaving room for one of the two copies.
            db.Assets.AddRange(Enumerable.Range(0, limit - 1).Select(i => new Asset
            {
                FilePath = $"/library/{i}.png", FileName = $"{i}.png", FileType = ".png",
            }));
            await db.SaveChangesAsync();
        }
        var folder = _env.Folder("elsewhere");

        File.Copy(TestEnvironment.DrawPng(folder, "a.png", SKColors.Red), Path.Combine(_watched, "a.png"));
        File.Copy(TestEnvironment.DrawPng(folder, "b.png", SKColors.Blue), Path.Combine(_watched, "b.png"));

        await WaitForImportedAsync(_watchedId);
        // The count holds at the limit, so only one of a.png and b.png is imported.
        await AssertAssetCountStaysAsync(limit);
    }

    private async Task WaitForImportedAsync(int folderId)
    {
        // The test fails with the folder's Id if nothing is reported within 15 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            lock (_imported)
                if (_imported.Contains(folderId)) return;
            Assert.True(DateTime.UtcNow < deadline, $"folder {folderId} imported nothing");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Fails as soon as the library holds more than <paramref name="count"/> assets, watching for a
    /// little longer than the watcher's quiet period: any rescan the copies started has run by then.
    /// </summary>
    private async Task AssertAssetCountStaysAsync(int count)
    {
        // The do-while checks at least once, then every 100 ms until 1.5 s have passed.
        var deadline = DateTime.UtcNow.AddSeconds(1.5);
        do
        {
            await using (var db = _env.CreateDb())
                Assert.Equal(count, await db.Assets.CountAsync());
            await Task.Delay(100);
        } while (DateTime.UtcNow < deadline);
    }
}
