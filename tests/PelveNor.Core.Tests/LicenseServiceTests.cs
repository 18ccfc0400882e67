/*
 * Checks LicenseService: the default trial state and its 500-asset budget, and activation refused
 * by a server, by an unreachable address, or by a Valid answer whose payload does not fit. It also
 * covers loading a saved key and clearing it. Every test points the service at a key file inside
 * its own temporary directory. AssertTrial checks that the service still reports the unlicensed
 * trial state.
 */
using System.Net;
using System.Text;
using PelveNor.Licensing.Client;
using PelveNor.Licensing.Shared;
using PelveNor.Stubs.LicenseServer;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose afterwards, so each test gets a fresh
/// directory that is removed when it ends.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvenor-lic-").FullName;

    /// <summary>
    /// The "PelveNor" subfolder does not exist until a test creates it.
    /// </summary>
    private string KeyPath => Path.Combine(_dir, "PelveNor", "license.key");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void NewService_IsInTrial()
    {
        var service = new LicenseService();

        Assert.False(service.IsLicensed);
        Assert.Equal(LicenseTier.Trial, service.CurrentTier);
        Assert.Equal(500, service.TrialAssetLimit);
        // The count left is 500 minus the asset count, floored at zero: 498 leaves 2, and both 500
        // and 650 leave 0.
        Assert.Equal(500, service.AssetsRemainingInTrial(0));
        Assert.Equal(2, service.AssetsRemainingInTrial(498));
        Assert.Equal(0, service.AssetsRemainingInTrial(500));
        Assert.Equal(0, service.AssetsRemainingInTrial(650));
        Assert.False(service.CanUseAiTagging());
    }

    [Fact]
    public async Task Activate_AgainstStandIn_IsRefused_AndNothingSaved()
    {
        using var server = LicenseServerStandIn.Start(TestEnvironment.FreePort());
        var service = new LicenseService(server.Url, KeyPath);
        var changes = 0;
        // Counts status-change events. A refused activation must raise none.
        service.LicenseStatusChanged += (_, _) => changes++;

        var status = await service.ActivateAsync("PNOR-1234-5678-9ABC");

        Assert.Equal(LicenseStatus.Invalid, status);
        AssertTrial(service);
        Assert.False(File.Exists(KeyPath));
        Assert.Equal(0, changes);
    }

    [Fact]
    public async Task Activate_UnreachableServer_IsRefused()
    {
        // Nothing listens on this free port, so every request fails to connect.
        var service = new LicenseService($"http://127.0.0.1:{TestEnvironment.FreePort()}/", KeyPath);

        var status = await service.ActivateAsync("PNOR-1234-5678-9ABC");

        Assert.NotEqual(LicenseStatus.Valid, status);
        AssertTrial(service);
        Assert.False(File.Exists(KeyPath));
    }

    [Fact]
    public void SavedKey_RefusedByServer_StaysInTrial()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllText(KeyPath, "PNOR-1234-5678-9ABC");
        using var server = LicenseServerStandIn.Start(TestEnvironment.FreePort());
        var service = new LicenseService(server.Url, KeyPath);

        // Loading the saved key is synchronous. The server rejects the key, so it reports
        // NotActivated and the service stays in trial.
        var status = service.LoadSavedLicense();

        Assert.Equal(LicenseStatus.NotActivated, status);
        AssertTrial(service);
    }

    [Fact]
    public async Task Clear_RemovesSavedKey_AndReportsNotActivated()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllText(KeyPath, "PNOR-1234-5678-9ABC");
        // No server listens here, yet clearing still deletes the file and raises exactly one
        // event.
        var service = new LicenseService($"http://127.0.0.1:{TestEnvironment.FreePort()}/", KeyPath);
        var reported = new List<LicenseStatus>();
        service.LicenseStatusChanged += (_, s) => reported.Add(s);

        await service.ClearAsync();

        Assert.False(File.Exists(KeyPath));
        Assert.Equal(LicenseStatus.NotActivated, Assert.Single(reported));
        AssertTrial(service);
    }

    // A server's "Valid" is not taken on trust: the facts it returns must fit a paid licence for this machine.
    [Theory]
    [InlineData("Pro", "2000-01-01T00:00:00Z", true, LicenseStatus.Expired)]
    [InlineData("Pro", null, false, LicenseStatus.WrongMachine)]
    [InlineData("Trial", null, true, LicenseStatus.Invalid)]
    public async Task ServerValid_WithPayloadThatDoesNotFit_IsRefused(
        string tier, string? expiresAt, bool thisMachine, LicenseStatus expected)
    {
        // A fixed fingerprint that is not this machine's.
        var fingerprint = thisMachine ? LicenseService.ThisMachineFingerprint : "0123456789ABCDEF0123456789ABCDEF";
        // A missing expiry is written as a JSON null, and a given one as a quoted string.
        var expires = expiresAt is null ? "null" : $"\"{expiresAt}\"";
        // With $$$ only triple braces interpolate, so the JSON's own single braces stay literal.
        var answer = $$$"""{"status":"Valid","payload":{"tier":"{{{tier}}}","expiresAt":{{{expires}}},"machineFingerprint":"{{{fingerprint}}}"}}""";
        var port = TestEnvironment.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request with the built JSON, then stops.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.ContentType = "application/json";
            ctx.Response.Close(Encoding.UTF8.GetBytes(answer), willBlock: true);
        });
        var service = new LicenseService($"http://127.0.0.1:{port}/", KeyPath);

        var status = await service.ActivateAsync("PNOR-1234-5678-9ABC");
        // Awaiting the server task confirms the request was served and raises any error it hit.
        await serve;

        Assert.Equal(expected, status);
        AssertTrial(service);
        Assert.False(File.Exists(KeyPath));
    }

    private static void AssertTrial(LicenseService service)
    {
        Assert.False(service.IsLicensed);
        Assert.Equal(LicenseTier.Trial, service.CurrentTier);
        Assert.False(service.CanUseAiTagging());
    }
}
