using PelveNor.Core.Models;

namespace PelveNor.Core.Tagging;

/// <summary>
/// One tag suggested by the auto-tagger, along with confidence and provenance.
/// </summary>
public sealed class TagSuggestion
{
    /// <summary>
    /// Matched against manual tags case-insensitively and against existing Tag rows by exact name.
    /// </summary>
    public          string      TagName             { get; init; } = "";
    public          float       Confidence           { get; init; }
    public          TagSource   Source               { get; init; }
    public          TagCategory Category             { get; init; }
    /// <summary>Optional blend-mode hint (e.g. Screen for Smoke/Fire tags).</summary>
    public          BlendMode?  SuggestedBlendMode   { get; init; }
}
