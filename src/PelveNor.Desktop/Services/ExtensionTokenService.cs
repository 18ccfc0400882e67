using PelveNor.Desktop.Dialogs;

using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace PelveNor.Desktop.Services;

/// <summary>
/// The shared secret that authenticates the browser extension to this app's local API.
/// The user pairs from inside actual PelveNor.exe via "Pinterest → Extension → Pair…",
/// which generates the token (or approves the already-existing one) and stores it in settings;
/// the extension is given the same token out-of-band (user pastes it into the extension popup,
/// or the installer seeds it from this file). The local server reads it from settings on every
/// incoming request — if it ever changes at runtime (re-pair/revoke), the very next call to
/// ValidateToken sees it without a restart.
/// </summary>
public sealed class ExtensionTokenService
{
    private const string SettingsKey = "BrowserExtension.Token";

    private static readonly TimeSpan PairingTimeout = TimeSpan.FromSeconds(60);

    private readonly SettingsService _settings;

    public ExtensionTokenService(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>The current token, or null if the user has never paired.</summary>
    public string? GetToken()
    {
        // Revoke stores an empty string rather than removing the key. Empty and missing both map
        // to null here, meaning unpaired.
        var token = _settings.Get<string>(SettingsKey, "");
        return string.IsNullOrEmpty(token) ? null : token;
    }

    /// <summary>True if a token exists — i.e. pairing has happened at least once.</summary>
    public bool IsPaired => !string.IsNullOrEmpty(GetToken());

    /// <summary>Constant-time compare against the stored token. False if none is stored yet.</summary>
    public bool ValidateToken(string? candidate)
    {
        var token = GetToken();
        // Both empty checks are required. FixedTimeEquals on two empty arrays returns true, so
        // without them an empty candidate could match an empty stored token.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(candidate)) return false;
        // FixedTimeEquals returns false immediately when the lengths differ. Only the content
        // comparison runs in constant time, not the length check.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(token),
            Encoding.UTF8.GetBytes(candidate));
    }

    /// <summary>
    /// Opens the "Pair extension" confirmation on the UI thread with a 60s countdown
    /// (auto-decline on timeout, decline-by-default on an explicit No or the countdown ring's
    /// Cancel). On approval, generates a token if none exists yet (otherwise reuses the existing
    /// one, so an already-paired extension keeps working) and saves it; returns the token, or
    /// null if the user declined/timed out.
    /// </summary>
    public Task<string?> RequestPairingAsync()
    {
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // With no WPF Application (for example, during shutdown), no dialog can be shown, so this
        // is treated as declined.
        if (dispatcher == null) return Task.FromResult<string?>(null);
        // The dialog has to be created and shown on the UI thread. InvokeAsync with an async
        // lambda yields Task<Task<string?>>, and Unwrap exposes the inner result to the caller.
        return dispatcher.InvokeAsync<Task<string?>>(async () =>
        {
            var dlg = new ExtensionPairingDialog(PairingTimeout) { Owner = Application.Current?.MainWindow };
            // Both checks must pass: the dialog result must be true and Approved must be set. A
            // timeout or cancel leaves the existing token untouched.
            if (dlg.ShowDialog() != true || !dlg.Approved) return null;
            // An existing token is reused so an already-paired extension keeps working. A new one
            // is generated only when none is stored.
            var token = GetToken() ?? GenerateToken();
            // The token is saved before returning, so the next ValidateToken call accepts it
            // without a restart.
            _settings.Set(SettingsKey, token);
            _settings.Save();
            return token;
        }).Task.Unwrap();
    }

    /// <summary>Clears the stored token — the extension stops working until re-paired.</summary>
    public void Revoke()
    {
        // Storing an empty string makes GetToken return null, so every validation fails until
        // pairing happens again.
        _settings.Set(SettingsKey, "");
        _settings.Save();
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters, including one '=' of padding. Swapping to
    /// the URL-safe alphabet and trimming the padding leaves 43 characters that can be pasted or
    /// put in a URL unescaped.
    /// </summary>
    private static string GenerateToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
