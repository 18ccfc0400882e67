namespace PelveNor.Desktop;

/// <summary>
/// Shared app-level info identifying which PelveNor build is running.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Three-part version sourced from the assembly metadata, e.g. "1.1.0".
    /// </summary>
    public static string Version { get; } =
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetName()
            .Version?.ToString(3) ?? "0.0.0";
}
