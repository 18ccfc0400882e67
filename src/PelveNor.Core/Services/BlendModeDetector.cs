/*
 * Picks a blend mode from keywords found in a file's lower-cased name, trying an ordered rule
 * table and falling back to Normal.
 */
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

public static class BlendModeDetector
{
    /// <summary>
    /// Order matters: the first matching rule wins, so "filmgrain" gives Screen through "film"
    /// before the Overlay row can test "grain".
    /// </summary>
    private static readonly (string[] Keywords, BlendMode Mode)[] KeywordRules =
    [
        (new[] { "light", "glow", "flare", "shine", "bokeh", "film" },  BlendMode.Screen),
        (new[] { "shadow", "dark", "dirt", "grunge", "burn" },           BlendMode.Multiply),
        (new[] { "fog", "smoke", "mist", "haze", "cloud" },              BlendMode.Screen),
        (new[] { "fire", "ember", "spark", "flame" },                    BlendMode.Screen),
        (new[] { "texture", "overlay", "grain" },                        BlendMode.Overlay),
        (new[] { "color", "grade", "tint", "lut" },                      BlendMode.SoftLight),
    ];

    public static BlendMode Detect(string filePath)
    {
        // Matching is by substring on the bare name, so "highlights" hits "light".
        var lower = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
        foreach (var (keywords, mode) in KeywordRules)
        {
            foreach (var kw in keywords)
            {
                if (lower.Contains(kw))
                    return mode;
            }
        }
        return BlendMode.Normal;
    }
}
