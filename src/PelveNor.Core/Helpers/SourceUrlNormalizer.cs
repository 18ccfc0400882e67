namespace PelveNor.Core.Helpers;

/// <summary>
/// Folds the page addresses assets were saved from down to the site they belong to.
/// </summary>
public static class SourceUrlNormalizer
{
    /// <summary>
    /// Lower-case host of an absolute http(s) address without a leading "www." (so
    /// "https://www.Pinterest.com/pin/1" → "pinterest.com"), or null when the text is not one.
    /// </summary>
    public static string? SourceHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.") ? host[4..] : host;
    }
}
