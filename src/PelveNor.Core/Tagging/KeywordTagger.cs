using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

/// <summary>
/// Derives tag suggestions from a filename stem alone (no pixel analysis).
/// The weakest layer of the tagging stack: cheap, instant, and a reasonable
/// signal because downloaded packs almost always name files descriptively
/// ("smoke_light_03.png", "rain_heavy_night.jpg").
/// </summary>
public sealed class KeywordTagger
{
    /// <summary>
    /// Every suggestion from this tagger gets the same confidence, because a file name gives no
    /// measure of how strongly the image matches. Any ranking against other tagging sources has to
    /// happen outside this class.
    /// </summary>
    private const float FilenameStemConfidence = 0.85f;

    /// <summary>
    /// A null BlendModeSuggestion marks a rule that proposes no blend mode. The Mood and Color
    /// rules below rely on this default.
    /// </summary>
    private sealed record KeywordRule(
        string[] Keywords,
        string TagName,
        TagCategory Category,
        BlendMode? BlendModeSuggestion = null);

    /// <summary>
    /// Each rule's <see cref="KeywordRule.Keywords"/> are matched as whole
    /// words against the filename stem: any non-letter character (hyphen,
    /// underscore, whitespace, digits) counts as a word boundary, as do string
    /// start/end. Prefix or suffix matching is deliberately avoided because it
    /// fires on accidental substrings ("rainbow" contains "rain", "city"
    /// contains "cit", "clear" contains "ear", "stuff" contains "tuff").
    /// Keywords containing a space are matched as plain substrings, with
    /// underscores and hyphens in the stem read as spaces.
    ///
    /// Plurals, verb forms, and regional spelling variants are listed
    /// explicitly rather than relying on normalization - packs use both "wave"
    /// and "waves", "road" and "roads", and "grey" alongside "gray".
    /// </summary>
    private static readonly KeywordRule[] Rules =
    [
        //
        // Weather & atmosphere — these blend with Screen to brighten.
        //
        new(new[] { "smoke", "smog", "smoky" }, "Smoke", TagCategory.Type, BlendMode.Screen),
        new(new[] { "fog", "foggy", "mist", "misty" }, "Fog", TagCategory.Type, BlendMode.Screen),
        new(new[] { "haze", "hazy", "atmospheric" }, "Haze", TagCategory.Type, BlendMode.Screen),
        new(new[] { "cloud", "clouds", "cloudy" }, "Cloud", TagCategory.Type, BlendMode.Screen),
        new(new[] { "rain", "rainy", "drizzle", "drops", "rainfall", "downpour", "dozhd", "dozd" },
            "Rain", TagCategory.Type, BlendMode.Screen),
        new(new[] { "snow", "snowflake", "blizzard" }, "Snow", TagCategory.Type, BlendMode.Screen),
        new(new[] { "dust", "dusty", "particles" }, "Dust", TagCategory.Type, BlendMode.Screen),
        new(new[] { "steam", "vapor", "vape" }, "Steam", TagCategory.Type, BlendMode.Screen),

        //
        // Fire & energy — Screen.
        //
        new(new[] { "fire", "flame", "flames", "flaming" }, "Fire", TagCategory.Type, BlendMode.Screen),
        new(new[] { "ember", "embers", "cinder" }, "Embers", TagCategory.Type, BlendMode.Screen),
        new(new[] { "spark", "sparks", "sparkle" }, "Sparks", TagCategory.Type, BlendMode.Screen),
        new(new[] { "explosion", "explode", "blast" }, "Explosion", TagCategory.Type, BlendMode.Screen),
        new(new[] { "lightning", "thunder", "bolt" }, "Lightning", TagCategory.Type, BlendMode.Screen),
        new(new[] { "magic", "magical", "spell", "rune" }, "Magic", TagCategory.Type, BlendMode.Screen),
        new(new[] { "energy", "plasma", "electric" }, "Energy", TagCategory.Type, BlendMode.Screen),
        new(new[] { "glitch", "distortion", "vhs" }, "Glitch", TagCategory.Type, BlendMode.Screen),

        //
        // Organic & liquid — some Screen, some Multiply.
        //
        new(new[] { "blood", "bloody", "splatter" }, "Blood", TagCategory.Type, BlendMode.Screen),
        new(new[] { "ink", "paint splatter" }, "Ink", TagCategory.Type, BlendMode.Screen),
        new(new[] { "portal", "vortex", "wormhole" }, "Portal", TagCategory.Type, BlendMode.Screen),
        new(new[] { "shockwave", "blast wave" }, "Shockwave", TagCategory.Type, BlendMode.Screen),
        new(new[] { "bubble", "bubbles" }, "Bubbles", TagCategory.Type, BlendMode.Screen),
        new(new[] { "feather", "feathers", "plume" }, "Feathers", TagCategory.Type, BlendMode.Screen),
        new(new[] { "confetti", "celebration" }, "Confetti", TagCategory.Type, BlendMode.Screen),
        new(new[] { "butterfly", "butterflies" }, "Butterflies", TagCategory.Type, BlendMode.Screen),
        new(new[] { "cobweb", "spider", "web" }, "Cobweb", TagCategory.Type, BlendMode.Multiply),

        //
        // Light & glow — all Screen.
        //
        new(new[] { "light", "lights", "lighting" }, "Light", TagCategory.Type, BlendMode.Screen),
        new(new[] { "flare", "lens flare", "lensflare" }, "Lens Flare", TagCategory.Type, BlendMode.Screen),
        new(new[] { "glow", "glowing", "glowy" }, "Glow", TagCategory.Type, BlendMode.Screen),
        new(new[] { "bokeh", "bokey" }, "Bokeh", TagCategory.Type, BlendMode.Screen),
        new(new[] { "leak", "light leak" }, "Light Leak", TagCategory.Type, BlendMode.Screen),
        new(new[] { "shimmer", "glimmer", "sheen" }, "Shimmer", TagCategory.Type, BlendMode.Screen),
        new(new[] { "neon", "fluorescent" }, "Neon", TagCategory.Type, BlendMode.Screen),
        new(new[] { "star", "stars", "starfield" }, "Stars", TagCategory.Type, BlendMode.Screen),
        new(new[] { "sun", "sunray", "sunbeam", "ray" }, "Sunray", TagCategory.Type, BlendMode.Screen),

        //
        // Textures & surfaces — Multiply / Overlay.
        //
        new(new[] { "grunge", "grungy" }, "Grunge", TagCategory.Type, BlendMode.Multiply),
        new(new[] { "texture", "textures" }, "Texture", TagCategory.Type, BlendMode.Overlay),
        new(new[] { "grain", "grainy", "noise" }, "Grain", TagCategory.Type, BlendMode.Overlay),
        new(new[] { "scratches", "scratch", "worn" }, "Scratches", TagCategory.Type, BlendMode.Multiply),
        new(new[] { "dirt", "dirty", "grime" }, "Dirt", TagCategory.Type, BlendMode.Multiply),
        new(new[] { "rust", "rusty", "corroded" }, "Rust", TagCategory.Type, BlendMode.Multiply),
        new(new[] { "paper", "parchment" }, "Paper", TagCategory.Type, BlendMode.Multiply),
        new(new[] { "concrete", "cement", "stone" }, "Concrete", TagCategory.Type, BlendMode.Overlay),
        new(new[] { "fabric", "cloth", "canvas" }, "Fabric", TagCategory.Type, BlendMode.Overlay),
        new(new[] { "wood", "wooden", "timber" }, "Wood", TagCategory.Type, BlendMode.Overlay),

        //
        // Post & presets — SoftLight / Multiply / Overlay.
        //
        new(new[] { "lut", "grade", "grading" }, "Color Grade", TagCategory.Type, BlendMode.SoftLight),
        new(new[] { "tint", "tinted", "tone" }, "Tint", TagCategory.Type, BlendMode.SoftLight),
        new(new[] { "vignette" }, "Vignette", TagCategory.Type, BlendMode.Multiply),
        new(new[] { "overlay" }, "Overlay", TagCategory.Type, BlendMode.Overlay),
        new(new[] { "double exposure" }, "Double Exp", TagCategory.Type, BlendMode.Screen),

        //
        // FX from real-pack filenames.
        //
        new(new[] { "holographic", "holo", "iridescent" }, "Holographic", TagCategory.Type, BlendMode.Screen),
        new(new[] { "glitter", "sparkle", "sequin" }, "Glitter", TagCategory.Type, BlendMode.Screen),
        new(new[] { "glass", "shattered", "broken glass" }, "Glass", TagCategory.Type, BlendMode.Screen),
        new(new[] { "crack", "cracks", "cracked", "fracture" }, "Cracks", TagCategory.Type, BlendMode.Multiply),

        //
        // Photographic elements — mostly Normal, these are picture material meant to
        // sit on top of a scene, not blend with it.
        // Plurals/verb forms are listed explicitly because of the whole-word matching rule.
        //
        new(new[] { "building", "buildings", "skyscraper", "architecture", "facade" }, "Building", TagCategory.Type, BlendMode.Normal),
        new(new[] { "car", "cars", "vehicle", "automobile" }, "Car", TagCategory.Type, BlendMode.Normal),
        new(new[] { "tree", "trees", "branch", "branches" }, "Tree", TagCategory.Type, BlendMode.Normal),
        new(new[] { "sky", "skies", "horizon" }, "Sky", TagCategory.Type, BlendMode.Normal),
        new(new[] { "sunset", "sunrise", "dawn", "dusk", "twilight", "golden hour" }, "Sunset", TagCategory.Type, BlendMode.Normal),
        new(new[] { "moon", "moonlight", "lunar", "crescent" }, "Moon", TagCategory.Type, BlendMode.Screen),
        new(new[] { "firework", "fireworks", "pyro", "pyrotechnics" }, "Fireworks", TagCategory.Type, BlendMode.Screen),
        new(new[] { "rainbow", "rainbows" }, "Rainbow", TagCategory.Type, BlendMode.Screen),
        new(new[] { "water", "ocean", "sea", "wave", "waves" }, "Water", TagCategory.Type, BlendMode.Normal),
        new(new[] { "mountain", "mountains", "cliff", "rock" }, "Mountain", TagCategory.Type, BlendMode.Normal),
        new(new[] { "city", "cityscape", "urban", "street" }, "Cityscape", TagCategory.Type, BlendMode.Normal),
        new(new[] { "debris", "rubble", "wreckage" }, "Debris", TagCategory.Type, BlendMode.Screen),
        new(new[] { "metal", "steel", "iron", "metallic" }, "Metal", TagCategory.Type, BlendMode.Overlay),
        new(new[] { "plant", "plants", "foliage", "leaf", "leaves" }, "Foliage", TagCategory.Type, BlendMode.Normal),
        new(new[] { "bridge", "overpass" }, "Bridge", TagCategory.Type, BlendMode.Normal),
        new(new[] { "ruin", "ruins", "abandoned", "derelict" }, "Ruins", TagCategory.Type, BlendMode.Normal),
        new(new[] { "wire", "wires", "cable", "cables" }, "Wires", TagCategory.Type, BlendMode.Normal),
        new(new[] { "crowd", "people", "pedestrian" }, "Crowd", TagCategory.Type, BlendMode.Normal),
        new(new[] { "spaceship", "spacecraft", "ship" }, "Spaceship", TagCategory.Type, BlendMode.Normal),
        new(new[] { "mech", "robot", "mecha", "cyborg" }, "Mech", TagCategory.Type, BlendMode.Normal),
        new(new[] { "waterfall", "cascade" }, "Waterfall", TagCategory.Type, BlendMode.Normal),
        new(new[] { "road", "highway", "asphalt" }, "Road", TagCategory.Type, BlendMode.Normal),
        new(new[] { "fence", "barrier", "railing" }, "Fence", TagCategory.Type, BlendMode.Normal),
        new(new[] { "aircraft", "helicopter", "drone", "plane", "airplane" }, "Aircraft", TagCategory.Type, BlendMode.Normal),
        new(new[] { "train", "railroad", "railway", "locomotive" }, "Train", TagCategory.Type, BlendMode.Normal),
        new(new[] { "powerline", "power line", "pylon", "electrical tower" }, "Power Line", TagCategory.Type, BlendMode.Normal),
        new(new[] { "boat", "ship", "vessel", "yacht" }, "Boat", TagCategory.Type, BlendMode.Normal),
        new(new[] { "weapon", "sword", "blade", "dagger", "axe" }, "Weapon", TagCategory.Type, BlendMode.Normal),

        //
        // Moods our library already uses.
        //
        new(new[] { "dark", "darkness", "shadow", "shadows" }, "Dark", TagCategory.Mood),
        new(new[] { "moody", "dramatic", "cinematic" }, "Dramatic", TagCategory.Mood),
        new(new[] { "ethereal", "dreamy", "fantasy" }, "Ethereal", TagCategory.Mood),
        new(new[] { "horror", "creepy", "spooky", "eerie" }, "Horror", TagCategory.Mood),
        new(new[] { "epic", "intense", "powerful" }, "Epic", TagCategory.Mood),
        new(new[] { "soft", "gentle", "delicate" }, "Soft", TagCategory.Mood),
        new(new[] { "retro", "vintage", "aged", "antique" }, "Retro", TagCategory.Mood),
        new(new[] { "cyberpunk", "sci-fi", "futuristic" }, "Sci-Fi", TagCategory.Mood),
        new(new[] { "nature", "organic", "natural" }, "Nature", TagCategory.Mood),
        new(new[] { "warm", "cozy", "warmth" }, "Warm", TagCategory.Mood),
        new(new[] { "cold", "icy", "frozen", "frost" }, "Cold", TagCategory.Mood),
        new(new[] { "chaos", "chaotic", "destructive" }, "Chaotic", TagCategory.Mood),
        new(new[] { "serene", "peaceful", "calm", "tranquil" }, "Serene", TagCategory.Mood),
        new(new[] { "mysterious", "mystery", "enigma" }, "Mysterious", TagCategory.Mood),
        new(new[] { "romantic", "romance", "love" }, "Romantic", TagCategory.Mood),

        //
        // Colors tagged as names (e.g. "Smoke-Gold").
        //
        new(new[] { "gold", "golden", "amber" }, "Gold", TagCategory.Color),
        new(new[] { "blue", "cyan", "teal", "azure" }, "Cool Blue", TagCategory.Color),
        new(new[] { "red", "crimson", "scarlet" }, "Red", TagCategory.Color),
        new(new[] { "purple", "violet", "magenta" }, "Purple", TagCategory.Color),
        new(new[] { "green", "lime", "emerald" }, "Green", TagCategory.Color),
        new(new[] { "white", "silver", "platinum" }, "Silver/White", TagCategory.Color),
        new(new[] { "black", "obsidian", "onyx" }, "Black", TagCategory.Color),
        new(new[] { "rainbow", "colorful", "multicolor" }, "Rainbow", TagCategory.Color),
        new(new[] { "monochrome", "mono", "greyscale" }, "Monochrome", TagCategory.Color),
    ];

