/*
 * Runs UpdateService against an UpdateServerStandIn started on a free loopback port, whose
 * manifest version and installer file the test chooses. A newer version must be offered and
 * downloaded byte for byte, with the last progress report at 1.0. The running version must give no
 * offer, and once the server is disposed the check must throw HttpRequestException. The installer
 * sits in a temp folder that Dispose deletes.
 */
using PelveNor.Desktop.Services;
using PelveNor.Stubs.UpdateServer;
using Xunit;

namespace PelveNor.Core.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvenor-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Check_AgainstStandIn_OffersOnlyNewer_DownloadsItsFile_AndReportsItGone()
    {
        var installer = Path.Combine(_dir, $"PelveNorSetup-{Guid.NewGuid():N}.exe");
        // 100,000 bytes cycling through 0–255, because the byte cast wraps.
        File.WriteAllBytes(installer, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
        var running = Version.Parse(UpdateService.CurrentVersion);
        // For example, running 1.2.3 gives 1.2.4; a revision part is dropped.
        var newer = new Version(running.Major, running.Minor, running.Build + 1).ToString();
        // Settings held in memory only: nothing is saved, so no settings file is written.
        var settings = new SettingsService();
        using var updates = new UpdateService(settings);

        using (var server = UpdateServerStandIn.Start(TestEnvironment.FreePort(), newer, installer))
        {
            // The manifest address comes from settings, so it is set before each check.
            settings.Set(UpdateService.ManifestUrlSettingKey, server.ManifestUrl);
            var offered = await updates.CheckForUpdateAsync();
            Assert.Equal(newer, offered?.Version);

            var progress = new List<double>();
            var downloaded = await updates.DownloadInstallerAsync(
                offered!.DownloadUrl, new SyncProgress<double>(progress.Add), CancellationToken.None);
            try
            {
                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(downloaded));
                // The last report is 1.0.
                Assert.Equal(1.0, progress[^1]);
            }
            finally
            {
                File.Delete(downloaded);
            }
        }

        var same = UpdateServerStandIn.Start(TestEnvironment.FreePort(), UpdateService.CurrentVersion, installer);
        settings.Set(UpdateService.ManifestUrlSettingKey, same.ManifestUrl);
        // A manifest with the running version offers nothing.
        Assert.Null(await updates.CheckForUpdateAsync());

        same.Dispose();
        // With the server gone, the check is expected to throw rather than return null.
        await Assert.ThrowsAsync<HttpRequestException>(updates.CheckForUpdateAsync);
    }
}
