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
    private TestEnvironment _env = null!;
    private WatcherService _watcher = null!;
    private string _watched = null!;

    public async Task InitializeAsync()
    {
        _env = await TestEnvironment.CreateAsync();
        _watched = _env.Folder("watched");
        Assert.True((await _env.Library.AddWatchedFolderAsync(_watched, autoImport: true)).IsSuccess);
        _watcher = new WatcherService(_env.Library, _env.Get<ILicenseService>());
        await _watcher.StartAutoImportAsync();
    }

    public async Task DisposeAsync()
    {
        _watcher.Dispose();
        await _env.DisposeAsync();
    }

    [Fact]
    public async Task FileCopiedIntoAutoImportFolder_BecomesAsset()
    {
        var source = TestEnvironment.DrawPng(_env.Folder("elsewhere"), "dust_01.png", SKColors.Gray);

        File.Copy(source, Path.Combine(_watched, "dust_01.png"));

        await WaitForAssetCountAsync(1);
        await using var db = _env.CreateDb();
        Assert.Equal(Path.Combine(_watched, "dust_01.png"), (await db.Assets.SingleAsync()).FilePath);
    }

    [Fact]
    public async Task AutoImport_StopsAtTrialLimit()
    {
        var limit = _env.Get<ILicenseService>().TrialAssetLimit;
        await using (var db = _env.CreateDb())
        {
            db.Assets.AddRange(Enumerable.Range(0, limit - 1).Select(i => new Asset
            {
                FilePath = $"/library/{i}.png", FileName = $"{i}.png", FileType = ".png",
            }));
            await db.SaveChangesAsync();
        }
        var folder = _env.Folder("elsewhere");

        File.Copy(TestEnvironment.DrawPng(folder, "a.png", SKColors.Red), Path.Combine(_watched, "a.png"));
        File.Copy(TestEnvironment.DrawPng(folder, "b.png", SKColors.Blue), Path.Combine(_watched, "b.png"));

        await WaitForAssetCountAsync(limit);
        // Long enough for any later rescan the events could start to have run.
        await Task.Delay(TimeSpan.FromSeconds(2));
        await using (var db = _env.CreateDb())
            Assert.Equal(limit, await db.Assets.CountAsync());
    }

    private async Task WaitForAssetCountAsync(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            await using (var db = _env.CreateDb())
                if (await db.Assets.CountAsync() >= count) return;
            Assert.True(DateTime.UtcNow < deadline, $"fewer than {count} assets");
            await Task.Delay(100);
        }
    }
}
