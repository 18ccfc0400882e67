using PelveNor.Licensing.Shared;

namespace PelveNor.Licensing.Client;

/// <summary>
/// The app's view of its licence: trial limits, what is unlocked, and activation against the
/// licence server. LicenseStatusChanged may be raised off the UI thread.
/// </summary>
public interface ILicenseService
{
    bool IsLicensed { get; }
    LicenseTier CurrentTier { get; }
    int TrialAssetLimit { get; }

    /// <summary>This machine's fingerprint, which the server binds a key to (shown when activating).</summary>
    string MachineFingerprint => LicenseService.ThisMachineFingerprint;

    event EventHandler<LicenseStatus>? LicenseStatusChanged;

    int AssetsRemainingInTrial(int currentAssetCount);
    bool CanUseAiTagging();

    /// <summary>Checks the key with the licence server; it is saved only when the server accepts it.</summary>
    Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>Forgets the saved key and returns to the trial.</summary>
    Task ClearAsync();
}
