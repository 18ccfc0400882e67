/*
 * Gives each tag a hex colour string. A fixed name table is tried first, ignoring case. Any other
 * name takes an entry from its category's palette, chosen by hashing the name, and a category with
 * no palette gives null. Both tables are built once, when the type is first used, and are only
 * read afterwards, so the class holds no changing state.
 */
namespace PelveNor.Core.Tagging;

internal static class TagColorMap
{
    /// <summary>
    /// Only Type, Mood and Color have palettes, with 10, 8 and 9 entries; every other category gets
    /// null for names missing from the override table. The palette length is the modulus in
    /// GetColor, so changing it changes which colour an unmapped name receives.
    /// </summary>
    private static readonly Dictionary<PelveNor.Core.Models.TagCategory, string[]> CategoryPalettes = new()
    {
        [Models.TagCategory.Type] = ["#89B4FA", "#F38BA8", "#F9E2AF", "#A6E3A1", "#94E2D5",
                          "#CBA6F7", "#FAB387", "#B4BEFE", "#F5C2E7", "#EBA0AC"],
        [Models.TagCategory.Mood] = ["#585B70", "#CBA6F7", "#F5C2E7", "#F38BA8", "#F9E2AF",
                          "#89B4FA", "#94E2D5", "#A6E3A1"],
        [Models.TagCategory.Color] = ["#F9E2AF", "#89B4FA", "#F38BA8", "#CBA6F7", "#A6E3A1",
                           "#BAC2DE", "#585B70", "#FAB387", "#6C7086"],
    };

    /// <summary>
    /// Keys are whole tag names compared without regard to case, so "smoke" and "SMOKE" both give
    /// #9399B2. The section headings are only comments: lookup ignores the category, so "Dark" gets
    /// #585B70 whether it is asked for as Mood or as any other category. A second key that differs
    /// only in case would silently replace the first, because indexer assignment overwrites.
    /// </summary>
    private static readonly Dictionary<string, string> TagOverrides = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── Type: Atmosphere ──────────────────────────────────────────────────
        ["Smoke"]      = "#9399B2",
        ["Fog"]        = "#9399B2",
        ["Haze"]       = "#9399B2",
        ["Cloud"]      = "#BAC2DE",
        ["Rain"]       = "#74C7EC",
        ["Snow"]       = "#B4BEFE",
        ["Dust"]       = "#A6ADC8",
        ["Steam"]      = "#9399B2",

        // ── Type: FX ──────────────────────────────────────────────────────────
        ["Fire"]       = "#F38BA8",
        ["Embers"]     = "#FAB387",
        ["Sparks"]     = "#F9E2AF",
        ["Explosion"]  = "#F38BA8",
        ["Lightning"]  = "#B4BEFE",
        ["Magic"]      = "#CBA6F7",
        ["Energy"]     = "#89DCEB",
        ["Glitch"]     = "#F5C2E7",
        ["Light"]      = "#F9E2AF",
        ["Lens Flare"] = "#F9E2AF",
        ["Glow"]       = "#F9E2AF",
        ["Bokeh"]      = "#FAB387",
        ["Light Leak"] = "#EBA0AC",
        ["Shimmer"]    = "#F9E2AF",
        ["Neon"]       = "#F5C2E7",
        ["Stars"]      = "#B4BEFE",
        ["Sunray"]     = "#F9E2AF",

        // ── Type: Nature ──────────────────────────────────────────────────────
        ["Sky"]        = "#89B4FA",
        ["Sunset"]     = "#FAB387",
        ["Moon"]       = "#BAC2DE",
        ["Fireworks"]  = "#F5C2E7",
        ["Rainbow"]    = "#CBA6F7",
        ["Water"]      = "#74C7EC",
        ["Mountain"]   = "#6C7086",
        ["Tree"]       = "#A6E3A1",
        ["Foliage"]    = "#A6E3A1",
        ["Waterfall"]  = "#94E2D5",

        // ── Type: Texture ─────────────────────────────────────────────────────
        ["Grunge"]     = "#6C7086",
        ["Grain"]      = "#585B70",
        ["Scratches"]  = "#6C7086",
        ["Dirt"]       = "#A6ADC8",
        ["Rust"]       = "#FAB387",
        ["Paper"]      = "#F5E0DC",
        ["Concrete"]   = "#9399B2",
        ["Fabric"]     = "#BAC2DE",
        ["Wood"]       = "#FAB387",
        ["Metal"]      = "#9399B2",
        ["Texture"]    = "#6C7086",

