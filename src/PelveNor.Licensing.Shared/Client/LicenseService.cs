using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelveNor.Licensing.Shared;

namespace PelveNor.Licensing.Client;

/// <summary>
/// The licence client. No key is made or checked here: the licence server alone says whether a key
/// is good (POST /activate and /validate, JSON <c>{ key, machineFingerprint }</c> →
/// <c>{ status, payload }</c>), and its answer is still checked against this machine before it is
/// trusted. An entered key is saved only after the server accepts it, and the saved key is sent to
/// the server again at every start. Anything short of that leaves the app in the trial.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>Environment setting that points the client at the licence server.</summary>
    public const string ServerUrlVariable = "PELVENOR_LICENSE_SERVER";

    /// <summary>
    /// Where the client looks when the setting is absent: this machine, where the stand-in in
    /// stubs/LicenseServer listens by default.
    /// </summary>
    public const string DefaultServerUrl = "http://127.0.0.1:53930/";

    /// <summary>Example: a library of 498 assets has 2 imports left in the trial.</summary>
    public const int TrialLimit = 500;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private readonly string _licenseFilePath;

    // Set only from a server answer that passed every check in Check; null means trial.
    private volatile LicensePayload? _payload;

    public LicenseService()
        : this(Environment.GetEnvironmentVariable(ServerUrlVariable) is { Length: > 0 } url ? url : DefaultServerUrl,
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelveNor", "license.key"))
    {
    }

    public LicenseService(string serverUrl, string licenseFilePath)
    {
        // Relative paths ("activate") resolve under the base only when it ends with a slash.
        _http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/"),
            Timeout = TimeSpan.FromSeconds(10),
        };
        _licenseFilePath = licenseFilePath;
    }

    /// <summary>This machine's fingerprint as sent to the server (and shown by the activation dialog).</summary>
    public static string ThisMachineFingerprint { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..32];

    public event EventHandler<LicenseStatus>? LicenseStatusChanged;

    // Expiry is checked on every read too, so a licence that runs out while the app is open ends.
    public bool IsLicensed => LivePayload() is not null;

    public LicenseTier CurrentTier => LivePayload()?.Tier ?? LicenseTier.Trial;

    public int TrialAssetLimit => TrialLimit;

    // The field is read once, so a clear on another thread cannot leave a half-seen licence.
    private LicensePayload? LivePayload() =>
        _payload is { } p && (p.ExpiresAt is null || p.ExpiresAt > DateTime.UtcNow) ? p : null;

    public int AssetsRemainingInTrial(int currentAssetCount) =>
        IsLicensed ? int.MaxValue : Math.Max(0, TrialAssetLimit - currentAssetCount);

    public bool CanUseAiTagging() => IsLicensed;

    /// <summary>
    /// Sends the saved key (if any) to the server and unlocks only if the server accepts it.
    /// Called once at start from App; blocks until the server answers or the request times out.
    /// </summary>
    public LicenseStatus LoadSavedLicense() =>
        // Task.Run keeps the awaits off the UI thread's context, so blocking here cannot deadlock.
        Task.Run(() => LoadSavedLicenseAsync(CancellationToken.None)).GetAwaiter().GetResult();

    private async Task<LicenseStatus> LoadSavedLicenseAsync(CancellationToken ct)
    {
        string key;
        try
        {
            key = File.Exists(_licenseFilePath) ? (await File.ReadAllTextAsync(_licenseFilePath, ct)).Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            key = "";
        }
        if (key.Length == 0) return LicenseStatus.NotActivated;

        var (status, payload) = await AskServerAsync("validate", key, ct);
        if (status == LicenseStatus.Valid)
        {
            _payload = payload;
            LicenseStatusChanged?.Invoke(this, status);
        }
        else if (status == LicenseStatus.Revoked)
        {
            _payload = null;
            LicenseStatusChanged?.Invoke(this, status);
        }
        return status;
    }

    public async Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var key = licenseKey.Trim();
        if (key.Length == 0) return LicenseStatus.Invalid;

        var (status, payload) = await AskServerAsync("activate", key, ct);
        if (status != LicenseStatus.Valid) return status;

        _payload = payload;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_licenseFilePath))!);
            await File.WriteAllTextAsync(_licenseFilePath, key, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The server accepted the key, so this session is licensed; it just has to be entered
            // again at the next start because it could not be kept.
        }
        LicenseStatusChanged?.Invoke(this, status);
        return status;
    }

    public async Task ClearAsync()
    {
        _payload = null;
        try
        {
            await Task.Run(() =>
            {
                if (File.Exists(_licenseFilePath)) File.Delete(_licenseFilePath);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // This session is in the trial either way; a key file that could not be removed is
            // sent to the server again at the next start, which decides whether it still holds.
        }
        LicenseStatusChanged?.Invoke(this, LicenseStatus.NotActivated);
    }

    private async Task<(LicenseStatus Status, LicensePayload? Payload)> AskServerAsync(
        string endpoint, string key, CancellationToken ct)
    {
        ServerAnswer? answer;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                endpoint, new { key, machineFingerprint = ThisMachineFingerprint }, JsonOptions, ct);
            answer = await response.Content.ReadFromJsonAsync<ServerAnswer>(JsonOptions, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                       || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Unreachable, timed out or not a licence server: nothing confirmed the key.
            return (LicenseStatus.NotActivated, null);
        }
        if (answer is null) return (LicenseStatus.NotActivated, null);

        var status = Check(answer.Status, answer.Payload);
        return (status, status == LicenseStatus.Valid ? answer.Payload : null);
    }

    // The server's "Valid" is trusted only for a paid, unexpired licence bound to this machine.
    private static LicenseStatus Check(LicenseStatus status, LicensePayload? payload)
    {
        if (status != LicenseStatus.Valid) return status;
        if (payload is null || payload.Tier is not (LicenseTier.Pro or LicenseTier.Complete)) return LicenseStatus.Invalid;
        if (payload.ExpiresAt is { } expires && expires <= DateTime.UtcNow) return LicenseStatus.Expired;
        if (payload.MachineFingerprint != ThisMachineFingerprint) return LicenseStatus.WrongMachine;
        return LicenseStatus.Valid;
    }

    private sealed record ServerAnswer(LicenseStatus Status, LicensePayload? Payload);
}
