namespace PelveNor.Core.Services;

/// <summary>
/// Readable names for namespaced tags such as "format:png" or "subject:light-leak".
/// </summary>
public static class TagNaming
{
    /// <summary>
    /// Drops the "namespace:" prefix, turns '-' and '_' into spaces and capitalises the first
    /// letter; formats are written in capitals ("format:png" → "PNG", "style:film-grain" →
    /// "Film grain"). A name without a prefix is only tidied the same way.
    /// </summary>
    public static string Display(string tag)
    {
        var colon = tag.IndexOf(':');
        var prefix = colon >= 0 ? tag[..colon] : string.Empty;
        var text = (colon >= 0 ? tag[(colon + 1)..] : tag).Replace('-', ' ').Replace('_', ' ').Trim();
        if (text.Length == 0) return tag;
        if (prefix.Equals("format", StringComparison.OrdinalIgnoreCase)) return text.ToUpperInvariant();
        return char.ToUpperInvariant(text[0]) + text[1..];
    }
}
