namespace PelveNor.Desktop.Services;

/// <summary>
/// One release as described by the update manifest, a JSON object such as
/// <c>{ "version": "1.3.1", "downloadUrl": "https://…/PelveNorSetup.exe", "changelog": "…", "isRequired": false }</c>.
/// IsRequired makes the startup check show the dialog even for a version the user skipped.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string? Changelog { get; set; }
    public string DownloadUrl { get; set; } = "";
    public bool IsRequired { get; set; }
}