        // ── Type: Effects ─────────────────────────────────────────────────────
        ["Blood"]      = "#F38BA8",
        ["Ink"]        = "#585B70",
        ["Portal"]     = "#CBA6F7",
        ["Shockwave"]  = "#89DCEB",
        ["Bubbles"]    = "#89DCEB",
        ["Feathers"]   = "#F5E0DC",
        ["Confetti"]   = "#F5C2E7",
        ["Butterflies"]= "#F5C2E7",
        ["Cobweb"]     = "#9399B2",
        ["Cracks"]     = "#6C7086",
        ["Glass"]      = "#89DCEB",
        ["Debris"]     = "#6C7086",

        // ── Type: City ────────────────────────────────────────────────────────
        ["Building"]   = "#B4BEFE",
        ["Cityscape"]  = "#B4BEFE",
        ["Road"]       = "#6C7086",
        ["Bridge"]     = "#9399B2",
        ["Fence"]      = "#6C7086",
        ["Ruins"]      = "#A6ADC8",

        // ── Type: Transportation ──────────────────────────────────────────────
        ["Car"]        = "#BAC2DE",
        ["Aircraft"]   = "#BAC2DE",
        ["Train"]      = "#9399B2",
        ["Boat"]       = "#89DCEB",
        ["Spaceship"]  = "#B4BEFE",
        ["Mech"]       = "#9399B2",

        // ── Type: Infrastructure ──────────────────────────────────────────────
        ["Power Line"] = "#6C7086",
        ["Weapon"]     = "#EBA0AC",
        ["Wires"]      = "#585B70",

        // ── Type: People ──────────────────────────────────────────────────────
        ["Crowd"]      = "#BAC2DE",

        // ── Type: Color ───────────────────────────────────────────────────────
        ["Color Grade"]= "#CBA6F7",
        ["Tint"]       = "#CBA6F7",
        ["Vignette"]   = "#585B70",
        ["Overlay"]    = "#FAB387",
        ["Double Exp"] = "#F5C2E7",
        ["Holographic"]= "#94E2D5",
        ["Glitter"]    = "#F9E2AF",

        // ── Mood ──────────────────────────────────────────────────────────────
        ["Dark"]       = "#585B70",
        ["Dramatic"]   = "#CBA6F7",
        ["Ethereal"]   = "#F5C2E7",
        ["Horror"]     = "#F38BA8",
        ["Epic"]       = "#FAB387",
        ["Soft"]       = "#F5E0DC",
        ["Retro"]      = "#F9E2AF",
        ["Sci-Fi"]     = "#89DCEB",
        ["Nature"]     = "#A6E3A1",
        ["Warm"]       = "#FAB387",
        ["Cold"]       = "#89B4FA",
        ["Chaotic"]    = "#F38BA8",
        ["Serene"]     = "#94E2D5",
        ["Mysterious"] = "#CBA6F7",
        ["Romantic"]   = "#F5C2E7",

        // ── Color ─────────────────────────────────────────────────────────────
        ["Gold"]        = "#F9E2AF",
        ["Cool Blue"]   = "#89B4FA",
        ["Red"]         = "#F38BA8",
        ["Purple"]      = "#CBA6F7",
        ["Green"]       = "#A6E3A1",
        ["Silver/White"]= "#BAC2DE",
        ["Black"]       = "#585B70",
        ["Monochrome"]  = "#6C7086",
        ["Dark BG"]     = "#45475A",
        ["Light BG"]    = "#BAC2DE",
    };

    /// <summary>
    /// Return a colour for a known keyword tag, otherwise a colour picked by hash
    /// from the category's palette, or null if the category has no palette.
    /// </summary>
    internal static string? GetColor(string tagName, Models.TagCategory category)
    {
        // An override wins for any category. The match is on the full name and not on a substring,
        // so "Dark Smoke" is not found here and falls through to the palette.
        if (TagOverrides.TryGetValue(tagName, out var mapped))
            return mapped;

        // The length check keeps the modulo below from dividing by zero on an empty palette.
        if (CategoryPalettes.TryGetValue(category, out var palette) && palette.Length > 0)
        {
            // Math.Abs makes a negative hash positive and % keeps the index in 0..Length-1. For a
            // Type tag whose hash is -23, Abs gives 23 and 23 % 10 = 3, which picks #A6E3A1.
            // string.GetHashCode is not kept stable across .NET processes, so an unmapped name can
            // get a different entry in another run; the queue stores the colour on the Tag when it
            // creates it.
            var index = Math.Abs(tagName.GetHashCode()) % palette.Length;
            return palette[index];
        }

        // Reached for an unmapped name in a category with no palette; the queue then creates the
        // Tag with no colour.
        return null;
    }
}
