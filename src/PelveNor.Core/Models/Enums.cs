namespace PelveNor.Core.Models;

/// <summary>
/// Enum values are likely stored as integers, so reordering or inserting members in the middle
/// would change the meaning of saved rows.
/// </summary>
public enum TagCategory
{
    Type,       // overlay type: light leak, bokeh, film grain, dust
    Mood,       // mood: warm, cool, dreamy, grungy, vintage
    Color,      // color: red, blue, warm tone, cool tone
    BlendMode,  // stored as a tag for filtering purposes
    Pack,       // which pack this asset came from
    Custom,
    Cc0,        // public-domain licence marker; kept when unused tags are purged
    Format      // file format and resolution tags (PNG, Video, 1080p, 16:9)
}

public enum TagSource
{
    Manual,        // user added this tag
    Keyword,       // auto-suggested from filename keyword
    ColorAnalysis, // auto-suggested from average color of asset
    Clip,          // added by CLIP semantic analysis
    Learned        // added based on user corrections
}

/// <summary>
/// Also stored per asset and filtered in search; append new modes at the end to keep stored values
/// valid.
/// </summary>
public enum BlendMode
{
    Normal,
    Screen,
    Multiply,
    Overlay,
    SoftLight,
    HardLight,
    ColorDodge,
    ColorBurn,
    Lighten,
    Darken
}

/// <summary>
/// ExactHash is an identical hash; SimilarContent is a match within the Hamming threshold.
/// </summary>
public enum DuplicateReason
{
    ExactHash,
    SimilarContent
}

/// <summary>
/// Indexing state of an asset; NeedsIndexing marks one whose analysis has to run again.
/// </summary>
public enum AssetState
{
    Ready,
    NeedsIndexing
}

/// <summary>
/// Kind of file by extension, used by the folder-collection scan for format tags and statistics;
/// Unknown covers formats the list does not name (PSD, EXR, TIFF...).
/// </summary>
public enum MediaType
{
    Unknown,
    JPG,
    PNG,
    GIF,
    WebP,
    SVG,
    MP4,
    WebM,
    MOV,
    AVI,
    MP3,
    WAV,
    OGG,
    FLAC
}
