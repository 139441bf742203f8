/*
 * Holds the per-note display state, keyed by NoteId, and the catalogue of visual style ids it may
 * use. ForNote builds a note's first settings, and NoteVisualStyleIds.Normalize maps incoming
 * style strings onto a known id.
 */
namespace Roost.Core.Models;

public sealed class NoteDisplaySettings
{
    public Guid NoteId { get; set; }
    public NotePresentationMode PresentationMode { get; set; }
    public ScreenAnchor ScreenAnchor { get; set; }
    public double HorizontalAnchorOffset { get; set; } = 16;
    public double VerticalAnchorOffset { get; set; } = 16;
    public bool LockPosition { get; set; }
    public bool IsPinnedToDesktop { get; set; }
    public bool Collapsed { get; set; }
    public string VisualStyleId { get; set; } = NoteVisualStyleIds.Neutral;
    public NoteSpellcheckMode SpellcheckMode { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// New settings start floating with the note's own created and updated times; everything else
    /// keeps its default, such as 16 for both anchor offsets and the neutral style.
    /// </summary>
    public static NoteDisplaySettings ForNote(RoostNote note) => new()
    {
        NoteId = note.Id,
        PresentationMode = NotePresentationMode.Floating,
        CreatedUtc = note.CreatedUtc,
        UpdatedUtc = note.UpdatedUtc
    };
}

public static class NoteVisualStyleIds
{
    public const string Neutral = "neutral";
    public const string Slate   = "slate";
    public const string Blue    = "blue";
    public const string Green   = "green";
    public const string Warm    = "warm";
    public const string Rose    = "rose";
    public const string Lavender = "lavender";
    public const string ClassicYellow  = "classic-yellow";
    public const string ClassicBlue    = "classic-blue";
    public const string ClassicGreen   = "classic-green";
    public const string ClassicPink    = "classic-pink";
    public const string ClassicOrange  = "classic-orange";
    public const string ClassicPurple  = "classic-purple";

    public static readonly IReadOnlyList<string> Professional = new[]
    {
        Neutral, Blue, Green, Warm, Rose, Lavender, Slate
    };
    public static readonly IReadOnlyList<string> Classic = new[]
    {
        ClassicYellow, ClassicBlue, ClassicGreen, ClassicPink, ClassicOrange, ClassicPurple
    };
    /// <summary>
    /// Professional ids first, then Classic: thirteen in all, the set Normalize accepts.
    /// </summary>
    public static readonly IReadOnlyList<string> All = Professional.Concat(Classic).ToArray();

    /// <summary>
    /// A case-insensitive match returns the canonical constant, so "Classic-Yellow" becomes
    /// "classic-yellow"; null or unknown values become neutral.
    /// </summary>
    public static string Normalize(string? value) =>
        All.FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) ?? Neutral;
}