    /// <summary>
    /// True if <paramref name="keyword"/> appears in <paramref name="text"/> as a
    /// whole word: case-sensitive (callers pass lowercase text), with any
    /// non-letter character counting as a word boundary in addition to string
    /// start/end. Prevents accidental substring matches like "clear"→"ear" or
    /// "stuff"→"tuff".
    /// </summary>
    private static bool ContainsWord(string text, string keyword)
    {
        // A keyword with a space skips the boundary checks. Underscores and hyphens in the stem
        // count as that space, so "lens flare" matches "lens_flare" and "lens-flare" too.
        if (keyword.Contains(' '))
            return text.Replace('_', ' ').Replace('-', ' ').Contains(keyword, StringComparison.Ordinal);

        // The search restarts after each rejected occurrence. Skipping to its end loses nothing
        // for all-letter keywords. Any occurrence that starts inside a rejected one is preceded by
        // a letter of the keyword, so it would fail the boundary check too.
        var prev = 0;
        int idx;
        while ((idx = text.IndexOf(keyword, prev, StringComparison.Ordinal)) >= 0)
        {
            // Only letters count as word characters. Digits, dots, hyphens and underscores are
            // boundaries, so "smoke03" and "fire.v2" still match. A non-ASCII letter next to the
            // keyword blocks the match.
            var beforeOk = idx == 0 || !char.IsLetter(text[idx - 1]);
            var end = idx + keyword.Length;
            // The character at end is read only after confirming end is inside the string. A
            // keyword at the very end of the stem counts as a whole word.
            var afterOk = end >= text.Length || !char.IsLetter(text[end]);
            if (beforeOk && afterOk) return true;
            // Moving to the end of the rejected occurrence keeps the loop finite and linear. For
            // example, in "rainbow_rain" the first "rain" fails at the 'b', and the search resumes
            // at index 4, where it finds the second "rain" at 8.
            prev = end;
        }
        return false;
    }

