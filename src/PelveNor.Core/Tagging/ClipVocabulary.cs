/*
 * Holds the fixed text prompts and tag names for zero-shot image tagging, plus the numeric
 * cut-offs and caps kept with them. Type and mood each come as two index-aligned arrays: the
 * prompt at index i is the text to encode, and the name at index i is the tag it stands for.
 * Prompts whose name is RejectTagSentinel describe images with no overlay content. An image
 * closest to one of those prompts therefore resolves to the sentinel rather than to a real tag
 * name.
 */
using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

internal static class ClipVocabulary
{
    /// <summary>
    /// No real tag name in either name array starts with underscores, so this marker cannot be
    /// mistaken for one.
    /// </summary>
    internal const string RejectTagSentinel = "__reject__";

    /// <summary>
    /// The three reject anchors describe an ordinary photo, a flat color field, and noise or blur.
    /// By position, each maps to the sentinel in TypeTagNames.
    /// </summary>
    private const string RejectAnchor_UnrelatedPhoto = "a plain everyday photograph or screenshot of an ordinary scene with no particular VFX overlay content";
    private const string RejectAnchor_SolidBackground = "a solid single flat color background or blank canvas with no distinct subject or texture";
    private const string RejectAnchor_Noise = "random pixel noise or blurred abstract shapes with no recognizable subject or category";

    /// <summary>
    /// The 70 prompts map one to one onto TypeTagNames: 67 categories, then the three reject
    /// anchors. Several prompts add a contrast to separate near neighbours. Embers says not
    /// streaks, while electrical Sparks says not warm glowing dots. Dust says not streaks or lines.
    /// Metal says not iridescent, against Holographic. Dog says not a wild canine, against Wolf.
    /// Sky says looking straight up with no ground, against Cloud photographed from below. As
    /// tokenizer input, each prompt is far below the 75-token body that ClipTokenizer.Tokenize
    /// keeps.
    /// </summary>
    internal static readonly string[] TypeLabels =
    [
        "thick white or gray smoke wisps curling and billowing on a solid black background",
        "a uniform soft diffused foggy gray haze filling the frame with no distinct edges or shapes",
        "bright orange and yellow flames with flickering edges burning on a solid black background",
        "tiny scattered bright orange and yellow sparks and glowing ember dots on a solid black background, not streaks",
        "soft round colorful out-of-focus circles of bokeh light scattered across a dark background",
        "a bright white or colored radial lens flare with sharp light streaks radiating outward from a single center point",
        "a soft diffused warm glowing light orb or halo gently illuminating a dark background",
        "a diagonal or horizontal band of warm orange or red film light leak with color bleed artifacts",
        "vertical translucent water rain drop streaks and splashes falling against a dark background",
        "many small round white snowflakes scattered and falling against a dark background",
        "very tiny white or golden dust motes and floating specks suspended in air, not streaks or lines",
        "a single jagged bright white forked lightning bolt or electrical arc on a pitch black sky",
        "a large bright fiery explosion with flames debris and billowing smoke on a black background",
        "a glowing colorful symmetrical magic circle pentagram or swirling magical energy ring",
        "a flat rough surface with brown dirt stains random scratches and heavy grunge wear marks",
        "an old aged yellowed paper or parchment sheet with wrinkled surface and torn ragged edges",
        "a rough gray concrete block wall or stone slab surface texture photographed straight-on",
        "a uniform fine noise pattern of tiny random film grain speckles across the entire image",
        "thin white or light scratches and scuff lines scattered across a dark solid surface",
        "a flat smooth single-color tint wash or gentle color gradient for color grading overlay",
        "a dark circular shadow vignette gradually darkening toward all four edges of the frame",
        "a shiny smooth holographic surface with shifting rainbow iridescent color reflections",
        "many tiny bright twinkling glitter dots and small sparkle star reflections on dark surface",
        "bright saturated neon-colored glowing tubes wires or curved light lines on black background",
        "a rough orange-brown and reddish rust oxidation patina on a corroded metal surface with flaking layers",
        "a natural wood plank or tree trunk surface showing visible parallel grain fibers and dark circular knots",
        "a smooth polished or brushed silver or gray metallic surface with sharp specular reflections, not iridescent",
        "a close-up woven cloth fabric texture showing individual interlaced threads and fibers in a regular pattern",
        "many tiny white pinpoint stars and faint dots scattered across a solid black night sky background",
        "diagonal golden-yellow sunbeam rays or god rays shining through atmospheric haze or dust",
        "white fluffy cumulus clouds against a bright blue daytime sky photographed from below",
        "white semi-transparent steam or hot water vapor wisps rising upward on a dark background",
        "a dramatic dark gray and black ominous storm thundercloud sky with heavy overcast and rainclouds",
        "a swirling colorful purple blue and pink galaxy or nebula cloud in deep space with many scattered stars",
        "wavy green and purple aurora borealis northern lights curtains shimmering across a dark night sky",
        "red liquid blood splatters drops and drip streaks on a solid black background",
        "a spreading splash of black ink or colorful wet paint drops on a white or light background",
        "a swirling glowing circular portal tunnel or vortex ring with bright energy at the edges",
        "a circular expanding transparent shockwave ring or blast wave distortion ripple",
        "transparent round iridescent soap bubbles or shiny glass spheres floating in air",
        "individual soft white or colored feathers slowly floating and tumbling through empty space",
        "many small colorful paper confetti rectangles and curling ribbon streamers falling through air",
        "one or several colorful butterflies with visible detailed patterned wings in flight",
        "a thin delicate spider web or cobweb structure with fine silk threads and morning dew drops",
        "dark jagged cracks fracture lines and broken fissures spreading across a flat surface",
        "many sharp shattered transparent glass fragments and broken shards on a black background",
        "a dynamic water splash impact with a crown-shaped burst of scattered clear liquid droplets frozen in motion",
        "many falling dry autumn maple and oak leaves in warm orange red and yellow colors tumbling through air",
        "many soft organic flower petals in pink white or red delicately falling and floating through the air",
        "a single faceted transparent geometric crystal gemstone or sharp mineral shard with clean straight edges and inner reflections",
        "bright thin blue-white electrical sparks with forked jagged lines and short streaks, not warm glowing dots",
        "an exterior building facade wall with rectangular windows and architectural details",
        "a wide open blue sky completely filled with white clouds, looking straight up with no ground",
        "a vivid warm orange pink and purple sunset or sunrise sky with bright glowing horizon line",
        "a single bright round full moon glowing white or yellow in a dark starry night sky",
        "colorful firework starbursts and trails exploding against a dark black night sky",
        "an ocean or lake water surface photographed from above showing rolling waves and ripples",
        "a dense urban city skyline panorama with many tall buildings and skyscrapers in a row",
        "lush green tropical leaves ferns and dense plant foliage filling the frame in close-up",
        "crumbling old stone ruins of an ancient abandoned building with broken walls and arches",
        "a single large four-legged horse with a flowing mane and long tail standing or galloping in side profile",
        "a single four-legged domestic dog with a furry coat and floppy or perky ears, clearly a pet dog not a wild canine",
        "a single small four-legged domestic cat with triangular pointed ears, whiskers and a long thin tail",
        "a single large bulky four-legged bear with thick brown or black shaggy fur, small rounded ears and a short stubby tail",
        "a single slender four-legged wild wolf with pointed ears, thick gray fur and a long bushy tail, fierce wild appearance",
        "a single slender four-legged deer or stag with thin legs, branching antlers on its head and a short white tail",
        "a single bird with clearly visible feathered wings spread in flight or folded while perched, a pointed beak and a tail of feathers",
        RejectAnchor_UnrelatedPhoto,
        RejectAnchor_SolidBackground,
        RejectAnchor_Noise
    ];

