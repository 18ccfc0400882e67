using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace PelveNor.Desktop.Services;

/// <summary>
/// Checks a JSON update manifest (see <see cref="UpdateInfo"/>) at the address in the
/// "UpdateManifestUrl" setting, downloads the installer it names and starts it. The real update
/// server can't be had, so the setting defaults to the stand-in in stubs/UpdateServer on this
/// machine; with the setting set empty nothing is contacted: the startup check stays silent and
/// the manual check reports that no address is set.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string ManifestUrlSettingKey = "UpdateManifestUrl";

    /// <summary>
    /// Read while the setting is absent: the stand-in in stubs/UpdateServer on its default port,
    /// which repeats 53940 because that program cannot reference this project.
    /// </summary>
    public const string DefaultManifestUrl = "http://127.0.0.1:53940/manifest.json";

    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly SettingsService _settings;
    private readonly HttpClient _http;
    private bool _disposed;

    public UpdateService(SettingsService settings)
    {
        _settings = settings;
        // No client-wide timeout: an installer download may take minutes. The manifest request
        // gets its own timeout below.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"PelveNor/{CurrentVersion}");
    }

    /// <summary>The running build's three-part version, e.g. "1.3.0".</summary>
    public static string CurrentVersion => AppInfo.Version;

    /// <summary>
    /// The quiet check run at startup: null when up to date, when no manifest address is set, or
    /// when the check fails for any reason (offline, bad manifest), so startup never shows an error.
    /// </summary>
    public async Task<UpdateInfo?> CheckOnStartupAsync()
    {
        if (string.IsNullOrWhiteSpace(ManifestUrl)) return null;
        try
        {
            return await CheckForUpdateAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Debug.WriteLine($"Startup update check failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The manual check: null when the manifest's version is not newer than the running one.
    /// Throws when no address is set or the manifest cannot be read, and the caller shows the
    /// message.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        var url = ManifestUrl;
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException($"No update address is set (setting \"{ManifestUrlSettingKey}\").");

        using var timeout = new CancellationTokenSource(ManifestTimeout);
        var json = await _http.GetStringAsync(url, timeout.Token);
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, ManifestJsonOptions)
                   ?? throw new InvalidDataException("The update manifest is empty.");

        if (!TryParseVersion(info.Version, out var offered))
            throw new InvalidDataException($"The update manifest has no valid version (\"{info.Version}\").");
        if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var download)
            || (download.Scheme != Uri.UriSchemeHttps && download.Scheme != Uri.UriSchemeHttp))
            throw new InvalidDataException("The update manifest has no valid download address.");

        TryParseVersion(CurrentVersion, out var running);
        return offered > running ? info : null;
    }

    /// <summary>
    /// Downloads the installer to %TEMP%/PelveNor/updates and returns its path. Progress runs
    /// from 0 to 1 when the server sends a length; otherwise only the final 1 is reported. A
    /// cancelled or failed download deletes the partial file before the exception leaves.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(string url, IProgress<double> progress, CancellationToken ct)
    {
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "PelveNorSetup.exe";
        var dir = Path.Combine(Path.GetTempPath(), "PelveNor", "updates");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);

        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    // Kept below 1: the dialog reads 1 as "download complete".
                    if (total is > 0)
                        progress.Report(Math.Min(0.99, (double)received / total.Value));
                }
            }

            progress.Report(1.0);
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Starts the downloaded installer through the shell. False when the file is gone or the
    /// start fails (e.g. the user refused the elevation prompt), so the caller can point the user
    /// at the file.
    /// </summary>
    public static bool LaunchInstaller(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Debug.WriteLine($"Installer did not start: {ex.Message}");
            return false;
        }
    }

    /// <summary>Safe to call twice: App disposes it before the service provider does.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
    }

    private string ManifestUrl => _settings.Get(ManifestUrlSettingKey, DefaultManifestUrl);

    /// <summary>
    /// Compares on three parts, so "1.3" and "1.3.0" count as the same version.
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (!Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var parsed)) return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }
}