    /// <summary>
    /// Returns at most one suggestion per rule, in the order the rules are listed. An empty stem,
    /// or one with no keyword hits, yields an empty list. The same keyword can appear in several
    /// rules, so one word can produce several suggestions. For example, "ship" yields both
    /// Spaceship and Boat, and "rainbow" yields a Type tag and a Color tag with the same name.
    /// </summary>
    public List<TagSuggestion> Analyze(string filePath)
    {
        var results = new List<TagSuggestion>();
        // Lowercasing with the invariant culture keeps the result independent of the machine's
        // locale. This matters because every keyword is lowercase and the comparison is ordinal.
        // Only the last extension is dropped, so "fog.layer.png" becomes "fog.layer", and the dot
        // then acts as a word boundary. A null path makes the stem null, and ToLowerInvariant then
        // throws.
        var stem = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();

        foreach (var rule in Rules)
        {
            var hit = false;
            foreach (var keyword in rule.Keywords)
            {
                // A rule fires on its first matching keyword. Further hits from the same rule add
                // no second suggestion and no extra weight.
                if (!ContainsWord(stem, keyword)) continue;
                hit = true;
                break;
            }

            if (!hit) continue;

            // The rule's blend mode is passed through unchanged, so Mood and Color suggestions
            // always carry a null blend mode.
            results.Add(new TagSuggestion
            {
                TagName = rule.TagName,
                Confidence = FilenameStemConfidence,
                Source = TagSource.Keyword,
                Category = rule.Category,
                SuggestedBlendMode = rule.BlendModeSuggestion
            });
        }

        return results;
    }
}