    /// <summary>
    /// Names follow the prompt order, so the sentinel appears three times, once per anchor. A new
    /// category must be inserted before the sentinels here and at the same index, before the
    /// anchors, in TypeLabels. Otherwise every later name lands on the wrong prompt.
    /// </summary>
    internal static readonly string[] TypeTagNames =
    [
        "Smoke", "Fog", "Fire", "Embers", "Bokeh", "Lens Flare", "Glow",
        "Light Leak", "Rain", "Snow", "Dust", "Lightning", "Explosion", "Magic",
        "Grunge", "Paper", "Concrete", "Grain", "Scratches", "Color Grade",
        "Vignette", "Holographic", "Glitter", "Neon", "Rust", "Wood", "Metal",
        "Fabric", "Stars", "Sunray", "Cloud", "Steam", "Storm", "Galaxy",
        "Aurora", "Blood", "Ink", "Portal", "Shockwave", "Bubbles",
        "Feathers", "Confetti", "Butterflies", "Cobweb", "Cracks", "Glass",
        "Splash", "Leaves", "Petals", "Crystal", "Sparks", "Building",
        "Sky", "Sunset", "Moon", "Fireworks", "Water", "Cityscape",
        "Foliage", "Ruins", "Horse", "Dog", "Cat", "Bear", "Wolf", "Deer", "Bird",
        RejectTagSentinel, RejectTagSentinel, RejectTagSentinel
    ];

    /// <summary>
    /// Eleven prompts: ten moods, each describing light, tone and color rather than a subject, and
    /// a final plain neutral prompt. The neutral prompt pairs with the sentinel, so an image
    /// without a distinct mood has a closest match that is not a real mood.
    /// </summary>
    internal static readonly string[] MoodLabels =
    [
        "a very dark low-key image with deep black shadows and only small areas of dim light",
        "a high-contrast image with strong bright highlights against deep dark shadows, cinematic look",
        "a soft pale image with ethereal white glow, pastel colors and dreamy blown-out highlights",
        "a dark eerie image with sickly green or red tint, sharp shadows and unsettling creepy feel",
        "a soft gentle image with muted desaturated colors, smooth gradients and delicate light",
        "a faded yellowed image with sepia brown tones, visible film grain and vintage aged appearance",
        "a futuristic image dominated by blue and purple neon glow, metallic surfaces and technology",
        "a warm-toned image dominated by golden amber and orange hues with glowing warm light",
        "a cold blue-toned image with icy cyan tints, frost-like whites and winter frozen feeling",
        "a mysterious dimly-lit image with thick fog or haze partially obscuring shapes in shadow",
        "a plain neutral image with balanced everyday lighting, ordinary colors and no distinctive atmosphere or mood"
    ];

    /// <summary>
    /// Index-aligned with MoodLabels. Keep the sentinel last so it pairs with the neutral prompt.
    /// </summary>
    internal static readonly string[] MoodTagNames =
    [
        "Dark", "Dramatic", "Ethereal", "Horror", "Soft", "Retro", "Sci-Fi",
        "Warm", "Cold", "Mysterious",
        RejectTagSentinel
    ];

    /// <summary>
    /// These are the confidence floors, similarity threshold and per-asset caps for this
    /// vocabulary. Changing them does not require touching the prompt or name arrays, whose lengths
    /// are independent of these values.
    /// </summary>
    internal const float MinTypeConfidence = 0.15f;
    internal const float MinMoodConfidence = 0.20f;
    internal const float MinSimilarityThreshold = 0.22f;
    internal const int MaxTypeTagsPerAsset = 2;
    internal const int MaxMoodTagsPerAsset = 1;
}
