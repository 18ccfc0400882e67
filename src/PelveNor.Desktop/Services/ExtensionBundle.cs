using System.IO;

namespace PelveNor.Desktop.Services;

/// <summary>
/// Locates the browser-extension source (the `Extension/` folder) for the "Install browser
/// extension" tool — bundled under `<output>/Extension` by the desktop csproj, with a parent-
/// directory fallback for unbundled/dev runs.
/// </summary>
public static class ExtensionBundle
{
    public static string ResolvePath()
    {
        string baseDir = AppContext.BaseDirectory;
        string bundled = Path.Combine(baseDir, "Extension");
        if (LooksLikeExtension(bundled)) return bundled;

        // Dev/unbundled fallback: walk a few levels up looking for the repo's Extension/ folder.
        var dir = new DirectoryInfo(baseDir);
        // The first pass checks baseDir itself, so up to 10 directories are tried from baseDir
        // upward. The loop stops early at the filesystem root, where Parent is null.
        for (int i = 0; i < 10 && dir != null; i++, dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "Extension");
            if (LooksLikeExtension(candidate)) return candidate;
        }
        // The bundled path is returned even when absent, so callers always get a path. Use Exists,
        // or check the folder yourself, before relying on it.
        return bundled; // may be missing — caller checks
    }

    /// <summary>
    /// This resolves the path again and walks the directories on every read, so it is not cached.
    /// </summary>
    public static bool Exists => LooksLikeExtension(ResolvePath());

    /// <summary>
    /// A folder counts as the extension only if it contains manifest.json. A bare "Extension"
    /// directory without it is skipped.
    /// </summary>
    private static bool LooksLikeExtension(string path)
        => Directory.Exists(path) && File.Exists(Path.Combine(path, "manifest.json"));
}
